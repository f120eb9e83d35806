/*
 * Tests library classes directly instead of running the program: SuiteFeedback storing feedback
 * reports, RtdHost connecting to live-data servers, and OfficeHost's private CheckLibrary. The
 * RtdHost tests inject a factory that returns a scripted fake Server, so each call the host makes
 * can be counted and each answer set per test. CheckLibrary is reached through reflection, and its
 * TargetInvocationException is unwrapped so assertions see the real exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using Cellblock;
using Productivity;
using Xunit;

public class SuiteFeedbackTests
{
    /// <summary>
    /// Each call gives a new empty temporary root.
    /// </summary>
    static string Folder() { var root = Path.Combine(Path.GetTempPath(), "feedback-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(root); return root; }

    [Fact]
    public void RefusesUnknownKindAndBlankText()
    {
        var store = new SuiteFeedback(Folder(), "CELLBLOCK");
        // "praise" is not an accepted kind, so it is refused even with text.
        Assert.Throws<InvalidDataException>(() => store.Save("praise", "", "Fine"));
        // A whitespace-only message is refused.
        Assert.Throws<InvalidDataException>(() => store.Save("issue", "", "   "));
    }

    [Fact]
    public void ReadsNewestFirstAndSkipsFilesNotNamedByGuid()
    {
        var root = Folder(); var store = new SuiteFeedback(root, "CELLBLOCK");
        var first = store.Save("issue", " Ann ", "First");
        // The 20 ms pause makes the second report clearly newer, so Read must list it first.
        System.Threading.Thread.Sleep(20);
        var second = store.Save("recommendation", null, "Second");
        // notes.json is not named by a GUID, so Read skips it even though it is not valid JSON.
        File.WriteAllText(Path.Combine(root, "FeedbackReports", "notes.json"), "not json");
        Assert.Equal(new[] { second.id, first.id }, store.Read().Select(r => r.id));
        // The name is stored trimmed.
        Assert.Equal("Ann", first.name);
    }

    [Fact]
    public void ForeignOrCorruptReportFailsTheRead()
    {
        var root = Folder();
        // A report saved under a different app name in the same root makes a CELLBLOCK read throw
        // rather than skip it.
        new SuiteFeedback(root, "Margin Next").Save("issue", "", "Elsewhere");
        Assert.Throws<InvalidDataException>(() => new SuiteFeedback(root, "CELLBLOCK").Read());
        // Read runs once while the folder holds no reports, before the bad file is added.
        var other = Folder(); var store = new SuiteFeedback(other, "CELLBLOCK"); store.Read();
        // The file is GUID-named and for the right app but holds only app, message and id, which
        // fails the read.
        File.WriteAllText(Path.Combine(other, "FeedbackReports", Guid.NewGuid().ToString("D") + ".json"), "{\"app\":\"CELLBLOCK\",\"message\":\"x\",\"id\":\"" + Guid.NewGuid().ToString("D") + "\"}");
        Assert.Throws<InvalidDataException>(() => store.Read());
    }
}

public class RtdHostTests
{
    /// <summary>
    /// Fake RTD server that keeps the update callback, returns preset values, and records
    /// disconnected topic ids and terminations.
    /// </summary>
    sealed class Server : IRtdServer
    {
        public int StartResult = 1, HeartbeatResult = 1, Terminated;
        public object Value = "ready";
        public IRTDUpdateEvent Callback;
        public List<int> Disconnected = new List<int>();
        /// <summary>
        /// RefreshData returns Pending and PendingCount as set by the test.
        /// </summary>
        public Array Pending; public int PendingCount;
        public int ServerStart(IRTDUpdateEvent callback) { Callback = callback; return StartResult; }
        public object ConnectData(int topicId, ref Array topics, ref bool getNewValues) { return Value; }
        public Array RefreshData(out int count) { count = PendingCount; return Pending; }
        public void DisconnectData(int topicId) { Disconnected.Add(topicId); }
        public int Heartbeat() { return HeartbeatResult; }
        public void ServerTerminate() { Terminated++; }
    }

    /// <summary>
    /// Approval that always agrees.
    /// </summary>
    static readonly Func<string, string[], bool> Yes = (p, t) => true;

    [Fact]
    public void RefusesBadRequestsBeforeApprovalAndStartsNothingWhenRefused()
    {
        // The factory counts how many servers are created.
        int started = 0, asked = 0; var host = new RtdHost(name => { started++; return new Server(); });
        Func<string, string[], bool> approve = (p, t) => { asked++; return false; };
        // A program name without a dot, a non-empty server name, a topic containing NUL and an
        // empty topic list are each refused before approval is asked.
        Assert.Throws<ArgumentException>(() => host.Connect("Rtd", "", new[] { "A" }, approve));
        Assert.Throws<ArgumentException>(() => host.Connect("Vendor.Rtd", "remote", new[] { "A" }, approve));
        Assert.Throws<ArgumentException>(() => host.Connect("Vendor.Rtd", "", new[] { "A\0" }, approve));
        Assert.Throws<ArgumentException>(() => host.Connect("Vendor.Rtd", "", new string[0], approve));
        Assert.Equal(0, asked);
        // A well-formed request reaches approval. Refusal gives OperationCanceledException and no
        // server is created.
        Assert.Throws<OperationCanceledException>(() => host.Connect("Vendor.Rtd", "", new[] { "A" }, approve));
        Assert.Equal(1, asked); Assert.Equal(0, started);
    }

    [Fact]
    public void ServerThatFailsToStartIsTerminated()
    {
        // ServerStart returning 0 counts as a failed start.
        var server = new Server { StartResult = 0 }; var host = new RtdHost(name => server);
        Assert.Throws<InvalidOperationException>(() => host.Connect("Vendor.Rtd", "", new[] { "A" }, Yes));
        Assert.Equal(1, server.Terminated);
    }

    [Fact]
    public void AnswersValuesAndSpreadsheetErrors()
    {
        var server = new Server(); var host = new RtdHost(name => server);
        Assert.Equal("ready", host.Connect("Vendor.Rtd", "", new[] { "A" }, Yes)["value"]);
        // An integer value comes back as a double, so 7 becomes 7.0.
        server.Value = 7; Assert.Equal(7.0, host.Connect("Vendor.Rtd", "", new[] { "B" }, Yes)["value"]);
        // A value wrapped in ErrorWrapper comes back under "error" as spreadsheet error text.
        server.Value = new ErrorWrapper(unchecked((int)0x800A07D7)); Assert.Equal("#DIV/0!", host.Connect("Vendor.Rtd", "", new[] { "C" }, Yes)["error"]);
        server.Value = double.NaN; Assert.Equal("#NUM!", host.Connect("Vendor.Rtd", "", new[] { "D" }, Yes)["error"]);
        server.Value = null; Assert.Equal("#N/A", host.Connect("Vendor.Rtd", "", new[] { "E" }, Yes)["error"]);
    }

    [Fact]
    public void RefreshDeliversUpdatesByToken()
    {
        var server = new Server(); var host = new RtdHost(name => server);
        var a = (string)host.Connect("Vendor.Rtd", "", new[] { "A" }, Yes)["token"];
        var b = (string)host.Connect("Vendor.Rtd", "", new[] { "B" }, Yes)["token"];
        // Row 0 holds topic ids and row 1 their values, one column per topic. Topics 1 and 2
        // follow connect order, so column 0 (topic 2, "two") maps to b and column 1 (topic 1, 1.5)
        // to a, while unknown topic 99 is dropped.
        var values = new object[2, 3]; values[0, 0] = 2; values[1, 0] = "two"; values[0, 1] = 1; values[1, 1] = 1.5; values[0, 2] = 99; values[1, 2] = "gone";
        // Pending data is not read until the server signals through UpdateNotify.
        server.Pending = values; server.PendingCount = 3; Assert.Empty(host.Refresh());
        server.Callback.UpdateNotify();
        var updates = host.Refresh();
        Assert.Equal(new[] { b, a }, updates.Select(u => (string)u["token"]));
        Assert.Equal("two", updates[0]["value"]); Assert.Equal(1.5, updates[1]["value"]);
    }

    [Fact]
    public void FailingHeartbeatDisconnectsEveryTopicOfThatServer()
    {
        var server = new Server { HeartbeatResult = 0 }; var host = new RtdHost(name => server);
        var a = (string)host.Connect("Vendor.Rtd", "", new[] { "A" }, Yes)["token"];
        var b = (string)host.Connect("Vendor.Rtd", "", new[] { "B" }, Yes)["token"];
        // The heartbeat interval is 1 ms and the sleep is 5 ms, so a heartbeat is due at the next
        // Refresh and it fails.
        server.Callback.HeartbeatInterval = 1; System.Threading.Thread.Sleep(5);
        var updates = host.Refresh();
        // Disconnect updates may arrive in any order, so they are sorted before comparing.
        Assert.Equal(new[] { a, b }, updates.Select(u => (string)u["token"]).OrderBy(t => t == a ? 0 : 1));
        Assert.All(updates, u => Assert.Equal(true, u["disconnected"]));
        Assert.Equal(1, server.Terminated);
    }

    [Fact]
    public void StopTerminatesAServerWithNoTopicsLeft()
    {
        var server = new Server(); var host = new RtdHost(name => server);
        var a = (string)host.Connect("Vendor.Rtd", "", new[] { "A" }, Yes)["token"];
        var b = (string)host.Connect("Vendor.Rtd", "", new[] { "B" }, Yes)["token"];
        // The server stays up while topic b remains. An unknown token is ignored, and
        // disconnecting b ends the server once.
        host.Disconnect(a); Assert.Equal(0, server.Terminated);
        host.Disconnect("unknown"); host.Disconnect(b);
        Assert.Equal(new[] { 1, 2 }, server.Disconnected); Assert.Equal(1, server.Terminated);
    }
}

public class LibraryCheckTests
{
    static void Check(string json)
    {
        var method = typeof(OfficeHost).GetMethod("CheckLibrary", BindingFlags.NonPublic | BindingFlags.Static);
        // Invoke wraps whatever CheckLibrary throws, so the inner exception is rethrown.
        try { method.Invoke(null, new[] { new JavaScriptSerializer().DeserializeObject(json) }); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    [Fact]
    public void AcceptsBooksWithUniqueIdsAndSheets()
    {
        // Valid input has unique non-empty ids, and every book has at least one sheet.
        Check("{\"books\":[{\"id\":\"a\",\"sheets\":[{}]},{\"id\":\"b\",\"sheets\":[{}]}],\"activeId\":\"a\"}");
    }

    [Theory]
    [InlineData("[]")]
    [InlineData("{\"books\":{}}")]
    [InlineData("{\"books\":[{\"id\":\"\",\"sheets\":[{}]}]}")]
    [InlineData("{\"books\":[{\"id\":\"a\",\"sheets\":[{}]},{\"id\":\"a\",\"sheets\":[{}]}]}")]
    [InlineData("{\"books\":[{\"id\":\"a\",\"sheets\":[]}]}")]
    public void RefusesABrokenLibrary(string json)
    {
        // A top-level array, books that is not an array, an empty id, a duplicate id and a book
        // with no sheets must all give the same message.
        Assert.Equal("The workbook library is invalid. The previous saved library was kept.", Assert.ThrowsAny<Exception>(() => Check(json)).Message);
    }
}
