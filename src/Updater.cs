/*
 * Keeps the application current from a signed JSON feed. Check fetches the feed and its detached
 * ECDSA signature and has SignatureOk verify them before Parse reads anything. It then streams the
 * named installer into a staging folder under local app data, accepting it only when its size and
 * SHA-256 match the signed values. The feed and signature are written beside the installer last,
 * so Pending can re-verify all three from disk before Install runs it. Clear wipes the staging
 * folder whenever something there fails to check out, and a per-user bucket stored in the ini
 * staggers automatic updates by the feed's rollout value.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace JumpKeys;

sealed record UpdateInfo(Version Version, string Url, long Size, string Sha256, string MinWindows, int Rollout, string[] Notes);

internal static class Updater
{
    public const string DefaultUrl = "https://downloads.example/jumpkeys/update.json";
    public const string WhatsNewUrl = "https://downloads.example/jumpkeys/?utm_source=jumpkeys&utm_medium=update#new";

    /// <summary>The public half of the ES256 key that signs update.json.</summary>
    const string PublicKey = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEFkaQvqgmlWJrqRoas+s58PuD7MMc\n6WLFFoQzzvbXR5kU2+Ko3BohjY2HvRn4wnSQDzh3p+nG8FS2tsoSjHJ2Yg==\n-----END PUBLIC KEY-----";

    public enum Result { Off, UpToDate, NotYet, TooOld, Ready, Failed }

    [StructLayout(LayoutKind.Sequential)]
    struct LASTINPUTINFO { public uint cbSize; public uint dwTime; }
    [DllImport("user32.dll")] static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

    public static Version Current
    {
        get
        {
            Version v = typeof(Updater).Assembly.GetName().Version ?? new Version(0, 0, 0);
            // Revision is dropped and a missing Build becomes 0, so 1.2 compares equal to 1.2.0
            // everywhere here; Parse trims feed versions the same way.
            return new Version(v.Major, v.Minor, Math.Max(0, v.Build));
        }
    }

    /// <summary>What's shown wherever a version is shown: Major.Minor, with " alpha" while the Major is 0.</summary>
    public static string Display => $"JumpKeys {Current.Major}.{Current.Minor}" + (Current.Major == 0 ? " alpha" : "");

    public static string FailedMarker => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JumpKeys", "update-failed.txt");

    /// <summary>
    /// Example: 1.2.0 shows as 1.2, while 1.2.3 shows as 1.2.3.
    /// </summary>
    public static string Short(Version v) => v.Build > 0 ? $"{v.Major}.{v.Minor}.{v.Build}" : $"{v.Major}.{v.Minor}";

    /// <summary>
    /// Staging directory for update.json, update.sig, the installer and download.part; Clear
    /// deletes it recursively.
    /// </summary>
    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JumpKeys", "updates");

    public static string UserAgent => $"JumpKeys/{Current} (Windows {Environment.OSVersion.Version})";

    /// <summary>Checked against the PEM above unless the caller passes another - a raw 64-byte signature, or DER, or base64 of either.</summary>
    public static bool SignatureOk(byte[] json, byte[] sig, string? publicKeyPem = null)
    {
        try
        {
            // A key that fails to load throws, and the catch below turns that into a failed check.
            var key = (Org.BouncyCastle.Crypto.AsymmetricKeyParameter)new Org.BouncyCastle.OpenSsl.PemReader(new StringReader(publicKeyPem ?? PublicKey)).ReadObject();
            string text = Encoding.ASCII.GetString(sig).Trim();
            // A signature that is all base64 characters after trimming is decoded; binary bytes
            // outside that set, or text that fails to decode, are used as given.
            if (text.Length > 0 && text.All(c => char.IsLetterOrDigit(c) || c is '+' or '/' or '='))
            {
                try { sig = Convert.FromBase64String(text); } catch (FormatException) { }
            }
            // Exactly 64 bytes is read as the fixed r-then-s form, and any other length as DER;
            // both hash the JSON with SHA-256.
            var verifier = Org.BouncyCastle.Security.SignerUtilities.GetSigner(sig.Length == 64 ? "SHA-256withPLAIN-ECDSA" : "SHA-256withECDSA");
            verifier.Init(false, key);
            verifier.BlockUpdate(json, 0, json.Length);
            return verifier.VerifySignature(sig);
        }
        catch { return false; }
    }

    /// <summary>null for anything that isn't a sensible JumpKeys update file.</summary>
    public static UpdateInfo? Parse(byte[] json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement r = doc.RootElement;
            // Missing or non-string properties read as empty text, which then fails the product,
            // version or url checks.
            string S(string n) => r.TryGetProperty(n, out JsonElement e) && e.ValueKind == JsonValueKind.String ? e.GetString()! : "";
            if (!S("product").Equals("JumpKeys", StringComparison.OrdinalIgnoreCase)) return null;
            if (!Version.TryParse(S("version"), out Version? v)) return null;
            // A missing size becomes 0 and is rejected below, because the download is checked
            // against an exact length.
            long size = r.TryGetProperty("size", out JsonElement se) && se.TryGetInt64(out long sv) ? sv : 0;
            // Rollout defaults to 100, which every bucket from 0 to 99 is below, so a feed without
            // it reaches everyone.
            int rollout = r.TryGetProperty("rollout", out JsonElement re) && re.TryGetInt32(out int rv) ? rv : 100;
            string[] notes = r.TryGetProperty("notes", out JsonElement ne) && ne.ValueKind == JsonValueKind.Array
                ? ne.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!).ToArray()
                : [];
            string url = S("url");
            string sha = S("sha256").ToLowerInvariant();
            // Only https links, a positive size and a 64-character hash (32 bytes in hex) pass.
            if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || size <= 0 || sha.Length != 64) return null;
            return new UpdateInfo(new Version(v.Major, v.Minor, Math.Max(0, v.Build)), url, size, sha, S("min_windows"), rollout, notes);
        }
        catch { return null; }
    }

    /// <summary>
    /// An empty or unparseable minimum allows any Windows; otherwise the running OS version must be
    /// at least that value.
    /// </summary>
    public static bool WindowsOk(UpdateInfo u)
        => u.MinWindows.Length == 0 || !Version.TryParse(u.MinWindows, out Version? min) || Environment.OSVersion.Version >= min;

    public static string Sha256Of(string path)
    {
        using FileStream fs = File.OpenRead(path);
        // Lowercase hex, the same form Parse stores, so plain string equality compares them.
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }

    /// <summary>A staged, verified, newer installer, with the path it lies at.</summary>
    public static (UpdateInfo Info, string Path)? Pending()
    {
        try
        {
            string json = Path.Combine(Folder, "update.json"), sig = Path.Combine(Folder, "update.sig");
            if (!File.Exists(json) || !File.Exists(sig)) return null;
            byte[] jb = File.ReadAllBytes(json);
            // Parse runs only after the stored signature checks out.
            UpdateInfo? u = SignatureOk(jb, File.ReadAllBytes(sig)) ? Parse(jb) : null;
            string setup = u is null ? "" : Path.Combine(Folder, SetupName(u.Version));
            // Any mismatch, including a staged version that is no longer newer than the running
            // one, wipes the whole staging folder.
            if (u is null || u.Version <= Current || !File.Exists(setup) || new FileInfo(setup).Length != u.Size || Sha256Of(setup) != u.Sha256)
            {
                Clear();
                return null;
            }
            return (u, setup);
        }
        catch { return null; }
    }

    public static string SetupName(Version v) => $"JumpKeys-Setup-{v}.exe";

    public static void Clear()
    {
        try { if (Directory.Exists(Folder)) Directory.Delete(Folder, true); } catch { }
    }

    /// <summary>Checks the signed update file and stages a new installer if there is one.</summary>
    public static async Task<(Result Result, UpdateInfo? Info, string Error)> Check(string iniPath, bool manual)
    {
        // An empty or absent Url key falls back to DefaultUrl.
        string url = Ini.Load(iniPath).Get("Update", "Url", "");
        if (url.Length == 0) url = DefaultUrl;
        // Example: …/update.json becomes …/update.sig, and a URL without .json just gets .sig
        // appended.
        string sigUrl = url.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? url[..^".json".Length] + ".sig" : url + ".sig";
        try
        {
            using HttpClient http = new();
            http.Timeout = TimeSpan.FromSeconds(30);
            http.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
            byte[] json = await http.GetByteArrayAsync(url);
            byte[] sig = await http.GetByteArrayAsync(sigUrl);
            if (!SignatureOk(json, sig)) return (Result.Failed, null, "the update file's signature is wrong");
            UpdateInfo? u = Parse(json);
            if (u is null) return (Result.Failed, null, "the update file could not be read");
            if (u.Version <= Current) return (Result.UpToDate, u, "");
            if (!WindowsOk(u)) return (Result.TooOld, u, "needs Windows " + u.MinWindows + " or newer");
            // Manual checks skip this gate; automatic ones proceed only when the bucket is below
            // Rollout, so bucket 30 waits while Rollout is 25.
            if (!manual && Bucket(iniPath) >= u.Rollout) return (Result.NotYet, u, "");
            // An installer of this version that is already staged and verified is reused without
            // downloading.
            if (Pending() is { } p && p.Info.Version == u.Version) return (Result.Ready, u, "");
            // Any older staged installer is removed before the new download starts.
            Clear();
            Directory.CreateDirectory(Folder);
            string part = Path.Combine(Folder, "download.part");
            // Reading headers first lets the Content-Length be checked before the body is read.
            using (HttpResponseMessage resp = await http.GetAsync(u.Url, HttpCompletionOption.ResponseHeadersRead))
            {
                resp.EnsureSuccessStatusCode();
                if (resp.Content.Headers.ContentLength is { } cl && cl != u.Size) throw new Exception("the download has the wrong size");
                using FileStream to = File.Create(part);
                using Stream from = await resp.Content.ReadAsStreamAsync();
                byte[] buf = new byte[81920];
                long total = 0;
                // The running total stops an oversized body as soon as it passes the signed size,
                // before the excess is written.
                for (int n; (n = await from.ReadAsync(buf)) > 0;)
                {
                    total += n;
                    if (total > u.Size) throw new Exception("the download is too big");
                    await to.WriteAsync(buf.AsMemory(0, n));
                }
            }
            // A short body, or one sent without Content-Length, gets past the loop, so the length
            // and hash are checked on disk.
            if (new FileInfo(part).Length != u.Size) throw new Exception("the download has the wrong size");
            if (Sha256Of(part) != u.Sha256) throw new Exception("the download's SHA-256 doesn't match");
            // The installer is moved into place before the feed and signature are written, so
            // Pending sees a complete set only after the download is done.
            File.Move(part, Path.Combine(Folder, SetupName(u.Version)));
            File.WriteAllBytes(Path.Combine(Folder, "update.json"), json);
            File.WriteAllBytes(Path.Combine(Folder, "update.sig"), sig);
            return Pending() is not null ? (Result.Ready, u, "") : (Result.Failed, u, "the download did not check out");
        }
        catch (Exception ex)
        {
            // A verified installer staged by an earlier check stays; a part download is removed.
            if (Pending() is null) Clear();
            // Network errors and timeouts share one message; other exceptions keep their own.
            return (Result.Failed, null, ex is HttpRequestException or TaskCanceledException ? "could not reach the update server" : ex.Message);
        }
    }

    /// <summary>The user's 0-99 rollout slot, kept in the ini.</summary>
    public static int Bucket(string iniPath)
    {
        // -1 stands for a missing key; any stored value outside 0-99 is also replaced.
        int v = Ini.Load(iniPath).GetInt("Update", "Bucket", -1);
        if (v is >= 0 and <= 99) return v;
        v = Random.Shared.Next(100);
        // If saving fails, the drawn slot still applies to this call, but a different one may be
        // drawn next time.
        try { Ini.Set(iniPath, "Update", "Bucket", v.ToString()); } catch { }
        return v;
    }

    /// <summary>Starts the staged installer silently and notes the version it was started from.</summary>
    public static bool Install(string iniPath)
    {
        // Only an installer that Pending still verifies is started.
        if (Pending() is not { } p) return false;
        try
        {
            // Written before the process starts, so the ini holds the version the update was
            // launched from.
            Ini.Set(iniPath, "Update", "From", Current.ToString());
            // The switches ask for a silent run with no message boxes and no restart, closing
            // running applications.
            Process.Start(new ProcessStartInfo(p.Path, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS") { UseShellExecute = true, WorkingDirectory = Folder });
            return true;
        }
        catch { return false; }
    }

    public static TimeSpan Idle
    {
        get
        {
            LASTINPUTINFO i = new() { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
            // Both values are millisecond tick counts, and uint subtraction stays correct across
            // wraparound: now 5 and last input 4294967291 give 10 ms. If the call fails, idle time
            // reads as zero.
            return GetLastInputInfo(ref i) ? TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - i.dwTime)) : TimeSpan.Zero;
        }
    }
}
