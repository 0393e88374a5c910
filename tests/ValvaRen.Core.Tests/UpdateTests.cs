/*
 * Checks that update and download manifests read from JSON expose parsed versions and carry
 * signatures over their fields. One static P-256 publisher key serves every test.
 * AssertSignatureCovers signs a deserialized manifest, sends it through JSON so the signature must
 * survive serialization, and checks that a different key and a non-PEM string fail. It then
 * applies each change to its own fresh copy of the signed manifest.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ValvaRen.Core.Update;

namespace ValvaRen.Core.Tests;

public class UpdateTests
{
    private static readonly ECDsa Publisher = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private static readonly string PublicPem = Publisher.ExportSubjectPublicKeyInfoPem();

    /// <summary>Signs the manifest read from json, checks it verifies, then that each change breaks it.</summary>
    private static void AssertSignatureCovers<T>(string json, Action<T, ECDsa> sign, Func<T, string, bool> verify,
                                                 params Action<T>[] changes)
    {
        var manifest = JsonSerializer.Deserialize<T>(json);
        sign(manifest, Publisher);
        var signed = JsonSerializer.Serialize(manifest);
        // The copy read back from JSON is verified, not the object that was just signed.
        Assert.True(verify(JsonSerializer.Deserialize<T>(signed), PublicPem));

        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Assert.False(verify(manifest, stranger.ExportSubjectPublicKeyInfoPem()));
        Assert.False(verify(manifest, "not a key"));
        foreach (var change in changes)
        {
            // Each change starts from a new copy, so every field is shown to be covered by itself
            // and changes never pile up.
            var copy = JsonSerializer.Deserialize<T>(signed);
            change(copy);
            Assert.False(verify(copy, PublicPem));
        }
    }

    [Fact]
    public void Update_manifest_is_read_signed_and_verified_and_any_signed_field_change_breaks_it()
    {
        const string json = """
            {"version":"2.4.1","minimumVersion":"2.0","mandatory":true,"file":"ValvaRen-2.4.1.exe",
             "sha256":"ABCDEF01","size":1048576,"notes":"Correzioni","published":"2026-12-01","signature":""}
            """;
        var manifest = JsonSerializer.Deserialize<UpdateManifest>(json);
        Assert.Equal((new Version(2, 4, 1), new Version(2, 0)), (manifest.ParsedVersion, manifest.ParsedMinimum));
        Assert.Equal(("ValvaRen-2.4.1.exe", 1048576L, true), (manifest.File, manifest.Size, manifest.Mandatory));

        // Every field in the change list must be covered by the signature. Notes and published are
        // not changed here, so this test does not show whether they are signed.
        AssertSignatureCovers<UpdateManifest>(json, (m, key) => m.Sign(key), (m, pem) => m.VerifySignature(pem),
            m => m.Signature = "%%%", m => m.Version = "2.4.2", m => m.MinimumVersion = "1.0", m => m.Mandatory = false,
            m => m.File = "other.exe", m => m.Sha256 = "ABCDEF02", m => m.Size++);
    }

    [Fact]
    public void Download_manifest_is_read_signed_and_verified_and_names_the_file_for_its_kind()
    {
        const string json = """
            {"kind":"quick","version":"3.1","file":"ValvaRen-AssistenzaRapida.exe","sha256":"00ff",
             "size":2048,"published":"2026-12-01","signature":""}
            """;
        var manifest = JsonSerializer.Deserialize<DownloadManifest>(json);
        Assert.Equal(new Version(3, 1), manifest.ParsedVersion);
        // FileFor maps a kind to its file name: the quick kind gives the name in the JSON, setup
        // gives the setup installer, and an unknown kind gives an empty string.
        Assert.Equal(DownloadManifest.FileFor(manifest.Kind), manifest.File);
        Assert.Equal("ValvaRen-Setup.exe", DownloadManifest.FileFor("setup"));
        Assert.Equal("", DownloadManifest.FileFor("portable"));

        AssertSignatureCovers<DownloadManifest>(json, (m, key) => m.Sign(key), (m, pem) => m.VerifySignature(pem),
            m => m.Signature = "%%%", m => m.Kind = "setup", m => m.Version = "3.2", m => m.File = "x.exe", m => m.Sha256 = "00fe", m => m.Size--);
    }

    [Fact]
    public void Unparseable_versions_read_as_zero()
    {
        var update = new UpdateManifest { Version = "beta", MinimumVersion = "" };
        // Text that does not parse, an empty string or a prefixed value such as v3 reads as
        // version 0.0 instead of throwing.
        Assert.Equal((new Version(0, 0), new Version(0, 0)), (update.ParsedVersion, update.ParsedMinimum));
        Assert.Equal(new Version(0, 0), new DownloadManifest { Version = "v3" }.ParsedVersion);
    }
}
