/*
 * Runs the program end to end in a fresh folder with an injected page script, then checks the
 * values the script reports back under its own keys and the files the run leaves in that folder.
 * StartTests covers a normal start and a start that fails. LibraryTests covers saving the workbook
 * library, finding it again, and refusing bad writes. Where one test runs the program twice on the
 * same folder, the second run depends on what the first one wrote.
 */
using System.IO;
using Xunit;

public class StartTests
{
    [Fact]
    public void StartsThePageAndMarksItReady()
    {
        var smoke = Program.NewFolder("smoke");
        var result = Program.Smoke(smoke, "await officeNativeTest.result({ready: window.cellblockReady === true, cells: document.querySelectorAll('#grid td').length});");
        // The script reports a real boolean for ready, so the test compares it with true rather
        // than with a truthy value.
        Assert.Equal(true, result["ready"]);
        Assert.True((int)result["cells"] > 0);
        Assert.Equal("CELLBLOCK", File.ReadAllText(Path.Combine(smoke, "native-ready.txt")));
        Assert.True(File.Exists(Path.Combine(smoke, "native.png")));
    }

    [Fact]
    public void BootFailureLandsInTheSmokeFolder()
    {
        var smoke = Program.NewFolder("smoke");
        // A plain file named WebView sits where the browser folder would go, so startup should
        // fail, and the fatal report is expected to name that path.
        File.WriteAllText(Path.Combine(smoke, "WebView"), "a file where the browser folder belongs");
        // The script path points at a file that is never created, and the exit code is ignored;
        // the test relies only on host-fatal.txt.
        Program.Run(Program.Folder, "--smoke \"" + smoke + "\" --script \"" + Path.Combine(smoke, "none.js") + "\"");
        Assert.Contains("WebView", File.ReadAllText(Path.Combine(smoke, "host-fatal.txt")));
    }
}

public class LibraryTests
{
    /// <summary>
    /// Each test replaces TEXT with a JavaScript string literal, and the loop sends one keydown per
    /// character. For example, 'Hi' becomes keydowns for H and then i on the focused grid.
    /// </summary>
    const string Type = "const grid=document.getElementById('grid');grid.focus();for(const key of TEXT)grid.dispatchEvent(new KeyboardEvent('keydown',{key,bubbles:true}));";

    [Fact]
    public void SavedLibraryIsFoundAgainOnTheNextStart()
    {
        var smoke = Program.NewFolder("smoke");
        // cellblockFlush is awaited before the result is reported, so workbooks.json should
        // already be written when it is read below.
        Program.Smoke(smoke, Type.Replace("TEXT", "'Hi'") + "await officeNativeTest.result({saved: await cellblockFlush()});");
        Assert.Contains("\"Hi\"", File.ReadAllText(Path.Combine(smoke, "workbooks.json")));
        // The second run uses the same folder. It reads cell row 0, column 0 before typing, which
        // proves the saved "Hi" was loaded, and then types '!'.
        var result = Program.Smoke(smoke, "const first=document.querySelector('td[data-r=\"0\"][data-c=\"0\"]').textContent;" + Type.Replace("TEXT", "'!'") + "await officeNativeTest.result({first, saved: await cellblockFlush()});");
        Assert.Equal("Hi", result["first"]);
        Assert.Contains("\"Hi!\"", File.ReadAllText(Path.Combine(smoke, "workbooks.json")));
        // After the second save, the earlier "Hi" content is expected in workbooks.json.bak.
        Assert.Contains("\"Hi\"", File.ReadAllText(Path.Combine(smoke, "workbooks.json.bak")));
    }

    [Fact]
    public void SaveWhoseDeclaredLengthDiffersIsRefused()
    {
        var smoke = Program.NewFolder("smoke");
        // The chunk is 12 characters long but finishWrite declares 5, so the write must be
        // refused.
        var result = Program.Smoke(smoke, @"const begun=await officeNative({type:'beginWrite',kind:'save',name:'workbooks.json'});
await officeNative({type:'writeChunk',token:begun.token,offset:0,text:'{""books"":[]}'});
let error='none';try{await officeNative({type:'finishWrite',token:begun.token,length:5});}catch(e){error=e.message;}
await officeNativeTest.result({error});");
        Assert.Equal("The save was incomplete. The previous file was kept.", result["error"]);
        // The folder started empty, so no workbooks.json may exist after the refused write.
        Assert.False(File.Exists(Path.Combine(smoke, "workbooks.json")));
    }

    [Fact]
    public void LibraryThatFailsTheCheckIsRefusedAndKept()
    {
        var smoke = Program.NewFolder("smoke");
        // This library holds a book with an empty sheets array, and the test treats that as
        // failing the check.
        const string broken = "{\"books\":[{\"id\":\"a\",\"sheets\":[]}]}";
        File.WriteAllText(Path.Combine(smoke, "workbooks.json"), broken);
        // Only beginWrite is called; it must throw before any data is written.
        var result = Program.Smoke(smoke, "let error='none';try{await officeNative({type:'beginWrite',kind:'save',name:'workbooks.json'});}catch(e){error=e.message;}await officeNativeTest.result({status:document.getElementById('status').textContent,error});");
        Assert.Equal("The workbook library is invalid. The previous saved library was kept.", result["status"]);
        Assert.Equal("The existing workbook library could not be read. It has been kept; save a copy of new work instead.", result["error"]);
        // The invalid file must be left exactly as it was written.
        Assert.Equal(broken, File.ReadAllText(Path.Combine(smoke, "workbooks.json")));
    }
}
