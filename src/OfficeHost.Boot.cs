/*
 * Starts the editor host and loads the editor page into the embedded browser. When Margin is set,
 * it launches the bundled node server and waits for a ready line that supplies the origin;
 * otherwise it maps the web folder to a virtual host name. Boot then configures WebView2, installs
 * handlers and injects the bridge script with the origin, mode and test flags filled in before
 * navigating. After navigation, OnWebNavigationCompleted polls the page until it reports ready,
 * then opens pending items and may run a test script. OnMessage replies to each page request using
 * the request's id, sending back either the value or the error message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Diagnostics;

partial class OfficeHost : Form {
  async Task Boot() {
    // FileShare.None lets only one open handle exist on the lock file, so a second host using the
    // same data folder fails here with an IOException; the stream is kept in a field so the lock
    // stays held.
    if (!Margin) LibraryLock = new FileStream(Path.Combine(DataFolder, "library.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    if (Margin) {
      var ready = new TaskCompletionSource<string>();
      Server = new Process { StartInfo = new ProcessStartInfo(Path.Combine(Root, "runtime", "node.exe"), Quote(Path.Combine(Root, "web", "desktop-server.mjs"))) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.Combine(Root, "web") },
        EnableRaisingEvents = true };
      Server.StartInfo.EnvironmentVariables["MARGIN_DATA_DIR"] = DataFolder;
      Server.StartInfo.EnvironmentVariables["MARGIN_SCRIPT_FOLDER"] = ScriptFolder;
      // Script setting is allowed only outside smoke tests and when this process was not itself
      // given MARGIN_SCRIPT_FOLDER.
      Server.StartInfo.EnvironmentVariables["MARGIN_ALLOW_SCRIPT_SETTING"] = Smoke == null && Environment.GetEnvironmentVariable("MARGIN_SCRIPT_FOLDER") == null ? "1" : "0";
      Server.StartInfo.EnvironmentVariables["MARGIN_PARENT_PID"] = Process.GetCurrentProcess().Id.ToString();
      // Node options and paths inherited from the host's environment are removed so they cannot
      // change how the bundled runtime starts.
      Server.StartInfo.EnvironmentVariables.Remove("NODE_OPTIONS");
      Server.StartInfo.EnvironmentVariables.Remove("NODE_PATH");
      // "MARGIN_READY " is 13 characters, so Substring(13) is the JSON that follows it;
      // TrySetResult makes any later ready line harmless.
      Server.OutputDataReceived += (s, e) => { if (e.Data == null) return; lock (Log) Log.WriteLine(e.Data); if (e.Data.StartsWith("MARGIN_READY ")) { var m = Json.Deserialize<Dictionary<string, object>>(e.Data.Substring(13)); ready.TrySetResult(Get(m, "url", "")); } };
      Server.ErrorDataReceived += OnProcessOutput;
      // If the server exits after it was ready, TrySetException does nothing; exiting earlier
      // fails the wait with this message.
      Server.Exited += (s, e) => ready.TrySetException(new Exception("The local writing service stopped. Your saved files were kept. See " + Path.Combine(DataFolder, "host.log")));
      Server.Start(); Server.BeginOutputReadLine(); Server.BeginErrorReadLine();
      // Waits at most 25000 ms for the ready line.
      if (await Task.WhenAny(ready.Task, Task.Delay(25000)) != ready.Task) throw new Exception("The writing service did not finish opening. Saved files were kept.");
      Origin = await ready.Task;
    } else Origin = "https://cellblock.local";
    var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(DataFolder, "WebView"), new CoreWebView2EnvironmentOptions("--lang=en-US"));
    await View.EnsureCoreWebView2Async(env);
    View.CoreWebView2.Settings.AreDevToolsEnabled = Smoke != null;
    View.CoreWebView2.Settings.IsStatusBarEnabled = false;
    View.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
    View.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
    if (!Margin) View.CoreWebView2.SetVirtualHostNameToFolderMapping("cellblock.local", Path.Combine(Root, "web"), CoreWebView2HostResourceAccessKind.DenyCors);
    View.CoreWebView2.NavigationStarting += OnWebNavigationStarting; View.CoreWebView2.NewWindowRequested += OnNewWindowRequested;
    View.CoreWebView2.PermissionRequested += OnPermissionRequested;
    if (!Margin) await Productivity.FeedbackWeb.Bind(View.CoreWebView2, Origin + "/CELLBLOCK.html", DataFolder, "CELLBLOCK");
    View.CoreWebView2.WebMessageReceived += OnMessage;
    string bridge = File.ReadAllText(Path.Combine(Root, "bridge.js")).Replace("__OFFICE_ORIGIN__", ToJson(Origin)).Replace("__OFFICE_MARGIN__", Margin ? "true" : "false").Replace("__OFFICE_TEST__", Smoke != null ? "true" : "false");
    // Registered before the first navigation so that every document, including the first, gets the
    // bridge.
    await View.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(bridge);
    View.CoreWebView2.NavigationCompleted += OnWebNavigationCompleted;
    View.Source = new Uri(Origin + (Margin ? "/" : "/CELLBLOCK.html"));
  }
  async void OnWebNavigationCompleted(object s, CoreWebView2NavigationCompletedEventArgs e) {
    if (!e.IsSuccess) return;
    try {
      // 600 probes spaced 50 ms apart give the page about 30 seconds, plus the time the scripts
      // take.
      for (int q = 0; q < 600; q++) {
        string probe = Margin ? "typeof window.marginDesktopFlush==='function'" : "window.cellblockReady===true";
        // ExecuteScriptAsync returns its result as JSON, so a boolean true comes back as the text
        // "true".
        if (await View.CoreWebView2.ExecuteScriptAsync(probe) == "true") { Ready = true; break; }
        await Task.Delay(50);
      }
      if (!Ready) throw new Exception("The editor did not finish opening.");
      File.WriteAllText(Path.Combine(DataFolder, "native-ready.txt"), AppName);
      await OpenPending();
      if (Smoke != null && TestScript != null) {
        // The test file becomes the body of an async function. ToJson quotes it, so quotes in the
        // file cannot break this expression. A thrown error is reported through
        // officeNativeTest.result, and the test then quits.
        string testScript = "(async()=>{try{await (new Function(" + ToJson("return (async()=>{" + File.ReadAllText(TestScript) + "})()") + "))();}catch(e){await window.officeNativeTest.result({ok:false,error:String(e.stack||e)});await window.officeNativeTest.quit();}})()";
        await View.CoreWebView2.ExecuteScriptAsync(testScript);
      }
    }
    catch(Exception ex) {
      Log.WriteLine(ex);
      if (Smoke != null) File.WriteAllText(Path.Combine(Smoke, "test-fatal.txt"), ex.ToString());
    }
  }
  async void OnMessage(object s, CoreWebView2WebMessageReceivedEventArgs e) {
    // Messages from a source that fails Trusted are dropped without any reply.
    if (!Trusted(e.Source)) return;
    long id = 0;
    try {
      var m = Json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson);
      if (m.ContainsKey("feedbackRequest")) return;
      id = Convert.ToInt64(m["id"]);
      var body = (Dictionary<string, object>)m["body"];
      object v = await NativeCommand(body);
      Post(id, true, v);
    } catch(Exception ex) { Log.WriteLine(ex); Post(id, false, ex.Message); }
  }
}
