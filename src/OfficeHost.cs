/*
 * Runs a Windows Forms window that hosts the app in WebView2, with one running process per data
 * folder. Main resolves the data and script folders, hashes the data folder path into an instance
 * name, and claims a session mutex under that name. A later launch for the same folder finds the
 * first window by that name, hands over each file path with WM_COPYDATA, and exits; the first
 * launch queues its files in PendingFiles and runs the form. The form builds File and Edit menus
 * that mostly forward commands into the page, starts Boot once shown, and gates real-time data
 * connections behind a modal prompt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Cellblock;

/// <summary>Native desktop shell for CELLBLOCK and Margin.</summary>
internal partial class OfficeHost : Form {
    /// <summary>
    /// Installed as OfficePrintPdf, this script blanks metadata in a single-revision PDF without
    /// changing its length, so every cross-reference offset stays valid. It finds startxref in the
    /// last 4096 bytes, parses a classic xref table and trailer, and rejects files with Prev,
    /// XRefStm or Encrypt. Objects are sorted by offset and must each end exactly where the next
    /// begins, or at the xref. Matching trailer and dictionary entries are overwritten with spaces,
    /// and the objects they reference get a fixed six-byte body; clearing fails if a reference
    /// reaches the catalog, pages, fonts or XObjects.
    /// </summary>
    private const string PrintPdfCleanerScript =
 "// Sanitizer for fresh Chromium print output, not a general-purpose PDF editor.\n"+
 "// Metadata bytes are overwritten without inserting/removing bytes: xref offsets,\n"+
 "// stream bytes, rendering objects, links, and text stay exactly where they were.\n"+
 "(function(root){\n"+
 " 'use strict';\n"+
 " // Bounds follow the actual input; no fixed page, object or byte quota.\n"+
 " const white=n=>n===0||n===9||n===10||n===12||n===13||n===32;\n"+
 " const delimiter=n=>white(n)||[40,41,60,62,91,93,123,125,47,37].includes(n);\n"+
 " const fail=message=>{throw Error('The PDF could not be cleaned safely. '+message);};\n"+
 " function clean(input){\n"+
 "  const bytes=input instanceof Uint8Array?input:new Uint8Array(input);\n"+
 "  if(bytes.length<20)fail('The print document is truncated.');\n"+
 "  let text='';for(let i=0;i<bytes.length;i+=32768)text+=String.fromCharCode(...bytes.subarray(i,i+32768));\n"+
 "  if(!text.startsWith('%PDF-'))fail('The print engine did not return a PDF.');\n"+
 "  let tokens=0;\n"+
 "  class Reader {\n"+
 "   constructor(pos=0,limit=bytes.length){this.pos=pos;this.limit=limit;}\n"+
 "   skip(){while(this.pos<this.limit){if(white(bytes[this.pos])){this.pos++;continue;}if(bytes[this.pos]===37){while(this.pos<this.limit&&bytes[this.pos]!==10&&bytes[this.pos]!==13)this.pos++;continue;}break;}}\n"+
 "   token(){this.skip();tokens++;const start=this.pos;if(start>=this.limit)fail('A PDF object is truncated.');let c=bytes[this.pos++];\n"+
 "    if(c===40){let depth=1;while(this.pos<this.limit&&depth){c=bytes[this.pos++];if(c===92){if(this.pos<this.limit){const next=bytes[this.pos++];if(next===13&&bytes[this.pos]===10)this.pos++;}}else if(c===40)depth++;else if(c===41)depth--;}if(depth)fail('A PDF string is truncated.');return {kind:'string',start,end:this.pos};}\n"+
 "    if(c===60){if(bytes[this.pos]===60){this.pos++;return {kind:'openDict',start,end:this.pos};}while(this.pos<this.limit&&bytes[this.pos]!==62){const ch=bytes[this.pos++];if(!white(ch)&&!/[0-9a-f]/i.test(String.fromCharCode(ch)))fail('A PDF hex string is invalid.');}if(bytes[this.pos++]!==62)fail('A PDF hex string is truncated.');return {kind:'string',start,end:this.pos};}\n"+
 "    if(c===62&&bytes[this.pos]===62){this.pos++;return {kind:'closeDict',start,end:this.pos};}\n"+
 "    if(c===91||c===93)return {kind:c===91?'openArray':'closeArray',start,end:this.pos};\n"+
 "    if(c===47){while(this.pos<this.limit&&!delimiter(bytes[this.pos]))this.pos++;return {kind:'name',value:text.slice(start+1,this.pos).replace(/#([0-9a-f]{2})/gi,(_,h)=>String.fromCharCode(parseInt(h,16))),start,end:this.pos};}\n"+
 "    while(this.pos<this.limit&&!delimiter(bytes[this.pos]))this.pos++;\n"+
 "    const raw=text.slice(start,this.pos);return {kind:/^[+-]?(?:\\d+\\.?\\d*|\\.\\d+)$/.test(raw)?'number':'word',value:raw,start,end:this.pos};\n"+
 "   }\n"+
 "   value(depth=0){const first=this.token();\n"+
 "    if(first.kind==='openDict'){const entries=[];for(;;){const key=this.token();if(key.kind==='closeDict')return {kind:'dict',entries,start:first.start,end:key.end};if(key.kind!=='name')fail('A PDF dictionary key is invalid.');const value=this.value(depth+1);entries.push({key,value,start:key.start,end:value.end});}}\n"+
 "    if(first.kind==='openArray'){const values=[];for(;;){const save=this.pos,t=this.token();if(t.kind==='closeArray')return {kind:'array',values,start:first.start,end:t.end};this.pos=save;values.push(this.value(depth+1));}}\n"+
 "    if(first.kind==='number'&&/^\\d+$/.test(first.value)){const save=this.pos,second=this.token();if(second.kind==='number'&&/^\\d+$/.test(second.value)){const third=this.token();if(third.kind==='word'&&third.value==='R')return {kind:'ref',id:Number(first.value),generation:Number(second.value),start:first.start,end:third.end};}this.pos=save;}\n"+
 "    if(['number','string','name'].includes(first.kind)||first.kind==='word'&&['true','false','null'].includes(first.value))return first;\n"+
 "    fail('A PDF value is unsupported.');\n"+
 "   }\n"+
 "  }\n"+
 "  const entry=(node,key)=>node?.kind==='dict'?node.entries.find(e=>e.key.value===key):null;\n"+
 "  const integer=node=>node?.kind==='number'&&/^\\d+$/.test(node.value)?Number(node.value):null;\n"+
 "  const marker=text.lastIndexOf('startxref');if(marker<Math.max(0,bytes.length-4096))fail('The PDF trailer is missing.');\n"+
 "  const tail=new Reader(marker+9),offsetToken=tail.token(),xref=integer(offsetToken);if(xref==null||xref<=0||xref>=marker||!/^\\s*%%EOF\\s*$/.test(text.slice(offsetToken.end)))fail('The PDF trailer is invalid.');\n"+
 "  const reader=new Reader(xref,marker);if(reader.token().value!=='xref')fail('This print engine uses an unsupported cross-reference format.');\n"+
 "  const records=new Map();let trailer;\n"+
 "  for(;;){const first=reader.token();if(first.value==='trailer'){trailer=reader.value();break;}const start=integer(first),count=integer(reader.token());if(start==null||count==null||count>bytes.length||!Number.isSafeInteger(start+count))fail('The PDF cross-reference table is invalid.');\n"+
 "   for(let i=0;i<count;i++){const at=integer(reader.token()),generation=integer(reader.token()),state=reader.token();if(at==null||generation==null||generation>65535||!['n','f'].includes(state.value))fail('A PDF cross-reference entry is invalid.');if(state.value==='n'){if(at<9||at>=xref||records.has(start+i))fail('A PDF object address is invalid.');records.set(start+i,{id:start+i,generation,offset:at});}}\n"+
 "  }\n"+
 "  if(trailer?.kind!=='dict'||entry(trailer,'Prev')||entry(trailer,'XRefStm')||entry(trailer,'Encrypt'))fail('Only fresh, unencrypted print documents are supported.');\n"+
 "  const rootRef=entry(trailer,'Root')?.value;if(rootRef?.kind!=='ref'||!records.has(rootRef.id))fail('The PDF page catalog is missing.');\n"+
 "  reader.skip();if(reader.pos!==marker)fail('The PDF trailer has unexpected trailing data.');\n"+
 "  const ordered=[...records.values()].sort((a,b)=>a.offset-b.offset),objects=new Map();\n"+
 "  for(let i=0;i<ordered.length;i++){\n"+
 "   const record=ordered[i],limit=i+1<ordered.length?ordered[i+1].offset:xref;if(record.offset>=limit)fail('PDF objects overlap.');const r=new Reader(record.offset,limit),id=integer(r.token()),generation=integer(r.token()),keyword=r.token();if(id!==record.id||generation!==record.generation||keyword.value!=='obj')fail('A PDF object does not match its address.');const bodyStart=r.pos,value=r.value();let end=r.token();\n"+
 "   if(end.value==='stream'){const length=integer(entry(value,'Length')?.value);if(length==null||length>bytes.length)fail('A PDF stream length is unsupported.');let at=end.end;if(bytes[at]===13)at++;if(bytes[at]===10)at++;else if(bytes[end.end]!==13)fail('A PDF stream has no line ending.');if(at+length>=limit)fail('A PDF stream exceeds its object.');r.pos=at+length;if(r.token().value!=='endstream')fail('A PDF stream length is invalid.');end=r.token();}\n"+
 "   if(end.value!=='endobj')fail('A PDF object has no ending.');r.skip();if(r.pos!==limit)fail('A PDF object has unexpected trailing data.');objects.set(id,{...record,value,bodyStart,bodyEnd:end.start});\n"+
 "  }\n"+
 "  const erase=[],wipe=new Set();\n"+
 "  function collect(node){if(node.kind==='ref'){const obj=objects.get(node.id);if(!obj||obj.generation!==node.generation)fail('A metadata reference is invalid.');const type=entry(obj.value,'Type')?.value?.value;if(obj.id===rootRef.id||['Catalog','Pages','Page','Font','XObject'].includes(type))fail('Metadata unexpectedly refers to page content.');if(wipe.has(obj.id))return;wipe.add(obj.id);collect(obj.value);}else if(node.kind==='dict')for(const e of node.entries)collect(e.value);else if(node.kind==='array')for(const value of node.values)collect(value);}\n"+
 "  function metadata(e){erase.push([e.start,e.end]);collect(e.value);}\n"+
 "  function visit(node){if(node.kind==='dict')for(const e of node.entries){if(['Metadata','PieceInfo','LastModified'].includes(e.key.value))metadata(e);else visit(e.value);}else if(node.kind==='array')for(const v of node.values)visit(v);}\n"+
 "  for(const e of trailer.entries)if(['Info','ID','Metadata'].includes(e.key.value))metadata(e);\n"+
 "  for(const obj of objects.values()){if(entry(obj.value,'Type')?.value?.value==='Metadata')collect({kind:'ref',id:obj.id,generation:obj.generation});visit(obj.value);}\n"+
 "  const output=bytes.slice();for(const [start,end] of erase)output.fill(32,start,end);\n"+
 "  for(const id of wipe){const obj=objects.get(id);if(obj.bodyEnd-obj.bodyStart<6)fail('A metadata object is too small to clear.');output.fill(32,obj.bodyStart,obj.bodyEnd);output.set([10,110,117,108,108,10],obj.bodyStart);}\n"+
 "  return output;\n"+
 " }\n"+
 " function cleanBase64(value){if(typeof value!=='string')fail('The PDF data is invalid.');const raw=atob(value),bytes=new Uint8Array(raw.length);for(let i=0;i<raw.length;i++)bytes[i]=raw.charCodeAt(i);const output=clean(bytes);let encoded='';for(let i=0;i<output.length;i+=32768)encoded+=String.fromCharCode(...output.subarray(i,i+32768));return btoa(encoded);}\n"+
 " root.OfficePrintPdf={clean,cleanBase64};\n"+
 "})(globalThis);\n";

    /// <summary>
    /// FindWindow and SendMessageTimeout let a second launch locate the running window by title and
    /// deliver file paths to it synchronously with a timeout.
    /// </summary>
    [DllImport("user32.dll", CharSet=CharSet.Unicode)] static extern IntPtr FindWindow(string cls, string title);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)] static extern IntPtr SendMessageTimeout(IntPtr hwnd, uint msg, IntPtr wp, ref CopyData lp, uint flags, uint timeout, out IntPtr result);
    const uint WmCopyData=74;
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);
    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
    [DllImport("user32.dll")] static extern bool AttachThreadInput(uint sourceThread, uint targetThread, bool attachNow);
    [DllImport("user32.dll", CharSet=CharSet.Auto)] static extern int GetWindowLong(IntPtr window, int index);
    [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
    [DllImport("shell32.dll")] static extern void SHChangeNotify(uint e, uint f, IntPtr a, IntPtr b);
    /// <summary>
    /// SetLastError is declared for IsWow64Process2 so a failed call can be inspected through
    /// Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError=true)] static extern bool IsWow64Process2(IntPtr process, out ushort processMachine, out ushort nativeMachine);
    /// <summary>
    /// These statics are set once in Main before the form is created, and the form reads them from
    /// then on.
    /// </summary>
    static string Smoke, TestScript, DataFolder, ScriptFolder, InstanceName;
    /// <summary>
    /// ReviewingRtd stays true while the connect prompt is open, so a second request is refused
    /// rather than stacking dialogs.
    /// </summary>
    readonly RtdHost rtdChannel = new RtdHost(); bool ReviewingRtd; bool LibraryWritable = true;
    readonly Dictionary<string, NativeTransfer> Transfers = new Dictionary<string, NativeTransfer>();
    static Mutex Instance;
    /// <summary>
    /// ApproveRtd reads Ready and Closing, and compares Origin plus the page name against the
    /// current source.
    /// </summary>
    WebView2 View = new WebView2(); Process Server; string Origin; bool Ready, Closing, CloseAllowed;
    /// <summary>
    /// Main fills PendingFiles before Application.Run, so paths given on the command line wait here
    /// until the form can open them.
    /// </summary>
    Queue<string> PendingFiles = new Queue<string>(); bool Opening;
    StreamWriter Log;
    FileStream LibraryLock;
    InstanceRouter Router;
    bool HoldingFile;
    DateTime LastHoldReclaim;
    /// <summary>
    /// Builds the title from the informational version, splitting at the first plus sign; a value
    /// such as A+B becomes AppName — A (build B), a value without a plus gives AppName — A, and a
    /// missing attribute gives AppName alone.
    /// </summary>
    static string WindowTitle() {
        var v=(AssemblyInformationalVersionAttribute)Attribute.GetCustomAttribute(typeof(OfficeHost).Assembly,typeof(AssemblyInformationalVersionAttribute));
        if(v==null)return AppName;var p=v.InformationalVersion.Split('+');return AppName+" — "+p[0]+(p.Length>1?" (build "+p[1]+")":"");
    }
    /// <summary>
    /// The request is refused without a prompt for Margin, while closing, before Ready, or after
    /// disposal; the finally clears the reentrancy flag even if the dialog throws.
    /// </summary>
    bool ApproveRtd(string program, string[] topics) {
        if(ReviewingRtd||Margin||Closing||!Ready||IsDisposed)return false;ReviewingRtd=true;
        try{
            using(var dlg=new Form{Text="Connect real-time data?",StartPosition=FormStartPosition.CenterParent,Size=new Size(610,390),MinimumSize=new Size(470,320),ShowInTaskbar=false,MinimizeBox=false,MaximizeBox=false}){
                var top=new Label{Dock=DockStyle.Top,Height=86,Padding=new Padding(12),Text="Only connect if you trust this installed add-in. It runs on this PC and receives the topics below. It could send them online. Closing or switching workbooks disconnects the feed."};
                var list=new TextBox{Dock=DockStyle.Fill,ReadOnly=true,Multiline=true,WordWrap=false,ScrollBars=ScrollBars.Both};list.Text="Local add-in: "+program+"\r\n"+string.Join("\r\n",topics.Select((t,i)=>"Topic "+(i+1)+": "+ToJson(t)));
                var panel=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=54,FlowDirection=FlowDirection.RightToLeft,Padding=new Padding(8)};
                Button cancel=new Button{Text="Cancel",DialogResult=DialogResult.Cancel,AutoSize=true},ok=new Button{Text="Connect once",DialogResult=DialogResult.OK,AutoSize=true};
                // Cancel is the accept button, the cancel button and the focused control, so
                // Enter, Escape or a stray keypress declines and only an explicit click on Connect
                // once approves.
                panel.Controls.Add(cancel);panel.Controls.Add(ok);dlg.Controls.Add(list);dlg.Controls.Add(top);dlg.Controls.Add(panel);dlg.AcceptButton=cancel;dlg.CancelButton=cancel;dlg.ActiveControl=cancel;
                // ShowDialog blocks while the page keeps running, so the result also requires that
                // the form is not closing and the page is still the CELLBLOCK page; navigating
                // away during the prompt turns an OK into a refusal.
                return dlg.ShowDialog(this)==DialogResult.OK&&!Closing&&!IsDisposed&&View.CoreWebView2.Source==Origin+"/CELLBLOCK.html";
            }
        }
        finally{ReviewingRtd=false;}
    }
    /// <summary>
    /// Wraps the text in double quotes and backslash-escapes inner quotes, so a folder path with
    /// spaces reaches explorer.exe as one argument.
    /// </summary>
    static string Quote(string s) { return "\""+s.Replace("\"", "\\\"")+"\""; }
    static string ToJson(object o) { return Json.Serialize(o); }
    /// <summary>
    /// Returns the fallback both when the key is absent and when its value is null; any other value
    /// goes through Convert.ToString.
    /// </summary>
    static string Get(IDictionary<string,object> d, string key, string fallback="") {
        object value; return d.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : fallback;
    }
    [STAThread] static void Main(string[] args) {
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        try {
            // --smoke and --script take the next argument as a path and turn it into a full path;
            // a trailing --smoke or --script with nothing after it is ignored, but a trailing
            // --install-to throws.
            string installRoot=null; for(int i=0;i<args.Length;i++){ if(args[i]=="--smoke"&&i+1<args.Length)Smoke=Path.GetFullPath(args[++i]); else if(args[i]=="--script"&&i+1<args.Length)TestScript=Path.GetFullPath(args[++i]); else if(args[i]=="--install-to"){if(i+1>=args.Length)throw new Exception("Choose an installation folder after --install-to.");installRoot=Path.GetFullPath(args[++i]);}}
            // --install without a folder passes null to Install; both install forms and --register
            // return before any window, mutex or data folder is created.
            if(args.Contains("--install")||installRoot!=null){ Install(installRoot); return; }
            if (args.Contains("--register")) { RegisterOpenWith(); return; }
            // The data folder comes from the smoke folder first, then the environment variable
            // chosen by Margin, then AppName under local application data.
            DataFolder=Smoke ?? Environment.GetEnvironmentVariable(Margin?"MARGIN_DATA_DIR":"CELLBLOCK_DATA_DIR") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),AppName);
            // The path is made absolute before hashing, so two relative spellings of one folder
            // produce the same instance name.
            DataFolder=Path.GetFullPath(DataFolder);Directory.CreateDirectory(DataFolder);
            ScriptFolder=Smoke==null?Environment.GetEnvironmentVariable("MARGIN_SCRIPT_FOLDER")??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),"Margin Next Scripts"):Path.Combine(Smoke,"Scripts");
            // The saved script folder is read only for Margin outside smoke runs and when the
            // environment variable is unset; a path that is not rooted is ignored and the default
            // is kept.
            if(Margin&&Smoke==null&&Environment.GetEnvironmentVariable("MARGIN_SCRIPT_FOLDER")==null&&File.Exists(Path.Combine(DataFolder,"script-folder.json"))){
                var configuration=Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(Path.Combine(DataFolder,"script-folder.json"))); string configured=Get(configuration,"path",""); if(Path.IsPathRooted(configured))ScriptFolder=configured;
            }
            // Hashing the lower-cased path gives a fixed-length, name-safe suffix of 64 hex
            // digits, and lower-casing makes folders that differ only in letter case share one
            // instance.
            using(var sha=SHA256.Create()) InstanceName="OfficeHost-"+AppName+"-"+BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(DataFolder.ToLowerInvariant()))).Replace("-","");
            // The Local prefix limits the mutex to the current session; firstInstance is false
            // when another process already holds it, and the finally in Main disposes it on every
            // exit path.
            bool firstInstance; Instance=new Mutex(true,@"Local\"+InstanceName,out firstInstance);
            // Only arguments that are not flags, not the smoke or script paths, and that name
            // existing files are kept, so missing paths are dropped silently.
            var files=args.Where(a=>!a.StartsWith("--")).Where(File.Exists).Where(a=>Path.GetFullPath(a)!=Smoke&&Path.GetFullPath(a)!=TestScript).ToArray();
            if(!firstInstance){
                // The holder may still be starting, so this polls up to 100 times at 100 ms, about
                // ten seconds, for a window titled with the instance name.
                IntPtr existing=IntPtr.Zero;for(int i=0;i<100 && existing==IntPtr.Zero;i++){existing=FindWindow(null,InstanceName);if(existing==IntPtr.Zero)Thread.Sleep(100);}
                if(existing!=IntPtr.Zero){
                    // With no files, one empty string is still sent, so the running instance
                    // receives a message even when there is nothing to open.
                    foreach(string file in files.Length==0?new[]{""}:files) {
                        string text=file==""?"":Path.GetFullPath(file);IntPtr unicode=Marshal.StringToHGlobalUni(text);
                        // Size counts UTF-16 characters plus the terminator, two bytes each, so a
                        // 10-character path sends 22 bytes. Delivery must finish within 5000 ms
                        // and the receiver must return 1; the first failure shows one message and
                        // skips the remaining files.
                        try{ CopyData copy=new CopyData{Tag=(IntPtr)73,Size=(text.Length+1)*2,Data=unicode};const uint SMTO_ABORTIFHUNG=2;IntPtr result,delivered=SendMessageTimeout(existing,WmCopyData,IntPtr.Zero,ref copy,SMTO_ABORTIFHUNG,5000,out result);if(delivered==IntPtr.Zero||result!=(IntPtr)1){MessageBox.Show(AppName+" is closing or did not receive the file. Open it again when the existing window is ready.",AppName);break;}}
                        finally{ Marshal.FreeHGlobal(unicode); }
                    }
                } else MessageBox.Show(AppName+" is already opening. Use its existing window.",AppName);
                // A second launch never shows its own form, whether or not delivery succeeded.
                return;
            }
            { var app=new OfficeHost(); foreach(string file in files) app.PendingFiles.Enqueue(Path.GetFullPath(file)); Application.Run(app); }
        } catch(Exception ex) {
            // Any startup failure sets exit code 1, so scripts and installers can detect it.
            Environment.ExitCode=1;
            // In smoke runs the exception text goes to host-fatal.txt in the smoke folder, which
            // is created first in case it does not exist yet.
            SmokeStatus.Write(ex.ToString(),DataFolder,Smoke);
            // --install-to and --register failures go to standard error instead of a dialog; a
            // plain --install failure still shows the message box.
            if(args.Contains("--install-to")||args.Contains("--register")) Console.Error.WriteLine(ex);else MessageBox.Show(ex.Message,AppName+" could not open",MessageBoxButtons.OK,MessageBoxIcon.Error);
        } finally { if(Instance!=null) Instance.Dispose(); }
    }
    List<string> PrintSnapshots = new List<string>();
    /// <summary>
    /// Boot runs from Shown rather than here, so the window is already visible when WebView2
    /// starts, and the log opens before Shown can fire.
    /// </summary>
    OfficeHost() {
        Text=WindowTitle(); Size=new Size(1380,950); MinimumSize=new Size(800,600); StartPosition=FormStartPosition.CenterScreen;
        View.Dock=DockStyle.Fill; Controls.Add(View);
        CreateMenus();
        Router=new InstanceRouter(this,InstanceName);
        // The log is opened in append mode with AutoFlush, so each line reaches the disk before a
        // crash can lose it.
        Log=new StreamWriter(Path.Combine(DataFolder,"host.log"),true){AutoFlush=true};
        // An async handler's exceptions would otherwise go unobserved, so every boot failure is
        // recorded, then either closes the window in smoke runs or is shown to the user.
        Shown+=async(s,e)=>{ try{ await Boot(); }catch(Exception ex){ SmokeStatus.Write(ex.ToString(),DataFolder,Smoke);Log.WriteLine(ex);if(Smoke!=null)Close();else MessageBox.Show(ex.Message,AppName+" could not open",MessageBoxButtons.OK,MessageBoxIcon.Error);} };
        FormClosing+=OnClosing;
        // Transfers are disposed from a copied array, and each failure is logged so the rest are
        // still disposed; Kill errors are ignored, and the log is disposed last so earlier
        // failures can still be written.
        FormClosed+=delegate{ rtdChannel.Dispose(); foreach(NativeTransfer transfer in Transfers.Values.ToArray()){ try{transfer.Dispose();}catch(Exception ex){ if(Log!=null)Log.WriteLine(ex); } } Transfers.Clear(); if(Router!=null)Router.Dispose(); if(Server!=null){ try{if(!Server.HasExited)Server.Kill();}catch{} Server.Dispose(); } if(LibraryLock!=null)LibraryLock.Dispose(); if(Log!=null)Log.Dispose(); };
        // Margin reclaims its file hold whenever the window loses focus.
        if(Margin)Deactivate+=delegate{ReclaimFileHold();};
    }
    void CreateMenus() {
        var strip = new MenuStrip();
        var file = new ToolStripMenuItem("&File"); strip.Items.Add(file);
        Add(file,"&New",Keys.Control|Keys.N,()=>Command("new"));
        // Margin gets the chosen name serialized with ToJson so backslashes and quotes survive as a
        // script string literal; CELLBLOCK hands the file to the page as pending files are.
        Add(file,"&Open…",Keys.Control|Keys.O,async delegate{
            using(var dialog=new OpenFileDialog()){
                dialog.Filter=Margin?"Margin files (*.csv;*.margin.json)|*.csv;*.margin.json|All supported files (*.csv;*.tsv;*.margin.json)|*.csv;*.tsv;*.margin.json":"CSV files (*.csv)|*.csv|Text files (*.tsv;*.txt)|*.tsv;*.txt|All supported files (*.csv;*.tsv;*.txt)|*.csv;*.tsv;*.txt";
                if(dialog.ShowDialog(this)==DialogResult.OK){ if(!Margin){await Import(ReadOpen(dialog.FileName));return;} ReclaimFileHold();await View.CoreWebView2.ExecuteScriptAsync("window.margin && margin.takeOpenFile("+ToJson(dialog.FileName)+")");}
            }
        });
        // The hold is reclaimed only after the save command has completed.
        Add(file,"Save",Keys.Control|Keys.S,async delegate{ await Command("save"); if(Margin)ReclaimFileHold();});
        Add(file,"Save a &copy…",Keys.Control|Keys.Shift|Keys.S,()=>Command("export"));
        Add(file,"&Print…",Keys.Control|Keys.P,()=>Command("print"));
        // Returns a completed task because Add expects an asynchronous action.
        Add(file,"Show writing folder",Keys.None,delegate{ Process.Start(new ProcessStartInfo("explorer.exe",Quote(DataFolder)){UseShellExecute=true}); return Task.FromResult(0); });
        if(Margin)Add(file,"Choose Script Folder…",Keys.None,async delegate{
            // ChooseScriptFolder saves the path in script-folder.json, which Main reads on a
            // later start, and the page is told afterwards so it can reload scripts.
            if(await ChooseScriptFolder() is string) await View.CoreWebView2.ExecuteScriptAsync("margin && margin.scriptFolderChanged && margin.scriptFolderChanged()");
        });
        Add(file,"Add to Open With",Keys.None,delegate{ RegisterOpenWith(); MessageBox.Show(this,"Added to Open With. Existing defaults were kept.",AppName); return Task.FromResult(0); });
        // Close goes through the FormClosing handler, which can still cancel it.
        Add(file,"Close",Keys.Alt|Keys.F4,delegate{Close();return Task.FromResult(0);});
        var edit = new ToolStripMenuItem("&Edit"); strip.Items.Add(edit);
        // Each name is lower-cased before EditCommand, so SelectAll becomes selectall; only Undo
        // and Redo get shortcuts, and each lambda captures its own loop value.
        foreach(string command in new[]{"Undo","Redo","Cut","Copy","Paste","SelectAll"}) Add(edit,command=="SelectAll"?"Select all":command,command=="Undo"?Keys.Control|Keys.Z:command=="Redo"?Keys.Control|Keys.Y:Keys.None,()=>EditCommand(command.ToLowerInvariant()));
        // The optional call makes Find a no-op when the page has no matching control.
        Add(edit,"Find",Keys.Control|Keys.F,()=>View.CoreWebView2.ExecuteScriptAsync("document.querySelector("+ToJson(Margin?"[data-action=find]":"[data-office=find]")+")?.click()"));
        // Setting MainMenuStrip lets the form route the menu shortcut keys to this strip.
        Controls.Add(strip); MainMenuStrip=strip;
    }
}
