using System.Reflection;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace HowsMyDay.Desktop;

/// <summary>The shell's settings (settings.json in its own folder), its log, and what the main
/// window and the bar share in setting up the browser.</summary>
internal sealed class DesktopSettings
{
    public static string Dir { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HowsMyDay");
    public static string FilePath => Path.Combine(Dir, "settings.json");

    public string Url { get; set; } = "https://howsmyday.app";
    public bool AutoUpdate { get; set; } = true;
    public string? SkippedVersion { get; set; }
    public bool Bar { get; set; } = true;
    public bool HideBarInFullScreen { get; set; } = true;
    public bool Reminder { get; set; } = true;
    public string ReminderTime { get; set; } = "07:00";
    public string? LastReminderDate { get; set; }
    /// <summary>Reminders already shown: their key (id and time) with that time.</summary>
    public Dictionary<string, DateTimeOffset> Notified { get; set; } = new();
    /// <summary>The installed exe, which an update replaces.</summary>
    public string? InstalledPath { get; set; }

    public static DesktopSettings Load()
    {
        try { return JsonSerializer.Deserialize<DesktopSettings>(File.ReadAllText(FilePath)) ?? new(); }
        catch { return new(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    private static readonly object logLock = new();

    public static void Log(string line)
    {
        try
        {
            lock (logLock)
            {
                Directory.CreateDirectory(Dir);
                File.AppendAllText(Path.Combine(Dir, "log.txt"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
            }
        }
        catch { }
    }

    public static string AppVersion { get; } =
        typeof(DesktopSettings).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "1.0";

    public static HttpMessageHandler SiteHandler() => new HttpClientHandler();

    private static readonly HttpClient probe = new(SiteHandler()) { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>Whether the site answers at all; any HTTP status counts.</summary>
    public static async Task<bool> SiteReachable(string url)
    {
        try { using var res = await probe.GetAsync(url, HttpCompletionOption.ResponseHeadersRead); return true; }
        catch { return false; }
    }

    public static string OfflinePage(bool bar) => bar
        ? """
          <!doctype html><html><head><title>Offline</title></head>
          <body style="margin:0;height:100vh;display:flex;align-items:center;gap:10px;padding:0 14px;background:#03040a;color:#c9c9d4;font:13px Segoe UI,sans-serif">
          <span style="flex:1">How's My Day can't reach the site. Trying again&hellip;</span>
          <button onclick="chrome.webview.postMessage({t:'retry'})">Retry</button></body></html>
          """
        : """
          <!doctype html><html><head><title>Offline</title></head>
          <body style="margin:0;height:100vh;display:grid;place-content:center;text-align:center;background:#03040a;color:#c9c9d4;font:15px Segoe UI,sans-serif">
          <h1 style="font-weight:600">You're offline</h1>
          <p>How's My Day can't reach the site. It keeps trying and opens by itself once it's back.</p>
          <p><button onclick="chrome.webview.postMessage({t:'retry'})">Retry</button></p></body></html>
          """;

    private static Task<CoreWebView2Environment>? environment;

    /// <summary>The browser environment, created once and shared by the main window and the bar.</summary>
    public static Task<CoreWebView2Environment> BrowserEnvironment() =>
        environment ??= CoreWebView2Environment.CreateAsync(null, Path.Combine(Dir, "WebView2"));

    /// <summary>Turns off what a browser shows and an app shouldn't.</summary>
    public static Task LockDown(CoreWebView2 core)
    {
        var s = core.Settings;
        s.AreDevToolsEnabled = false;
        s.AreDefaultContextMenusEnabled = false;
        s.IsStatusBarEnabled = false;
        s.IsZoomControlEnabled = false;
        s.AreBrowserAcceleratorKeysEnabled = false;
        return Task.CompletedTask;
    }
}
