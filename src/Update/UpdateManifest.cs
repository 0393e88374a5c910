using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace ValvaRen.Core.Update;

/// <summary>
/// Manifest di aggiornamento, firmato con ECDSA (SHA-256): il client
/// verifica la firma con la chiave pubblica.
/// </summary>
public sealed class UpdateManifest
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    /// <summary>Versione sotto la quale l'aggiornamento è obbligatorio.</summary>
    [JsonPropertyName("minimumVersion")] public string MinimumVersion { get; set; } = "";
    [JsonPropertyName("mandatory")] public bool Mandatory { get; set; }
    [JsonPropertyName("file")] public string File { get; set; } = "";
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("notes")] public string Notes { get; set; } = "";
    [JsonPropertyName("published")] public string Published { get; set; } = "";
    /// <summary>Firma ECDSA (SHA-256) della riga firmata, base64.</summary>
    [JsonPropertyName("signature")] public string Signature { get; set; } = "";

    [JsonIgnore] public Version ParsedVersion =>
        System.Version.TryParse(this.Version, out var v) ? v : new Version(0, 0);
    [JsonIgnore] public Version ParsedMinimum =>
        System.Version.TryParse(MinimumVersion, out var v) ? v : new Version(0, 0);

    /// <summary>Riga esatta su cui calcolare/verificare la firma.</summary>
    public string SignedPayload() =>
        $"valvaren-update|{Version}|{MinimumVersion}|{(Mandatory ? 1 : 0)}|{File}|{Sha256.ToLowerInvariant()}|{Size}";

    public bool VerifySignature(string publicKeyPem)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKeyPem);
            var sig = Convert.FromBase64String(Signature);
            return ecdsa.VerifyData(
                Encoding.UTF8.GetBytes(SignedPayload()), sig, HashAlgorithmName.SHA256);
        }
        catch { return false; }
    }

    /// <summary>Per lo strumento di pubblicazione.</summary>
    public void Sign(ECDsa privateKey)
    {
        var sig = privateKey.SignData(
            Encoding.UTF8.GetBytes(SignedPayload()), HashAlgorithmName.SHA256);
        Signature = Convert.ToBase64String(sig);
    }
}
