/*
 * Copies the running package into a user-chosen folder as a new installation, then runs the
 * installed copy with --register, adds a Start menu shortcut and writes install-result.json.
 * Install checks the destination, builds the copy in a temporary sibling folder and swaps it in
 * with directory moves, keeping any earlier installation beside it. The remaining members run the
 * form's lifetime: startup failures close the window, closing disposes the shared transfers,
 * router, helper process, lock and log, and WebView2 handlers cancel navigations, popups and
 * permission requests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
partial class OfficeHost:Form{
 /// <summary>
 /// One shared serializer with no practical length cap; nesting is limited to 200 levels.
 /// </summary>
 static readonly JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=int.MaxValue,RecursionLimit=200};
 /// <summary>
 /// Root is the folder the executable loaded from; a margin-app.marker file there selects "Margin
 /// Next" as AppName, otherwise "CELLBLOCK".
 /// </summary>
 static string Root=AppDomain.CurrentDomain.BaseDirectory;static bool Margin=File.Exists(Path.Combine(Root,"margin-app.marker"));static string AppName=Margin?"Margin Next":"CELLBLOCK";
 /// <summary>
 /// A null explicitDestination means interactive use: a folder dialog is shown, cancelling returns
 /// with nothing changed, and a success message ends the run.
 /// </summary>
 static void Install(string explicitDestination){
  var destination=explicitDestination??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs",AppName);
  if(explicitDestination==null)using(var dialog=new FolderBrowserDialog{Description="Install "+AppName+" in this folder. Your writing stays in its separate library.",SelectedPath=destination}){if(dialog.ShowDialog()!=DialogResult.OK)return;destination=dialog.SelectedPath;}
  // Both paths are normalised without a trailing backslash so the nesting checks and the later
  // executable comparison see one form, e.g. C:\Apps\ becomes C:\Apps.
  destination=Path.GetFullPath(destination).TrimEnd('\\');var source=Path.GetFullPath(Root).TrimEnd('\\');
  // Rejecting nesting in either direction stops CopyTree from copying into its own source and
  // stops the move of an old installation from carrying the package along.
  if(Inside(destination,source)||Inside(source,destination))throw new Exception("Choose an installation folder separate from the package and its parent folders.");
  if(File.Exists(destination))throw new Exception("The installation destination is a file. Choose a folder.");
  if(Directory.Exists(destination)&&(File.GetAttributes(destination)&FileAttributes.ReparsePoint)!=0)throw new Exception("Choose a real installation folder, not a link.");
  // A non-empty folder is accepted only when its office-install.json names this same product, so
  // only an earlier install of this app is replaced.
  if(Directory.Exists(destination)&&Directory.EnumerateFileSystemEntries(destination).Any()){var old=Path.Combine(destination,"office-install.json");if(!File.Exists(old)||Get(Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(old)),"product","")!=AppName)throw new Exception("This folder already contains other files. Choose an empty folder or an existing "+AppName+" installation. Nothing was replaced.");}
  var executable=Path.Combine(destination,Margin?"Margin Next.exe":"CELLBLOCK.exe");
  // A process with the target's name whose module path cannot be read stops the install, as does
  // one whose path matches, since its executable would be replaced while running.
  foreach(var running in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable)))using(running){string actual;try{actual=running.MainModule.FileName;}catch{throw new Exception("Close "+AppName+" before updating an existing installation.");}if(Path.GetFullPath(actual).Equals(executable,StringComparison.OrdinalIgnoreCase))throw new Exception("Close the installed "+AppName+" before updating it. Your writing will stay saved separately.");}
  // The staging folder shares the destination's parent, so the later Directory.Move stays on one
  // volume; the random suffix keeps it unique.
  var parent=Path.GetDirectoryName(destination);Directory.CreateDirectory(parent);var temp=Path.Combine(parent,"."+AppName+"-install-"+Guid.NewGuid().ToString("N"));string previous=null;
  try{CopyTree(Root,temp);File.WriteAllText(Path.Combine(temp,"office-install.json"),ToJson(new{product=AppName,installedFrom=source}));
   // An existing installation is moved aside to a uniquely named sibling rather than deleted, and
   // its path is reported later.
   if(Directory.Exists(destination)){previous=destination+".previous-"+Guid.NewGuid().ToString("N");Directory.Move(destination,previous);}
   // If moving the new copy in fails, the earlier installation is moved back when nothing took its
   // place, and the error is rethrown.
   try{Directory.Move(temp,destination);}catch{if(previous!=null&&!Directory.Exists(destination))Directory.Move(previous,destination);throw;}
  }finally{if(Directory.Exists(temp))Directory.Delete(temp,true);}
  // Registration runs in the installed executable, so Open With entries name the new location; a
  // non-zero exit is reported after the files are already in place.
  using(var r=Process.Start(new ProcessStartInfo(executable,"--register"){UseShellExecute=false})){r.WaitForExit();if(r.ExitCode!=0)throw new Exception("The app was installed, but Open With registration failed. Open it and use File > Add to Open With.");}
  // The shortcut is made through late-bound WScript.Shell COM objects, both released in finally
  // even when Save throws.
  var start=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),"Programs",AppName+".lnk");Directory.CreateDirectory(Path.GetDirectoryName(start));dynamic shell=null,link=null;try{shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));link=shell.CreateShortcut(start);link.TargetPath=executable;link.WorkingDirectory=destination;link.Description=AppName;link.Save();}finally{if(link!=null)Marshal.FinalReleaseComObject(link);if(shell!=null)Marshal.FinalReleaseComObject(shell);}
  File.WriteAllText(Path.Combine(destination,"install-result.json"),ToJson(new{product=AppName,executable=executable,shortcut=start,previousInstallation=previous,defaultAssociationsChanged=false}));
  if(explicitDestination==null)MessageBox.Show(AppName+" is installed. Open it from Start or "+executable+". Open With entries were added; defaults were kept."+(previous==null?"":" The previous installation was kept at "+previous+"."),AppName);
 }
 /// <summary>
 /// Merges into dst without overwriting: an existing file must match byte for byte or the copy
 /// stops, keeping files copied so far. A missing src is skipped.
 /// </summary>
 static void CopyCopies(string src,string dst){if(!Directory.Exists(src))return;if((File.GetAttributes(src)&FileAttributes.ReparsePoint)!=0)throw new Exception("Linked script folders are not supported.");
  Directory.CreateDirectory(dst);foreach(var f in Directory.GetFiles(src)){if((File.GetAttributes(f)&FileAttributes.ReparsePoint)!=0)throw new Exception("Linked script files are not supported.");var t=Path.Combine(dst,Path.GetFileName(f));if(File.Exists(t)){if(!File.ReadAllBytes(f).SequenceEqual(File.ReadAllBytes(t)))throw new Exception("A different copy already exists at "+t+". Existing copies were kept.");}else File.Copy(f,t);}
  foreach(var d in Directory.GetDirectories(src))CopyCopies(d,Path.Combine(dst,Path.GetFileName(d)));}
 /// <summary>
 /// File.Copy with overwrite false makes any name clash throw; a link at any level stops the copy.
 /// </summary>
 static void CopyTree(string src,string dst){if((File.GetAttributes(src)&FileAttributes.ReparsePoint)!=0)throw new Exception("Linked package folders are not supported.");Directory.CreateDirectory(dst);
  foreach(var f in Directory.GetFiles(src)){if((File.GetAttributes(f)&FileAttributes.ReparsePoint)!=0)throw new Exception("Linked package files are not supported.");File.Copy(f,Path.Combine(dst,Path.GetFileName(f)),false);}
  foreach(var d in Directory.GetDirectories(src)){CopyTree(d,Path.Combine(dst,Path.GetFileName(d)));}}
 sealed class NativeTransfer:IDisposable{public string Token,Path,Destination,Kind,PreviousHash;public bool Reading,Binary,Committed;public long Offset;public FileStream Stream;public StreamReader Reader;public StreamWriter Writer;
  /// <summary>
  /// Each dispose step runs even if an earlier one throws. An encoder failure while flushing the
  /// writer is ignored unless Committed is set, and an uncommitted write transfer deletes its
  /// partial file at Path.
  /// </summary>
  public void Dispose(){try{if(Reader!=null)Reader.Dispose();}finally{try{if(Writer!=null)try{Writer.Dispose();}catch(EncoderFallbackException){if(Committed)throw;}}finally{try{if(Stream!=null)Stream.Dispose();}finally{if(!Reading&&!Committed&&Path!=null&&File.Exists(Path))File.Delete(Path);}}}}}
 sealed class InstanceRouter:NativeWindow,IDisposable{OfficeHost Host;
  /// <summary>
  /// Style 0 leaves the window invisible; it exists only to receive messages under the given
  /// caption.
  /// </summary>
  public InstanceRouter(OfficeHost host,string name){Host=host;CreateHandle(new CreateParams{Caption=name,Style=0,ExStyle=0,Parent=IntPtr.Zero});}
  /// <summary>
  /// WM_COPYDATA goes to ReceiveFile; only messages it reports as handled skip default processing.
  /// </summary>
  protected override void WndProc(ref Message message){if(message.Msg==WmCopyData&&Host.ReceiveFile(ref message))return;base.WndProc(ref message);}
  public void Dispose(){DestroyHandle();}}
 /// <summary>
 /// Any exception from Start is logged, saved to host-fatal.txt in smoke mode and shown, then
 /// CloseAllowed is set before closing.
 /// </summary>
 async void OnFormShown(object s,EventArgs e){try{await Start();}catch(Exception exception){Log.WriteLine(exception);if(Smoke!=null)File.WriteAllText(Path.Combine(Smoke,"host-fatal.txt"),exception.ToString());MessageBox.Show(this,exception.Message,AppName);CloseAllowed=true;Close();}}
 void OnFormClosed(object s,FormClosedEventArgs e){rtdChannel.Dispose();
  // Transfers are disposed from a snapshot array, and one failure is logged without stopping the
  // rest.
  foreach(var item in Transfers.Values.ToArray()){try{item.Dispose();}catch(Exception error){if(Log!=null)Log.WriteLine(error);}}
  Transfers.Clear();
  if(Router!=null)Router.Dispose();
  // The helper process is killed only if still running; the log is disposed last because earlier
  // steps may still write to it.
  if(Server!=null){try{if(!Server.HasExited)Server.Kill();}catch{}Server.Dispose();}if(LibraryLock!=null)LibraryLock.Dispose();if(Log!=null)Log.Dispose();}
 void OnDeactivate(object s,EventArgs e){ReclaimFileHold();}
 /// <summary>
 /// Output lines arrive on another thread, so writes lock on Log; the null line marking end of
 /// stream is skipped.
 /// </summary>
 void OnProcessOutput(object s,DataReceivedEventArgs e){if(e.Data!=null)lock(Log)Log.WriteLine(e.Data);}
 void OnWebNavigationStarting(object s,CoreWebView2NavigationStartingEventArgs e){
  if(!Trusted(e.Uri)){e.Cancel=true;return;}
  // In the non-Margin product every allowed navigation disposes rtdChannel.
  if(!Margin)rtdChannel.Dispose();
 }
 /// <summary>
 /// Marking the request handled without supplying a window suppresses every popup.
 /// </summary>
 static void OnNewWindowRequested(object s,CoreWebView2NewWindowRequestedEventArgs e){e.Handled=true;}
 static void OnPermissionRequested(object s,CoreWebView2PermissionRequestedEventArgs e){e.State=CoreWebView2PermissionState.Deny;}
 /// <summary>
 /// Any non-string value, including null, yields null instead of throwing.
 /// </summary>
 static string AsString(object x){return x as string;}
 static string GetFontFamilyName(FontFamily f){return f.Name;}
 /// <summary>
 /// Preview forms are recognised only by the Tag value "OfficePrintPreview".
 /// </summary>
 static bool IsPrintPreviewWindow(Form f){return Equals(f.Tag,"OfficePrintPreview");}
 void CloseForm(){Close();}
} 
