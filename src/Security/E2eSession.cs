/*
 * Runs a short handshake between host and viewer through a caller-supplied send callback, then
 * seals and opens packets with a separate AES-GCM key for each direction. The host sends a hash of
 * its ephemeral key as a commit. The viewer answers with its own key, and from it the host derives
 * the keys and reveals its key. The viewer checks that reveal against the commit, derives the same
 * keys and sends a finalize. Start drives resends from a timer and HandleHello takes incoming
 * steps. Finish alone changes State and resolves Ready, falling back to Plain after four seconds.
 */
using ValvaRen.Core.Models;
using ValvaRen.Core.Protocol;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace ValvaRen.Core.Security;

/// <summary>
/// Handshake effimero E2E tra host e viewer: ECDH P-256 + HKDF e
/// AES-256-GCM. Commit-then-reveal impedisce la scelta del secondo
/// share dopo aver visto il primo; safety code pronunciabile.
/// </summary>
public sealed class E2eSession : IDisposable
{
    /// <summary>
    /// An ephemeral P-256 pair made for each session; its public part, exported once in the
    /// constructor, is both the value hashed into the commit and the share revealed later.
    /// </summary>
    private readonly ECDiffieHellman _ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
    private readonly bool _isHost;
    private readonly string _sessionId;
    private readonly Func<E2eHello, Task> _send;
    /// <summary>
    /// Optional device signer: given bytes, it returns the device public key and a proof, or null,
    /// in which case the hello goes out unsigned.
    /// </summary>
    private readonly Func<byte[], (byte[] key, byte[] proof)?> _sign;
    private readonly byte[] _myKey;
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// _gate guards the handshake fields and State, while _sealLock and _openLock each guard one
    /// cipher and its counters, so sealing and opening take different locks.
    /// </summary>
    private readonly object _gate = new();
    private readonly object _sealLock = new();
    private readonly object _openLock = new();
    private Timer _timer;
    private long _startedAt;
    private byte[] _peerCommit, _peerKey;
    private byte[] _sealAad = Array.Empty<byte>(), _openAad = Array.Empty<byte>();
    private byte[] _transcript;
    private AesGcm _sealer, _opener;
    private bool _confirmed, _disposed;
    /// <summary>Riordino/duplicazione/replay sono filtrati, non passati al client.</summary>
    private long _sendSeq, _highest;
    /// <summary>
    /// Holds the sequence numbers already accepted inside the replay window; TryOpen prunes it once
    /// it grows past twice the window.
    /// </summary>
    private readonly HashSet<long> _seen = new();
    private const int RetryMs = 400;
    private const int TimeoutMs = 4000;
    private const int TagSize = 16;
    private const int ReplayWindow = 8192;
    private const byte HelloVersion = 1;
    private const byte StepCommit = 1;
    private const byte StepViewerReveal = 2;
    private const byte StepHostReveal = 3;
    private const byte StepFinalize = 4;
    private static readonly byte[] Info = Encoding.UTF8.GetBytes("valvaren-e2e-v1");

    public E2eState State { get; private set; } = E2eState.Negotiating;
    public string SafetyCode { get; private set; }
    public event Action Changed;
    /// <summary>Risolto a stato terminale (Encrypted o Plain): niente busy-wait.</summary>
    public Task Ready => _ready.Task;
    /// <summary>Chiave del dispositivo del peer, se ha dimostrato il possesso
    /// (privato) di quella pubblica entro questa sessione. Null se non l'ha fatto.</summary>
    public byte[] PeerDeviceKey { get; private set; }

    public E2eSession(bool isHost, string sessionId, Func<E2eHello, Task> send, Func<byte[], (byte[] key, byte[] proof)?> sign = null)
    {
        _isHost = isHost;
        _sessionId = sessionId;
        _send = send;
        _sign = sign;
        _myKey = _ecdh.PublicKey.ExportSubjectPublicKeyInfo();
    }

    public void Start()
    {
        _startedAt = Environment.TickCount64;
        // The host fires at once to send its commit and the viewer waits one interval first; both
        // then repeat every 400 ms until the state leaves Negotiating.
        _timer = new Timer(_ => Tick(), null, _isHost ? 0 : RetryMs, RetryMs);
    }

    private void Tick()
    {
        E2eHello hello = null;
        var timedOut = false;
        // Under the lock, the host resends its commit (SHA-256 of its public key) until the viewer
        // key arrives, and its reveal after that; the viewer resends its key only once it has seen
        // a commit.
        lock (_gate)
        {
            if (_disposed) return;
            if (State != E2eState.Negotiating)
            {
                _timer?.Dispose();
                _timer = null;
                return;
            }
            // TickCount64 is monotonic, so wall-clock changes do not move the 4000 ms limit; once
            // past it the session ends as Plain.
            if (Environment.TickCount64 - _startedAt > TimeoutMs)
                timedOut = true;
            else if (_isHost)
                hello = _peerKey == null
                    ? Hello(StepCommit, SHA256.HashData(_myKey))
                    : HostReveal();
            else if (_peerCommit != null && _peerKey == null)
                hello = Hello(StepViewerReveal, _myKey);
        }
        // Finish and Post run outside _gate, so the send callback and the Changed handlers never
        // run while this method holds the lock.
        if (timedOut) { Finish(E2eState.Plain); return; }
        if (hello != null) Post(hello);
    }

    private static E2eHello Hello(byte step, byte[] data) =>
        new() { Version = HelloVersion, Step = step, Data = data };

    /// <summary>
    /// L'host rivela la propria chiave. La firma del dispositivo va legata
    /// alla transcript completa e al ruolo di chi firma, cosi'
    /// una chiave autentica non puo' essere rimontata su un'altra chiave effimera.
    /// </summary>
    private E2eHello HostReveal() => Signed(Hello(StepHostReveal, _myKey), "host");

    private E2eHello Signed(E2eHello h, string role)
    {
        // Signing needs the transcript, which exists only after Derive. Before that, or if the
        // signer returns null or throws, the hello goes out unsigned.
        if (_sign != null && _transcript != null)
            try
            {
                if (_sign(SignedBytes(role)) is { } signed)
                {
                    h.DeviceKey = signed.key;
                    h.DeviceProof = signed.proof;
                }
            }
            catch { }
        return h;
    }

    /// <summary>
    /// Binds the signature to the signer's role and the hex transcript hash, so a host proof cannot
    /// pass as a viewer's or be carried over to another key exchange.
    /// </summary>
    private byte[] SignedBytes(string role)
        => Encoding.UTF8.GetBytes("valvaren-e2e|v1|" + role + "|" + Convert.ToHexString(_transcript));

    private void Post(E2eHello h)
    {
        // The returned task is not awaited and exceptions are dropped; resends come only from Tick
        // while the state is still Negotiating.
        try { _ = _send(h); }
        catch { }
    }

    public void HandleHello(E2eHello h)
    {
        // Hellos with another version, and steps that arrive at the wrong role, match no case in
        // the switch and are ignored.
        if (h.Version != HelloVersion) return;
        E2eHello reply = null;
        var finished = false;
        lock (_gate)
        {
            if (_disposed) return;
            switch (h.Step)
            {
                case StepCommit when !_isHost:
                    // Only the first commit is kept. The viewer replies with its key right away
                    // instead of waiting for the timer.
                    _peerCommit ??= h.Data;
                    if (_peerKey == null) reply = Hello(StepViewerReveal, _myKey);
                    break;
                case StepViewerReveal when _isHost:
                    // The first viewer key derives the session keys. A later reveal carrying a
                    // different key is dropped, while a repeat of the same key makes the host send
                    // its reveal again.
                    if (_peerKey == null && !Derive(h.Data, _myKey, h.Data)) return;
                    if (!h.Data.AsSpan().SequenceEqual(_peerKey)) return;
                    reply = HostReveal();
                    break;
                case StepHostReveal when !_isHost:
                    // Viewer: questo dev'essere lo stesso share del commit, altrimenti
                    // chi lo ha reso ha scelto la chiave dopo aver visto la nostra.
                    if (_peerCommit == null || !SHA256.HashData(h.Data).AsSpan().SequenceEqual(_peerCommit)) return;
                    // Both sides pass the host key before the viewer key, so host and viewer hash
                    // the same transcript.
                    if (_peerKey == null && !Derive(h.Data, h.Data, _myKey)) return;
                    if (!h.Data.AsSpan().SequenceEqual(_peerKey)) return;
                    // A missing or invalid device signature leaves PeerDeviceKey null but does not
                    // stop the handshake.
                    CheckPeerSignature(h, "host");
                    reply = Signed(Hello(StepFinalize, Array.Empty<byte>()), "viewer");
                    // The viewer treats the session as encrypted as soon as it answers with its
                    // finalize.
                    finished = true;
                    break;
                case StepFinalize when _isHost:
                    // A finalize that arrives before the host has derived keys is ignored.
                    if (_sealer == null) return;
                    CheckPeerSignature(h, "viewer");
                    finished = true;
                    break;
            }
        }
        if (reply != null) Post(reply);
        if (finished) Finish(E2eState.Encrypted);
    }

    private bool Derive(byte[] peerKey, byte[] hostKey, byte[] viewerKey)
    {
        try
        {
            using var peer = ECDiffieHellman.Create();
            peer.ImportSubjectPublicKeyInfo(peerKey, out _);
            // Accettiamo solo chiavi a 256 bit.
            if (peer.KeySize != 256) return false;
            // DeriveKeyFromHash gives the SHA-256 of the raw shared secret, which is used as the
            // HKDF input key.
            var prk = _ecdh.DeriveKeyFromHash(peer.PublicKey, HashAlgorithmName.SHA256);
            var sessionIdBytes = Encoding.UTF8.GetBytes(_sessionId);
            // Cambiare qualunque elemento cambia chiave, AAD e codice vocale.
            var transcript = SHA256.HashData(sessionIdBytes.Concat(hostKey).Concat(viewerKey).ToArray());
            // The 72 bytes of HKDF output split into 32 for host-to-viewer, 32 for viewer-to-host
            // and 8 for the safety code; the transcript is the salt and the fixed label is the
            // info.
            var keyMaterial = HKDF.DeriveKey(HashAlgorithmName.SHA256, prk, 72, transcript, Info);
            var hostToViewer = keyMaterial[..32];
            var viewerToHost = keyMaterial[32..64];
            // For example, if the eight bytes leave a remainder of 4203170, codeV is 04203170 and
            // SafetyCode becomes 0420 3170.
            var tag = BinaryPrimitives.ReadUInt64BigEndian(keyMaterial.AsSpan(64, 8)) % 100_000_000UL;
            var codeV = tag.ToString("D8");
            // Each side seals with its own direction's key and opens with the other one, so the
            // host's sealer matches the viewer's opener.
            lock (_sealLock) _sealer = new AesGcm(_isHost ? hostToViewer : viewerToHost, TagSize);
            lock (_openLock) _opener = new AesGcm(_isHost ? viewerToHost : hostToViewer, TagSize);
            // Direction byte 0 marks host-to-viewer traffic and 1 marks viewer-to-host, so a
            // packet reflected back to its sender fails authentication.
            _sealAad = Aad(sessionIdBytes, (byte)(_isHost ? 0 : 1));
            _openAad = Aad(sessionIdBytes, (byte)(_isHost ? 1 : 0));
            _peerKey = peerKey;
            _transcript = transcript;
            SafetyCode = codeV[..4] + " " + codeV[4..];
            // The shared secret and the HKDF output are wiped once the AES instances hold their
            // keys.
            CryptographicOperations.ZeroMemory(prk);
            CryptographicOperations.ZeroMemory(keyMaterial);
            return true;
        }
        catch { return false; }
    }

    private static byte[] Aad(byte[] sid, byte direction)
    {
        var aad = new byte[sid.Length + 1];
        sid.CopyTo(aad, 0);
        aad[^1] = direction;
        return aad;
    }

    /// <summary>
    /// Solo la firma verificata imposta la chiave del dispositivo del peer.
    /// </summary>
    private void CheckPeerSignature(E2eHello h, string role)
    {
        // These size bounds match DeviceSignature's checks; a missing or oversized key or proof is
        // skipped without any verification.
        if (h.DeviceKey is not { Length: > 0 and < 512 } || h.DeviceProof is not { Length: > 0 and < 512 })
            return;
        if (DeviceSignature.VerifyBytes(h.DeviceKey, h.DeviceProof, SignedBytes(role)))
            PeerDeviceKey = h.DeviceKey;
    }

    /// <summary>
    /// Unica transizione di stato della sessione.
    /// </summary>
    private void Finish(E2eState state)
    {
        lock (_gate)
        {
            if (_disposed) return;
            // Encrypted is applied only once, even over an earlier Plain, and Plain only while
            // still Negotiating. Repeat calls return early, so each accepted transition raises
            // Changed once.
            if (state == E2eState.Encrypted ? _confirmed : State != E2eState.Negotiating) return;
            if (state == E2eState.Encrypted) _confirmed = true;
            State = state;
        }
        // Ready completes on the first transition; TrySetResult ignores any later ones.
        _ready.TrySetResult();
        Changed?.Invoke();
    }

    public byte[] Seal(MessageType type, byte[] payload)
    {
        var plain = new byte[1 + payload.Length];
        plain[0] = (byte)type;
        payload.CopyTo(plain, 1);
        // The packet layout is an 8-byte big-endian sequence number, then the ciphertext of the
        // type byte plus payload, then the 16-byte tag.
        var packet = new byte[8 + plain.Length + TagSize];
        Span<byte> nonce = stackalloc byte[12];
        lock (_sealLock)
        {
            if (_sealer == null) throw new InvalidOperationException("Sessione cifrata non pronta");
            // The sequence starts at 1 and rises under _sealLock, so every packet sealed with this
            // key gets a different nonce: four zero bytes followed by the sequence.
            var seq = ++_sendSeq;
            BinaryPrimitives.WriteInt64BigEndian(packet, seq);
            BinaryPrimitives.WriteInt64BigEndian(nonce[4..], seq);
            _sealer.Encrypt(nonce, plain, packet.AsSpan(8, plain.Length),
                packet.AsSpan(8 + plain.Length, TagSize), _sealAad);
        }
        return packet;
    }

    public bool TryOpen(byte[] packet, out MessageType type, out byte[] payload)
    {
        type = MessageType.Unknown;
        payload = Array.Empty<byte>();
        // 25 bytes is the minimum length: the 8-byte header, one type byte and the tag.
        if (packet.Length < 8 + 1 + TagSize) return false;
        var seq = BinaryPrimitives.ReadInt64BigEndian(packet);
        var plain = new byte[packet.Length - 8 - TagSize];
        Span<byte> nonce = stackalloc byte[12];
        BinaryPrimitives.WriteInt64BigEndian(nonce[4..], seq);
        lock (_openLock)
        {
            // Rejects sequences that are zero or negative, already seen, or too old; for example,
            // with _highest at 10000, any seq at or below 1808 is refused.
            if (_opener == null || seq <= 0 || seq <= _highest - ReplayWindow || _seen.Contains(seq)) return false;
            try { _opener.Decrypt(nonce, packet.AsSpan(8, plain.Length), packet.AsSpan(8 + plain.Length, TagSize), plain, _openAad); }
            catch (CryptographicException) { return false; }
            // The sequence is recorded only after the tag checks out, so a forged packet cannot
            // use up a genuine sequence number.
            _seen.Add(seq);
            if (seq > _highest) _highest = seq;
            // Pruning waits until the set holds more than 16384 entries, then drops those that
            // have fallen outside the window.
            if (_seen.Count > ReplayWindow * 2) _seen.RemoveWhere(s => s <= _highest - ReplayWindow);
        }
        // A packet that opens also confirms the session, which covers a host that receives data
        // before the finalize.
        Finish(E2eState.Encrypted);
        type = (MessageType)plain[0];
        payload = plain[1..];
        return true;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _timer?.Dispose();
            _timer = null;
        }
        lock (_sealLock) { _sealer?.Dispose(); _sealer = null; }
        lock (_openLock) { _opener?.Dispose(); _opener = null; }
        _ecdh.Dispose();
        // Ready is resolved on disposal so callers awaiting it do not hang; State keeps its last
        // value.
        _ready.TrySetResult();
    }
}

/// <summary>
/// Scambio di chiavi ECDH P-256 semplice.
/// </summary>
public sealed class PeerKeyExchange : IDisposable
{
    private readonly ECDiffieHellman _ecdh;

    public PeerKeyExchange()
    {
        _ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
    }

    /// <summary>Chiave pubblica ECDH da inviare all'altro peer.</summary>
    public byte[] ExportPublicKey() => _ecdh.PublicKey.ExportSubjectPublicKeyInfo();

    /// <summary>Deriva la chiave di sessione dalla chiave pubblica del peer.</summary>
    public byte[] DeriveSharedKey(byte[] peerPublicKey)
    {
        using var peer = ECDiffieHellman.Create();
        peer.ImportSubjectPublicKeyInfo(peerPublicKey, out _);
        // Unlike E2eSession, this returns the ECDH output as it is, with no HKDF step, transcript
        // or key-size check.
        return _ecdh.DeriveKeyMaterial(peer.PublicKey);
    }

    public void Dispose() => _ecdh.Dispose();
}
