/*
 * Tests the self-updater: signature checking of the update description, parsing with sanity limits
 * on its fields, the Windows-version and rollout-bucket checks, clearing a staging folder that
 * does not verify, and a full Check against a local web server. A fresh P-256 key pair made with
 * BouncyCastle signs the test JSON, so the program's own key never matches it and the tests can
 * tell which key SignatureOk used.
 */
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace JumpKeys.Tests;

public class UpdaterTests
{
    /// <summary>
    /// Made once when the class loads; every signature and the PEM below come from this pair.
    /// </summary>
    static readonly AsymmetricCipherKeyPair Key = MakeKey();

    static AsymmetricCipherKeyPair MakeKey()
    {
        var g = new ECKeyPairGenerator();
        g.Init(new ECKeyGenerationParameters(Org.BouncyCastle.Asn1.X9.ECNamedCurveTable.GetOid("P-256"), new SecureRandom()));
        return g.GenerateKeyPair();
    }

    static string Pem()
    {
        var w = new StringWriter();
        new Org.BouncyCastle.OpenSsl.PemWriter(w).WriteObject(Key.Public);
        return w.ToString();
    }

    static byte[] Sign(byte[] data, string algorithm)
    {
        var s = SignerUtilities.GetSigner(algorithm);
        s.Init(true, Key.Private);
        s.BlockUpdate(data, 0, data.Length);
        return s.GenerateSignature();
    }

    /// <summary>
    /// Builds the update JSON by hand; the default sha is 64 upper-case A characters, the length of
    /// a hex SHA-256.
    /// </summary>
    static byte[] Json(string version = "9.1", string url = "https://example.org/s.exe", long size = 10, string sha = "", string extra = "") =>
        Encoding.UTF8.GetBytes($"{{\"product\":\"JumpKeys\",\"version\":\"{version}\",\"url\":\"{url}\",\"size\":{size},\"sha256\":\"{(sha.Length > 0 ? sha : new string('A', 64))}\"{extra}}}");

    [Fact]
    public void SignatureOkTakesOnlyTheGivenKey()
    {
        byte[] json = Json();
        // PLAIN-ECDSA gives r and s side by side, 64 bytes for P-256, while ECDSA gives DER;
        // SignatureOk accepts both, and also Base64 text with a trailing newline.
        byte[] raw = Sign(json, "SHA-256withPLAIN-ECDSA"), der = Sign(json, "SHA-256withECDSA");
        Assert.Equal(64, raw.Length);
        Assert.True(Updater.SignatureOk(json, raw, Pem()));
        Assert.True(Updater.SignatureOk(json, der, Pem()));
        Assert.True(Updater.SignatureOk(json, Encoding.ASCII.GetBytes(Convert.ToBase64String(der) + "\n"), Pem()));
        // Changing one field of the JSON breaks the signature.
        Assert.False(Updater.SignatureOk(Json("9.2"), raw, Pem()));
        // The program's own key did not sign this.
        Assert.False(Updater.SignatureOk(json, raw));
    }

    [Fact]
    public void ParseKeepsOnlySensibleUpdateFiles()
    {
        // Non-string notes are dropped, a missing rollout becomes 100, and the two-part version
        // gets a zero build.
        var u = Updater.Parse(Json("1.2", extra: ",\"notes\":[\"a\",3],\"min_windows\":\"10.0\""))!;
        Assert.Equal(new Version(1, 2, 0), u.Version);
        Assert.Equal((100, "10.0"), (u.Rollout, u.MinWindows));
        Assert.Equal(["a"], u.Notes);
        // The hash is lower-cased.
        Assert.Equal("aaaa", u.Sha256[..4]);
        Assert.Equal(30, Updater.Parse(Json(extra: ",\"rollout\":30"))!.Rollout);
        // An http URL, zero size, a hash not 64 long, another product or text that is not JSON
        // each make Parse return null.
        Assert.Null(Updater.Parse(Json(url: "http://example.org/s.exe")));
        Assert.Null(Updater.Parse(Json(size: 0)));
        Assert.Null(Updater.Parse(Json(sha: "abc")));
        Assert.Null(Updater.Parse(Encoding.UTF8.GetBytes("{\"product\":\"Other\",\"version\":\"1.0\"}")));
        Assert.Null(Updater.Parse(Encoding.UTF8.GetBytes("not json")));
    }

    [Fact]
    public void WindowsOkAndBucket()
    {
        var u = Updater.Parse(Json())!;
        Assert.True(Updater.WindowsOk(u));
        // A MinWindows above the running system fails, but an unparseable one does not block.
        Assert.False(Updater.WindowsOk(u with { MinWindows = "999.0" }));
        Assert.True(Updater.WindowsOk(u with { MinWindows = "junk" }));
        string ini = Temp.Ini("[Update]", "Bucket=120");
        // A stored bucket outside 0 to 99 is replaced by one in range and written back; a valid
        // one is used as it is.
        int b = Updater.Bucket(ini);
        Assert.InRange(b, 0, 99);
        Assert.Equal(b.ToString(), JumpKeys.Ini.Load(ini).Get("Update", "Bucket"));
        Assert.Equal(7, Updater.Bucket(Temp.Ini("[Update]", "Bucket=7")));
    }

    [Fact]
    public void PendingClearsAnAlteredStagingFolder()
    {
        Directory.CreateDirectory(Updater.Folder);
        byte[] json = Json();
        File.WriteAllBytes(Path.Combine(Updater.Folder, "update.json"), json);
        File.WriteAllBytes(Path.Combine(Updater.Folder, "update.sig"), Sign(json, "SHA-256withPLAIN-ECDSA"));
        File.WriteAllBytes(Path.Combine(Updater.Folder, Updater.SetupName(new Version(9, 1, 0))), new byte[10]);
        // These files carry the test key's signature, not the program's, so Pending rejects them
        // and deletes the whole folder.
        Assert.Null(Updater.Pending());
        Assert.False(Directory.Exists(Updater.Folder));
    }

    [Fact]
    public async Task CheckRefusesAnUpdateSignedByAnotherKey()
    {
        byte[] json = Json();
        // Web.Serve hosts the JSON and its signature under a local root URL.
        var (http, root) = Web.Serve(new() { ["/update.json"] = json, ["/update.sig"] = Sign(json, "SHA-256withPLAIN-ECDSA") });
        string ini = Temp.Ini("[Update]", $"Url={root}update.json");
        var (result, info, error) = await Updater.Check(ini, manual: true);
        Assert.Equal(Updater.Result.Failed, result);
        Assert.Null(info);
        // The signature fails against the program's key, and nothing is left staged.
        Assert.Equal("the update file's signature is wrong", error);
        Assert.Null(Updater.Pending());
        Assert.False(File.Exists(Path.Combine(Updater.Folder, "update.json")));
        http.Stop();
        // Once the server stops, Check reports the connection error instead.
        Assert.Equal("could not reach the update server", (await Updater.Check(ini, manual: true)).Error);
    }
}
