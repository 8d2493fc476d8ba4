using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace HowsMyDay.Desktop;

// One self-contained exe per revision, kept in our own folder. The running copy never
// touches it - the new one takes over after a restart.
sealed class Updater
{
    internal static string Folder => Path.Combine(DesktopSettings.Dir, "update");
    static readonly HttpClient http = new(DesktopSettings.SiteHandler())
    {
        Timeout = TimeSpan.FromMinutes(10),
    };

    readonly DesktopSettings settings;
    readonly System.Windows.Forms.Timer timer = new() { Interval = 90_000 };
    bool busy;

    public Phase State { get; private set; } = Phase.Idle;
    public Latest? Found { get; private set; }
    public int Progress { get; private set; }
    public string? Error { get; private set; }
    public DateTime? LastCheck { get; private set; }
    public event Action? Changed;
    public event Action? ReadyToApply;
    public event Action<Latest>? Offer;
    public string? ReadyFile { get; private set; }

    public Updater(DesktopSettings settings)
    {
        this.settings = settings;
        // The first tick comes after 90 seconds, then every 4 hours from the new interval.
        timer.Tick += async (_,_) => { timer.Interval = 14_400_000; await Check(false); };
    }

    // Anything off ours (like 1.0) is a dev build - the desktop only updates itself
    // from the 2026.x.y builds this repo actually ships.
    public static Version Current => typeof(Updater).Assembly.GetName().Version ?? new Version(1, 0);
    public static bool Enabled => Current.Major > 2000;

    public void Start() { if (Enabled) timer.Start(); }

    void Set(Phase p) { State = p; Changed?.Invoke(); }

    public async Task Check(bool manual)
    {
        // busy keeps a timer tick and a manual check from overlapping; it is cleared only in
        // finally.
        if (busy || !Enabled) return;
        // Nothing new to find until the quit happens - re-checking would only download
        // the same exe again. Apply is what the buttons reach for.
        if (State == Phase.Ready && ReadyFile != null) { if (settings.AutoUpdate || manual) ReadyToApply?.Invoke(); return; }
        busy = true; Error = null;
        // Runs before every check so stale downloads never pile up across versions.
        CleanUp();
        try
        {
            Set(Phase.Checking);
            var l = await http.GetFromJsonAsync<Latest>(settings.Url + "/api/desktop/latest");
            LastCheck = DateTime.Now;
            if (l is null || !l.available || l.version is null || !Version.TryParse(l.version, out var v) || v <= Current)
            { Found = null; Set(Phase.UpToDate); return; }
            Found = l;
            // Telling mode doesn't fetch a file nobody asked for - the prompt does.
            // A manual Check never reaches here: it downloads like auto.
            if (!settings.AutoUpdate && !manual) { Set(Phase.Available); if (settings.SkippedVersion != l.version) Offer?.Invoke(l); return; }
            await Download(l, v);
            if (State == Phase.Ready) ReadyToApply?.Invoke();
        }
        catch (Exception ex) { DesktopSettings.Log("update: " + ex.Message); Error = ex.Message; Set(Phase.Failed); }
        finally { busy = false; }
    }

    async Task Download(Latest l, Version v)
    {
        Directory.CreateDirectory(Folder);
        var file = Path.Combine(Folder, "HowsMyDay-" + l.version + ".exe");
        // An exe left from an earlier run is reused only if it still passes the same checksum and
        // version test, so a restart never downloads twice.
        if (File.Exists(file) && Verify(file, l, v)) { ReadyFile = file; Set(Phase.Ready); return; }

        var part = file + ".part";
        Progress = 0; Set(Phase.Downloading);
        using (var res = await http.GetAsync(settings.Url + (l.url ?? "/download/windows"), HttpCompletionOption.ResponseHeadersRead))
        {
            res.EnsureSuccessStatusCode();
            // The header wins over the published size; either may be missing, leaving total at 0.
            var total = res.Content.Headers.ContentLength ?? l.size;
            using var src = await res.Content.ReadAsStreamAsync();
            using var dst = File.Create(part);
            var buf = new byte[80 * 1024];
            long got = 0; int last = -1, n;
            while ((n = await src.ReadAsync(buf, 0, buf.Length)) > 0)
            {
                await dst.WriteAsync(buf, 0, n);
                got += n;
                // Without a Content-Length header and with size 0, progress stays at 0 until the
                // final 100.
                var pct = total > 0 ? (int)(got * 100 / total) : 0;
                // Reports only at whole 5% steps, e.g. 10% then 15%; a read that jumps from 9% to
                // 11% reports nothing until the next multiple of 5.
                if (pct != last && pct % 5 == 0) { last = pct; Progress = pct; Changed?.Invoke(); }
            }
        }

        // A failed check throws so Check records it as Failed; the next timer tick downloads again
        // from scratch rather than reusing a bad .part.
        if (!Verify(part, l, v)) { try { File.Delete(part); } catch {} throw new InvalidDataException("The download did not match (checksum or version). It will try again later."); }
        // The rename happens only after verification, so a finished exe name always means a
        // checked file.
        File.Delete(file);
        File.Move(part, file);
        ReadyFile = file; Progress = 100;
        DesktopSettings.Log("update: " + l.version + " downloaded and checked");
        Set(Phase.Ready);
    }

    // The file must be exactly what the site says, and really this desktop at that version.
    static bool Verify(string file, Latest l, Version v)
    {
        try
        {
            // A missing checksum rejects the file outright rather than skipping the hash test.
            if (string.IsNullOrEmpty(l.sha256)) return false;
            string h; using (var fs = File.OpenRead(file)) using (var sha = SHA256.Create()) h = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
            if (!h.Equals(l.sha256, StringComparison.OrdinalIgnoreCase)) return false;
            var info = FileVersionInfo.GetVersionInfo(file);
            // The file version must equal the advertised one, so a build that merely hashes right
            // but reports another version is refused. Missing parts count as 0: the exe says
            // 2026.3.0.0 where the site may say 2026.3.0.
            return (info.OriginalFilename?.StartsWith("HowsMyDay", StringComparison.OrdinalIgnoreCase) ?? false)
                && Version.TryParse(info.FileVersion, out var fv) && Full(fv) == Full(v);
        }
        catch { return false; }
    }

    static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    // Starts the new copy with --update; the caller closes the forms afterwards.
    public bool Apply(bool show)
    {
        if (ReadyFile is null || !File.Exists(ReadyFile)) return false;
        try
        {
            DesktopSettings.Log("update: installing " + Found?.version);
            // The working directory is the update folder, which is also what makes CleanUp skip
            // while the new copy runs.
            Process.Start(new ProcessStartInfo(ReadyFile, "--update" + (show ? " --show" : ""))
            { UseShellExecute = false, WorkingDirectory = Folder });
            return true;
        }
        catch (Exception ex) { Error = ex.Message; Set(Phase.Failed); DesktopSettings.Log("update: start failed " + ex.Message); return false; }
    }

    // Anything already at or below the current revision is ours to throw away: leftover
    // .part files, the exes a finished swap discarded. Nothing is removed while we run
    // from this folder ourselves, so this runs again next start.
    public static void CleanUp()
    {
        try
        {
            if (!Directory.Exists(Folder)) return;
            var self = Application.ExecutablePath;
            // Running the new copy from this folder would mean deleting our own exe and its
            // siblings mid-swap, so cleanup waits for the next start from elsewhere.
            if (self.StartsWith(Folder, StringComparison.OrdinalIgnoreCase)) return;
            foreach (var f in Directory.GetFiles(Folder))
            {
                try
                {
                    // Names like "HowsMyDay-2026.3.1.exe.part" lose the ".part" suffix as the
                    // extension and ".exe" by Replace, so a part file for a newer version survives
                    // too; anything that doesn't parse is deleted.
                    if (Version.TryParse(Path.GetFileNameWithoutExtension(f).Replace("HowsMyDay-", "").Replace(".exe", ""), out var v) && v > Current)
                        continue;
                    File.Delete(f);
                } catch {}
            }
        } catch {}
    }

    public object Snapshot() => new
    {
        mode = "update", enabled = Enabled, auto = settings.AutoUpdate,
        state = State.ToString().ToLowerInvariant(), version = DesktopSettings.AppVersion.Split('+')[0],
        latest = Found?.label ?? Found?.version, notes = Found?.notes,
        progress = Progress, error = Error,
        lastCheck = LastCheck?.ToString("HH:mm"),
    };

    public sealed record Latest(bool available, string? version, string? label, long size, string? sha256, string? url, string? notes);
    public enum Phase { Idle, Checking, UpToDate, Available, Downloading, Ready, Failed }
}
