/*
 * Drives the embedded page from the form by running JavaScript strings in WebView2. Margin picks
 * between two page modes, which map the same command to different page functions or buttons. Page
 * promises are awaited through EvaluatePromise, which Flush relies on. ChooseScriptFolder refuses
 * to move any folder until Flush reports true.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal partial class OfficeHost : Form {
    /// <summary>
    /// ExecuteScriptAsync does not await a page promise, so its outcome is parked in a window
    /// global under a fresh GUID name and then polled as JSON. Once done is true, the global is
    /// deleted and a rejection becomes an exception carrying its text. The timeout comes after
    /// 12000 polls 50 ms apart, about 12000 × 50 ms = 600 s plus script round trips.
    /// </summary>
    async Task<object> EvaluatePromise(string expression){string id="__nativePromise"+Guid.NewGuid().ToString("N");await View.CoreWebView2.ExecuteScriptAsync("window."+id+"={done:false};Promise.resolve("+expression+").then(value=>window."+id+"={done:true,value},error=>window."+id+"={done:true,error:String(error)})");for(int i=0;i<12000;i++){string result=await View.CoreWebView2.ExecuteScriptAsync("window."+id);var state=Json.Deserialize<Dictionary<string,object>>(result);if(state!=null&&state.ContainsKey("done")&&(bool)state["done"]){await View.CoreWebView2.ExecuteScriptAsync("delete window."+id);if(state.ContainsKey("error"))throw new Exception(Get(state,"error"));return state.TryGetValue("value",out object value)?value:null;}await Task.Delay(50);}throw new Exception("The editor is still waiting for an action. Your writing is kept open.");}
    /// <summary>
    /// Only the boolean true counts as flushed, and any other value gives false; when Ready is
    /// false, the page is not called at all.
    /// </summary>
    async Task<bool> Flush(){if(!Ready)return false;object result=await EvaluatePromise("window."+(Margin?"marginDesktopFlush":"cellblockFlush")+"()");return result is bool&&(bool)result;}
    /// <summary>
    /// Undo and redo in a focused input or textarea use the browser's history, except in Margin
    /// mode inside #editor, which goes to the page's command like any other focus. Copy and cut
    /// dispatch a synthetic copy event so page handlers can fill the DataTransfer; if none claims
    /// it, the field selection or document selection ranges are read. Cut removes content only
    /// after the clipboard was set: the grid through cellblockCommitCut, whose error is rethrown,
    /// otherwise execCommand('delete'). Paste trims clipboard HTML to the text between the
    /// 20-character StartFragment marker and EndFragment, then inserts plain text if no handler
    /// claims the paste.
    /// </summary>
    async Task EditCommand(string command){if(command=="undo"||command=="redo"){string direct=Margin?"document.querySelector('[data-action="+command+"]')?.click()":"window.cellblockCommand("+ToJson(command)+")";await View.CoreWebView2.ExecuteScriptAsync("(()=>{const active=document.activeElement;const field=active?.matches('input,textarea')"+(Margin?"&&!active.closest('#editor')":"")+";if(field)document.execCommand("+ToJson(command)+");else "+direct+";})()");}
        else if(command=="copy"||command=="cut"){string script="(()=>{const active=document.activeElement,dt=new DataTransfer(),event=new ClipboardEvent('copy',{clipboardData:dt,bubbles:true,cancelable:true});active.dispatchEvent(event);if(event.defaultPrevented)return {text:dt.getData('text/plain'),html:dt.getData('text/html'),grid:active.id==='grid'};if(active.matches('input,textarea'))return {text:active.value.slice(active.selectionStart,active.selectionEnd),html:'',grid:false};const s=getSelection(),box=document.createElement('div');for(let i=0;i<s.rangeCount;i++)box.append(s.getRangeAt(i).cloneContents());return {text:s.toString(),html:box.innerHTML,grid:false};})()";string result=await View.CoreWebView2.ExecuteScriptAsync(script);var copied=Json.Deserialize<Dictionary<string,object>>(result);if(copied!=null){string text=Get(copied,"text"),html=Get(copied,"html");if(text.Length>0||html.Length>0){DataObject data=new DataObject();data.SetData(DataFormats.UnicodeText,text);if(html.Length>0)data.SetData(DataFormats.Html,ClipboardHtml(html));Clipboard.SetDataObject(data,true);if(command=="cut"){if(copied.ContainsKey("grid")&&(bool)copied["grid"]){result=await View.CoreWebView2.ExecuteScriptAsync("(()=>{try{return {ok:window.cellblockCommitCut()};}catch(e){return {ok:false,error:String(e.message||e)};}})()");var ok=Json.Deserialize<Dictionary<string,object>>(result);if(ok!=null&&Get(ok,"error")!="")throw new Exception(Get(ok,"error"));}else await View.CoreWebView2.ExecuteScriptAsync("document.execCommand('delete')");}}}}
        else if(command=="paste"){bool hasText=Clipboard.ContainsText(TextDataFormat.UnicodeText),hasHtml=Clipboard.ContainsText(TextDataFormat.Html);if(hasText||hasHtml){if(!Margin&&!hasText)throw new Exception("The clipboard has no spreadsheet text. Copy the cells with their text values before pasting.");string text=hasText?Clipboard.GetText(TextDataFormat.UnicodeText):"",html=hasHtml?Clipboard.GetText(TextDataFormat.Html):"";int start=html.IndexOf("<!--StartFragment-->",StringComparison.OrdinalIgnoreCase),end=html.IndexOf("<!--EndFragment-->",StringComparison.OrdinalIgnoreCase);if(start>=0&&end>start)html=html.Substring(start+20,end-start-20);await View.CoreWebView2.ExecuteScriptAsync("(()=>{const active=document.activeElement,dt=new DataTransfer();dt.setData('text/plain',"+ToJson(text)+");dt.setData('text/html',"+ToJson(html)+");const event=new ClipboardEvent('paste',{clipboardData:dt,bubbles:true,cancelable:true});active.dispatchEvent(event);if(!event.defaultPrevented&&"+(hasText?"true":"false")+")document.execCommand('insertText',false,"+ToJson(text)+");})()");}}
        else await View.CoreWebView2.ExecuteScriptAsync("document.execCommand("+ToJson(command)+")");
    }
    /// <summary>
    /// Refused when Smoke is set or MARGIN_SCRIPT_FOLDER is defined. Cancelling the picker returns
    /// false, and pending work must flush before anything is copied.
    /// </summary>
    async Task<object> ChooseScriptFolder(){if(Smoke!=null||Environment.GetEnvironmentVariable("MARGIN_SCRIPT_FOLDER")!=null)throw new Exception("The script folder is fixed by this test or launch setting.");using(FolderBrowserDialog picker=new FolderBrowserDialog()){picker.Description="Choose the folder for script copies";picker.SelectedPath=ScriptFolder;if(picker.ShowDialog(this)!=DialogResult.OK)return false;if(!await Flush())throw new Exception("Finish saving before changing the folder.");
            // A reparse point, such as a junction or symbolic link, is rejected before the path is
            // resolved.
            if((File.GetAttributes(picker.SelectedPath)&FileAttributes.ReparsePoint)!=0)throw new Exception("Choose a real folder, not a link.");
            // Paths are compared in full form, ignoring case. The appended backslash keeps
            // siblings apart: C:\Scripts2 does not start with C:\Scripts\, so it passes, while
            // C:\Scripts\New is refused as nested. Choosing the same folder skips CopyCopies but
            // still rewrites script-folder.json, and ScriptFolder changes only after Atomic
            // returns.
            string folder=Path.GetFullPath(picker.SelectedPath),current=Path.GetFullPath(ScriptFolder);if(!folder.Equals(current,StringComparison.OrdinalIgnoreCase)){if(folder.StartsWith(current.TrimEnd('\\')+"\\",StringComparison.OrdinalIgnoreCase)||current.StartsWith(folder.TrimEnd('\\')+"\\",StringComparison.OrdinalIgnoreCase))throw new Exception("Choose a separate folder, outside the existing script folder.");foreach(string name in new[]{"Inbox","Versions"})CopyCopies(Path.Combine(current,name),Path.Combine(folder,name));}Atomic(Path.Combine(DataFolder,"script-folder.json"),Encoding.UTF8.GetBytes(ToJson(new{path=folder})),true);ScriptFolder=folder;return folder;}}
    /// <summary>
    /// Does nothing before Ready. In Margin mode, print calls marginDesktopPrint, save clicks the
    /// export button, and other commands click the matching data-action button; if the button is
    /// missing, nothing happens.
    /// </summary>
    async Task Reveal(string command){if(Ready)await View.CoreWebView2.ExecuteScriptAsync(!Margin?"window.cellblockCommand("+ToJson(command)+")":command=="print"?"window.marginDesktopPrint()":"document.querySelector('[data-action="+(command=="save"?"export":command)+"]')?.click()");}
}
