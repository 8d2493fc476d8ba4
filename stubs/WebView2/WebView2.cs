// Stand-in for the WebView2 browser control (the Edge runtime cannot run here), used by the
// non-Windows builds only, with just the members that src/ calls. It loads an address with a
// plain HTTP GET, paints the address, the page's title and the last message the app posted,
// and evaluates scripts with Jint against localStorage (kept per site in the user data folder,
// as a browser profile keeps it) and sessionStorage. There is no DOM: a script that needs one
// gives "null". PostFromPage and RequestNewWindow play the page's side. See README.
using System.Net;
using System.Text.RegularExpressions;
using Jint;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 ??= new CoreWebView2(this, environment);
            return Task.CompletedTask;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var c = CoreWebView2;
            var text = c == null ? "" : c.Source + "\n\n" + c.Title + "\n\n" + c.Posted.LastOrDefault();
            TextRenderer.DrawText(e.Graphics, text, Font, Rectangle.Inflate(ClientRectangle, -12, -12), Color.Gainsboro, TextFormatFlags.WordBreak);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        public string UserDataFolder { get; }
        private CoreWebView2Environment(string userDataFolder) => UserDataFolder = userDataFolder;

        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null) =>
            Task.FromResult(new CoreWebView2Environment(userDataFolder ?? Path.Combine(Path.GetTempPath(), "WebView2")));
    }

    public sealed class CoreWebView2
    {
        private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };
        private const string StorageScript = """
            function storage(data, save) {
              const d = JSON.parse(data);
              return { getItem: k => Object.prototype.hasOwnProperty.call(d, k) ? d[k] : null,
                       setItem: (k, v) => { d[k] = String(v); save(JSON.stringify(d)) },
                       removeItem: k => { delete d[k]; save(JSON.stringify(d)) } };
            }
            var localStorage = storage(__local, __saveLocal), sessionStorage = storage(__session, __saveSession);
            """;
        private readonly Control view;
        private readonly CoreWebView2Environment environment;
        private readonly List<string> documentScripts = new();
        private string session = "{}";
        private int navigation;

        internal CoreWebView2(Control view, CoreWebView2Environment environment) { this.view = view; this.environment = environment; }

        public CoreWebView2Settings Settings { get; } = new();
        public string Source { get; private set; } = "about:blank";
        /// <summary>The loaded page's title, or the text of a NavigateToString page.</summary>
        public string Title { get; private set; } = "";
        /// <summary>What the app posted to the page with PostWebMessageAsJson, oldest first.</summary>
        public List<string> Posted { get; } = new();
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;

        public async void Navigate(string uri)
        {
            var id = ++navigation;
            Source = uri;
            string? title = null;
            try
            {
                using var res = await http.GetAsync(uri);
                var html = await res.Content.ReadAsStringAsync();
                if (res.IsSuccessStatusCode) title = WebUtility.HtmlDecode(Regex.Match(html, "<title>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase).Groups[1].Value);
                Done(id, title, res.IsSuccessStatusCode, CoreWebView2WebErrorStatus.Unknown);
            }
            catch (Exception) { Done(id, null, false, CoreWebView2WebErrorStatus.CannotConnect); }
        }

        public async void NavigateToString(string html)
        {
            var id = ++navigation;
            Source = "about:blank";
            var text = Regex.Replace(html, @"<(script|style)\b.*?</\1>|<[^>]+>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            await Task.Yield();   // completes after the call returns, as the browser's does
            Done(id, Regex.Replace(WebUtility.HtmlDecode(text), @"\s+", " ").Trim(), true, CoreWebView2WebErrorStatus.Unknown);
        }

        private void Done(int id, string? title, bool ok, CoreWebView2WebErrorStatus status)
        {
            // A navigation that a newer one replaced ends as cancelled, as the browser's does.
            if (id != navigation) { ok = false; status = CoreWebView2WebErrorStatus.OperationCanceled; }
            else Title = title ?? "";
            view.Invalidate();
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(ok, status));
        }

        public Task<string> ExecuteScriptAsync(string script)
        {
            var engine = new Engine();
            // Storage exists only for a page of a site, as in the browser.
            if (Uri.TryCreate(Source, UriKind.Absolute, out var u) && u.Scheme.StartsWith("http"))
            {
                var file = Path.Combine(environment.UserDataFolder, "Local Storage", Regex.Replace(u.GetLeftPart(UriPartial.Authority), @"[^\w.-]", "_") + ".json");
                engine.SetValue("__local", File.Exists(file) ? File.ReadAllText(file) : "{}");
                engine.SetValue("__saveLocal", new Action<string>(s => { Directory.CreateDirectory(Path.GetDirectoryName(file)!); File.WriteAllText(file, s); }));
                engine.SetValue("__session", session);
                engine.SetValue("__saveSession", new Action<string>(s => session = s));
                engine.Execute(StorageScript);
            }
            try
            {
                var json = new Jint.Native.Json.JsonSerializer(engine).Serialize(engine.Evaluate(script));
                return Task.FromResult(json.IsString() ? json.AsString() : "null");
            }
            catch (Exception) { return Task.FromResult("null"); }   // the script needs what is not here (DOM, history)
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string script)
        {
            documentScripts.Add(script);   // kept; there is no document to run it in
            return Task.FromResult(documentScripts.Count.ToString());
        }

        public void PostWebMessageAsJson(string json) { Posted.Add(json); view.Invalidate(); }

        /// <summary>The page's side: what its chrome.webview.postMessage would send.</summary>
        public void PostFromPage(string json) => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json));

        /// <summary>The page's side: a link that opens a new window.</summary>
        public void RequestNewWindow(string uri) => NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs(uri));
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    }

    public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect, OperationCanceled }

    public sealed class CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus status) : EventArgs
    {
        public bool IsSuccess { get; } = isSuccess;
        public CoreWebView2WebErrorStatus WebErrorStatus { get; } = status;
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs(string json) : EventArgs
    {
        public string WebMessageAsJson { get; } = json;
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs(string uri) : EventArgs
    {
        public string Uri { get; } = uri;
        public bool Handled { get; set; }
    }
}
