/*
 * Stand-in for the WebView2 SDK (Microsoft.Web.WebView2.Core and .WinForms) on machines without
 * the Edge WebView2 runtime. It holds only the members that src/ calls and hands the work to
 * Debian's Chromium through PuppeteerSharp: one headless Chromium per environment, one page per
 * control. Virtual host names are served from their folders by request interception,
 * chrome.webview.postMessage and its message event are injected into every page, and events reach
 * the window on the thread that created the control. The control shows a screenshot of the page,
 * taken again after each change that Chromium paints, and passes clicks and typing to the page.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using PuppeteerSharp;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2PrintDialogKind { Browser, System }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2WebErrorStatus { Unknown, OperationCanceled = 14, ConnectionAborted = 9 }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null) { AdditionalBrowserArguments = additionalBrowserArguments; }
        public string AdditionalBrowserArguments { get; set; }
    }

    /// <summary>
    /// The stub stores these flags but nothing reads them, so dev tools, context menus, zoom,
    /// accelerator keys and autofill stay as headless Chromium has them, whereas WebView2 applies
    /// each setting to its pages.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; internal set; } public bool Cancel { get; set; } }
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess { get; internal set; } public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; } }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public string Uri { get; internal set; } public bool Handled { get; set; } }
    public class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs { public string Source { get; internal set; } public string WebMessageAsJson { get; internal set; } }

    /// <summary>One headless Chromium, started on first use and ended with its last page.</summary>
    public class CoreWebView2Environment
    {
        readonly string userDataFolder, arguments;
        Task<IBrowser> browser;
        int pages;
        CoreWebView2Environment(string userDataFolder, string arguments) { this.userDataFolder = userDataFolder; this.arguments = arguments; }

        /// <summary>
        /// The stub ignores browserExecutableFolder and takes Chromium from WEBVIEW2_CHROMIUM or
        /// /usr/bin/chromium. With no userDataFolder it makes a fresh temporary folder, so nothing
        /// carries over between runs, whereas WebView2 uses a folder beside the executable, named
        /// after it.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            var folder = userDataFolder ?? Path.Combine(Path.GetTempPath(), "webview2-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return Task.FromResult(new CoreWebView2Environment(folder, options?.AdditionalBrowserArguments));
        }

        internal async Task<IPage> NewPageAsync()
        {
            lock (this) { pages++; if (browser == null) browser = Launch(); }
            return await (await browser.ConfigureAwait(false)).NewPageAsync().ConfigureAwait(false);
        }

        Task<IBrowser> Launch()
        {
            var args = new List<string> { "--no-sandbox", "--disable-gpu", "--disable-background-networking", "--disable-component-update", "--disable-sync", "--no-first-run", "--hide-scrollbars" };
            // The stub splits the additional arguments at every space and honours no quoting,
            // unlike WebView2, which takes them as a command line.
            if (!string.IsNullOrWhiteSpace(arguments)) args.AddRange(arguments.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            var chromium = System.Environment.GetEnvironmentVariable("WEBVIEW2_CHROMIUM") ?? "/usr/bin/chromium";
            // A Chromium that was killed with its window leaves its lock behind; the host runs one window per data folder.
            try { File.Delete(Path.Combine(userDataFolder, "Chromium", "SingletonLock")); } catch { }
            return Puppeteer.LaunchAsync(new LaunchOptions { ExecutablePath = chromium, Headless = true, UserDataDir = Path.Combine(userDataFolder, "Chromium"), Args = args.ToArray(), DefaultViewport = null }).ContinueWith(t =>
            {
                var started = t.Result;
                AppDomain.CurrentDomain.ProcessExit += delegate { try { if (!started.Process.HasExited) started.Process.Kill(); } catch { } };
                return started;
            });
        }

        internal void PageClosed()
        {
            Task<IBrowser> ending;
            lock (this) { if (--pages > 0 || browser == null) return; ending = browser; browser = null; }
            try { var b = ending.Result; b.CloseAsync().Wait(5000); if (!b.Process.HasExited) b.Process.Kill(); } catch { }
        }
    }

    public class CoreWebView2
    {
        const string Shim = "(()=>{const post=window.__webviewPost;if(!post)return;window.chrome=window.chrome||{};const listeners=[];" +
            "chrome.webview={postMessage:m=>post(location.href,JSON.stringify(m)),addEventListener:(t,f)=>{if(t==='message')listeners.push(f);},removeEventListener:(t,f)=>{const i=listeners.indexOf(f);if(t==='message'&&i>=0)listeners.splice(i,1);}," +
            "__dispatch:data=>{const e=new MessageEvent('message',{data});for(const f of listeners.slice())f(e);}};})()";
        readonly IPage page;
        readonly SynchronizationContext ui;
        readonly Dictionary<string, string> hosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Task posting = Task.CompletedTask;
        internal event Action Painted;
        internal Image Frame;

        internal CoreWebView2(CoreWebView2Environment environment, IPage page, SynchronizationContext ui)
        {
            Environment = environment; this.page = page; this.ui = ui;
        }

        internal static async Task<CoreWebView2> CreateAsync(CoreWebView2Environment environment, SynchronizationContext ui, Size size)
        {
            var page = await environment.NewPageAsync().ConfigureAwait(false);
            var web = new CoreWebView2(environment, page, ui);
            await page.SetViewportAsync(new ViewPortOptions { Width = Math.Max(size.Width, 200), Height = Math.Max(size.Height, 150) }).ConfigureAwait(false);
            await page.ExposeFunctionAsync("__webviewPost", (Func<string, string, bool>)web.Received).ConfigureAwait(false);
            await page.EvaluateExpressionOnNewDocumentAsync(Shim).ConfigureAwait(false);
            // The stub dismisses alerts, confirms and prompts without showing them, where WebView2
            // shows its default script dialogs.
            page.Dialog += async (s, e) => { try { await e.Dialog.Dismiss().ConfigureAwait(false); } catch { } };
            page.Load += (s, e) => web.Raise(() => web.NavigationCompleted?.Invoke(web, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = true }));
            // The stub closes the popup whatever the handler sets in Handled, whereas WebView2
            // opens a new window when the event is left unhandled.
            page.Popup += async (s, e) =>
            {
                var args = new CoreWebView2NewWindowRequestedEventArgs { Uri = e.PopupPage.Url };
                web.ui.Send(_ => web.NewWindowRequested?.Invoke(web, args), null);
                try { await e.PopupPage.CloseAsync().ConfigureAwait(false); } catch { }
            };
            page.Request += async (s, e) => { try { await web.Route(e.Request).ConfigureAwait(false); } catch { } };
            await page.SetRequestInterceptionAsync(true).ConfigureAwait(false);
            page.Client.MessageReceived += (s, e) =>
            {
                if (e.MessageID != "Page.screencastFrame") return;
                var data = e.MessageData;
                var session = data.GetProperty("sessionId").GetInt32();
                try { using (var image = Image.FromStream(new MemoryStream(Convert.FromBase64String(data.GetProperty("data").GetString())))) web.Frame = new Bitmap(image); } catch { }
                _ = page.Client.SendAsync("Page.screencastFrameAck", new Dictionary<string, object> { { "sessionId", session } });
                web.Painted?.Invoke();
            };
            await page.Client.SendAsync("Page.startScreencast", new Dictionary<string, object> { { "format", "png" }, { "everyNthFrame", 1 } }).ConfigureAwait(false);
            return web;
        }

        internal IPage Page => page;
        void Raise(Action action) { ui.Post(_ => action(), null); }

        bool Received(string source, string json)
        {
            Raise(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = source, WebMessageAsJson = json }));
            return true;
        }

        async Task Route(IRequest request)
        {
            if (request.IsNavigationRequest && request.Frame == page.MainFrame)
            {
                var args = new CoreWebView2NavigationStartingEventArgs { Uri = request.Url };
                ui.Send(_ => NavigationStarting?.Invoke(this, args), null);
                if (args.Cancel) { await request.AbortAsync(RequestAbortErrorCode.Aborted).ConfigureAwait(false); return; }
            }
            var uri = new Uri(request.Url);
            string folder;
            if (uri.Scheme == "https" && hosts.TryGetValue(uri.Host, out folder))
            {
                var path = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/')));
                if (!path.StartsWith(Path.GetFullPath(folder), StringComparison.Ordinal) || !File.Exists(path))
                    await request.RespondAsync(new ResponseData { Status = System.Net.HttpStatusCode.NotFound, Body = "Not found" }).ConfigureAwait(false);
                else
                    await request.RespondAsync(new ResponseData { Status = System.Net.HttpStatusCode.OK, BodyData = File.ReadAllBytes(path), ContentType = ContentType(path) }).ConfigureAwait(false);
                return;
            }
            await request.ContinueAsync().ConfigureAwait(false);
        }

        static string ContentType(string path)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".html": case ".htm": return "text/html; charset=utf-8";
                case ".js": case ".mjs": return "text/javascript; charset=utf-8";
                case ".css": return "text/css; charset=utf-8";
                case ".json": return "application/json";
                case ".pdf": return "application/pdf";
                case ".png": return "image/png";
                case ".svg": return "image/svg+xml";
                default: return "application/octet-stream";
            }
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2Environment Environment { get; }
        public string Source => page.Url;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        /// <summary>
        /// The stub never raises this event, whereas WebView2 raises it when a page asks for a
        /// permission.
        /// </summary>
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        /// <summary>
        /// The stub ignores accessKind and serves any existing file under the folder, as with
        /// Allow, whatever kind is asked for.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) { hosts[hostName] = folderPath; }

        public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            await page.EvaluateExpressionOnNewDocumentAsync(javaScript).ConfigureAwait(false);
            return Guid.NewGuid().ToString();
        }

        /// <summary>Runs the script in the page without awaiting a promise; the result comes back as JSON, "null" for undefined or a thrown error.</summary>
        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            var reply = await page.Client.SendAsync("Runtime.evaluate", new Dictionary<string, object> { { "expression", javaScript }, { "returnByValue", true }, { "awaitPromise", false } }).ConfigureAwait(false);
            if (reply == null || reply.Value.TryGetProperty("exceptionDetails", out _)) return "null";
            var result = reply.Value.GetProperty("result");
            return result.TryGetProperty("value", out var value) ? value.GetRawText() : result.GetProperty("type").GetString() == "object" && !result.TryGetProperty("subtype", out _) ? "{}" : "null";
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            lock (this) posting = posting.ContinueWith(_ => page.EvaluateExpressionAsync("window.chrome&&chrome.webview&&chrome.webview.__dispatch(" + webMessageAsJson + ")")).Unwrap();
        }

        public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            var bytes = await page.ScreenshotDataAsync(new ScreenshotOptions { Type = imageFormat == CoreWebView2CapturePreviewImageFormat.Png ? ScreenshotType.Png : ScreenshotType.Jpeg }).ConfigureAwait(false);
            imageStream.Write(bytes, 0, bytes.Length);
        }

        public async Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson)
        {
            var reply = await page.Client.SendAsync(methodName, JsonDocument.Parse(parametersAsJson).RootElement).ConfigureAwait(false);
            return reply == null ? "{}" : reply.Value.GetRawText();
        }

        public void Navigate(string uri) { _ = Go(uri); }

        internal async Task Go(string uri)
        {
            try { await page.GoToAsync(uri).ConfigureAwait(false); }
            catch (Exception error)
            {
                Raise(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = false, WebErrorStatus = error.Message.Contains("ERR_ABORTED") ? CoreWebView2WebErrorStatus.OperationCanceled : CoreWebView2WebErrorStatus.ConnectionAborted }));
            }
        }

        /// <summary>Headless Chromium has no print dialog: the page's print call is made, and nothing is shown.</summary>
        public void ShowPrintUI(CoreWebView2PrintDialogKind printDialogKind) { _ = page.EvaluateExpressionAsync("window.print()"); }

        internal void Close() { try { page.CloseAsync().Wait(5000); } catch { } Environment.PageClosed(); }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        Task creating;
        Uri source;

        public WebView2()
        {
            SetStyle(ControlStyles.Selectable | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
            BackColor = Color.White;
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        /// <summary>
        /// A second call returns the first call's task and ignores its environment, where WebView2
        /// throws if a different environment is passed after initialization has begun.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            return creating ?? (creating = Create(environment));
        }

        async Task Create(CoreWebView2Environment environment)
        {
            var ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
            environment = environment ?? await CoreWebView2Environment.CreateAsync();
            var web = await CoreWebView2.CreateAsync(environment, ui, ClientSize);
            web.Painted += () => { if (IsHandleCreated && !IsDisposed) BeginInvoke((Action)Invalidate); };
            web.NavigationStarting += (s, e) => NavigationStarting?.Invoke(this, e);
            web.NavigationCompleted += (s, e) => NavigationCompleted?.Invoke(this, e);
            CoreWebView2 = web;
        }

        public Uri Source
        {
            get { return CoreWebView2 != null && Uri.TryCreate(CoreWebView2.Source, UriKind.Absolute, out var now) && now.Scheme != "about" ? now : source; }
            set { source = value; EnsureCoreWebView2Async().ContinueWith(t => { if (t.Exception == null) _ = CoreWebView2.Go(value.AbsoluteUri); }); }
        }

        public Task<string> ExecuteScriptAsync(string script) { return CoreWebView2.ExecuteScriptAsync(script); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var frame = CoreWebView2?.Frame;
            if (frame == null) { base.OnPaint(e); return; }
            lock (frame) e.Graphics.DrawImage(frame, new Rectangle(0, 0, frame.Width, frame.Height));
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (CoreWebView2 != null && ClientSize.Width > 0 && ClientSize.Height > 0)
                _ = CoreWebView2.Page.SetViewportAsync(new ViewPortOptions { Width = ClientSize.Width, Height = ClientSize.Height });
        }

        /// <summary>
        /// Only button presses and releases reach the page, each after a move to the clicked point;
        /// the stub passes on no hover moves or wheel scrolling, which WebView2 passes to the page.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); Focus(); Input(p => p.Mouse.MoveAsync(e.X, e.Y).ContinueWith(_ => p.Mouse.DownAsync()).Unwrap()); }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); Input(p => p.Mouse.MoveAsync(e.X, e.Y).ContinueWith(_ => p.Mouse.UpAsync()).Unwrap()); }
        protected override bool IsInputKey(Keys keyData) { return true; }
        protected override bool IsInputChar(char charCode) { return true; }

        static readonly Dictionary<Keys, string> Named = new Dictionary<Keys, string> {
            { Keys.Enter, "Enter" }, { Keys.Tab, "Tab" }, { Keys.Back, "Backspace" }, { Keys.Delete, "Delete" }, { Keys.Escape, "Escape" },
            { Keys.Left, "ArrowLeft" }, { Keys.Right, "ArrowRight" }, { Keys.Up, "ArrowUp" }, { Keys.Down, "ArrowDown" },
            { Keys.Home, "Home" }, { Keys.End, "End" }, { Keys.PageUp, "PageUp" }, { Keys.PageDown, "PageDown" } };

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // The stub sends only the keys in Named as key presses, and other keys such as F5 or
            // Ctrl+C never reach the page, unlike WebView2, which forwards every key.
            if (Named.TryGetValue(e.KeyCode, out var key)) { e.Handled = true; Input(p => p.Keyboard.PressAsync(key)); }
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            if (char.IsControl(e.KeyChar)) return;
            var text = e.KeyChar.ToString();
            // Beyond ASCII the keyboard layout has no key: the character is pressed as a key of its own, so the page gets its keydown as for any letter.
            Input(async p => { if (e.KeyChar < 127) { await p.Keyboard.PressAsync(text); return; }
                foreach (var type in new[] { "keyDown", "keyUp" }) await p.Client.SendAsync("Input.dispatchKeyEvent", new Dictionary<string, object> { { "type", type }, { "key", text }, { "text", text } }); });
        }

        Task input = Task.CompletedTask;
        void Input(Func<IPage, Task> send)
        {
            var web = CoreWebView2;
            if (web != null) input = input.ContinueWith(_ => send(web.Page)).Unwrap();
        }

        protected override void Dispose(bool disposing)
        {
            var web = CoreWebView2; CoreWebView2 = null;
            if (disposing && web != null) web.Close();
            base.Dispose(disposing);
        }
    }
}
