using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using HowsMyDay.Desktop;
using static HowsMyDay.Tests.Ui;

namespace HowsMyDay.Tests;

/// <summary>This build is a shipped 2026.2.0; tests/bin/newer holds a 2026.3.0 beside it (tests/run builds both).</summary>
public class UpdateTests
{
    private static readonly string Newer = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "newer", "HowsMyDay.exe"));

    /// <summary>A site that offers the newer build, advertised with the given checksum and version.</summary>
    private static Site Offering(string? sha256 = null, string version = "2026.3.0.0")
    {
        var bytes = File.ReadAllBytes(Newer);
        using var sha = SHA256.Create();
        sha256 ??= BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
        var latest = JsonSerializer.Serialize(new { available = true, version, label = "2026.3.0", size = bytes.Length, sha256, url = "/download/windows", notes = "New bells." });
        return new Site { Download = bytes, Api = r => r.Url.AbsolutePath == "/api/desktop/latest" ? (200, latest) : null };
    }

    private static Updater Fresh(Site site, bool auto)
    {
        if (Directory.Exists(Updater.Folder)) Directory.Delete(Updater.Folder, true);
        return new Updater(new DesktopSettings { Url = site.Url, AutoUpdate = auto });
    }

    [Fact]
    public void ANewerBuildIsDownloadedCheckedAndReady() => Run(async () =>
    {
        // The exe's file version has four parts; a site may advertise the same version in three.
        foreach (var version in new[] { "2026.3.0.0", "2026.3.0" })
        {
            using var site = Offering(version: version);
            var u = Fresh(site, auto: true);
            var ready = false;
            u.ReadyToApply += () => ready = true;
            await u.Check(false);
            Assert.Equal((Updater.Phase.Ready, 100, true), (u.State, u.Progress, ready));
            Assert.Equal(Path.Combine(Updater.Folder, "HowsMyDay-" + version + ".exe"), u.ReadyFile);
            Assert.Equal(File.ReadAllBytes(Newer), File.ReadAllBytes(u.ReadyFile!));
        }
    });

    [Fact]
    public void AWrongChecksumOrVersionFailsAndLeavesNothing() => Run(async () =>
    {
        foreach (var site in new[] { Offering(sha256: new string('0', 64)), Offering(version: "2026.4.0.0") })
        {
            var u = Fresh(site, auto: true);
            await u.Check(false);
            Assert.Equal(Updater.Phase.Failed, u.State);
            Assert.Empty(Directory.GetFiles(Updater.Folder));
            site.Dispose();
        }
    });

    [Fact]
    public void WithAutomaticUpdatesOffItIsOfferedNotDownloaded_AndAnOlderOneIsUpToDate() => Run(async () =>
    {
        using var site = Offering();
        var u = Fresh(site, auto: false);
        Updater.Latest? offered = null;
        u.Offer += l => offered = l;
        await u.Check(false);
        Assert.Equal(Updater.Phase.Available, u.State);
        Assert.Equal("2026.3.0", offered?.label);
        Assert.False(site.Asked("/download"));

        using var same = Offering(version: "2026.2.0.0");
        var v = Fresh(same, auto: true);
        await v.Check(false);
        Assert.Equal(Updater.Phase.UpToDate, v.State);
        Assert.False(same.Asked("/download"));
    });

    [Fact]
    public void CleanUpKeepsOnlyWhatIsNewerThanThisBuild()
    {
        Directory.CreateDirectory(Updater.Folder);
        var names = new[] { "HowsMyDay-2026.1.0.exe", "HowsMyDay-2026.2.0.0.exe", "HowsMyDay-2026.3.1.exe.part", "HowsMyDay-2026.4.0.0.exe", "junk.txt" };
        foreach (var n in names) File.WriteAllText(Path.Combine(Updater.Folder, n), "");
        Updater.CleanUp();
        Assert.Equal(new[] { "HowsMyDay-2026.3.1.exe.part", "HowsMyDay-2026.4.0.0.exe" }, Directory.GetFiles(Updater.Folder).Select(Path.GetFileName).OrderBy(n => n));
    }

    [Fact]
    public void ThePagesUpdatePanelTellsTheStateSkipsAndTurnsAutomaticUpdatesOff() => Run(async () =>
    {
        using var site = Offering();
        if (Directory.Exists(Updater.Folder)) Directory.Delete(Updater.Folder, true);
        var f = await Open(site.Url, set: s => s.AutoUpdate = false);
        var web = Web(f);
        web.PostFromPage("{\"t\":\"update\",\"a\":\"check\"}");
        await Until(() => web.Posted.LastOrDefault()?.Contains("\"state\":\"available\"") == true, "the found version");
        Assert.Contains("\"latest\":\"2026.3.0\"", web.Posted.Last());
        web.PostFromPage("{\"t\":\"update\",\"a\":\"skip\"}");
        Assert.Equal("2026.3.0.0", DesktopSettings.Load().SkippedVersion);
        web.PostFromPage("{\"t\":\"update\",\"a\":\"auto\",\"on\":true}");
        Assert.True(DesktopSettings.Load().AutoUpdate);
        web.PostFromPage("{\"t\":\"update\",\"a\":\"auto\"}");
        Assert.False(DesktopSettings.Load().AutoUpdate);
        web.PostFromPage("{\"t\":\"update\",\"a\":\"state\"}");
        Assert.StartsWith("{\"mode\":\"update\",\"enabled\":true,\"auto\":false", web.Posted.Last());
        Shut(f);
    });

    [Fact]
    public void TheDownloadedCopyTakesOverFromTheInstalledOne_WhichSaysItWasUpdated() => Run(async () =>
    {
        // The installed copy: this build, self-contained, in a folder of its own.
        var installed = Path.Combine(Path.GetTempPath(), "hmd-installed-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(installed);
        foreach (var f in new[] { "HowsMyDay.exe", "HowsMyDay.exe.config", "libwin32.so" })
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, f), Path.Combine(installed, f));
        var exe = Path.Combine(installed, "HowsMyDay.exe");
        using var site = Offering();
        var u = Fresh(site, auto: true);
        new DesktopSettings { Url = site.Url, Bar = false, InstalledPath = exe }.Save();
        var log = Path.Combine(DesktopSettings.Dir, "log.txt");
        var before = File.Exists(log) ? File.ReadAllText(log).Length : 0;
        try
        {
            await u.Check(false);
            Assert.True(u.Apply(false));
            await Until(() => FileVersionInfo.GetVersionInfo(exe).FileVersion == "2026.3.0.0", "the installed exe replaced", 60);
            await Until(() => File.ReadAllText(log).Substring(before).Contains("main: starting"), "the installed copy started", 60);
            await Until(() => !File.Exists(u.ReadyFile), "the downloaded file cleaned up", 30);
        }
        finally
        {
            foreach (var p in Process.GetProcesses())
                try { if (File.ReadAllText($"/proc/{p.Id}/cmdline").Contains(installed)) p.Kill(); } catch { }
        }
    });
}
