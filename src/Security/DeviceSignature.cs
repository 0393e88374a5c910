using System.Security.Cryptography;
using System.Text;

namespace ValvaRen.Core.Security;

/// <summary>
/// La password a 9 cifre è una via d'ingresso, non una prova d'identità:
/// chi la conosce può bussare. Per dimostrare di essere davvero il PC a
/// cui quel codice appartiene, ogni richiesta di connessione porta una
/// firma fatta con la chiave del dispositivo, su dati che non può
/// riutilizzare ad altri.
///
/// Deliberatamente limitata a 2 minuti: una firma intercettata non serve
/// a nessuno dopo pochissimo.
/// </summary>
public static class DeviceSignature
{
    public static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(2);

    private static byte[] Payload(string targetPeerId, long unixSeconds)
        => Encoding.UTF8.GetBytes($"valvaren-device-request|v1|{targetPeerId}|{unixSeconds}");

    /// <summary>Firma una richiesta diretta a targetPeerId.</summary>
    public static (byte[] proof, long time) Sign(ECDsa key, string targetPeerId)
    {
        var time = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var proof = key.SignData(Payload(targetPeerId, time), HashAlgorithmName.SHA256);
        return (proof, time);
    }

    /// <summary>
    /// True se la richiesta è davvero di chi possiede publicKey e la prova è
    /// recente. La prova lega SEMPRE anche il destinatario: una richiesta
    /// intercettata e rigirata a un altro PC non passa.
    /// </summary>
    public static bool Verify(byte[] publicKey, byte[] proof, string myPeerId, long time)
    {
        if (publicKey is not { Length: > 0 and < 512 }
            || proof is not { Length: > 0 and < 512 })
            return false;
        try
        {
            // Una prova vecchia non vale.
            var age = DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeSeconds(time);
            if (age.Duration() > MaxAge) return false;
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(publicKey, out _);
            return ecdsa.KeySize == 256
                && ecdsa.VerifyData(Payload(myPeerId, time), proof, HashAlgorithmName.SHA256);
        }
        catch { return false; }
    }

    /// <summary>
    /// La chat punto-punto deve essere autenticata come le richieste di accesso:
    /// il codice stabile del PC non basta per dimostrarne l'identità. Payload
    /// firmato con la chiave del dispositivo, legato al mittente E al
    /// destinatario del messaggio, che va rifiutato se il timestamp
    /// è troppo vecchio (vedi <see cref="MaxAge"/>). Una firma riusata per
    /// "rispedire" un vecchio messaggio fuori dalla finestra non vale.
    /// </summary>
    private static byte[] DirectChatPayload(string fromPeerId, string targetPeerId, string messageId, string text, long unixSeconds)
        => Encoding.UTF8.GetBytes($"valvaren-direct-chat|v1|{PeerId.Normalize(fromPeerId)}|{PeerId.Normalize(targetPeerId)}|{messageId}|{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))}|{unixSeconds}");

    public static (byte[] proof, long time) SignDirectChat(ECDsa key, string fromPeerId, string targetPeerId, string messageId, string text)
    {
        var time = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return (key.SignData(DirectChatPayload(fromPeerId, targetPeerId, messageId, text, time), HashAlgorithmName.SHA256), time);
    }

    public static bool VerifyDirectChat(byte[] publicKey, byte[] proof, string fromPeerId, string myPeerId, string messageId, string text, long time)
    {
        if (publicKey is not { Length: > 0 and < 512 } || proof is not { Length: > 0 and < 512 }) return false;
        if (String.IsNullOrWhiteSpace(messageId)) return false;
        try
        {
            var age = DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeSeconds(time);
            if (age.Duration() > MaxAge) return false;
            using var ecdsa = ECDsa.Create(); ecdsa.ImportSubjectPublicKeyInfo(publicKey, out _); return ecdsa.KeySize == 256 && ecdsa.VerifyData(DirectChatPayload(fromPeerId, myPeerId, messageId, text, time), proof, HashAlgorithmName.SHA256);
        }
        catch { return false; }
    }

    /// <summary>Firma generica.</summary>
    public static byte[] SignBytes(ECDsa key, byte[] data)
        => key.SignData(data, HashAlgorithmName.SHA256);

    public static bool VerifyBytes(byte[] publicKey, byte[] proof, byte[] data)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(publicKey, out _);
            return ecdsa.KeySize == 256 && ecdsa.VerifyData(data, proof, HashAlgorithmName.SHA256);
        }
        catch { return false; }
    }

    /// <summary>Fingerprint corto leggibile ad alta voce per la verifica.</summary>
    public static string Fingerprint(byte[] publicKey)
    {
        var h = SHA256.HashData(publicKey);
        return $"{h[0]:X2}{h[1]:X2}·{h[2]:X2}{h[3]:X2}";
    }
}
