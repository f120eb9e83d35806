/*
 * Drives the built CELLBLOCK program end to end. Each test writes a page script, and Program.Smoke
 * runs the program in a fresh smoke folder with that script. The script hands its values to
 * officeNativeTest.result, and they come back as a deserialized dictionary. Assertions then check
 * that dictionary and the files the run left behind, such as workbooks.json, host.log, Exports and
 * FeedbackReports. Every test gets its own temporary folder, so runs share no state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Xunit;

public class CellblockJobTests
{
    /// <summary>
    /// Each call makes a new temporary folder with stock.xlsx copied into its Fixtures folder,
    /// which is where testOpen looks.
    /// </summary>
    static string Smoke() { return Program.SmokeFolder("smoke", "stock.xlsx"); }
    /// <summary>
    /// Script prefix that sends mousedown to the grid and then to the cell at row 0, column 0, so
    /// later edit commands act on that cell. It also defines first(), which reads that cell's text
    /// after each step.
    /// </summary>
    const string SelectFirstCell = "const grid=document.getElementById('grid');grid.dispatchEvent(new MouseEvent('mousedown',{bubbles:true}));grid.querySelector('td[data-r=\"0\"][data-c=\"0\"]').dispatchEvent(new MouseEvent('mousedown',{bubbles:true}));const first=()=>grid.querySelector('td[data-r=\"0\"][data-c=\"0\"]').textContent;";

    [Fact]
    public void FilesNamedOnTheCommandLineOpenInThePage()
    {
        var smoke = Smoke();
        // The four fixture paths go on the command line. Awaiting cellblockFlush writes the
        // library to workbooks.json before the assertions read it.
        Program.Smoke(smoke, "await officeNativeTest.result({saved:await cellblockFlush()});", null, null, Array.ConvertAll(new[] { "people.csv", "pairs.tsv", "plan.cellblock", "notes.txt" }, Program.Fixture));
        var library = File.ReadAllText(Path.Combine(smoke, "workbooks.json"));
        // Names and cell values from the CSV, TSV and .cellblock fixtures must all reach the saved
        // library; "Smith, J" checks that a quoted comma stays inside one cell.
        foreach (var text in new[] { "\"people\"", "\"Smith, J\"", "\"pairs\"", "\"2\"", "\"plan\"", "\"Q2\"" }) Assert.Contains(text, library);
        // The .txt file is kept out of the library, and its refusal is expected in host.log
        // instead.
        Assert.DoesNotContain("\"notes\"", library);
        Assert.Contains("This file type cannot be opened in CELLBLOCK.", File.ReadAllText(Path.Combine(smoke, "host.log")));
    }

    [Fact]
    public void OpenReadsAnExcelWorkbookIntoTheGrid()
    {
        // The name shown in the books list drops the extension, so stock.xlsx shows as "stock".
        var result = Program.Smoke(Smoke(), SelectFirstCell + "const opened=await officeNative({type:'testOpen',name:'stock.xlsx'});await officeNativeTest.result({opened,first:first(),book:document.getElementById('books').selectedOptions[0].textContent});");
        Assert.Equal("Fruit", result["first"]);
        Assert.Equal("stock", result["book"]);
    }

    [Fact]
    public void SaveACopyWritesTheBookAndRefusesAFileChangedMeanwhile()
    {
        var smoke = Smoke();
        // A write to Book 1.cellblock is begun, and then the export command writes that same file
        // first. finishWrite therefore finds the file changed under it and must throw rather than
        // overwrite it.
        var result = Program.Smoke(smoke, @"const begun=await officeNative({type:'beginWrite',kind:'export',name:'Book 1.cellblock'});
await officeNative({type:'writeChunk',token:begun.token,offset:0,text:btoa('{}')});
const copy=await cellblockCommand('export');
let error='none';try{await officeNative({type:'finishWrite',token:begun.token,length:4});}catch(e){error=e.message;}
await officeNativeTest.result({copy,error});");
        Assert.Equal("That file changed while saving. The newer file was kept; save a copy instead.", result["error"]);
        // The export itself still landed, as library JSON with a sheets key.
        Assert.Contains("\"sheets\"", File.ReadAllText(Path.Combine(smoke, "Exports", "Book 1.cellblock")));
    }

    [Fact]
    public void PrintShowsPreviewsOfThePageAndOfAHandedOverPdf()
    {
        var smoke = Smoke();
        // Two things are printed, the page itself and a small PDF passed through the printFile
        // write kind, so two files and two previews are expected and both previews are closed.
        var result = Program.Smoke(smoke, @"const printed=await officeNative({type:'print'});
const pdf=btoa('%PDF-1.4\n1 0 obj<<>>endobj\ntrailer<<>>\n%%EOF\n');
const begun=await officeNative({type:'beginWrite',kind:'printFile',name:'document.pdf'});
await officeNative({type:'writeChunk',token:begun.token,offset:0,text:pdf});
const handed=await officeNative({type:'finishWrite',token:begun.token,length:pdf.length});
const snapshots=await officeNative({type:'testPrintSnapshots'});
const closed=await officeNative({type:'testClosePrintPreviews'});
await officeNativeTest.result({snapshots,closed});");
        var snapshots = (Dictionary<string, object>)result["snapshots"];
        Assert.Equal(2, ((ArrayList)snapshots["files"]).Count);
        Assert.Equal(2, snapshots["previews"]);
        Assert.Equal(2, result["closed"]);
        // The first snapshot file is the page print, which is read back from the Exports folder.
        var page = File.ReadAllText(Path.Combine(smoke, "Exports", (string)((ArrayList)snapshots["files"])[0]));
        Assert.StartsWith("%PDF-", page);
        // The page PDF is expected to carry no Producer entry.
        Assert.DoesNotContain("/Producer", page);
    }

    [Fact]
    public void EditCommandsGoThroughTheClipboardAndTheGrid()
    {
        // The clipboard is seeded with text and HTML. Paste, copy, cut and undo then act in turn
        // on the selected first cell, and first() records the cell's text after each step.
        var result = Program.Smoke(Smoke(), SelectFirstCell + @"await officeNative({type:'testClipboard',text:'pasted',html:'<b>pasted</b>'});
await officeNative({type:'testEditCommand',command:'paste'});const afterPaste=first();
await officeNative({type:'testEditCommand',command:'copy'});const copied=await officeNative({type:'testClipboardRead'});
await officeNative({type:'testEditCommand',command:'cut'});const afterCut=first();
await officeNative({type:'testEditCommand',command:'undo'});const afterUndo=first();
await officeNativeTest.result({afterPaste,copied,afterCut,afterUndo});");
        Assert.Equal("pasted", result["afterPaste"]);
        Assert.Equal("pasted", ((Dictionary<string, object>)result["copied"])["text"]);
        // Copy is expected to put the cell on the clipboard as HTML table markup as well as plain
        // text.
        Assert.Contains("<td>pasted</td>", (string)((Dictionary<string, object>)result["copied"])["html"]);
        // Cut empties the cell and undo brings back "pasted".
        Assert.Equal("", result["afterCut"]);
        Assert.Equal("pasted", result["afterUndo"]);
    }

    [Fact]
    public void FeedbackIsSavedAndListedAndBlankTextRefused()
    {
        var smoke = Smoke();
        // send types the text, clicks send and then polls the status up to 100 times at 50 ms
        // each, about 5 seconds in all, until it is non-empty. It clears the status afterwards so
        // the next send reads a fresh one.
        var result = Program.Smoke(smoke, @"const send=async text=>{document.getElementById('feedbackText').value=text;document.getElementById('feedbackSend').click();for(let i=0;i<100&&document.getElementById('status').textContent==='';i++)await new Promise(r=>setTimeout(r,50));const status=document.getElementById('status').textContent;document.getElementById('status').textContent='';return status;};
const blank=await send('  ');const saved=await send('The grid is great');
await officeNativeTest.result({blank,saved,listed:document.getElementById('feedbackList').textContent});");
        // Whitespace-only text gets the general access message, not a message specific to blank
        // input.
        Assert.Equal("Could not access feedback.", result["blank"]);
        Assert.Equal("Feedback saved.", result["saved"]);
        Assert.Contains("The grid is great", (string)result["listed"]);
        // Only one report file exists, so the blank send wrote nothing.
        Assert.Single(Directory.GetFiles(Path.Combine(smoke, "FeedbackReports"), "*.json"));
    }

    [Fact]
    public void LiveDataRefusesABadProgramBeforeAskingAndEnvironmentAnswers()
    {
        var smoke = Smoke();
        // 'NoDots' is a program name with no dot. The page must refuse it and show its status,
        // polled the same way as above.
        var result = Program.Smoke(smoke, @"document.getElementById('rtdProgram').value='NoDots';document.getElementById('rtdTopics').value='A';document.getElementById('rtdStart').click();
for(let i=0;i<100&&document.getElementById('status').textContent==='';i++)await new Promise(r=>setTimeout(r,50));
await officeNativeTest.result({status:document.getElementById('status').textContent,environment:await officeNative({type:'testEnvironment'})});");
        Assert.Equal("Choose a local RTD add-in and at least one text topic.", result["status"]);
        // testEnvironment is expected to report the smoke folder as the data folder.
        Assert.Equal(smoke, ((Dictionary<string, object>)result["environment"])["dataFolder"]);
    }
}
