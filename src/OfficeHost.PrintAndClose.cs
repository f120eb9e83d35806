/*
 * Prints the current WebView2 page to PDF, strips its metadata in the page itself and shows the
 * result in a preview window whose button opens the system print dialog. PrintPdfAsync produces
 * the cleaned bytes that PrintView displays from a per-preview temporary folder. Closing is
 * intercepted: the first pass cancels and asks the page to flush its edits, and Close is called
 * again, with CloseAllowed set, only when that flush reports true. OpenPending drains PendingFiles
 * one file at a time. The Ready, Opening, Closing and CloseAllowed flags make these flows skip or
 * wait for one another.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

internal partial class OfficeHost : Form
{
    async Task PrintView(byte[] pdf)
    {
        if (Smoke != null)
        {
            // A GUID name keeps each Smoke copy distinct, so PrintSnapshots gets one entry per
            // preview.
            string name = "print-preview-" + Guid.NewGuid().ToString("N") + ".pdf";
            Atomic(Path.Combine(Smoke, "Exports", name), pdf, false);
            PrintSnapshots.Add(name);
        }

        // Every preview gets its own GUID folder, so two open previews never share or delete each
        // other's file.
        string folder = Path.Combine(DataFolder, "Print", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // The fixed file name must match the path in the URL set below.
        File.WriteAllBytes(Path.Combine(folder, "document.pdf"), pdf);

        var preview = new Form
        {
            Text = AppName + " — Print preview",
            Tag = "OfficePrintPreview",
            Size = new Size(1000, 800)
        };
        var viewer = new Microsoft.Web.WebView2.WinForms.WebView2 { Dock = DockStyle.Fill };
        var print = new Button { Text = "Print…", Dock = DockStyle.Top, Height = 38 };
        // The Fill control is added before the Top button because WinForms docks in reverse
        // z-order: the button claims the top strip first and the viewer fills what remains.
        preview.Controls.Add(viewer);
        preview.Controls.Add(print);
        preview.FormClosed += delegate
        {
            viewer.Dispose();
            // Delete failures are ignored, so a file still locked when the preview closes leaves
            // its folder behind.
            try { Directory.Delete(folder, true); } catch { }
        };
        // The window appears before the viewer is initialised, so for a moment it shows an empty
        // viewer and a print button that does nothing.
        preview.Show(this);

        // Reusing the main View's environment requires View.CoreWebView2 to be initialised
        // already.
        await viewer.EnsureCoreWebView2Async(View.CoreWebView2.Environment);
        // The PDF is served from this virtual https host rather than a file path; the host name
        // must match the URL below.
        viewer.CoreWebView2.SetVirtualHostNameToFolderMapping("office-print.local", folder, CoreWebView2HostResourceAccessKind.DenyCors);
        viewer.Source = new Uri("https://office-print.local/document.pdf");
        // The handler is attached only after initialisation, so CoreWebView2 is non-null whenever
        // it runs.
        print.Click += delegate { viewer.CoreWebView2.ShowPrintUI(CoreWebView2PrintDialogKind.System); };
    }

    async Task<byte[]> PrintPdfAsync()
    {
        // With ReturnAsBase64, the whole PDF comes back as a base64 string in the data field of
        // the JSON response. preferCSSPageSize lets an @page size in the page's CSS override the
        // paper size given here.
        string response = await View.CoreWebView2.CallDevToolsProtocolMethodAsync("Page.printToPDF", ToJson(new
        {
            printBackground = true,
            displayHeaderFooter = false,
            preferCSSPageSize = true,
            transferMode = "ReturnAsBase64",
            generateTaggedPDF = true,
            paperWidth = 8.2677165354,
            paperHeight = 11.6929133858,
            marginTop = 0, marginBottom = 0, marginLeft = 0, marginRight = 0, scale = 1
        }));
        var result = Json.Deserialize<Dictionary<string, object>>(response);
        string encoded = Get(result, "data", "");
        // Empty data is rejected here, before the cleaning script is built around it.
        if (encoded.Length == 0) throw new Exception("The print document is empty.");

        // The script defines OfficePrintPdf.clean and cleanBase64, then runs cleanBase64 on the
        // data, which is embedded as a JSON string literal. It accepts only a classic xref table
        // with startxref in the last 4096 bytes. It rejects Prev, XRefStm or Encrypt in the
        // trailer, overlapping objects, objects that don't sit exactly at their xref offsets, and
        // stream Length values given as references. Trailer Info/ID/Metadata entries and any
        // Metadata/PieceInfo/LastModified dictionary entries are overwritten with spaces, and the
        // objects they reference get a short fixed body padded with spaces. The output length
        // equals the input length, so every offset stays valid. Errors come back as
        // {ok:false,error}.
        string script = @"(()=>{try{// Sanitizer for fresh Chromium print output, not a general-purpose PDF editor.
// Metadata bytes are overwritten without inserting/removing bytes: xref offsets,
// stream bytes, rendering objects, links, and text stay exactly where they were.
(function(root){
 'use strict';
 // Bounds follow the actual input; no fixed page, object or byte quota.
 const white=n=>n===0||n===9||n===10||n===12||n===13||n===32;
 const delimiter=n=>white(n)||[40,41,60,62,91,93,123,125,47,37].includes(n);
 const fail=message=>{throw Error('The PDF could not be cleaned safely. '+message);};
 function clean(input){
  const bytes=input instanceof Uint8Array?input:new Uint8Array(input);
  if(bytes.length<20)fail('The print document is truncated.');
  let text='';for(let i=0;i<bytes.length;i+=32768)text+=String.fromCharCode(...bytes.subarray(i,i+32768));
  if(!text.startsWith('%PDF-'))fail('The print engine did not return a PDF.');
  let tokens=0;
  class Reader {
   constructor(pos=0,limit=bytes.length){this.pos=pos;this.limit=limit;}
   skip(){while(this.pos<this.limit){if(white(bytes[this.pos])){this.pos++;continue;}if(bytes[this.pos]===37){while(this.pos<this.limit&&bytes[this.pos]!==10&&bytes[this.pos]!==13)this.pos++;continue;}break;}}
   token(){this.skip();tokens++;const start=this.pos;if(start>=this.limit)fail('A PDF object is truncated.');let c=bytes[this.pos++];
    if(c===40){let depth=1;while(this.pos<this.limit&&depth){c=bytes[this.pos++];if(c===92){if(this.pos<this.limit){const next=bytes[this.pos++];if(next===13&&bytes[this.pos]===10)this.pos++;}}else if(c===40)depth++;else if(c===41)depth--;}if(depth)fail('A PDF string is truncated.');return {kind:'string',start,end:this.pos};}
    if(c===60){if(bytes[this.pos]===60){this.pos++;return {kind:'openDict',start,end:this.pos};}while(this.pos<this.limit&&bytes[this.pos]!==62){const ch=bytes[this.pos++];if(!white(ch)&&!/[0-9a-f]/i.test(String.fromCharCode(ch)))fail('A PDF hex string is invalid.');}if(bytes[this.pos++]!==62)fail('A PDF hex string is truncated.');return {kind:'string',start,end:this.pos};}
    if(c===62&&bytes[this.pos]===62){this.pos++;return {kind:'closeDict',start,end:this.pos};}
    if(c===91||c===93)return {kind:c===91?'openArray':'closeArray',start,end:this.pos};
    if(c===47){while(this.pos<this.limit&&!delimiter(bytes[this.pos]))this.pos++;return {kind:'name',value:text.slice(start+1,this.pos).replace(/#([0-9a-f]{2})/gi,(_,h)=>String.fromCharCode(parseInt(h,16))),start,end:this.pos};}
    while(this.pos<this.limit&&!delimiter(bytes[this.pos]))this.pos++;
    const raw=text.slice(start,this.pos);return {kind:/^[+-]?(?:\d+\.?\d*|\.\d+)$/.test(raw)?'number':'word',value:raw,start,end:this.pos};
   }
   value(depth=0){const first=this.token();
    if(first.kind==='openDict'){const entries=[];for(;;){const key=this.token();if(key.kind==='closeDict')return {kind:'dict',entries,start:first.start,end:key.end};if(key.kind!=='name')fail('A PDF dictionary key is invalid.');const value=this.value(depth+1);entries.push({key,value,start:key.start,end:value.end});}}
    if(first.kind==='openArray'){const values=[];for(;;){const save=this.pos,t=this.token();if(t.kind==='closeArray')return {kind:'array',values,start:first.start,end:t.end};this.pos=save;values.push(this.value(depth+1));}}
    if(first.kind==='number'&&/^\d+$/.test(first.value)){const save=this.pos,second=this.token();if(second.kind==='number'&&/^\d+$/.test(second.value)){const third=this.token();if(third.kind==='word'&&third.value==='R')return {kind:'ref',id:Number(first.value),generation:Number(second.value),start:first.start,end:third.end};}this.pos=save;}
    if(['number','string','name'].includes(first.kind)||first.kind==='word'&&['true','false','null'].includes(first.value))return first;
    fail('A PDF value is unsupported.');
   }
  }
  const entry=(node,key)=>node?.kind==='dict'?node.entries.find(e=>e.key.value===key):null;
  const integer=node=>node?.kind==='number'&&/^\d+$/.test(node.value)?Number(node.value):null;
  const marker=text.lastIndexOf('startxref');if(marker<Math.max(0,bytes.length-4096))fail('The PDF trailer is missing.');
  const tail=new Reader(marker+9),offsetToken=tail.token(),xref=integer(offsetToken);if(xref==null||xref<=0||xref>=marker||!/^\s*%%EOF\s*$/.test(text.slice(offsetToken.end)))fail('The PDF trailer is invalid.');
  const reader=new Reader(xref,marker);if(reader.token().value!=='xref')fail('This print engine uses an unsupported cross-reference format.');
  const records=new Map();let trailer;
  for(;;){const first=reader.token();if(first.value==='trailer'){trailer=reader.value();break;}const start=integer(first),count=integer(reader.token());if(start==null||count==null||count>bytes.length||!Number.isSafeInteger(start+count))fail('The PDF cross-reference table is invalid.');
   for(let i=0;i<count;i++){const at=integer(reader.token()),generation=integer(reader.token()),state=reader.token();if(at==null||generation==null||generation>65535||!['n','f'].includes(state.value))fail('A PDF cross-reference entry is invalid.');if(state.value==='n'){if(at<9||at>=xref||records.has(start+i))fail('A PDF object address is invalid.');records.set(start+i,{id:start+i,generation,offset:at});}}
  }
  if(trailer?.kind!=='dict'||entry(trailer,'Prev')||entry(trailer,'XRefStm')||entry(trailer,'Encrypt'))fail('Only fresh, unencrypted print documents are supported.');
  const rootRef=entry(trailer,'Root')?.value;if(rootRef?.kind!=='ref'||!records.has(rootRef.id))fail('The PDF page catalog is missing.');
  reader.skip();if(reader.pos!==marker)fail('The PDF trailer has unexpected trailing data.');
  const ordered=[...records.values()].sort((a,b)=>a.offset-b.offset),objects=new Map();
  for(let i=0;i<ordered.length;i++){
   const record=ordered[i],limit=i+1<ordered.length?ordered[i+1].offset:xref;if(record.offset>=limit)fail('PDF objects overlap.');const r=new Reader(record.offset,limit),id=integer(r.token()),generation=integer(r.token()),keyword=r.token();if(id!==record.id||generation!==record.generation||keyword.value!=='obj')fail('A PDF object does not match its address.');const bodyStart=r.pos,value=r.value();let end=r.token();
   if(end.value==='stream'){const length=integer(entry(value,'Length')?.value);if(length==null||length>bytes.length)fail('A PDF stream length is unsupported.');let at=end.end;if(bytes[at]===13)at++;if(bytes[at]===10)at++;else if(bytes[end.end]!==13)fail('A PDF stream has no line ending.');if(at+length>=limit)fail('A PDF stream exceeds its object.');r.pos=at+length;if(r.token().value!=='endstream')fail('A PDF stream length is invalid.');end=r.token();}
   if(end.value!=='endobj')fail('A PDF object has no ending.');r.skip();if(r.pos!==limit)fail('A PDF object has unexpected trailing data.');objects.set(id,{...record,value,bodyStart,bodyEnd:end.start});
  }
  const erase=[],wipe=new Set();
  function collect(node){if(node.kind==='ref'){const obj=objects.get(node.id);if(!obj||obj.generation!==node.generation)fail('A metadata reference is invalid.');const type=entry(obj.value,'Type')?.value?.value;if(obj.id===rootRef.id||['Catalog','Pages','Page','Font','XObject'].includes(type))fail('Metadata unexpectedly refers to page content.');if(wipe.has(obj.id))return;wipe.add(obj.id);collect(obj.value);}else if(node.kind==='dict')for(const e of node.entries)collect(e.value);else if(node.kind==='array')for(const value of node.values)collect(value);}
  function metadata(e){erase.push([e.start,e.end]);collect(e.value);}
  function visit(node){if(node.kind==='dict')for(const e of node.entries){if(['Metadata','PieceInfo','LastModified'].includes(e.key.value))metadata(e);else visit(e.value);}else if(node.kind==='array')for(const v of node.values)visit(v);}
  for(const e of trailer.entries)if(['Info','ID','Metadata'].includes(e.key.value))metadata(e);
  for(const obj of objects.values()){if(entry(obj.value,'Type')?.value?.value==='Metadata')collect({kind:'ref',id:obj.id,generation:obj.generation});visit(obj.value);}
  const output=bytes.slice();for(const [start,end] of erase)output.fill(32,start,end);
  for(const id of wipe){const obj=objects.get(id);if(obj.bodyEnd-obj.bodyStart<6)fail('A metadata object is too small to clear.');output.fill(32,obj.bodyStart,obj.bodyEnd);output.set([10,110,117,108,108,10],obj.bodyStart);}
  return output;
 }
 function cleanBase64(value){if(typeof value!=='string')fail('The PDF data is invalid.');const raw=atob(value),bytes=new Uint8Array(raw.length);for(let i=0;i<raw.length;i++)bytes[i]=raw.charCodeAt(i);const output=clean(bytes);let encoded='';for(let i=0;i<output.length;i+=32768)encoded+=String.fromCharCode(...output.subarray(i,i+32768));return btoa(encoded);}
 root.OfficePrintPdf={clean,cleanBase64};
})(globalThis);
return {ok:true,base64:OfficePrintPdf.cleanBase64(" + ToJson(encoded) + @")};}catch(e){return {ok:false,error:String(e.message||e)};}})()";
        // ExecuteScriptAsync returns the script's result serialized as JSON, so the returned
        // object arrives as a dictionary.
        string cleaned = await View.CoreWebView2.ExecuteScriptAsync(script);
        var value = Json.Deserialize<Dictionary<string, object>>(cleaned);
        // Only a boolean true in ok counts as success; a missing or false ok throws with the
        // script's error text when there is one.
        if (value == null || !value.TryGetValue("ok", out object ok) || !Equals(ok, true))
            throw new Exception(value == null ? "The print PDF could not be cleaned safely." : Get(value, "error", "The print PDF could not be cleaned safely."));
        return Convert.FromBase64String(Get(value, "base64", ""));
    }

    protected override async void OnFormClosing(FormClosingEventArgs e)
    {
        // The second Close below re-enters here with CloseAllowed set, and the close then proceeds
        // normally.
        if (CloseAllowed) return;
        // Cancel must be set before the first await, because WinForms reads e.Cancel as soon as
        // this async void handler yields.
        e.Cancel = true;
        // Further close requests while a flush is in flight are cancelled and otherwise ignored.
        if (Closing) return;
        Closing = true;
        MainMenuStrip.Enabled = false;
        try
        {
            string blocked = null;
            try
            {
                // When the page is not Ready there is nothing to flush, blocked stays null and the
                // window closes at once.
                if (Ready)
                {
                    View.Enabled = false;
                    // Margin selects which page-side flush function is called; each must resolve
                    // to true on success.
                    string method = Margin ? "marginDesktopFlush" : "cellblockFlush";
                    // Blurring the focused element lets a pending edit commit before the flush.
                    // The previous inert value is saved on window so a failed close can restore
                    // it, and making the document inert stops further edits during the save.
                    object flushed = await EvaluatePromise("(async()=>{document.activeElement?.blur();window.__officeClosingInert=document.documentElement.inert;document.documentElement.inert=true;return await window." + method + "();})()");
                    // Anything other than a boolean true, including null or a string, keeps the
                    // window open.
                    if (!(flushed is bool) || !(bool)flushed)
                        blocked = "Your changes have not saved. Keep this window open and use Save a copy.";
                }
            }
            catch (Exception ex) { blocked = "Could not save: " + ex.Message + "\nThe window will stay open."; }
            if (blocked == null)
            {
                // CloseAllowed is never reset, so after this point every close attempt goes
                // straight through.
                CloseAllowed = true;
                Close();
            }
            else
            {
                try
                {
                    // inert becomes true again only if it was exactly true before the close began.
                    if (Ready)
                        await View.CoreWebView2.ExecuteScriptAsync("document.documentElement.inert=window.__officeClosingInert===true;delete window.__officeClosingInert;");
                }
                catch (Exception ex) { Log.WriteLine(ex); }
                // The UI is re-enabled even if restoring inert failed, so the user can still reach
                // Save a copy.
                View.Enabled = true;
                MainMenuStrip.Enabled = true;
                View.Focus();
                MessageBox.Show(this, blocked, AppName);
            }
        }
        finally
        {
            // Runs after the nested Close above as well, so a later close attempt is not swallowed
            // by a stale flag.
            Closing = false;
        }
    }

    async Task OpenPending()
    {
        // Files queued while the page is not Ready stay queued for a later call.
        if (!Ready || Opening || Closing) return;
        // Opening stops a second drain from starting during an await. Files queued meanwhile are
        // still picked up, because the loop re-checks Count.
        Opening = true;
        try
        {
            while (PendingFiles.Count > 0)
            {
                string path = PendingFiles.Dequeue();
                // A failed file is logged and skipped, and the loop moves on to the next file. The
                // message box appears only when Smoke is null.
                try { await Import(ReadOpen(path)); }
                catch (Exception ex) { Log.WriteLine(ex); if (Smoke == null) MessageBox.Show(this, ex.Message, "Could not open " + Path.GetFileName(path)); }
            }
        }
        finally { Opening = false; }
    }

    async void BringToFrontAsync()
    {
        // The window is restored from minimized first, so Activate and SetForegroundWindow act on
        // a visible window.
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Show();
        Activate();
        SetForegroundWindow(Handle);
        // Files queued before the window was raised are drained once it is in front.
        await OpenPending();
    }

    /// <summary>
    /// Sequential layout keeps the pointer, int and pointer fields in declared order, so the struct
    /// can be marshalled to native memory as-is.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CopyData { public IntPtr Tag; public int Size; public IntPtr Data; }
}
