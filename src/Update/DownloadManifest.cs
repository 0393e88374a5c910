/*
 * Describes one downloadable file as JSON and checks it with ECDSA over SHA-256. SignedPayload
 * joins kind, version, file name, lowercased hash and size with pipes. Sign stores a base64
 * signature over that line, and VerifySignature checks it against a PEM public key. FileFor maps a
 * kind to its fixed file name.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace ValvaRen.Core.Update;

/// <summary>
/// Manifest firmato dei file scaricabili dal riquadro "Download" del
/// sito. La firma è ECDSA con SHA-256.
/// </summary>
public sealed class DownloadManifest
{
    /// <summary>"setup" o "quick".</summary>
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("file")] public string File { get; set; } = "";
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("published")] public string Published { get; set; } = "";
    [JsonPropertyName("signature")] public string Signature { get; set; } = "";

    public const string KindSetup = "setup";
    public const string KindQuick = "quick";

    /// <summary>Nome fisso del file sul sito.</summary>
    public const string SetupFile = "ValvaRen-Setup.exe";
    public const string QuickFile = "ValvaRen-AssistenzaRapida.exe";

    /// <summary>
    /// Any kind other than the two constants, null included, maps to an empty string.
    /// </summary>
    public static string FileFor(string kind) => kind switch
    {
        KindSetup => SetupFile,
        KindQuick => QuickFile,
        _ => "",
    };

    /// <summary>
    /// Version text that fails to parse gives 0.0.
    /// </summary>
    [JsonIgnore]
    public Version ParsedVersion =>
        System.Version.TryParse(this.Version, out var v) ? v : new Version(0, 0);

    /// <summary>Payload firmato.</summary>
    public string SignedPayload() =>
        $"valvaren-download|{Kind}|{Version}|{File}|{Sha256.ToLowerInvariant()}|{Size}";

    public bool VerifySignature(string publicKeyPem)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKeyPem);
            // A bad PEM, invalid base64 or a mismatched signature all end as false through the
            // catch.
            var sig = Convert.FromBase64String(Signature);
            return ecdsa.VerifyData(
                Encoding.UTF8.GetBytes(SignedPayload()), sig, HashAlgorithmName.SHA256);
        }
        catch { return false; }
    }

    /// <summary>Per lo strumento di pubblicazione.</summary>
    public void Sign(ECDsa privateKey)
    {
        // Signs the same line that VerifySignature checks. Published is not part of that line, and
        // only the hash is lowercased, so changing the case of any other field breaks
        // verification.
        var sig = privateKey.SignData(
            Encoding.UTF8.GetBytes(SignedPayload()), HashAlgorithmName.SHA256);
        Signature = Convert.ToBase64String(sig);
    }
}
