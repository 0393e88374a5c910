/*
 * Exercises the security helpers: content encryption with random or password-derived keys,
 * fingerprints, device signatures bound to a target, a chat message or raw bytes, the plain key
 * exchange, and whole E2eSession handshakes. Pair wires two sessions so each hello crosses an
 * envelope round trip, as the example program does. The class records every paired session and
 * disposes them all in Dispose, which xUnit calls after each test. Handshake tests wait on Ready
 * for at most ten seconds, so a stuck handshake fails instead of hanging.
 */
using System.Security.Cryptography;
using System.Text;
using MessagePack;
using ValvaRen.Core.Models;
using ValvaRen.Core.Protocol;
using ValvaRen.Core.Security;

namespace ValvaRen.Core.Tests;

public class SecurityTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this list holds only the current test's
    /// sessions.
    /// </summary>
    private readonly List<E2eSession> _sessions = new();

    public void Dispose() => _sessions.ForEach(s => s.Dispose());

    [Fact]
    public void Content_encrypts_and_decrypts_with_a_generated_or_derived_key()
    {
        var salt = CryptoUtils.GenerateSalt();
        var derived = CryptoUtils.DeriveKeyFromPassword("segreto", salt, 1000);
        // Derivation is repeatable for the same password, salt and iteration count, and a new salt
        // gives a different key.
        Assert.Equal(derived, CryptoUtils.DeriveKeyFromPassword("segreto", salt, 1000));
        Assert.NotEqual(derived, CryptoUtils.DeriveKeyFromPassword("segreto", CryptoUtils.GenerateSalt(), 1000));

        var plain = Encoding.UTF8.GetBytes("documento riservato");
        foreach (var key in new[] { CryptoUtils.GenerateKey(), derived })
        {
            var sealedBytes = CryptoUtils.Encrypt(plain, key);
            Assert.Equal(plain, CryptoUtils.Decrypt(sealedBytes, key));
            // Two encryptions of the same plaintext under the same key are asserted to differ, so
            // each call adds fresh randomness.
            Assert.NotEqual(sealedBytes, CryptoUtils.Encrypt(plain, key));
        }
    }

    [Fact]
    public void Tampered_short_or_wrongly_keyed_content_throws()
    {
        var key = CryptoUtils.GenerateKey();
        var sealedBytes = CryptoUtils.Encrypt(new byte[] { 1, 2, 3 }, key);
        var tampered = (byte[])sealedBytes.Clone();
        // Flipping the low bit of the last byte must make Decrypt throw rather than return altered
        // data.
        tampered[^1] ^= 1;

        Assert.ThrowsAny<CryptographicException>(() => CryptoUtils.Decrypt(tampered, key));
        // A truncated buffer and a wrong key also throw CryptographicException instead of
        // returning bytes.
        Assert.ThrowsAny<CryptographicException>(() => CryptoUtils.Decrypt(sealedBytes[..27], key));
        Assert.ThrowsAny<CryptographicException>(() => CryptoUtils.Decrypt(sealedBytes, CryptoUtils.GenerateKey()));
    }

    [Fact]
    public void Fingerprints_are_hex_pairs_and_a_short_code()
    {
        var publicKey = Encoding.ASCII.GetBytes("public key");
        var hex = Convert.ToHexString(SHA256.HashData(publicKey));

        // ComputeFingerprint is the SHA-256 of the key as uppercase hex pairs joined by colons.
        // DeviceSignature.Fingerprint keeps only the first eight hex digits, for example
        // AB12·CD34.
        Assert.Equal(string.Join(":", hex.Chunk(2).Select(p => new string(p))), CryptoUtils.ComputeFingerprint(publicKey));
        Assert.Equal($"{hex[..4]}·{hex[4..8]}", DeviceSignature.Fingerprint(publicKey));
    }

    [Fact]
    public void Connection_request_proof_is_bound_to_the_target_the_key_and_two_minutes()
    {
        using var device = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = device.ExportSubjectPublicKeyInfo();
        // Sign returns the proof and the time it used. Verify accepts only the same target, the
        // matching public key, a non-empty proof and a time within its window.
        var (proof, time) = DeviceSignature.Sign(device, "123456789");

        Assert.True(DeviceSignature.Verify(publicKey, proof, "123456789", time));
        Assert.False(DeviceSignature.Verify(publicKey, proof, "987654321", time));
        Assert.False(DeviceSignature.Verify(other.ExportSubjectPublicKeyInfo(), proof, "123456789", time));
        Assert.False(DeviceSignature.Verify(new byte[] { 1, 2, 3 }, proof, "123456789", time));
        Assert.False(DeviceSignature.Verify(publicKey, Array.Empty<byte>(), "123456789", time));
        // A time far in the future is refused, so the window is checked in both directions.
        Assert.False(DeviceSignature.Verify(publicKey, proof, "123456789", long.MaxValue));

        // The proof is built by hand over the signed text for a time 180 seconds earlier. It is
        // correctly signed, so its refusal comes from the age check and not from a signature
        // mismatch.
        var stale = time - 180;
        var staleProof = device.SignData(Encoding.UTF8.GetBytes($"valvaren-device-request|v1|123456789|{stale}"), HashAlgorithmName.SHA256);
        Assert.False(DeviceSignature.Verify(publicKey, staleProof, "123456789", stale));
    }

    [Fact]
    public void Direct_chat_proof_is_bound_to_sender_target_message_and_text()
    {
        using var device = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = device.ExportSubjectPublicKeyInfo();
        // The signing ids are spaced and the verifying ids are not, or the other way round, and
        // the proof still verifies, so ids are normalized before they go into the signed text.
        var (proof, time) = DeviceSignature.SignDirectChat(device, "111 222 333", "444555666", "m1", "ciao");

        Assert.True(DeviceSignature.VerifyDirectChat(publicKey, proof, "111222333", "444 555 666", "m1", "ciao", time));
        Assert.False(DeviceSignature.VerifyDirectChat(publicKey, proof, "111222334", "444555666", "m1", "ciao", time));
        Assert.False(DeviceSignature.VerifyDirectChat(publicKey, proof, "111222333", "444555667", "m1", "ciao", time));
        Assert.False(DeviceSignature.VerifyDirectChat(publicKey, proof, "111222333", "444555666", "m2", "ciao", time));
        Assert.False(DeviceSignature.VerifyDirectChat(publicKey, proof, "111222333", "444555666", "m1", "ciao!", time));
        // A blank message id is refused even though everything else matches.
        Assert.False(DeviceSignature.VerifyDirectChat(publicKey, proof, "111222333", "444555666", " ", "ciao", time));
        Assert.False(DeviceSignature.VerifyDirectChat(publicKey, proof, "111222333", "444555666", "m1", "ciao", time - 180));
        // The extreme past time returns false without throwing, so computing the age does not
        // overflow into an exception.
        Assert.False(DeviceSignature.VerifyDirectChat(publicKey, proof, "111222333", "444555666", "m1", "ciao", long.MinValue));
    }

    [Fact]
    public void Signed_bytes_verify_only_unchanged_and_with_the_signing_key()
    {
        using var device = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var data = new byte[] { 1, 2, 3 };
        var proof = DeviceSignature.SignBytes(device, data);

        Assert.True(DeviceSignature.VerifyBytes(device.ExportSubjectPublicKeyInfo(), proof, data));
        Assert.False(DeviceSignature.VerifyBytes(device.ExportSubjectPublicKeyInfo(), proof, new byte[] { 1, 2, 4 }));
        // Key bytes that are not a valid public key make VerifyBytes return false rather than
        // throw.
        Assert.False(DeviceSignature.VerifyBytes(new byte[] { 0 }, proof, data));
    }

    [Fact]
    public void Both_sides_of_a_plain_exchange_derive_the_same_key()
    {
        using var host = new PeerKeyExchange();
        using var viewer = new PeerKeyExchange();

        // Each side combines its own private key with the other's public key, and both get
        // identical key bytes.
        Assert.Equal(host.DeriveSharedKey(viewer.ExportPublicKey()), viewer.DeriveSharedKey(host.ExportPublicKey()));
    }

    /// <summary>A host and a viewer whose hellos travel to each other inside envelopes.</summary>
    private (E2eSession host, E2eSession viewer) Pair(Func<byte[], (byte[] key, byte[] proof)?> hostSign,
                                                            Func<byte[], (byte[] key, byte[] proof)?> viewerSign)
    {
        E2eSession host = null, viewer = null;
        // The peer is passed as a delegate so the closure reads host or viewer only when a hello
        // is sent, after both have been assigned.
        Func<E2eHello, Task> To(Func<E2eSession> peer) => hello =>
        {
            var bytes = MessagePackSerializer.Serialize(Envelope.Create(MessageType.E2eHello, "a", "b", "s1", hello));
            var envelope = MessagePackSerializer.Deserialize<Envelope>(bytes);
            return Task.Run(() => peer().HandleHello(envelope.DeserializePayload<E2eHello>()));
        };
        host = new E2eSession(true, "s1", To(() => viewer), hostSign);
        viewer = new E2eSession(false, "s1", To(() => host), viewerSign);
        // The sessions are recorded before Start so Dispose covers them even if a later assert
        // fails.
        _sessions.AddRange(new[] { host, viewer });
        host.Start();
        viewer.Start();
        return (host, viewer);
    }

    /// <summary>
    /// With claimed given, the reported public key belongs to claimed while the signature is made
    /// with key, which yields a proof that cannot match the key it names.
    /// </summary>
    private static Func<byte[], (byte[] key, byte[] proof)?> SignWith(ECDsa key, ECDsa claimed = null)
        => data => ((claimed ?? key).ExportSubjectPublicKeyInfo(), DeviceSignature.SignBytes(key, data));

    [Fact]
    public async Task E2e_sessions_agree_learn_device_keys_and_exchange_sealed_packets()
    {
        using var hostDevice = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var viewerDevice = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var (host, viewer) = Pair(SignWith(hostDevice), SignWith(viewerDevice));
        await Task.WhenAll(host.Ready, viewer.Ready).WaitAsync(TimeSpan.FromSeconds(10));

        // Both sides must reach Encrypted and show the same safety code, two groups of four
        // digits.
        Assert.Equal((E2eState.Encrypted, E2eState.Encrypted), (host.State, viewer.State));
        Assert.Matches("^[0-9]{4} [0-9]{4}$", host.SafetyCode);
        Assert.Equal(host.SafetyCode, viewer.SafetyCode);
        // Each side learns the other's device key exactly as its SubjectPublicKeyInfo bytes.
        Assert.Equal(viewerDevice.ExportSubjectPublicKeyInfo(), host.PeerDeviceKey);
        Assert.Equal(hostDevice.ExportSubjectPublicKeyInfo(), viewer.PeerDeviceKey);

        var packet = host.Seal(MessageType.ChatMessage, new byte[] { 1, 2, 3 });
        Assert.True(viewer.TryOpen(packet, out var type, out var payload));
        Assert.Equal(MessageType.ChatMessage, type);
        Assert.Equal(new byte[] { 1, 2, 3 }, payload);
        // Sealing works in both directions, and each opened packet keeps its own message type.
        Assert.True(host.TryOpen(viewer.Seal(MessageType.ToggleMessage, new byte[] { 4 }), out type, out payload));
        Assert.Equal(MessageType.ToggleMessage, type);
        Assert.Equal(new byte[] { 4 }, payload);
    }

    [Fact]
    public async Task E2e_refuses_replayed_tampered_and_wrong_direction_packets_and_forged_device_keys()
    {
        using var hostDevice = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var claimed = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The host's proof names the wrong key and the viewer has no signer at all. The handshake
        // still reaches Ready, but neither side learns a device key.
        var (host, viewer) = Pair(SignWith(hostDevice, claimed), null);
        await Task.WhenAll(host.Ready, viewer.Ready).WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Null(viewer.PeerDeviceKey);
        Assert.Null(host.PeerDeviceKey);

        var packet = host.Seal(MessageType.FileChunk, new byte[] { 9, 9 });
        var tampered = host.Seal(MessageType.FileChunk, new byte[] { 9, 9 });
        // The second packet gets one bit flipped at offset 10, while the first stays intact for
        // the replay check.
        tampered[10] ^= 1;

        // The host cannot open its own packet, and a failed open sets type to Unknown.
        Assert.False(host.TryOpen(packet, out var type, out _));
        Assert.Equal(MessageType.Unknown, type);
        Assert.False(viewer.TryOpen(tampered, out _, out _));
        Assert.False(viewer.TryOpen(packet[..20], out _, out _));
        // The intact packet opens once even after the tampered and truncated copies failed, so
        // failed attempts do not use it up. The second attempt is a replay and is refused.
        Assert.True(viewer.TryOpen(packet, out _, out _));
        Assert.False(viewer.TryOpen(packet, out _, out _));
    }

    [Fact]
    public async Task E2e_session_whose_peer_never_answers_stays_plain_after_the_timeout()
    {
        // The send delegate discards every hello and there is no signer. Ready completes on the
        // session's own timeout, which must be shorter than the ten seconds WaitAsync allows, and
        // Seal then throws.
        using var host = new E2eSession(true, "s1", _ => Task.CompletedTask);
        host.Start();
        await host.Ready.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(E2eState.Plain, host.State);
        Assert.Throws<InvalidOperationException>(() => host.Seal(MessageType.ChatMessage, new byte[] { 1 }));
    }
}
