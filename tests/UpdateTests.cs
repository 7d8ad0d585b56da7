using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using MirScriptEditor;
using Xunit;

public class UpdateTests : IClassFixture<UpdateTests.StandIn>
{
    /// <summary>stubs/update_server.py on a free port, serving the built exe one revision up.</summary>
    public sealed class StandIn : IDisposable
    {
        public readonly string Address;
        readonly Process server;

        public StandIn()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            server = Process.Start(new ProcessStartInfo("python3", "stubs/update_server.py \"" + Path.Combine(bin, "MirScriptEditor.exe")
                + "\" --notes 本地测试更新 --version-bump --port 0")
            {
                WorkingDirectory = Path.GetFullPath(Path.Combine(bin, "../../../..")),
                UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8, RedirectStandardError = true
            });
            server.BeginErrorReadLine(); // its request log
            string line;
            while ((line = server.StandardOutput.ReadLine()) != null && !line.Contains("manifest")) { }
            Address = line.Substring(line.IndexOf("http"));
        }

        public void Dispose() { server.Kill(); server.Dispose(); }
    }

    readonly StandIn standIn;
    public UpdateTests(StandIn standIn) { this.standIn = standIn; }

    static readonly FieldInfo ManifestAddress = typeof(UpdateDialog).GetField("ManifestAddress", BindingFlags.NonPublic | BindingFlags.Static);

    [Fact]
    public void CheckFindsTheTrustedNewerVersion()
    {
        var updates = new UpdateDialog.UpdateState();
        int changes = 0;
        updates.Changed += delegate { changes++; };
        object old = ManifestAddress.GetValue(null);
        ManifestAddress.SetValue(null, standIn.Address);
        try { Assert.True(Task.Run(() => updates.CheckAsync()).Wait(20000)); }
        finally { ManifestAddress.SetValue(null, old); }
        Version v = UpdateDialog.CurrentVersion;
        Assert.Equal(new Version(v.Major, v.Minor, v.Build, v.Revision + 1), updates.Latest.Version);
        Assert.True(updates.HasUpdate && updates.Trusted && !updates.Checking);
        Assert.Equal("发现新版本：" + updates.Latest.Version, updates.Message);
        Assert.Equal("本地测试更新", updates.Latest.Notes);
        Assert.Equal(2, changes);
    }

    [Fact]
    public void ChangedManifestOrPackageIsRefused()
    {
        var manifest = (UpdateDialog.Manifest)Ui.Call(typeof(UpdateDialog), "FetchManifest", new Uri(standIn.Address));
        Assert.True(UpdatePackage.IsTrusted(manifest));
        Assert.False(UpdatePackage.IsTrusted(UpdateDialog.ParseManifest(manifest.RawJson.Replace("本地测试更新", "本地测试更新!"))));

        var zip = new MemoryStream();
        Ui.Call(typeof(UpdatePackage), "DownloadZip", manifest.Url, zip, null);
        Ui.Call(typeof(UpdatePackage), "VerifyZip", zip, manifest, Stopwatch.StartNew());
        zip.Position = zip.Length / 2;
        int b = zip.ReadByte();
        zip.Position--;
        zip.WriteByte((byte)(b ^ 1));
        Assert.Throws<InvalidDataException>(() => Ui.Call(typeof(UpdatePackage), "VerifyZip", zip, manifest, Stopwatch.StartNew()));
    }

    static string Json(string version = "9.0.0.0", string url = "http://127.0.0.1/u.zip", string sha = "ab", string notes = "n")
    {
        if (sha == "ab") sha = new string('a', 64);
        return "{\"version\":\"" + version + "\",\"url\":\"" + url + "\",\"sha256\":\"" + sha + "\",\"notes\":\"" + notes + "\"}";
    }

    [Fact]
    public void ManifestOutsideTheLimitsIsRefused()
    {
        Assert.Equal(new string('A', 64), UpdateDialog.ParseManifest(Json()).Sha256);
        foreach (string json in new[] { Json(version: "9.0.0"), Json(url: "http://127.0.0.1/u.exe"), Json(url: "ftp://127.0.0.1/u.zip"),
            Json(url: "http://me@127.0.0.1/u.zip"), Json(sha: "abc"), Json(notes: new string('n', 4001)) })
            Assert.Throws<FormatException>(() => UpdateDialog.ParseManifest(json));
        Assert.ThrowsAny<ArgumentException>(() => UpdateDialog.ParseManifest(Json(notes: new string('n', 33000))));
    }
}
