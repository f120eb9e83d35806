/*
 * Routes commands from the web page to native handlers chosen by a "type" or "action" string,
 * finishes chunked write transfers, shows PDF print previews and passes imported files back to the
 * page. Transfer commands and ExportFile share the Transfers table, keyed by a token the page
 * sends with each call. The test commands run only when Smoke is set, and the live data commands
 * only when Margin is false.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Reflection.Emit;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal partial class OfficeHost : Form
{
 /// <summary>
 /// Reads "type" first and falls back to "action". An unknown command, or a test command while
 /// Smoke is null, breaks out of the switch and reaches the "Unsupported native command." throw.
 /// </summary>
 async Task<object> NativeCommand(Dictionary<string, object> b)
 {
  switch(Get(b, "type", Get(b, "action", "")))
  {
   case "readChunk": return ReadChunk(b);
   // The transfer is removed before it is disposed. An unknown token still returns true, so a
   // second cancel gets the same reply.
   case "cancelTransfer": { var token = Get(b, "token", ""); NativeTransfer item; if(Transfers.TryGetValue(token, out item)) { Transfers.Remove(token); item.Dispose(); } } return true;
   // Whole-file saves are refused, so file content only arrives through beginWrite, writeChunk and
   // finishWrite.
   case "export": case "saveFile": throw new Exception("Use the app's chunked file transfer.");
   case "installedFonts":
    return new InstalledFontCollection().Families.Select(f => f.Name).ToArray();
   case "setSpellingLanguage": return true;
   case "chooseScriptFolder": return await ChooseScriptFolder();
   case "openScriptFolder":
    var part=Get(b,"part","");
    // Only these three names map to a folder. For example, "inbox" opens ScriptFolder\Inbox, and
    // any other value throws.
    if(part!="inbox"&&part!="versions"&&part!="root") throw new Exception("Unknown script-folder section.");
    var partPath=part=="root"?ScriptFolder:Path.Combine(ScriptFolder,part=="inbox"?"Inbox":"Versions");
    Directory.CreateDirectory(partPath); Process.Start(new ProcessStartInfo("explorer.exe",Quote(partPath)){UseShellExecute=true}); return true;
   case "print": { var bytes=await PrintPdfAsync(); await PrintView(bytes); return new { opened=true }; }
   case "printFile": throw new Exception("Use the app's chunked print transfer.");
   // Path.GetFileName drops any directory part of the name, so "..\a.xlsx" becomes "a.xlsx" and
   // the file is always looked up under Smoke\Fixtures.
   case "testOpen": /* Exercises the production open/import path without a native open dialog. */ if(Smoke==null) break; var fixture=Path.Combine(Smoke,"Fixtures",Path.GetFileName(Get(b,"name",""))); return await Import(ReadOpen(fixture));
   // Passing true to SetDataObject keeps the data on the clipboard after the app exits. The reply
   // reads both formats back.
   case "testClipboard": if(Smoke==null) break; var clip=new DataObject(); clip.SetData(DataFormats.UnicodeText,Get(b,"text","")); clip.SetData(DataFormats.Html,Get(b,"html","")); Clipboard.SetDataObject(clip,true); return new { text=Clipboard.GetText(TextDataFormat.UnicodeText), html=Clipboard.GetText(TextDataFormat.Html) };
   case "testEditCommand": if(Smoke==null) break; var editCommand=Get(b,"command","").ToLowerInvariant(); if(!new[]{"undo","redo","cut","copy","paste","selectall"}.Contains(editCommand)) throw new Exception("Unknown edit command."); await EditCommand(editCommand); return true;
   case "testClipboardRead": if(Smoke==null) break; return new { text=Clipboard.GetText(TextDataFormat.UnicodeText), html=Clipboard.GetText(TextDataFormat.Html) };
   case "testPrintSnapshots": if(Smoke==null) break; return new { files=PrintSnapshots.ToArray(), previews=OwnedForms.Count(IsPrintPreviewWindow) };
   case "testClosePrintPreviews": if(Smoke==null) break; int closedPreviews=0; foreach(var form in OwnedForms.Where(IsPrintPreviewWindow).ToArray()) { form.Close(); closedPreviews++; } return closedPreviews;
   // If IsWow64Process2 is missing, EntryPointNotFoundException is caught, both machine values
   // stay 0 and machineQuerySucceeded stays false.
   case "testEnvironment": if(Smoke==null) break; ushort processMachine = 0, nativeMachine = 0; var machineQuerySucceeded = false; try { machineQuerySucceeded = IsWow64Process2(Process.GetCurrentProcess().Handle, out processMachine, out nativeMachine); } catch(EntryPointNotFoundException) {} return new { pointerBits = IntPtr.Size * 8, processArchitecture = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE"), nativeArchitecture = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"), machineQuerySucceeded, processMachine, nativeMachine, osVersion = Environment.OSVersion.VersionString, product = AppName, dataFolder = DataFolder };
   case "testResult": if(Smoke==null) break; File.WriteAllText(Path.Combine(Smoke,"native-result.json"),ToJson(b["result"])); using(var shot=File.Create(Path.Combine(Smoke,"native.png"))) await View.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,shot); return true;
   // Close is posted to the message loop, so true can be returned before the form closes.
   case "testQuit": if(Smoke==null) break; BeginInvoke((Action)delegate{ Close(); }); return true;
   // In a smoke run the hold is only noted and not applied. Either way the new HoldingFile value
   // is returned.
   case "holdFile": if(Margin){ HoldingFile=HoldRequested(b); if(Smoke==null) ApplyFileHold(); else NoteHoldSmoke(); return HoldingFile; } break;
   case "startRTD":
    // Every condition must hold, or the command falls through as unsupported. A string is excluded
    // even though it is enumerable. Null topics are sent as empty strings.
    if(!Margin && View.CoreWebView2.Source==Origin+"/CELLBLOCK.html" && Ready && !Closing && !ReviewingRtd && b.TryGetValue("topics",out var topics) && !(topics is string) && topics is IEnumerable)
     return rtdChannel.Connect(Get(b,"program",""),Get(b,"server",""),((IEnumerable)topics).Cast<object>().Select(x=>x==null?"":x.ToString()).ToArray(),ApproveRtd);
    break;
   case "refreshRTD":
    if(!Margin){ return rtdChannel.Refresh(); }
    break;
   case "stopRTD":
    if(!Margin){ rtdChannel.Disconnect(Get(b,"token","")); return true; }
    break;
   // A missing library file gives an empty library. If the check or the read fails,
   // LibraryWritable is set to false and the error is rethrown.
   case "load": var library=Path.Combine(DataFolder,"workbooks.json"); if(File.Exists(library)){ try { CheckLibraryFile(library); return BeginRead(library,false); } catch { LibraryWritable=false; throw; } } return new { books=new object[0], activeId=(string)null };
   case "save": throw new Exception("Use the app's chunked library transfer.");
   case "open": return PickOpen();
   case "beginWrite": return BeginWrite(b);
   case "writeChunk": return WriteChunk(b);
   case "finishWrite": return await ExportFile(b);
  }
  throw new Exception("Unsupported native command.");
 }

 /// <summary>
 /// The token must name an open write transfer. It is removed at once, so a repeated finish throws,
 /// and the finally block disposes the transfer on every path.
 /// </summary>
 async Task<object> ExportFile(Dictionary<string,object> body)
 {
  var token=Get(body,"token",""); NativeTransfer item;
  if(!Transfers.TryGetValue(token,out item) || item.Reading) throw new Exception("That save is no longer open.");
  Transfers.Remove(token);
  try {
   // The declared length must equal the bytes written. For example, 1000 declared against 900
   // written throws before anything is committed.
   if(Convert.ToInt64(body["length"])!=item.Offset) throw new Exception("The save was incomplete. The previous file was kept.");
   if(item.Writer!=null) { item.Writer.Flush(); item.Writer.Dispose(); item.Writer=null; }
   // Flush(true) pushes the data to disk before the file is committed.
   item.Stream.Flush(true); item.Stream.Dispose(); item.Stream=null;
   if(item.Kind=="save") { CheckLibraryFile(item.Path); EnsureLibraryWritable(); }
   // If the destination's hash no longer matches PreviousHash, the commit is skipped and the newer
   // file stays.
   if(FileHash(item.Destination)!=item.PreviousHash) throw new Exception("That file changed while saving. The newer file was kept; save a copy instead.");
   CommitFile(item.Path,item.Destination,item.Kind=="save");
   item.Committed=true;
   if(item.Kind=="printFile") { await PdfWindowFile(item.Destination); return new{opened=true}; }
   // An export returns the saved file name; the other kinds return true.
   return item.Kind=="export"?(object)new{saved=true,name=Path.GetFileName(item.Destination)}:true;
  } finally { item.Dispose(); }
 }

 /// <summary>
 /// In a smoke run, copies the PDF under a unique name into Smoke\Exports and records that name. It
 /// then shows the PDF in an owned window whose viewer maps the PDF's folder to a virtual host.
 /// Closing the window deletes that whole folder, so the PDF must sit in a folder of its own.
 /// </summary>
 async Task PdfWindowFile(string path)
 {
  var folder=Path.GetDirectoryName(path);
  if(Smoke!=null)
  {
   var snapshotName="print-preview-"+Guid.NewGuid().ToString("N")+".pdf";
   var snapshotPath=Path.Combine(Smoke,"Exports",snapshotName);
   Directory.CreateDirectory(Path.GetDirectoryName(snapshotPath));
   using(var source=File.OpenRead(path)) using(var target=File.Create(snapshotPath)) source.CopyTo(target);
   PrintSnapshots.Add(snapshotName);
  }
  var preview=new Form{ Text=AppName+" — Print preview", Tag="OfficePrintPreview", Size=new Size(1000,800) };
  var viewer=new WebView2{ Dock=DockStyle.Fill };
  var printButton=new Button{ Text="Print…", Dock=DockStyle.Top, Height=38 };
  preview.Controls.Add(viewer);
  preview.Controls.Add(printButton);
  preview.Show(this);
  // The viewer reuses the main view's WebView2 environment.
  await viewer.EnsureCoreWebView2Async(View.CoreWebView2.Environment);
  viewer.CoreWebView2.SetVirtualHostNameToFolderMapping("office-print.local",folder,CoreWebView2HostResourceAccessKind.DenyCors);
  viewer.Source=new Uri("https://office-print.local/"+Path.GetFileName(path));
  printButton.Click+=(s,e)=>viewer.CoreWebView2.ShowPrintUI(CoreWebView2PrintDialogKind.System);
  // The folder is deleted recursively and any error is ignored.
  preview.FormClosed+=(s,e)=>{ viewer.Dispose(); try { Directory.Delete(folder,true); } catch {} };
 }

 async Task<object> Import(object payload)
 {
  // The payload is serialized to JSON and passed to window.officeNativeImport, and the promise's
  // result is awaited.
  return await EvaluatePromise("window.officeNativeImport("+ToJson(payload)+")");
 }
}
