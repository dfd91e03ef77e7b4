using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using RalveTix;
using Xunit;

public sealed class UpdateEngineTests : IDisposable
{
    const string Url = "https://updates.example/downloads/x.zip";
    readonly string dir = Path.Combine(Path.GetTempPath(), "ralvetix-tests", Guid.NewGuid().ToString("N"));
    // Under Mono the process is mono itself, so the built program is found through its assembly.
    static readonly string Exe = typeof(UpdateEngine).Assembly.Location;
    public UpdateEngineTests() => Directory.CreateDirectory(dir);
    public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

    static string Manifest(string key = null, object value = null)
    {
        var fields = new Dictionary<string, object> { ["version"] = "1.5.1", ["url"] = Url, ["sha256"] = new string('a', 64), ["size"] = 100 };
        if (key != null) fields[key] = value;
        return "{" + string.Join(",", fields.Select(f => "\"" + f.Key + "\":" + (f.Value is string s ? "\"" + s + "\"" : f.Value))) + "}";
    }

    string Zip(string name, params (string entry, byte[] data)[] entries)
    {
        string path = Path.Combine(dir, name);
        using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
            foreach (var (entry, data) in entries) using (var s = archive.CreateEntry(entry).Open()) s.Write(data, 0, data.Length);
        return path;
    }

    static ReleaseInfo Release(string zip, string version = "1.5.1")
        => new ReleaseInfo { version = version, url = Url, sha256 = UpdateEngine.Hash(zip), size = new FileInfo(zip).Length };

    static (string, byte[]) ExeEntry => ("RalveTix.exe", File.ReadAllBytes(Exe));
    static (string, byte[]) ConfigEntry => ("RalveTix.exe.config", File.ReadAllBytes(Exe + ".config"));

    [Fact]
    public void ParseAcceptsTrustedRelease()
    {
        var r = UpdateEngine.Parse(Manifest());
        Assert.Equal(("1.5.1", Url, 100L), (r.version, r.url, r.size));
    }

    [Theory]
    [InlineData("version", "1.5")] [InlineData("version", "1.5.1.0")] [InlineData("version", "0.9.0")] [InlineData("version", "x")]
    [InlineData("url", "https://other.example/downloads/x.zip")] [InlineData("url", "http://updates.example/downloads/x.zip")]
    [InlineData("url", "https://updates.example:8443/downloads/x.zip")] [InlineData("url", "https://u@updates.example/downloads/x.zip")]
    [InlineData("url", "https://updates.example/downloads/x.zip?a=1")] [InlineData("url", "https://updates.example/files/x.zip")]
    [InlineData("url", "https://updates.example/downloads/x.exe")]
    [InlineData("sha256", "abc")] [InlineData("sha256", "gggggggggggggggggggggggggggggggggggggggggggggggggggggggggggggggg")]
    [InlineData("size", 0)] [InlineData("size", 33554433)]
    public void ParseRejectsUntrustedField(string key, object value)
        => Assert.Throws<InvalidDataException>(() => UpdateEngine.Parse(Manifest(key, value)));

    [Fact]
    public void ParseRejectsMissingOrOversizedManifest()
    {
        Assert.Throws<InvalidDataException>(() => UpdateEngine.Parse(null));
        Assert.Throws<InvalidDataException>(() => UpdateEngine.Parse(Manifest("notes", new string('n', 65536))));
    }

    [Fact]
    public void IsNewerComparesNumerically()
    {
        Assert.True(UpdateEngine.IsNewer("1.10.0", "1.9.0"));
        Assert.False(UpdateEngine.IsNewer("1.5.1", "1.5.1"));
        Assert.ThrowsAny<ArgumentException>(() => UpdateEngine.IsNewer("v2", "1.5.1"));
    }

    [Fact]
    public void PreparePayloadExtractsVerifiedPackage()
    {
        string zip = Zip("release.zip", ExeEntry, ConfigEntry);
        string exe = UpdateEngine.PreparePayload(zip, Path.Combine(dir, "verified"), Release(zip));
        Assert.Equal(UpdateEngine.Hash(Exe), UpdateEngine.Hash(exe));
        Assert.Equal(File.ReadAllText(Exe + ".config"), File.ReadAllText(exe + ".config"));
    }

    [Fact]
    public void PreparePayloadRejectsBadPackages()
    {
        string good = Zip("release.zip", ExeEntry, ConfigEntry);
        var wrongHash = Release(good); wrongHash.sha256 = new string('0', 64);
        var wrongSize = Release(good); wrongSize.size++;
        var cases = new[] {
            (good, wrongHash), (good, wrongSize), (good, Release(good, "1.5.2")),
            Case(Zip("traversal.zip", ("../RalveTix.exe", new byte[] { 77, 90 }), ConfigEntry)),
            Case(Zip("extra.zip", ExeEntry, ConfigEntry, ("notes.txt", new byte[] { 1 }))),
            Case(Zip("twice.zip", ExeEntry, ExeEntry)),
            Case(Zip("empty.zip", ExeEntry, ("RalveTix.exe.config", new byte[0]))),
            Case(Zip("notexe.zip", ("RalveTix.exe", new byte[] { 1, 2 }), ConfigEntry)) };
        for (int i = 0; i < cases.Length; i++)
            Assert.Throws<InvalidDataException>(() => UpdateEngine.PreparePayload(cases[i].Item1, Path.Combine(dir, "out" + i), cases[i].Item2));
        Assert.False(File.Exists(Path.Combine(dir, "RalveTix.exe")));
    }

    static (string, ReleaseInfo) Case(string zip) => (zip, Release(zip));

    (Func<ApplyUpdateRequest> request, string target, string oldHash) Staged()
    {
        string zip = Zip("release.zip", ExeEntry, ConfigEntry);
        string payload = UpdateEngine.PreparePayload(zip, Path.Combine(dir, "verified"), Release(zip));
        string app = Directory.CreateDirectory(Path.Combine(dir, "app")).FullName, target = Path.Combine(app, "RalveTix.exe");
        File.Copy(Exe, target); using (var f = new FileStream(target, FileMode.Append)) f.WriteByte(42);
        File.WriteAllText(target + ".config", "old configuration");
        ApplyUpdateRequest request() => new ApplyUpdateRequest { targetDirectory = app, targetFileName = "RalveTix.exe", payloadDirectory = Path.GetDirectoryName(payload), expectedVersion = "1.5.1", exeHash = UpdateEngine.Hash(payload), restart = false };
        return (request, target, UpdateEngine.Hash(target));
    }

    [Fact]
    public void CommitInstallsAndKeepsPrevious()
    {
        var (request, target, oldHash) = Staged();
        UpdateEngine.Commit(request());
        Assert.Equal(UpdateEngine.Hash(Exe), UpdateEngine.Hash(target));
        Assert.Equal(File.ReadAllText(Exe + ".config"), File.ReadAllText(target + ".config"));
        Assert.Equal(oldHash, UpdateEngine.Hash(target + ".previous"));
        Assert.Equal("old configuration", File.ReadAllText(target + ".config.previous"));
    }

    [Fact]
    public void CommitRollsBackWhenStepAfterExeFails()
    {
        var (request, target, oldHash) = Staged();
        Assert.Throws<IOException>(() => UpdateEngine.Commit(request(), () => throw new IOException("injected")));
        Assert.Equal(oldHash, UpdateEngine.Hash(target));
        Assert.Equal("old configuration", File.ReadAllText(target + ".config"));
        Assert.Equal(new[] { "RalveTix.exe", "RalveTix.exe.config", "RalveTix.exe.config.previous", "RalveTix.exe.previous" },
            Directory.GetFiles(Path.GetDirectoryName(target)).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
    }

    [Fact]
    public void CommitRefusesUnverifiedRequests()
    {
        var (request, target, oldHash) = Staged();
        var changes = new Action<ApplyUpdateRequest>[] {
            r => r.targetFileName = "../RalveTix.exe", r => r.targetFileName = "RalveTix.dll",
            r => r.exeHash = new string('0', 64), r => r.expectedVersion = "1.5.2", r => r.targetFileName = "Other.exe" };
        foreach (var change in changes)
        {
            var bad = request(); change(bad);
            Assert.Throws<InvalidDataException>(() => UpdateEngine.Commit(bad));
        }
        Assert.Equal(oldHash, UpdateEngine.Hash(target));
        Assert.False(File.Exists(target + ".previous"));
    }
}
