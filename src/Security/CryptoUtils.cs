/*
 * Provides AES-256-GCM sealing for content. Keys are either 32 random bytes or stretched from a
 * password with PBKDF2-SHA256. Encrypt packs nonce, tag and ciphertext into one buffer, and
 * Decrypt splits that buffer back apart. ComputeFingerprint hashes a public key with SHA-256 and
 * prints it as colon-separated hex pairs.
 */
using System.Security.Cryptography;
using System.Text;

namespace ValvaRen.Core.Security;

/// <summary>
/// Crittografia condivisa: AES-256-GCM per i contenuti e fingerprint
/// SHA-256 delle chiavi.
/// </summary>
public static class CryptoUtils
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int KeySize = 32;

    public static byte[] GenerateKey() => RandomNumberGenerator.GetBytes(KeySize);

    /// <summary>
    /// The same password, salt and iteration count always give the same key, so the salt from
    /// GenerateSalt has to be kept to derive that key again.
    /// </summary>
    public static byte[] DeriveKeyFromPassword(string password, byte[] salt, int iterations = 200_000)
        => Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256, KeySize);

    public static byte[] GenerateSalt() => RandomNumberGenerator.GetBytes(16);

    public static byte[] Encrypt(ReadOnlySpan<byte> plaintext, byte[] key)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var cipher = new byte[plaintext.Length];
        var tag = new byte[TagSize];
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, plaintext, cipher, tag);

        // The layout is a 12-byte nonce, a 16-byte tag, then ciphertext as long as the plaintext;
        // an empty plaintext gives 28 bytes.
        var result = new byte[NonceSize + TagSize + cipher.Length];
        Buffer.BlockCopy(nonce, 0, result, 0, NonceSize);
        Buffer.BlockCopy(tag, 0, result, NonceSize, TagSize);
        Buffer.BlockCopy(cipher, 0, result, NonceSize + TagSize, cipher.Length);
        return result;
    }

    public static byte[] Decrypt(ReadOnlySpan<byte> envelope, byte[] key)
    {
        if (envelope.Length < NonceSize + TagSize)
            throw new CryptographicException("Envelope troppo corto");

        var nonce = envelope[..NonceSize];
        var tag = envelope.Slice(NonceSize, TagSize);
        var cipher = envelope[(NonceSize + TagSize)..];

        var plain = new byte[cipher.Length];
        using var aes = new AesGcm(key, TagSize);
        // A wrong key or any changed byte fails the tag check and throws, so no plaintext is
        // returned.
        aes.Decrypt(nonce, cipher, tag, plain);
        return plain;
    }

    /// <summary>Fingerprint H(key) per la verifica anti-MITM, stampa HEX a coppie.</summary>
    public static string ComputeFingerprint(byte[] publicKey)
    {
        var hash = SHA256.HashData(publicKey);
        var sb = new StringBuilder(hash.Length * 3);
        // The 32 hash bytes give 32 hex pairs joined by 31 colons, 95 characters in all.
        for (var i = 0; i < hash.Length; i++)
        {
            if (i > 0) sb.Append(':');
            sb.AppendFormat("{0:X2}", hash[i]);
        }
        return sb.ToString();
    }
}
