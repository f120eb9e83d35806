/*
 * Runs the Margin Next program through the same smoke harness, passing Program.MarginFolder so
 * that AppName picks the Margin executable. The tests type into the editor, open fixture files,
 * save, print, run edit commands and send native requests. They then check the script's reported
 * result and files under the smoke folder such as Scripts, Exports and hold-file.txt. One test
 * puts a fake explorer.exe first on PATH to record which folders the program asks to open.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Xunit;

public class MarginJobTests
{
    /// <summary>
    /// The named fixtures are copied into the new folder's Fixtures folder.
    /// </summary>
    static string Smoke(params string[] fixtures) { return Program.SmokeFolder("margin", fixtures); }
    /// <summary>
    /// Run always targets MarginFolder, and any environment entries are added to the child
    /// process's environment.
    /// </summary>
    static Dictionary<string, object> Run(string smoke, string script, IDictionary<string, string> environment = null) { return Program.Smoke(smoke, script, Program.MarginFolder, environment); }
    /// <summary>
    /// Sets the editor's value and fires an input event so the page handles it as typing. Callers
    /// replace TEXT with a JavaScript string literal, quotes included.
    /// </summary>
    const string Type = "const editor=document.getElementById('editor');editor.focus();editor.value=TEXT;editor.dispatchEvent(new Event('input'));";

    [Fact]
    public void TextTypedAndSavedIsThereAfterARestart()
    {
        var smoke = Smoke();
        // The first run types and saves. The second run on the same smoke folder must load that
        // text back, which shows the save reached disk.
        var first = Run(smoke, Type.Replace("TEXT", "'Chapter one'") + "await officeNativeTest.result({saved:await marginDesktopFlush(),status:document.getElementById('status').textContent});");
        Assert.Equal("Saved.", first["status"]);
        // The run is expected to leave native-ready.txt holding the program's name.
        Assert.Equal("Margin Next", File.ReadAllText(Path.Combine(smoke, "native-ready.txt")));
        var second = Run(smoke, "await officeNativeTest.result({text:document.getElementById('editor').value,scripts:document.getElementById('scripts').length});");
        Assert.Equal("Chapter one", second["text"]);
        // Saving is expected to leave exactly one version file matching Untitled *.margin in
        // Scripts/Versions.
        Assert.Single(Directory.GetFiles(Path.Combine(smoke, "Scripts", "Versions"), "Untitled *.margin"));
        Assert.Equal(2, second["scripts"]);
    }

    [Fact]
    public void OpenReadsTheTextFormatsAndRefusesOthers()
    {
        // Only the three text formats are opened in the loop, each one replacing the editor text.
        // The .docx file is opened separately so that its error can be caught.
        var result = Run(Smoke("scene.fountain", "draft.fdx", "page.html", "letter.docx"), @"const texts={};
for(const name of ['scene.fountain','draft.fdx','page.html']){await officeNative({type:'testOpen',name});texts[name]=document.getElementById('editor').value;}
let refused='none';try{await officeNative({type:'testOpen',name:'letter.docx'});}catch(e){refused=e.message;}
await officeNativeTest.result({texts,refused});");
        var texts = (Dictionary<string, object>)result["texts"];
        Assert.StartsWith("INT. HOUSE - DAY", (string)texts["scene.fountain"]);
        // The expected strings are the plain text each format yields. For page.html the text
        // pieces join with no space between them.
        Assert.Equal("Rain falls.\nBOB", texts["draft.fdx"]);
        Assert.Equal("NotesPlain words.", texts["page.html"]);
        Assert.Equal("Error: Margin cannot read letter.docx here.", result["refused"]);
    }

    [Fact]
    public void FilesOnTheCommandLineAndTakeOpenFileReachTheEditor()
    {
        var smoke = Smoke();
        // outline.md goes on the command line, so the editor already holds its text when the
        // script starts. The draft.fdx path is serialized into a JavaScript string literal so that
        // backslashes and quotes survive.
        var result = Program.Smoke(smoke, "const fromArgs=document.getElementById('editor').value;await margin.takeOpenFile(" + new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(Program.Fixture("draft.fdx")) + ");await officeNativeTest.result({fromArgs,taken:document.getElementById('editor').value,title:document.getElementById('title').value});",
            Program.MarginFolder, null, Program.Fixture("outline.md"));
        Assert.Equal("# Heading\nbody text\n", result["fromArgs"]);
        Assert.Equal("Rain falls.\nBOB", result["taken"]);
        // The title is the file name without its extension.
        Assert.Equal("draft", result["title"]);
    }

    [Fact]
    public void SaveACopyAndPrintGiveTheirFiles()
    {
        var smoke = Smoke();
        // Clicks export and polls up to about 5 seconds for a status beginning "Saved a copy",
        // then prints.
        var result = Run(smoke, Type.Replace("TEXT", "'Copy me'") + @"document.querySelector('[data-action=export]').click();
for(let i=0;i<100&&!document.getElementById('status').textContent.startsWith('Saved a copy');i++)await new Promise(r=>setTimeout(r,50));
await marginDesktopPrint();
await officeNativeTest.result({status:document.getElementById('status').textContent,snapshots:await officeNative({type:'testPrintSnapshots'})});");
        Assert.Equal("Saved a copy as Untitled.margin.", result["status"]);
        Assert.Contains("Copy me", File.ReadAllText(Path.Combine(smoke, "Exports", "Untitled.margin")));
        // Printing the editor gives exactly one snapshot file.
        Assert.Single((ArrayList)((Dictionary<string, object>)result["snapshots"])["files"]);
    }

    [Fact]
    public void EditCommandsAndFindWorkInTheEditor()
    {
        // Type clears the editor, and execCommand insertText then inserts through the browser's
        // editing path, so the insert can be undone and redone.
        var result = Run(Smoke(), Type.Replace("TEXT", "''") + @"document.execCommand('insertText',false,'one two');
await officeNative({type:'testEditCommand',command:'undo'});const undone=editor.value;
await officeNative({type:'testEditCommand',command:'redo'});const redone=editor.value;
editor.setSelectionRange(0,3);await officeNative({type:'testEditCommand',command:'copy'});const copied=(await officeNative({type:'testClipboardRead'})).text;
document.getElementById('find').value='two';document.querySelector('[data-action=find]').click();await new Promise(r=>setTimeout(r,200));
await officeNativeTest.result({undone,redone,copied,found:editor.value.slice(editor.selectionStart,editor.selectionEnd)});");
        Assert.Equal("", result["undone"]);
        Assert.Equal("one two", result["redone"]);
        Assert.Equal("one", result["copied"]);
        Assert.Equal("two", result["found"]);
    }

    [Fact]
    public void ScriptFolderCommandsShowTheirPartsAndRefuseChangesHere()
    {
        var bin = Program.NewFolder("bin");
        var called = Path.Combine(bin, "called.txt");
        // The fake explorer.exe is a shell script that appends its first argument to called.txt.
        // chmod makes it runnable, and with bin first on PATH each openScriptFolder call adds one
        // line.
        File.WriteAllText(Path.Combine(bin, "explorer.exe"), "#!/bin/sh\necho \"$1\" >> '" + called + "'\n");
        System.Diagnostics.Process.Start("chmod", "+x \"" + Path.Combine(bin, "explorer.exe") + "\"").WaitForExit();
        var smoke = Smoke();
        var result = Run(smoke, @"for(const part of ['root','inbox','versions'])await officeNative({type:'openScriptFolder',part});
let unknown='none';try{await officeNative({type:'openScriptFolder',part:'desk'});}catch(e){unknown=e.message;}
let choose='none';try{await officeNative({type:'chooseScriptFolder'});}catch(e){choose=e.message;}
await officeNativeTest.result({unknown,choose});", new Dictionary<string, string> { { "PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH") } });
        var scripts = Path.Combine(smoke, "Scripts");
        // The three parts give the root, Inbox and Versions folders in that order, each followed
        // by a newline.
        Assert.Equal(string.Join("\n", scripts, Path.Combine(scripts, "Inbox"), Path.Combine(scripts, "Versions")) + "\n", File.ReadAllText(called));
        Assert.Equal("Unknown script-folder section.", result["unknown"]);
        // Choosing a different folder is refused because the smoke launch fixes the script folder.
        Assert.Equal("The script folder is fixed by this test or launch setting.", result["choose"]);
    }

    [Fact]
    public void FontsSpellingAndFileHoldAnswer()
    {
        var smoke = Smoke();
        var result = Run(smoke, @"const fonts=await officeNative({type:'installedFonts'});
const spelling=await officeNative({type:'setSpellingLanguage',language:'de-DE'});
const held=await officeNative({type:'holdFile',on:true});
await officeNativeTest.result({fonts:fonts.length,listed:document.getElementById('font').length,spelling,held});");
        Assert.True((int)result["fonts"] > 0);
        // The font dropdown has exactly one entry per font that installedFonts reports.
        Assert.Equal(result["fonts"], result["listed"]);
        Assert.Equal(true, result["spelling"]);
        Assert.Equal(true, result["held"]);
        // Holding the file is expected to write hold-file.txt beginning "on=1 ".
        Assert.StartsWith("on=1 ", File.ReadAllText(Path.Combine(smoke, "hold-file.txt")));
    }
}
