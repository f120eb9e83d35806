/*
 * Wires a WebView2 control to a feedback store. It injects a script that flags the exact page URL,
 * but only in the top frame. It then answers that page's web messages by listing or saving
 * reports, tagging each reply with the request id.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace Productivity
{
    internal static class FeedbackWeb
    {
        internal static async Task Bind(CoreWebView2 web, string page, string root, string product)
        {
            var store = new SuiteFeedback(root, product);
            // Serializing page gives a quoted, escaped JavaScript string literal.
            await web.AddScriptToExecuteOnDocumentCreatedAsync("if(window.top===window && location.href===" +
                store.Json.Serialize(page) + "){window.suiteFeedbackDesktop=true;}");
            web.WebMessageReceived += delegate(object sender, CoreWebView2WebMessageReceivedEventArgs e)
            {
                // Messages from any other page, or arriving after navigating away, are ignored.
                if (e.Source != page || web.Source != page) return;
                string id = null;
                try
                {
                    string json = e.WebMessageAsJson;
                    if (json.IndexOf("\"feedbackRequest\"", StringComparison.Ordinal) < 0) return;
                    var msg = store.Json.Deserialize<Dictionary<string, object>>(json);
                    if (msg == null || !msg.ContainsKey("feedbackRequest")) return;
                    id = msg["feedbackRequest"] as string;
                    Guid parsed;
                    // Ids not in hyphenated GUID form get no reply.
                    if (!Guid.TryParseExact(id, "D", out parsed)) return;
                    var report = (Dictionary<string, object>)msg["report"];
                    object result;
                    // An empty report lists reports; otherwise missing or non-string fields throw
                    // into the error reply.
                    if (report.Count == 0) result = new { reports = store.Read() };
                    else result = new { report = store.Save((string)report["kind"], (string)report["name"], (string)report["message"]) };
                    web.PostWebMessageAsJson(store.Json.Serialize(new { feedbackReply = id, value = result }));
                }
                catch
                {
                    // Errors are reported only once an id was read and the page is still shown.
                    if (id != null && web.Source == page)
                        web.PostWebMessageAsJson(store.Json.Serialize(new { feedbackReply = id, error = "Could not access feedback." }));
                }
            };
        }
    }
}
