using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace HowsMyDay.Desktop;

internal static class Program
{
    private const string Instance = "HowsMyDay.Desktop";

    // --tray starts hidden (the Run key passes it). --update is the downloaded copy taking over
    // from the installed one; --updated and --show are what it hands to the installed copy.
    [STAThread]
    private static void Main(string[] args)
    {
        // The exe carries its libraries (see the project file), so that the downloaded copy runs
        // on its own in the update folder.
        AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
        {
            using var lib = typeof(Program).Assembly.GetManifestResourceStream("lib/" + new AssemblyName(e.Name).Name + ".dll");
            if (lib == null) return null;
            var bytes = new byte[lib.Length];
            lib.Read(bytes, 0, bytes.Length);
            return Assembly.Load(bytes);
        };
        Start(args);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]   // compiled only once the libraries can be found
    private static void Start(string[] args)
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
        var main = new MainForm(args.Contains("--tray") || (updated && !args.Contains("--show")), firstRun, updated);
        // Not Application.Run(main): Mono's message loop spins, and starves the timers, when its
        // main form is never shown, as in the --tray start. The loop ends with the window.
        main.FormClosed += (_, _) => Application.ExitThread();
        main.Show();
        Application.Run();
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
