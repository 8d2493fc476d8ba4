using System.Diagnostics;

namespace HowsMyDay.Desktop;

internal static class Program
{
    private const string Instance = "HowsMyDay.Desktop";

    // --tray starts hidden (the Run key passes it). --update is the downloaded copy taking over
    // from the installed one; --updated and --show are what it hands to the installed copy.
    [STAThread]
    private static void Main(string[] args)
    {
        if (args.Contains("--update")) { HandOver(args.Contains("--show")); return; }

        // Held until this process ends: a second start only brings the first one's window up.
        using var single = new Mutex(true, Instance, out var first);
        if (!first)
        {
            try { EventWaitHandle.OpenExisting(Instance + ".Show").Set(); } catch { }
            return;
        }
        var firstRun = !File.Exists(DesktopSettings.FilePath);
        var self = Application.ExecutablePath;
        if (!self.StartsWith(Updater.Folder, StringComparison.OrdinalIgnoreCase))
        {
            var settings = DesktopSettings.Load();
            settings.InstalledPath = self;
            settings.Save();
        }
        Updater.CleanUp();
        Application.EnableVisualStyles();
        var updated = args.Contains("--updated");
        Application.Run(new MainForm(args.Contains("--tray") || (updated && !args.Contains("--show")), firstRun, updated));
    }

    /// <summary>
    /// Runs in the downloaded copy that Updater.Apply started: the installed copy is told to quit,
    /// this exe replaces it once it has ended, and the installed exe starts again, knowing that it
    /// was updated.
    /// </summary>
    private static void HandOver(bool show)
    {
        try { EventWaitHandle.OpenExisting(Instance + ".Quit").Set(); } catch { }
        // The old copy holds the mutex until it has ended; it is let go at once, so that the
        // installed copy started below can take it.
        using (var single = new Mutex(false, Instance))
        {
            try { if (single.WaitOne(TimeSpan.FromSeconds(30))) single.ReleaseMutex(); }
            catch (AbandonedMutexException) { single.ReleaseMutex(); }
        }
        var target = DesktopSettings.Load().InstalledPath;
        if (string.IsNullOrEmpty(target)) { DesktopSettings.Log("update: no installed exe to replace"); return; }
        // The old exe can stay locked for a moment after its process has ended.
        for (var i = 0; ; i++)
        {
            try { File.Copy(Application.ExecutablePath, target, true); break; }
            catch (IOException) when (i < 20) { Thread.Sleep(500); }
        }
        DesktopSettings.Log("update: replaced " + target);
        Process.Start(new ProcessStartInfo(target, "--updated" + (show ? " --show" : "")) { UseShellExecute = false });
    }
}
