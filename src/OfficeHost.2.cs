using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

internal partial class OfficeHost : Form
{
	private void Add(ToolStripMenuItem menu,string label,Keys keys,Func<Task> action){var item=new ToolStripMenuItem(label){ShortcutKeys=keys};item.Click+=async delegate{try{await action();}catch(Exception error){Show((error.Message??"The action could not be completed.")+" The previous saved files were kept.");}};menu.DropDownItems.Add(item);}
	private async Task Start()
	{
		await View.EnsureCoreWebView2Async();
		View.CoreWebView2.Settings.IsStatusBarEnabled=false;View.CoreWebView2.Settings.AreDevToolsEnabled=false;
		View.CoreWebView2.Settings.AreDefaultContextMenusEnabled=true;
		View.CoreWebView2.Settings.IsZoomControlEnabled=false;
		View.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled=false;
		View.CoreWebView2.WebMessageReceived+=OnMessage;
		View.CoreWebView2.NavigationStarting+=delegate(object s, CoreWebView2NavigationStartingEventArgs e){if(!Trusted(e.Uri))e.Cancel=true;};
		View.CoreWebView2.NewWindowRequested+=delegate(object s,CoreWebView2NewWindowRequestedEventArgs e){e.Handled=true;};
		string start = Smoke==null ? new Uri(Path.Combine(Root,Margin?"Margin.html":"index.html")).AbsoluteUri : "https://margin.app.invalid/Margin.html";
		View.Source = new Uri(start);
	}
	private bool Trusted(string uri)
	{
		Uri parsed;
		return Uri.TryCreate(uri,UriKind.Absolute,out parsed) && parsed.GetLeftPart(UriPartial.Authority)==Origin;
	}
	private async void OnMessage(object sender,CoreWebView2WebMessageReceivedEventArgs e)
	{
		string id=null;
		try
		{
			if(!Trusted(e.Source))throw new Exception("The app surface is not trusted.");
			var message=Cast(Json.DeserializeObject(e.WebMessageAsJson));
			id=Get(message,"id",null);
			var kind=Get(message,"kind",""); var body=Cast(message.ContainsKey("payload")?message["payload"]:null);
			object payload=null;
			switch(kind)
			{
				case "open":payload=PickOpen();break;
				case "import":payload=await Import(body);break;
				case "save":payload=Margin?await Task.Run<object>(delegate(){return BeginWrite(body);}):BeginOpaque(Get(body,"json",""),Get(body,"path",null));break;
				case "saveAs":payload=await Task.Run<object>(delegate(){return BeginWrite(body);});break;
				case "export":payload=await Task.Run<object>(delegate(){return BeginWrite(body);});break;
				case "readOpaque":payload=BeginRead(Get(body,"path",null),body.ContainsKey("payload")&&Convert.ToInt64(body["payload"])==1);break;
				case "readChunk":payload=await Task.Run<object>(delegate(){return ReadChunk(body);});break;
				case "writeChunk":payload=await Task.Run<object>(delegate(){return WriteChunk(body);});break;
				case "finishWrite":payload=await Task.Run<object>(delegate(){return FinishWrite(body);});break;
				case "showPrint":payload=null;break;
				case "printFile":{var printKind=Get(body,"kind","");if(printKind=="text")payload=await PrintText(body);else if(printKind=="sheet")payload=await PrintSheet(body);else throw new Exception("Unknown print request.");break;}
				case "pdfWindowFile":await PdfWindowFile(Get(body,"path",null));payload=null;break;
				case "base64":payload=await Task.Run<object>(delegate(){var p=Get(body,"path",null);var bytes=File.ReadAllBytes(p);if(bytes.Length>MaxFile)throw new Exception("That file is larger than the workbook file limit.");return Convert.ToBase64String(bytes);});break;
				case "copyHtml":
					await Task.Run((Action)delegate(){
						if(string.IsNullOrEmpty(Get(body,"html","")))throw new Exception("Nothing is selected.");
						for(int i=0;i<8;i++){try{Clipboard.SetDataObject(new DataObject(DataFormats.Html,ClipboardHtml(Get(body,"html",""))),true);return;}catch{Thread.Sleep(40);}}
						throw new Exception("The clipboard is busy. Try copying again.");
					});
					payload=null;break;
				case "command":await Command(Get(body,"command",""));payload=null;break;
				case "EditCommand":await EditCommand(Get(body,"command",""));payload=null;break;
				case "holdFile":HoldingFile=HoldRequested(body);ApplyFileHold();if(HoldingFile)this.BeginInvoke((Action)NoteHoldSmoke,new object[0]);payload=null;break;
				case "receiveReady":
					DoubleBuffered=true;
					try{await OpenPending();}catch{PendingFiles.Clear();}
					payload=null;break;
				case "boot":payload=new{path=BootPath?.Replace('\\','/'),data=BootDocument};Attention.Stop();break;
				case "scriptFolder":payload=await ChooseScriptFolder();break;
				case "copyText":await Task.Run((Action)delegate(){if(string.IsNullOrEmpty(Get(body,"text","")))throw new Exception("Nothing is selected.");for(int i=0;i<8;i++){try{Clipboard.SetText(Get(body,"text",""));return;}catch{Thread.Sleep(40);}}throw new Exception("The clipboard is busy. Try copying again.");});payload=null;break;
				case "listBackups":
					if(Margin)throw new Exception("Margin autosaves belong to its document service.");
					payload=await Task.Run<object>(delegate(){var directory=Path.Combine(DataFolder,"Backups");var books=Directory.Exists(directory)?new DirectoryInfo(directory).GetFiles("*.cellblock").Where(f=>(f.Attributes&FileAttributes.ReparsePoint)==0).Take(24).Select(f=>new{path=f.FullName,name=f.Name,modifiedMs=(long)(f.LastWriteTimeUtc-new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalMilliseconds,bytes=f.Length}).ToArray():new object[0];return(object)new{directory=directory,books=books};});break;
				case "installUpdate":
					if(Smoke!=null)throw new Exception("The update helper is unavailable during tests.");
					{var temporary=Path.Combine(Path.GetTempPath(),"cellblock-update-"+Guid.NewGuid().ToString("N")+".exe");File.Copy(Path.Combine(Root,"CELLBLOCK.Installer.exe"),temporary);
					Process.Start(new ProcessStartInfo{FileName=temporary,WorkingDirectory=Path.GetDirectoryName(temporary),UseShellExecute=false});
					payload=null;break;}
				case "setOpenWith":if(Smoke!=null)payload=true;else{RegisterOpenWith();payload=true;}break;
				default:throw new Exception("Unknown request.");
			}
			Post(id,true,payload);
		}
		catch(Exception error){Post(id,false,error.Message??"The workbook was not saved.");}
	}
	private Task<object> Request(Dictionary<string,object> b)
	{
		string id=Guid.NewGuid().ToString();var done=new TaskCompletionSource<object>();
		EventHandler<CoreWebView2WebMessageReceivedEventArgs> receive=null;
		receive=delegate(object s,CoreWebView2WebMessageReceivedEventArgs e){
			try{var response=Cast(Json.DeserializeObject(e.WebMessageAsJson));string result=Get(response,"result","");if(result!="boot"&&result!="open"&&result!="chooseScriptFolder")return;
				View.CoreWebView2.WebMessageReceived-=receive;b["id"]=id;done.SetResult(b);}
			catch(Exception error){View.CoreWebView2.WebMessageReceived-=receive;done.SetException(error);}
		};
		View.CoreWebView2.WebMessageReceived+=receive;
		Attention.Start(1000,900);
		Activate();try{TopMost=true;Activate();}catch{}
		SetForegroundWindow(Handle);this.Select();
		Post("user-open",true,b);
		return done.Task;
	}
	private static bool HoldRequested(IDictionary<string,object> body)
	{
		object value;return body.TryGetValue("on",out value)&&value is bool&&(bool)value;
	}
	private void NoteHoldSmoke()
	{
		IntPtr before=GetForegroundWindow();TopMost=HoldingFile;
		bool topMost=(GetWindowLong(Handle,-20)&0x8)!=0;
		IntPtr now=GetForegroundWindow();bool stole=before!=now && now==Handle;
		File.AppendAllText(Path.Combine(Smoke,"hold-file.txt"),"on="+(HoldingFile?"1":"0")+" topMost="+(topMost?"1":"0")+" stole="+(stole?"1":"0")+"\r\n");
	}
	private void ApplyFileHold()
	{
		if(Smoke!=null||Closing||!IsHandleCreated)return;
		TopMost=HoldingFile;
		if(HoldingFile)ReclaimFileHold();
	}
	private void ReclaimFileHold()
	{
		if(!HoldingFile||Smoke!=null||Closing||!IsHandleCreated||!Enabled)return;
		foreach(var form in OwnedForms)if(form!=null&&!form.IsDisposed&&form.Visible)return;
		var now=DateTime.UtcNow;if((now-LastHoldReclaim).TotalSeconds<.35)return;
		LastHoldReclaim=now;
		BeginInvoke((Action)delegate(){
			if(!HoldingFile||Smoke!=null||Closing||!IsHandleCreated||!Enabled)return;
			foreach(var form in OwnedForms)if(form!=null&&!form.IsDisposed&&form.Visible)return;
			TopMost=true;
			IntPtr foreground=GetForegroundWindow();uint ignored;uint otherThread=foreground==IntPtr.Zero?0:GetWindowThreadProcessId(foreground,out ignored);
			uint ourThread=GetCurrentThreadId();bool attached=false;
			try{if(otherThread!=0&&otherThread!=ourThread)attached=AttachThreadInput(ourThread,otherThread,true);Activate();SetForegroundWindow(Handle);}
			finally{if(attached)AttachThreadInput(ourThread,otherThread,false);}
		});
	}
	private static string FileHash(string path)
	{
		if(!File.Exists(path))return null;
		using(var stream=File.OpenRead(path))using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(stream));
	}
	private static void CheckLibrary(object raw)
	{
		var root=raw as Dictionary<string,object>;object books;
		if(root==null||!root.TryGetValue("books",out books)||!(books is object[]))throw new Exception("The workbook library is invalid. The previous saved library was kept.");
		var ids=new HashSet<string>();
		foreach(var item in (object[])books)
		{
			var book=item as Dictionary<string,object>;object sheets;
			if(book==null||Get(book,"id","")==""||!ids.Add(Get(book,"id",""))||!book.TryGetValue("sheets",out sheets)||!(sheets is object[])||!((object[])sheets).Cast<object>().Any())
				throw new Exception("The workbook library is invalid. The previous saved library was kept.");
		}
	}
	private static void CheckLibraryFile(string path)
	{
		if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new Exception("Choose a regular library file, not a link.");
		CheckLibrary(Json.DeserializeObject(File.ReadAllText(path,new UTF8Encoding(false,true))));
	}
	private void EnsureLibraryWritable()
	{
		if(!LibraryWritable)throw new Exception("The existing workbook library could not be read. It has been kept; save a copy of new work instead.");
		var path=Path.Combine(DataFolder,"workbooks.json");
		if(File.Exists(path))
		{
			try{CheckLibraryFile(path);}
			catch{LibraryWritable=false;throw;}
		}
	}
	private static void CommitFile(string temporary,string destination,bool backup)
	{
		if(File.Exists(destination))
		{
			if((File.GetAttributes(destination)&FileAttributes.ReparsePoint)!=0)throw new Exception("Choose a regular file, not a link.");
			File.Replace(temporary,destination,backup?destination+".bak":null);
		}
		else File.Move(temporary,destination);
	}
	private static void AtomicText(string path,string text,bool backup)
	{
		var encoding=new UTF8Encoding(false,true);var temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";Directory.CreateDirectory(Path.GetDirectoryName(path));
		try
		{using(var stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None))
			using(var writer=new StreamWriter(stream,encoding,65536,true))
			{writer.Write(text);writer.Flush();stream.Flush(true);}
			CommitFile(temporary,path,backup);
		}
		finally{if(File.Exists(temporary))File.Delete(temporary);}
	}
	private object BeginRead(string path,bool binary)
	{
		if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new Exception("Choose a regular file, not a link.");
		var transfer=new NativeTransfer{Token=Guid.NewGuid().ToString("N"),Path=path,Reading=true,Binary=binary,Stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)};
		if(!binary)transfer.Reader=new StreamReader(transfer.Stream,new UTF8Encoding(false,true),true,65536,true);
		Transfers.Add(transfer.Token,transfer);return new{nativeTransfer=transfer.Token,name=Path.GetFileName(path),binary=binary};
	}
	private object ReadChunk(Dictionary<string,object> body)
	{
		string token=Get(body,"token","");NativeTransfer t;
		if(!Transfers.TryGetValue(token,out t)||!t.Reading)throw new Exception("That file transfer is no longer open.");
		try{string text;int count;
			if(t.Binary){var buffer=new byte[49152];count=0;int c;while(count<buffer.Length&&(c=t.Stream.Read(buffer,count,buffer.Length-count))>0)count+=c;text=Convert.ToBase64String(buffer,0,count);}
			else{var buffer=new char[32768];count=t.Reader.Read(buffer,0,buffer.Length);text=new string(buffer,0,count);}
			bool done=count==0;
			if(done){Transfers.Remove(token);t.Dispose();}
			return new{text=text,done=done};}
		catch{Transfers.Remove(token);t.Dispose();throw;}
	}
	private object BeginWrite(Dictionary<string,object> body)
	{
		string kind=Get(body,"kind","");string destination=null;string name=Get(body,"name","Document");
		if(!new[]{"save","export","saveFile","printFile"}.Contains(kind))throw new Exception("Unknown file transfer.");
		if(kind=="save")
		{
			if(Margin)throw new Exception("Margin uses its document save service.");
			EnsureLibraryWritable();destination=Path.Combine(DataFolder,"workbooks.json");
		}
		else if(kind=="printFile")
		{
			destination=Path.Combine(DataFolder,"Print",Guid.NewGuid().ToString("N"),"document.pdf");		}
		else
		{
			if(name!=Path.GetFileName(name)||string.IsNullOrWhiteSpace(name)||name=="."||name==".."||name.IndexOfAny(Path.GetInvalidFileNameChars())>=0)throw new Exception("Choose a filename without a folder path.");
			if(Smoke!=null)destination=Path.Combine(Smoke,"Exports",name);
			else using(var dialog=new SaveFileDialog{FileName=name,Title="Save a copy",OverwritePrompt=true})destination=dialog.ShowDialog(this)==DialogResult.OK?dialog.FileName:null;
			if(destination==null)return new{cancelled=true};
		}
		if(File.Exists(destination)&&(File.GetAttributes(destination)&FileAttributes.ReparsePoint)!=0)throw new Exception("Choose a regular file, not a link.");
		Directory.CreateDirectory(Path.GetDirectoryName(destination));
		var temporary=destination+"."+Guid.NewGuid().ToString("N")+".tmp";
		var transfer=new NativeTransfer{Token=Guid.NewGuid().ToString("N"),Path=temporary,Destination=destination,Kind=kind,PreviousHash=FileHash(destination),Stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)};
		if(kind=="save")transfer.Writer=new StreamWriter(transfer.Stream,new UTF8Encoding(false,true),65536,true);
		Transfers.Add(transfer.Token,transfer);return new{token=transfer.Token,cancelled=false};
	}
	private object WriteChunk(Dictionary<string,object> body)
	{
		NativeTransfer t;string token=Get(body,"token","");string text=Get(body,"text","");
		if(!Transfers.TryGetValue(token,out t)||t.Reading)throw new Exception("That save is no longer open.");
		if(text.Length>65536||Convert.ToInt64(body["offset"])!=t.Offset)throw new Exception("The save transfer was interrupted. The previous file was kept.");
		if(t.Writer!=null)t.Writer.Write(text);
		else{var bytes=Convert.FromBase64String(text);t.Stream.Write(bytes,0,bytes.Length);}
		t.Offset+=text.Length;return true;
	}
	private Task<object> FinishWrite(Dictionary<string,object> body)
	{
		string token=Get(body,"token","");NativeTransfer t;
		if(!Transfers.TryGetValue(token,out t)||t.Reading)throw new Exception("That save is no longer open.");
		Task flush=t.Writer!=null?t.Writer.FlushAsync():t.Stream.FlushAsync();
		bool saveWarning=t.Kind=="save"&&BootDocument!=null;
		return flush.ContinueWith<object>(delegate(Task s){
			if(s.Exception!=null)throw s.Exception.GetBaseException();
			t.Dispose();
			if(t.Kind=="save"&&Path.Combine(DataFolder,"workbooks.json").Equals(t.Destination,StringComparison.OrdinalIgnoreCase))CheckLibraryFile(t.Path);
			CommitFile(t.Path,t.Destination,t.Kind=="save");
			if(!t.Kind.StartsWith("save"))RememberRecent(t.Destination);
			Transfers.Remove(token);
			string cleanupWarning=null;
			if(t.Kind=="printFile")try{var dir=Path.GetDirectoryName(t.Destination);Directory.Delete(dir,true);var root=Path.Combine(DataFolder,"Print");if(dir.StartsWith(root+"\\",StringComparison.OrdinalIgnoreCase)&&Directory.Exists(root)&&Directory.GetFileSystemEntries(root).Length==0)Directory.Delete(root,false);}catch(Exception error){cleanupWarning=error.Message;}
			return(object)new{saved=true,warning=saveWarning?"Workbook library saved. Startup setting was not changed.":cleanupWarning};
		},TaskScheduler.FromCurrentSynchronizationContext());
	}
	private Task PdfWindowFile(string path)
	{
		foreach(var transfer in Transfers.Values)
			if(transfer.Reading&&transfer.Path.Equals(path,StringComparison.OrdinalIgnoreCase))
				throw new Exception("Wait until the file has finished reading.");
		var acceptedPrint=path==BootPath;
		var completion=new TaskCompletionSource<object>();
		var window=new Form{Text=AppName,Width=Width,Height=Height,StartPosition=FormStartPosition.CenterParent};var view=new WebView2();window.Controls.Add(view);
		FormClosingEventHandler close=null;FormClosedEventHandler closed=null;
		EventHandler<CoreWebView2NavigationStartingEventArgs> starting=null;EventHandler<CoreWebView2NavigationCompletedEventArgs> completed=null;
		var listening=true;var opened=false;var timeout=new System.Windows.Forms.Timer();var localClosing=false;
		Action detach=delegate(){if(!listening)return;listening=false;try{view.NavigationStarting-=starting;view.NavigationCompleted-=completed;}catch{}};
		starting=delegate(object s,CoreWebView2NavigationStartingEventArgs e){var uri=e.Uri??"";if(uri!="about:blank"&&!uri.Equals(new Uri(path).AbsoluteUri,StringComparison.OrdinalIgnoreCase))e.Cancel=true;};
		completed=delegate(object s,CoreWebView2NavigationCompletedEventArgs e){if(Guid.TryParse(Path.GetFileName(Path.GetDirectoryName(path))??"",out Guid guid))PrintWindows[guid]=new ChildForm{Exists=delegate(){try{return window.Handle!=IntPtr.Zero&&window.IsHandleCreated;}catch{return false;}}};detach();if(!e.IsSuccess){completion.TrySetException(new Exception("Acrobat would not open the PDF."));try{window.Close();}catch{}return;}completion.TrySetResult(null);};
		timeout.Interval=15000;timeout.Tick+=delegate(object s,EventArgs e){timeout.Stop();detach();completion.TrySetException(new Exception("Acrobat did not open the PDF. The saved files were kept."));try{if(!window.IsDisposed)window.Close();}catch{}};
		close=delegate(object s,FormClosingEventArgs e)
		{
			if(completion.Task.IsCompleted)return;
			e.Cancel=true;
			if(!opened||localClosing)return;
			localClosing=true;
			view.NavigationStarting-=starting;view.NavigationCompleted-=completed;
			if(!timeout.Enabled)timeout.Start();
			if(!view.IsDisposed&&view.CoreWebView2!=null)view.CoreWebView2.Navigate("about:blank");
		};
		closed=delegate(object s,FormClosedEventArgs e){timeout.Stop();detach();window.FormClosing-=close;window.FormClosed-=closed;view.Dispose();try{var folder=Path.GetDirectoryName(path);Guid folderId;if(Guid.TryParse(Path.GetFileName(folder)??"",out folderId)&&Directory.Exists(folder))Directory.Delete(folder,true);var root=Path.Combine(DataFolder,"Print");if(acceptedPrint&&Directory.Exists(root)&&Directory.GetFileSystemEntries(root).Length==0)Directory.Delete(root,false);BootPath=null;BootDocument=null;}catch{}if(!completion.Task.IsCompleted)completion.TrySetResult(null);};
		window.FormClosing+=close;window.FormClosed+=closed;
		view.Dock=DockStyle.Fill;
		view.Visible=true;
		view.NavigationStarting+=starting;
		view.NavigationCompleted+=completed;
		window.Show(this);
		opened=true;view.Source=new Uri("file:///"+path.Replace('\\','/'));
		return completion.Task;
	}
	private static void Atomic(string path,byte[] bytes,bool backup)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		var temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
		try
		{
			using(var stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None))
			{stream.Write(bytes,0,bytes.Length);stream.Flush(true);}
			if(File.Exists(path))File.Replace(temporary,path,backup?path+".bak":null);
			else File.Move(temporary,path);
		}
		finally{if(File.Exists(temporary))File.Delete(temporary);}
	}
	private object PickOpen()
	{
		using(var dialog=new OpenFileDialog{Title="Open in "+AppName,Filter=Margin?"Writing files|*.margin;*.json;*.docx;*.docm;*.dotx;*.doc;*.dot;*.rtf;*.odt;*.ott;*.pages;*.pdf;*.html;*.htm;*.xhtml;*.md;*.markdown;*.epub;*.wpd;*.wps;*.fountain;*.fdx;*.txt|All files|*.*":"Workbooks|*.cellblock;*.xlsx;*.csv;*.tsv",Multiselect=false})return dialog.ShowDialog(this)==DialogResult.OK?ReadOpen(dialog.FileName):null;
	}
	private object ReadOpen(string path)
	{
		if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new Exception("Choose a real file, not a link.");
		string extension=Path.GetExtension(path).ToLowerInvariant();
		if(!(Margin?new[]{".margin",".json",".docx",".docm",".dotx",".doc",".dot",".rtf",".odt",".ott",".pages",".pdf",".html",".htm",".xhtml",".md",".markdown",".epub",".wpd",".wps",".fountain",".fdx",".txt"}.Contains(extension):new[]{".cellblock",".xlsx",".csv",".tsv"}.Contains(extension)))throw new Exception("This file type cannot be opened in "+AppName+".");
		return BeginRead(path,true);
	}
	private async Task<object> Import(object payload)
	{
		var body=Cast(payload);string path=Get(body,"path",null);string destination;
		using(var dialog=new SaveFileDialog{Title="Import from Excel",FileName=Path.GetFileNameWithoutExtension(path)+".cellblock",Filter="Workbook|*.cellblock",OverwritePrompt=true})
			if(dialog.ShowDialog(this)!=DialogResult.OK)return new{ok=false};
			else destination=dialog.FileName;
		return await Task.Run<object>(delegate(){var array=File.ReadAllBytes(path);string text=Get(body,"sheet","SheetJS.min.js");string source=Encoding.UTF8.GetString(array);var script=source.Replace("console.warn(","(function(){})(");var module="var module={exports:{}},exports=module.exports;"+script+";window.CellblockWorkbookFormats=module.exports;";var xlsx=Get(body,"format","xlsx")=="xlsx";string scope=text.StartsWith("https://")?text.Substring("https://".Length).Split('/')[0].ToLowerInvariant():"";bool local=text.StartsWith("./")&&text.IndexOf("\\")<0&&text.IndexOfAny(new[]{'?','#'})<0;if(script.Length>initialScript||!(local||(text.StartsWith("https://")&&text.IndexOf("@")<0&&(scope=="esm.sh"||scope=="cdn.sheetjs.com"))))throw new Exception("The trusted import program could not be displayed.");Func<string,string>h=n=>BitConverter.ToString(new SHA512Managed().ComputeHash(Encoding.ASCII.GetBytes(n))).Replace("-","").ToLowerInvariant();var word="d934d004b63561ccde5d1a880cfc5b1047aa2b490f9a971ea3ac2bcce79493373159b74ed2048f2831cb109b729553c58ff009fc323b58ff464effd1d5ccc2e6";var pinned="abb26da46bb1c21aa2c60cb9fe56cd5b8d281da81272984fbed8bf8d4ba4e3de9bc4e52c8522d757c7369d06f95e46afffccb805bda0d7725088aeb6beef6b67";if(h(source)!=(xlsx?pinned:word))throw new Exception("The trusted import program changed. Restart "+AppName+" and try again.");var types=Type.EmptyTypes;var bridge=Type.GetType("CellblockFormats", false);var loader=bridge==null?(ResolveEventHandler)LoadScript:null;if(bridge==null)AppDomain.CurrentDomain.AssemblyResolve+=loader;try{types=bridge!=null?new[]{typeof(object),typeof(double),typeof(byte[])}:(dynamic)Json.DeserializeObject(ScriptHost.Request("typesJSON",string.Join(",",Enum.GetNames(typeof(ScriptHost.Type))),""));return LoadImportedWorkbook(bridge,xlsx,array,types,destination);}finally{if(loader!=null)AppDomain.CurrentDomain.AssemblyResolve-=loader;try{if(bridge!=null){bridge.GetMethod("Reset").Invoke(null,new object[0]);}else{Transfers.Clear();if(ScriptHost.loaded&&ScriptHost.workbookObject!=IntPtr.Zero){var prop=Marshal.GetIDispatchForObject(ScriptHost.GetGlobal().workbook);var id=Marshal.GetIDispatchForObject(ScriptHost.cellblock);InvokeId(id,0x130,InvokeKind.PropertyPut,new[]{prop},new[]{new VarArg{vt=0x4009,val=ScriptHost.workbookObject}},new[]{true},null);Marshal.Release(prop);Marshal.Release(id);Marshal.Release(ScriptHost.workbookObject);ScriptHost.workbookObject=IntPtr.Zero;}ScriptHost.Request("holds","");}}catch{ScriptHost.loaded=false;}}});
	}
	private async Task<object> EvaluatePromise(string expression)
	{
		return await View.ExecuteScriptAsync("(function(){try{return Promise.resolve("+expression+").then(function(result){return JSON.stringify({ok:true,result:String(result==null?'':result)});},function(error){return JSON.stringify({ok:false,error:String((error&&error.message)||error||'The sheet did not finish refreshing.')});});}catch(error){return Promise.resolve(JSON.stringify({ok:false,error:String((error&&error.message)||error||'The sheet did not finish refreshing.')}));}})()")
			.ContinueWith(async delegate(Task<string> task)
			{
				return (object)Cast(Json.DeserializeObject(Json.Deserialize<string>(await task)));
			}).Unwrap();
	}
	private async Task<bool> Flush()
	{
		var result=Cast(Json.DeserializeObject(await View.ExecuteScriptAsync("new Promise(function(resolve){window.cellblockFlush=function(result){resolve(result);};void 0})")));
		return (bool)result["ok"];
	}
	private async Task EditCommand(string command)
	{
		var ready=await EvaluatePromise("(function(){var button=document.querySelector('[data-action=\""+command+"\"]');return button&&!button.disabled?'yes':'no';})()");
		if(Get(ready,"result","")!="yes")throw new Exception("That editing action is unavailable.");
		if(Get(ready,"ok","")!="true")throw new Exception(Get(ready,"error",""));
		await View.ExecuteScriptAsync("(function(){var focused=document.activeElement;var picture=!!(focused&&(focused.isContentEditable||focused.value!=null));window.cellblockCommandActive=false;document.querySelector('[data-action=\""+command+"\"]').click();if(picture&&document.activeElement==focused)window.cellblockCommandActive=true;if(window.cellblockCommandActive)window.cellblockFlush=function(){window.cellblockCommandActive=false;delete window.cellblockFlush;};})()");
		if(!await Flush())throw new Exception("That editing action could not be finished.");
		if(command=="paste")Native("paste","true");
		if(!(bool)Cast(Json.DeserializeObject(await View.ExecuteScriptAsync("(function(){var active=window.cellblockCommandActive;window.cellblockCommandActive=false;return JSON.stringify(active);})()"))))
			throw new Exception("The native picture control did not disappear.");
	}
	private static string ClipboardHtml(string fragment)
	{var before="<html><body><!--StartFragment-->";var after="<!--EndFragment--></body></html>";var header="Version:1.0\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";var start=Encoding.UTF8.GetByteCount(string.Format(header,0,0,0,0));var startFragment=start+Encoding.UTF8.GetByteCount(before);var endFragment=startFragment+Encoding.UTF8.GetByteCount(fragment);return string.Format(header,start,endFragment+Encoding.UTF8.GetByteCount(after),startFragment,endFragment)+before+fragment+after;}
	private async Task Command(string command)
	{
		var clipboard=new[]{"copy","cut","paste"}.Contains(command);
		var ready=await EvaluatePromise("(function(){var button=document.querySelector('[data-action=\""+command+"\"]');if(!button||button.disabled)return'no';var selected=window.getSelection();if(!"+(clipboard?"true":"selected!=null && selected.rangeCount!=0 && !selected.isCollapsed && String(selected).length!=0 || typeof CBGridCopyRange=='function' && CBGridCopyRange()!=null")+")return'empty';return'yes';})()");
		if(Get(ready,"result","")!="yes")throw new Exception("That action is unavailable.");
		if(Get(ready,"ok","")!="true")throw new Exception(Get(ready,"error",""));
		await View.ExecuteScriptAsync("document.querySelector('[data-action=\""+command+"\"]').click()");
		if(!await Flush())throw new Exception("That action could not be finished.");
	}
	private Task<object> ChooseScriptFolder()
	{
		using(var dialog=new FolderBrowserDialog{Description="Choose a folder containing an automation script.",ShowNewFolderButton=false})
		{
			var result=new Dictionary<string,object>{{"selected",false}};
			if(dialog.ShowDialog(this)==DialogResult.OK)
			{
				var folder=dialog.SelectedPath;result["path"]=folder;
				var auto=Path.Combine(folder,"script.py");result["found"]=File.Exists(auto);
				result["path"]=folder;
				if(!File.Exists(auto)){var scripts=new DirectoryInfo(folder).GetFiles("*.py").Where(file=>(file.Attributes&FileAttributes.ReparsePoint)==0).ToArray();if(scripts.Length==0)throw new Exception("Add a Python script to that folder before choosing it.");var script=scripts.Length==1?scripts[0]:scripts.FirstOrDefault(delegate(System.IO.FileInfo file){return file.Name.ToLowerInvariant()=="macro.py";});if(script==null)throw new Exception("That folder has more than one Python script. Choose the order with startup.json or name one macro.py.");result["found"]=true;result["path"]=folder;result["script"]=script.Name;}else result["script"]="script.py";
			}
			return Task.FromResult<object>(result);
		}
	}
	private async Task<byte[]> CapturePrintPdf()
	{
		var root=Path.Combine(DataFolder,"Print");Directory.CreateDirectory(root);
		var temporary=Path.Combine(root,Guid.NewGuid().ToString("N"));Directory.CreateDirectory(temporary);
		var output=Path.Combine(temporary,"document.pdf");
		{
			var browser=ChromiumBrowserPath();
			var window=new PrintBridgeWindow();var done=new TaskCompletionSource<byte[]>();
			window.FormClosed+=delegate(object s,FormClosedEventArgs e){if(!done.Task.IsCompleted)done.TrySetException(new Exception("PDF preparation was cancelled."));};
			bool exited=false;Process arguments=null;
			var timeoutTimer=new System.Windows.Forms.Timer();
			EventHandler exitHandler=delegate(object sender,EventArgs args){if(done.Task.IsCompleted){exited=true;window.Close();return;}exited=true;if(browser==null){window.Close();done.TrySetException(new Exception("PDF export needs Microsoft Edge or Google Chrome. Install Chromium-browser and try again."));return;}if(!File.Exists(output)||new FileInfo(output).Length<=0){window.Close();done.TrySetException(new Exception("The print engine did not create a PDF. The file was not printed.")); return;}try{var readTarget=Path.Combine(temporary,"document.read.pdf");File.Copy(output,readTarget);var read=new FileStream(readTarget,FileMode.Open,FileAccess.Read,FileShare.Read);var first=new byte[4];var read0=read.Read(first,0,4);if(read0<4||first[0]!=37||first[1]!=80||first[2]!=68||first[3]!=70){read.Dispose();try{File.Delete(readTarget);}catch{}window.Close();done.TrySetException(new Exception("The print engine produced an unreadable PDF. The file was not printed."));return;}if(read.Length>75*1024*1024){read.Dispose();try{File.Delete(readTarget);}catch{}window.Close();done.TrySetException(new Exception("The exported PDF is larger than the print size limit."));return;}var copy=new byte[read.Length];read.Seek(0,SeekOrigin.Begin);int offset=0;while(offset<copy.Length){int count=read.Read(copy,offset,copy.Length-offset);if(count<=0){throw new Exception("The PDF file could not be opened for printing.");}offset+=count;}read.Dispose();try{File.Delete(readTarget);}catch{}var sanitized=SanitizePrintPdf(copy);if(Get(A,"kind","")=="text"){try{Directory.Delete(temporary,true);}catch{}window.Close();done.TrySetResult(sanitized);return;}string path=Path.Combine(temporary,"print-review.pdf");File.WriteAllBytes(path,sanitized);ShowPrintWindowOnSeparateStackAsync(path,temporary).ContinueWith(showTask=>{if(showTask.IsFaulted){done.TrySetException(showTask.Exception.GetBaseException());}else{TryAsync(delegate(){return Task.Delay(5000);}).ContinueWith(delegate(Task cleanup){try{Directory.Delete(temporary,true);}catch{}},TaskScheduler.FromCurrentSynchronizationContext());done.TrySetResult(null);}},TaskScheduler.FromCurrentSynchronizationContext());}catch(Exception error){window.Close();done.TrySetException(error);}};			try
			{
				timeoutTimer.Interval=90000;timeoutTimer.Tick+=delegate(object s,EventArgs e){timeoutTimer.Stop();if(exited)return;try{if(arguments!=null)arguments.Kill();}catch{}window.Close();done.TrySetException(new Exception("Export took too long, so the saved files are intact."));};
				arguments=new Process{EnableRaisingEvents=true};arguments.Exited+=exitHandler;
				arguments.StartInfo.FileName=browser;
				arguments.StartInfo.Arguments="--headless=new --disable-gpu --disable-extensions --no-pdf-header-footer --hide-scrollbars --print-to-pdf=\""+output+"\" "+"\"data:text/html;charset=utf-8;base64,"+Convert.ToBase64String(new UTF8Encoding(false,true).GetBytes(Get(A,"html","")))+"\"";
				arguments.StartInfo.UseShellExecute=false;arguments.StartInfo.CreateNoWindow=true;arguments.StartInfo.RedirectStandardError=true;
				timeoutTimer.Start();arguments.Start();
				object exited2=null;
				var startupTimer=new System.Windows.Forms.Timer();startupTimer.Interval=500;startupTimer.Tick+=delegate(object s,EventArgs e){startupTimer.Stop();if(!exited&&!done.Task.IsCompleted)try{exited2=exited;exited2=arguments.HasExited;}catch{}exited2=exited|((bool)exited2);if(!(bool)exited2){try{exited2=((Process)arguments).HasExited;exited2=exited|((bool)exited2);}catch{exited2=exited;}}if((bool)exited2){done.TrySetException(new Exception("The print engine exited before creating a PDF. The file was not printed."));}return;};startupTimer.Start();
			}
			catch(Exception error)
			{
				try{if(arguments!=null){arguments.Kill();arguments.Dispose();}}catch{}window.Close();done.TrySetException(new Exception("PDF export needs Microsoft Edge or Google Chrome. Install Chromium-browser and try again."));
			}
			return await done.Task;}
	}
	private Task PdfWindow(byte[] pdf)
	{
		var folder=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N"));Directory.CreateDirectory(folder);
		var path=Path.Combine(folder,"document.pdf");
		var stream=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None);
		try{stream.Write(pdf,0,pdf.Length);stream.Flush(true);}
		finally{stream.Dispose();}
		return PdfWindowFile(path);
	}
	private async void OnClosing(object sender,FormClosingEventArgs e)
	{
		if(Closing)return;
		e.Cancel=true;
		if(Transfers.Values.Any(t=>t.Reading))Post("native",true,"windowClose");
		else if(BootDocument==null && await MaybeClose())Close();
	}
	private bool ReceiveFile(ref Message message)
	{
		if(Closing){message.Result=IntPtr.Zero;return true;}
		CopyData data=(CopyData)Marshal.PtrToStructure(message.LParam,typeof(CopyData));
		if(data.Tag!=(IntPtr)73||data.Size<2||data.Size>=32768||data.Size%2!=0)return false;
		string raw=Marshal.PtrToStringUni(data.Data,data.Size/2);string path=raw.TrimEnd('\0');
		if(path.IndexOf('\0')>=0)return false;
		if(path.Length>0)PendingFiles.Enqueue(path);
		BeginInvoke((Action)async delegate(){try{await OpenPending();}catch{PendingFiles.Clear();}});
		message.Result=(IntPtr)1;return true;
	}
	private async Task OpenPending()
	{
		int attempts=0;
		while(PendingFiles.Count>0)
		{
			if(Closing||Transfers.Values.Any(t=>t.Reading))return;
			attempts=attempts+1;if(attempts>14){PendingFiles.Clear();return;}
			string pending=PendingFiles.Peek();
			bool loaded=false;try{var response=await Request(new Dictionary<string,object>{{"kind",Margin?"openDocument":"open"},{"payload",new Dictionary<string,object>{{"path",pending}}}});
			loaded=(bool)Cast(response)["ok"];}
			catch{loaded=false;}
			if(loaded)PendingFiles.Dequeue();
			else if(!Closing){attempts++;if(attempts>14)PendingFiles.Clear();return;}
		}
	}
	private static void RegisterOpenWith()
	{
		string command=Path.Combine(Root,Margin?"Margin Next.exe":"CELLBLOCK.exe");
		string progId=Margin?"MarginNext.Document":"CELLBLOCK.Workbook";
		using(var key=Registry.CurrentUser.CreateSubKey(@"Software\Classes\"+progId))
		{
			key.SetValue("",AppName+" document");
			using(var shell=key.CreateSubKey(@"shell\open\command"))shell.SetValue("",Quote(command)+" \"%1\"");
		}
		foreach(string extension in Margin?new[]{".margin",".docx",".docm",".dotx",".doc",".dot",".rtf",".odt",".ott",".pages",".pdf",".html",".htm",".xhtml",".md",".markdown",".epub",".wpd",".wps",".fountain",".fdx",".txt"}:new[]{".cellblock",".xlsx",".csv",".tsv"})
		using(var key=Registry.CurrentUser.CreateSubKey(@"Software\Classes\"+extension+@"\OpenWithProgids"))key.SetValue(progId,new byte[0],RegistryValueKind.None);
		SHChangeNotify(0x08000000,0,IntPtr.Zero,IntPtr.Zero);
	}
	private static bool Inside(string path,string parent)
	{
		return path.Equals(parent,StringComparison.OrdinalIgnoreCase)||path.StartsWith(parent.TrimEnd('\\')+"\\",StringComparison.OrdinalIgnoreCase);
	}
}
