/*
 * Checks the editor's update path against a local Python server process: the version check,
 * fetching and parsing the manifest, staging a downloaded package, and refusing manifests and ZIPs
 * that break the rules. The class fixture starts two servers, one serving the built exe one
 * revision up and one whose ZIP no longer matches its signed manifest, and each test reads their
 * manifest addresses. The check test points UpdateDialog's private static ManifestAddress at the
 * first server and restores the old value in a finally block. Other private members are reached
 * with reflection or Ui.Call.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using MirScriptEditor;
using Xunit;

public class UpdateTests : IClassFixture<UpdateTests.StandIn>
{
    /// <summary>stubs/update_server.py on free ports, serving the built exe one revision up, once as
    /// signed and once with a changed ZIP (--tamper zip).</summary>
    public sealed class StandIn : IDisposable
    {
        /// <summary>
        /// Manifest URLs read from each server's startup output; both are set once, in the
        /// constructor.
        /// </summary>
        public readonly string Address, TamperedZipAddress;
        readonly Process server, tampered;

        /// <summary>
        /// xUnit builds one instance for the whole class through IClassFixture, so both server
        /// processes start once and are shared by every test here.
        /// </summary>
        public StandIn()
        {
            server = Serve("", out Address);
            tampered = Serve(" --tamper zip", out TamperedZipAddress);
        }

        /// <summary>
        /// Starts python3 and blocks on its stdout, skipping lines until one contains "manifest";
        /// the address is that line from its first "http" onward.
        /// </summary>
        static Process Serve(string options, out string address)
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            // The script path is relative to a working directory four levels above the build
            // output, while the exe path is made absolute, so the server serves the exe that was
            // just built.
            Process server = Process.Start(new ProcessStartInfo("python3", "stubs/update_server.py \"" + Path.Combine(bin, "MirScriptEditor.exe")
                + "\" --notes 本地测试更新 --version-bump --port 0" + options)
            {
                WorkingDirectory = Path.GetFullPath(Path.Combine(bin, "../../../..")),
                UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8, RedirectStandardError = true
            });
            // Reading stderr asynchronously keeps that pipe drained while stdout is read line by
            // line below.
            server.BeginErrorReadLine(); // its request log
            string line;
            while ((line = server.StandardOutput.ReadLine()) != null && !line.Contains("manifest")) { }
            address = line.Substring(line.IndexOf("http"));
            return server;
        }

        /// <summary>
        /// Both processes are killed and disposed once the class's tests have finished.
        /// </summary>
        public void Dispose() { foreach (Process p in new[] { server, tampered }) { p.Kill(); p.Dispose(); } }
    }

    readonly StandIn standIn;
    public UpdateTests(StandIn standIn) { this.standIn = standIn; }

    /// <summary>
    /// Looked up once; it is a private static field, so GetValue and SetValue take null as the
    /// instance.
    /// </summary>
    static readonly FieldInfo ManifestAddress = typeof(UpdateDialog).GetField("ManifestAddress", BindingFlags.NonPublic | BindingFlags.Static);

    [Fact]
    public void CheckFindsTheTrustedNewerVersion()
    {
        var updates = new UpdateDialog.UpdateState();
        int changes = 0;
        updates.Changed += delegate { changes++; };
        object old = ManifestAddress.GetValue(null);
        ManifestAddress.SetValue(null, standIn.Address);
        // CheckAsync runs on a pool thread, and Wait gives up after 20 seconds, so a server that
        // never answers fails the assertion instead of hanging the test.
        try { Assert.True(Task.Run(() => updates.CheckAsync()).Wait(20000)); }
        finally { ManifestAddress.SetValue(null, old); }
        Version v = UpdateDialog.CurrentVersion;
        Assert.Equal(new Version(v.Major, v.Minor, v.Build, v.Revision + 1), updates.Latest.Version);
        Assert.True(updates.HasUpdate && updates.Trusted && !updates.Checking);
        Assert.Equal("发现新版本：" + updates.Latest.Version, updates.Message);
        Assert.Equal("本地测试更新", updates.Latest.Notes);
        Assert.Equal(2, changes);
    }

    static UpdateDialog.Manifest Fetch(string address)
    {
        // FetchManifest is private and static; passing the Type makes Ui.Call invoke it with a
        // null instance, picking the overload that takes one argument.
        return (UpdateDialog.Manifest)Ui.Call(typeof(UpdateDialog), "FetchManifest", new Uri(address));
    }

    /// <summary>What 下载并更新 runs: the stage is private to this user; a changed ZIP leaves none.</summary>
    [Fact]
    public void DownloadStagesTheSignedPackageAndRefusesAChangedOne()
    {
        UpdateDialog.Manifest manifest = Fetch(standIn.Address);
        Assert.True(UpdatePackage.IsTrusted(manifest));
        // Changing only the notes in the raw JSON must make IsTrusted false, so the notes are
        // covered by the signature.
        Assert.False(UpdatePackage.IsTrusted(UpdateDialog.ParseManifest(manifest.RawJson.Replace("本地测试更新", "本地测试更新!"))));

        // Staging folders named .mir-update-* are looked for next to the running executable; none
        // may remain after the package is disposed.
        string installDir = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
        using (UpdatePackage stage = UpdatePackage.Download(manifest))
        {
            Assert.Equal(new[] { "manifest.json", "package.zip", "payload.exe" },
                Array.ConvertAll(Directory.GetFiles(stage.DirectoryPath), Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            // stat -c %a prints the folder's octal mode; 700 means only the owning user can read,
            // write or enter it.
            Process stat = Process.Start(new ProcessStartInfo("stat", "-c %a \"" + stage.DirectoryPath + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            Assert.Equal("700", stat.StandardOutput.ReadToEnd().Trim());
        }
        Assert.Empty(Directory.GetDirectories(installDir, ".mir-update-*"));

        // The altered server's manifest still fetches, but Download compares the ZIP's SHA-256
        // with the signed value and throws, leaving no staging folder behind.
        InvalidDataException refused = Assert.Throws<InvalidDataException>(() => UpdatePackage.Download(Fetch(standIn.TamperedZipAddress)));
        Assert.Equal("ZIP 的 SHA-256 与已签名的清单不一致。", refused.Message);
        Assert.Empty(Directory.GetDirectories(installDir, ".mir-update-*"));
    }

    /// <summary>
    /// Builds a manifest JSON by string concatenation with valid defaults, so each case changes one
    /// field; the default "ab" becomes 64 'a' characters, while any other sha, such as "abc", is
    /// passed through unchanged.
    /// </summary>
    static string Json(string version = "9.0.0.0", string url = "http://127.0.0.1/u.zip", string sha = "ab", string notes = "n")
    {
        if (sha == "ab") sha = new string('a', 64);
        return "{\"version\":\"" + version + "\",\"url\":\"" + url + "\",\"sha256\":\"" + sha + "\",\"notes\":\"" + notes + "\"}";
    }

    [Fact]
    public void ManifestOutsideTheLimitsIsRefused()
    {
        // The hash comes back upper-case: 64 'a' characters parse to 64 'A' characters.
        Assert.Equal(new string('A', 64), UpdateDialog.ParseManifest(Json()).Sha256);
        // Each of these must throw FormatException: a three-part version, a non-ZIP file, an ftp
        // scheme, user info in the URL, a three-character hash and 4001 characters of notes.
        foreach (string json in new[] { Json(version: "9.0.0"), Json(url: "http://127.0.0.1/u.exe"), Json(url: "ftp://127.0.0.1/u.zip"),
            Json(url: "http://me@127.0.0.1/u.zip"), Json(sha: "abc"), Json(notes: new string('n', 4001)) })
            Assert.Throws<FormatException>(() => UpdateDialog.ParseManifest(json));
        // Notes of 33000 characters are refused with ArgumentException or a type derived from it,
        // which ThrowsAny accepts, rather than with FormatException.
        Assert.ThrowsAny<ArgumentException>(() => UpdateDialog.ParseManifest(Json(notes: new string('n', 33000))));
    }
}
