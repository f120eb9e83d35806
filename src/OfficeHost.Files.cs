/*
 * Handles the host's file work for the embedded editor page. Chunked read and write transfers are
 * kept in the shared Transfers dictionary under random tokens. A write runs as BeginWrite, then
 * WriteChunk calls whose offsets must match, then FinishWrite, which validates and commits through
 * a temporary file. A read runs as BeginRead, then ReadChunk calls until one reports done. The
 * other members check the workbook library, show PDFs in a child window, keep the window on top
 * while a file is held, queue paths that arrive through WM_COPYDATA, and register Open With
 * entries.
 */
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
	/// <summary>
	/// Any exception from the async action becomes a message box with its message, so no failure
	/// escapes the async click handler.
	/// </summary>
	private void Add(ToolStripMenuItem menu,string label,Keys keys,Func<Task> action){var item=new ToolStripMenuItem(label){ShortcutKeys=keys};item.Click+=async delegate{try{await action();}catch(Exception error){Show((error.Message??"The action could not be completed.")+" The previous saved files were kept.");}};menu.DropDownItems.Add(item);}
	private async Task Start()
	{
		await View.EnsureCoreWebView2Async();
		View.CoreWebView2.Settings.IsStatusBarEnabled=false;View.CoreWebView2.Settings.AreDevToolsEnabled=false;
		View.CoreWebView2.Settings.AreDefaultContextMenusEnabled=true;
		View.CoreWebView2.Settings.IsZoomControlEnabled=false;
		View.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled=false;
		View.CoreWebView2.WebMessageReceived+=OnMessage;
		// This handler cancels every navigation, not only the first, unless Trusted accepts its
		// address.
		View.CoreWebView2.NavigationStarting+=delegate(object s, CoreWebView2NavigationStartingEventArgs e){if(!Trusted(e.Uri))e.Cancel=true;};
		View.CoreWebView2.NewWindowRequested+=delegate(object s,CoreWebView2NewWindowRequestedEventArgs e){e.Handled=true;};
		// Outside smoke mode the start page is a file URI for Margin.html or index.html in Root.
		// In smoke mode it is a fixed address under the reserved .invalid domain.
		string start = Smoke==null ? new Uri(Path.Combine(Root,Margin?"Margin.html":"index.html")).AbsoluteUri : "https://margin.app.invalid/Margin.html";
		View.Source = new Uri(start);
	}
	private bool Trusted(string uri)
	{
		Uri parsed;
		return Uri.TryCreate(uri,UriKind.Absolute,out parsed) && parsed.GetLeftPart(UriPartial.Authority)==Origin;
	}
	/// <summary>
	/// Only a boxed bool true counts, so a string "true" or the number 1 gives false.
	/// </summary>
	private static bool HoldRequested(IDictionary<string,object> body)
	{
		object value;return body.TryGetValue("on",out value)&&value is bool&&(bool)value;
	}
	/// <summary>
	/// Sets TopMost and appends one line to hold-file.txt. The line records whether the hold is on
	/// and whether the extended style (index -20) has the topmost bit 0x8. It also records whether
	/// this window became foreground when it was not before.
	/// </summary>
	private void NoteHoldSmoke()
	{
		IntPtr before=GetForegroundWindow();TopMost=HoldingFile;
		bool topMost=(GetWindowLong(Handle,-20)&0x8)!=0;
		IntPtr now=GetForegroundWindow();bool stole=before!=now && now==Handle;
		File.AppendAllText(Path.Combine(Smoke,"hold-file.txt"),"on="+(HoldingFile?"1":"0")+" topMost="+(topMost?"1":"0")+" stole="+(stole?"1":"0")+"\r\n");
	}
	/// <summary>
	/// Does nothing in smoke mode, while closing, or before the handle exists.
	/// </summary>
	private void ApplyFileHold()
	{
		if(Smoke!=null||Closing||!IsHandleCreated)return;
		TopMost=HoldingFile;
		if(HoldingFile)ReclaimFileHold();
	}
	/// <summary>
	/// Returns without acting while any visible owned form is open, so a dialog keeps focus.
	/// Reclaims run at most once per 0.35 s: deactivations at 0.0 s and 0.2 s reclaim only once.
	/// The work is posted with BeginInvoke, so every condition is checked again when it runs.
	/// </summary>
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
			// SetForegroundWindow can be refused across threads, so our input is attached to the
			// foreground window's thread. Attaching happens only for a different, non-zero thread,
			// and the finally detaches only if attaching succeeded.
			IntPtr foreground=GetForegroundWindow();uint ignored;uint otherThread=foreground==IntPtr.Zero?0:GetWindowThreadProcessId(foreground,out ignored);
			uint ourThread=GetCurrentThreadId();bool attached=false;
			try{if(otherThread!=0&&otherThread!=ourThread)attached=AttachThreadInput(ourThread,otherThread,true);Activate();SetForegroundWindow(Handle);}
			finally{if(attached)AttachThreadInput(ourThread,otherThread,false);}
		});
	}
	/// <summary>
	/// Returns null for a missing file. Otherwise returns the SHA-256 digest as hyphen-separated
	/// hex pairs from BitConverter.
	/// </summary>
	private static string FileHash(string path)
	{
		if(!File.Exists(path))return null;
		using(var stream=File.OpenRead(path))using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(stream));
	}
	/// <summary>
	/// The root must hold a "books" array. Each book needs a non-empty id not seen before and a
	/// non-empty "sheets" array. Two books with id "a" make HashSet.Add return false, which throws.
	/// The short-circuit order means Get runs only on a non-null book.
	/// </summary>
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
	/// <summary>
	/// The decoder throws on invalid UTF-8 instead of substituting characters, so a damaged file
	/// fails the check.
	/// </summary>
	private static void CheckLibraryFile(string path)
	{
		if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new Exception("Choose a regular library file, not a link.");
		CheckLibrary(Json.DeserializeObject(File.ReadAllText(path,new UTF8Encoding(false,true))));
	}
	/// <summary>
	/// Once a check fails, LibraryWritable stays false and later saves fail at once without reading
	/// the file again. A missing library file passes.
	/// </summary>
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
	/// <summary>
	/// An existing destination is swapped in with File.Replace, optionally keeping destination.bak.
	/// A missing one is filled with File.Move. A destination that is a link is refused.
	/// </summary>
	private static void CommitFile(string temporary,string destination,bool backup)
	{
		if(File.Exists(destination))
		{
			if((File.GetAttributes(destination)&FileAttributes.ReparsePoint)!=0)throw new Exception("Choose a regular file, not a link.");
			File.Replace(temporary,destination,backup?destination+".bak":null);
		}
		else File.Move(temporary,destination);
	}
	/// <summary>
	/// The text goes to a uniquely named sibling file opened with CreateNew and is flushed to disk
	/// before the commit. The destination therefore holds either its old content or the full new
	/// text. The finally removes the temporary file if the commit did not consume it.
	/// </summary>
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
	/// <summary>
	/// FileShare.Read keeps other writers out while the transfer is open. Text mode detects a byte
	/// order mark and otherwise decodes strict UTF-8. The page gets the token, the bare file name
	/// and the mode.
	/// </summary>
	private object BeginRead(string path,bool binary)
	{
		if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new Exception("Choose a regular file, not a link.");
		var transfer=new NativeTransfer{Token=Guid.NewGuid().ToString("N"),Path=path,Reading=true,Binary=binary,Stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)};
		if(!binary)transfer.Reader=new StreamReader(transfer.Stream,new UTF8Encoding(false,true),true,65536,true);
		Transfers.Add(transfer.Token,transfer);return new{nativeTransfer=transfer.Token,name=Path.GetFileName(path),binary=binary};
	}
	/// <summary>
	/// A chunk of length zero marks the end: the transfer is removed and disposed in that call, and
	/// the reply has empty text with done true. Any failure also removes and disposes the transfer
	/// before rethrowing.
	/// </summary>
	private object ReadChunk(Dictionary<string,object> body)
	{
		string token=Get(body,"token","");NativeTransfer t;
		if(!Transfers.TryGetValue(token,out t)||!t.Reading)throw new Exception("That file transfer is no longer open.");
		try{string text;int count;
			// Stream.Read may return less than asked, so the loop fills up to 49152 bytes. That is
			// a multiple of 3, so a full chunk encodes to 65536 base64 characters with no padding.
			// A 100000-byte file reads as 49152, 49152, 1696, then 0.
			if(t.Binary){var buffer=new byte[49152];count=0;int c;while(count<buffer.Length&&(c=t.Stream.Read(buffer,count,buffer.Length-count))>0)count+=c;text=Convert.ToBase64String(buffer,0,count);}
			else{var buffer=new char[32768];count=t.Reader.Read(buffer,0,buffer.Length);text=new string(buffer,0,count);}
			bool done=count==0;
			if(done){Transfers.Remove(token);t.Dispose();}
			return new{text=text,done=done};}
		catch{Transfers.Remove(token);t.Dispose();throw;}
	}
	/// <summary>
	/// Export and saveFile need a bare file name and may be cancelled in the save dialog, which
	/// returns cancelled true without creating a transfer. Save targets workbooks.json and
	/// printFile a new GUID folder under Print. Only save writes text; other kinds receive base64.
	/// </summary>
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
			destination=Path.Combine(DataFolder,"Print",Guid.NewGuid().ToString("N"),"document.pdf");
		}
		else
		{
			// A name such as "..\x.pdf" fails because GetFileName returns "x.pdf". A name with an
			// invalid character such as ':' also fails.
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
	/// <summary>
	/// Offset counts characters as sent, so for binary kinds it counts base64 characters, not
	/// bytes. After two 65536-character chunks, the third must carry offset 131072. A missing,
	/// repeated or reordered chunk throws.
	/// </summary>
	private object WriteChunk(Dictionary<string,object> body)
	{
		NativeTransfer t;string token=Get(body,"token","");string text=Get(body,"text","");
		if(!Transfers.TryGetValue(token,out t)||t.Reading)throw new Exception("That save is no longer open.");
		if(text.Length>65536||Convert.ToInt64(body["offset"])!=t.Offset)throw new Exception("The save transfer was interrupted. The previous file was kept.");
		if(t.Writer!=null)t.Writer.Write(text);
		else{var bytes=Convert.FromBase64String(text);t.Stream.Write(bytes,0,bytes.Length);}
		t.Offset+=text.Length;return true;
	}
	/// <summary>
	/// The continuation runs on the current synchronization context, so this must be called on the
	/// UI thread. A flush failure is rethrown as its base exception. A save into workbooks.json
	/// runs CheckLibraryFile before CommitFile, so an invalid library throws before the commit.
	/// </summary>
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
			// "save" and "saveFile" both start with "save", so only export and printFile update
			// RecentFile.
			if(!t.Kind.StartsWith("save"))RememberRecent(t.Destination);
			Transfers.Remove(token);
			string cleanupWarning=null;
			// Deletes the print GUID folder. The Print root goes too, but only when the folder
			// lies inside it and it is now empty. A cleanup error becomes a warning in the reply
			// rather than a failure.
			if(t.Kind=="printFile")try{var dir=Path.GetDirectoryName(t.Destination);Directory.Delete(dir,true);var root=Path.Combine(DataFolder,"Print");if(dir.StartsWith(root+"\\",StringComparison.OrdinalIgnoreCase)&&Directory.Exists(root)&&Directory.GetFileSystemEntries(root).Length==0)Directory.Delete(root,false);}catch(Exception error){cleanupWarning=error.Message;}
			return new{saved=true,warning=saveWarning?"Workbook library saved. Startup setting was not changed.":cleanupWarning};
		},TaskScheduler.FromCurrentSynchronizationContext());
	}
	/// <summary>
	/// Refuses while a read transfer is open on the same path. The task completes when the page
	/// loads or the window closes. It fails if navigation fails or 15 s pass after a close attempt.
	/// </summary>
	private Task PdfWindowFileUntilLoaded(string path)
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
		// Only about:blank and this file's own URI, compared case-insensitively, may load in the
		// window.
		starting=delegate(object s,CoreWebView2NavigationStartingEventArgs e){var uri=e.Uri??"";if(uri!="about:blank"&&!uri.Equals(new Uri(path).AbsoluteUri,StringComparison.OrdinalIgnoreCase))e.Cancel=true;};
		// If the file's folder is named by a GUID, the window is recorded in PrintWindows under
		// it. Its Exists probe returns false when reading the handle throws.
		completed=delegate(object s,CoreWebView2NavigationCompletedEventArgs e){if(Guid.TryParse(Path.GetFileName(Path.GetDirectoryName(path))??"",out Guid guid))PrintWindows[guid]=new ChildForm{Exists=delegate(){try{return window.Handle!=IntPtr.Zero&&window.IsHandleCreated;}catch{return false;}}};detach();if(!e.IsSuccess){completion.TrySetException(new Exception("Acrobat would not open the PDF."));try{window.Close();}catch{}return;}completion.TrySetResult(null);};
		timeout.Interval=15000;timeout.Tick+=delegate(object s,EventArgs e){timeout.Stop();detach();completion.TrySetException(new Exception("Acrobat did not open the PDF. The saved files were kept."));try{if(!window.IsDisposed)window.Close();}catch{}};
		// Closing is cancelled until the task completes. The first close after navigation began
		// unhooks the handlers, starts the 15 s timer and loads about:blank. The timer then fails
		// the task and closes the window.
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
		// Deletes the GUID folder. The empty Print root is removed only when the file was
		// BootPath. Cleanup errors are ignored, and a still-pending task completes with no result.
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
	/// <summary>
	/// The byte counterpart of AtomicText, following the same temporary-file, flush and replace
	/// order.
	/// </summary>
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
	/// <summary>
	/// Cancelling returns null. A chosen file goes through ReadOpen's checks.
	/// </summary>
	private object PickOpen()
	{
		using(var dialog=new OpenFileDialog{Title="Open in "+AppName,Filter=Margin?"Writing files|*.margin;*.json;*.docx;*.docm;*.dotx;*.doc;*.dot;*.rtf;*.odt;*.ott;*.pages;*.pdf;*.html;*.htm;*.xhtml;*.md;*.markdown;*.epub;*.wpd;*.wps;*.fountain;*.fdx;*.txt|All files|*.*":"Workbooks|*.cellblock;*.xlsx;*.csv;*.tsv",Multiselect=false})return dialog.ShowDialog(this)==DialogResult.OK?ReadOpen(dialog.FileName):null;
	}
	/// <summary>
	/// The lowercased extension must be on the product's list, so "Report.XLSX" passes as ".xlsx"
	/// in CELLBLOCK. The file is always read as binary base64 chunks.
	/// </summary>
	private object ReadOpen(string path)
	{
		if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new Exception("Choose a real file, not a link.");
		string extension=Path.GetExtension(path).ToLowerInvariant();
		if(!(Margin?new[]{".margin",".json",".docx",".docm",".dotx",".doc",".dot",".rtf",".odt",".ott",".pages",".pdf",".html",".htm",".xhtml",".md",".markdown",".epub",".wpd",".wps",".fountain",".fdx",".txt"}.Contains(extension):new[]{".cellblock",".xlsx",".csv",".tsv"}.Contains(extension)))throw new Exception("This file type cannot be opened in "+AppName+".");
		return BeginRead(path,true);
	}
	/// <summary>
	/// CF_HTML offsets are UTF-8 byte counts. Each is padded to 10 digits, so the header is 105
	/// bytes whatever the values. For fragment "abc": StartHTML 105, StartFragment 137 (after 32
	/// bytes of prefix), EndFragment 140 and EndHTML 172.
	/// </summary>
	private static string ClipboardHtml(string fragment)
	{var before="<html><body><!--StartFragment-->";var after="<!--EndFragment--></body></html>";var header="Version:1.0\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";var start=Encoding.UTF8.GetByteCount(string.Format(header,0,0,0,0));var startFragment=start+Encoding.UTF8.GetByteCount(before);var endFragment=startFragment+Encoding.UTF8.GetByteCount(fragment);return string.Format(header,start,endFragment+Encoding.UTF8.GetByteCount(after),startFragment,endFragment)+before+fragment+after;}
	private async Task Command(string command)
	{
		var clipboard=new[]{"copy","cut","paste"}.Contains(command);
		// The page returns 'no' for a missing or disabled button. For copy, cut and paste it
		// returns 'empty' unless text is selected or CBGridCopyRange returns a range.
		var ready=await EvaluatePromise("(function(){var button=document.querySelector('[data-action=\""+command+"\"]');if(!button||button.disabled)return'no';var selected=window.getSelection();if(!"+(clipboard?"selected!=null && selected.rangeCount!=0 && !selected.isCollapsed && String(selected).length!=0 || typeof CBGridCopyRange=='function' && CBGridCopyRange()!=null":"true")+")return'empty';return'yes';})()");
		if(!Equals(ready,"yes"))throw new Exception("That action is unavailable.");
		await View.ExecuteScriptAsync("document.querySelector('[data-action=\""+command+"\"]').click()");
		if(!await Flush())throw new Exception("That action could not be finished.");
	}
	/// <summary>
	/// Prefers script.py. Otherwise it considers the folder's .py files that are not links: one is
	/// used directly, several require a macro.py in any letter case, and none throws.
	/// </summary>
	private Task<object> ChooseAutomationScriptFolder()
	{
		using(var dialog=new FolderBrowserDialog{Description="Choose a folder containing an automation script.",ShowNewFolderButton=false})
		{
			var result=new Dictionary<string,object>{{"selected",false}};
			if(dialog.ShowDialog(this)==DialogResult.OK)
			{
				var folder=dialog.SelectedPath;result["path"]=folder;
				var auto=Path.Combine(folder,"script.py");result["found"]=File.Exists(auto);
				if(!File.Exists(auto)){var scripts=new DirectoryInfo(folder).GetFiles("*.py").Where(file=>(file.Attributes&FileAttributes.ReparsePoint)==0).ToArray();if(scripts.Length==0)throw new Exception("Add a Python script to that folder before choosing it.");var script=scripts.Length==1?scripts[0]:scripts.FirstOrDefault(delegate(FileInfo file){return file.Name.ToLowerInvariant()=="macro.py";});if(script==null)throw new Exception("That folder has more than one Python script. Choose the order with startup.json or name one macro.py.");result["found"]=true;result["script"]=script.Name;}else result["script"]="script.py";
			}
			return Task.FromResult<object>(result);
		}
	}
	private Task PdfWindow(byte[] pdf)
	{
		// The PDF goes into a fresh GUID-named temporary folder, which the viewer registers and
		// deletes when it closes.
		var folder=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N"));Directory.CreateDirectory(folder);
		var path=Path.Combine(folder,"document.pdf");
		var stream=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None);
		try{stream.Write(pdf,0,pdf.Length);stream.Flush(true);}
		finally{stream.Dispose();}
		return PdfWindowFileUntilLoaded(path);
	}
	/// <summary>
	/// The close is cancelled first, because an awaited decision can no longer cancel it. With a
	/// read transfer open, the page is sent "windowClose" under id "native". Otherwise the form
	/// closes only when BootDocument is null and the flush succeeds.
	/// </summary>
	private async void OnClosing(object sender,FormClosingEventArgs e)
	{
		if(Closing)return;
		e.Cancel=true;
		if(Transfers.Values.Any(t=>t.Reading))Post("native",true,"windowClose");
		else if(BootDocument==null && await MaybeClose())Close();
	}
	/// <summary>
	/// The tag must be 73 and the size even, from 2 to 32766 bytes, i.e. up to 16383 UTF-16
	/// characters. "C:\a.txt" plus a null is 18 bytes. Trailing nulls are trimmed, an embedded null
	/// is rejected, and a failed open clears the queue.
	/// </summary>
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
	/// <summary>
	/// The entries go under the current user's classes key. Each extension lists the ProgID under
	/// OpenWithProgids with an empty value, which adds an Open With choice without touching
	/// defaults. The 0x08000000 notification tells the shell that associations changed.
	/// </summary>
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
		// Mono's file-backed registry has no REG_NONE, so there the empty value is stored as binary.
		using(var key=Registry.CurrentUser.CreateSubKey(@"Software\Classes\"+extension+@"\OpenWithProgids"))key.SetValue(progId,new byte[0],Type.GetType("Mono.Runtime")==null?RegistryValueKind.None:RegistryValueKind.Binary);
		SHChangeNotify(0x08000000,0,IntPtr.Zero,IntPtr.Zero);
	}
	private string BootDocument,BootPath,RecentFile;
	private readonly Dictionary<Guid,ChildForm> PrintWindows=new Dictionary<Guid,ChildForm>();
	private sealed class ChildForm{public Func<bool> Exists;}
	private void RememberRecent(string path){RecentFile=path;}
	private void Show(string text){MessageBox.Show(this,text,AppName);}
	/// <summary>
	/// A reply carries the request id with either value or error, never both.
	/// </summary>
	private void Post(object id,bool ok,object payload){View.CoreWebView2.PostWebMessageAsJson(ToJson(ok?(object)new{id=id,value=payload}:new{id=id,error=payload}));}
	private Task<bool> MaybeClose(){return Flush();}
	/// <summary>
	/// The appended backslash keeps "C:\Apps2" from counting as inside "C:\Apps", while equal paths
	/// do count.
	/// </summary>
	private static bool Inside(string path,string parent)
	{
		return path.Equals(parent,StringComparison.OrdinalIgnoreCase)||path.StartsWith(parent.TrimEnd('\\')+"\\",StringComparison.OrdinalIgnoreCase);
	}
}
