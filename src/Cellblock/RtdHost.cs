/*
 * Hosts locally registered real-time-data COM servers, keeping one started server per program name
 * and handing callers a random token per topic instead of the numeric topic ID. Connect validates
 * the input, asks for approval, starts the server on first use and calls ConnectData. Refresh
 * polls every server, turning pending notifications into value updates or sending heartbeats, and
 * tears down any server that fails. Disconnect and Dispose release topics, and a server is
 * terminated once its last topic is gone. All state lives in the providers dictionary, which has
 * no locking.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Cellblock
{
    /// <summary>
    /// Dual interface, so calls bind by vtable slot as well as by DispId; the method order and
    /// dispatch IDs must stay as declared.
    /// </summary>
    [ComImport]
    [Guid("EC0E6191-DB51-11D3-8F3E-00C04F3651B8")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IRtdServer
    {
        [DispId(10)]
        int ServerStart([In, MarshalAs(UnmanagedType.Interface)] IRTDUpdateEvent callback);
 
        [DispId(11)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object ConnectData(
            int topicId,
            [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref Array topics,
            [In, Out, MarshalAs(UnmanagedType.VariantBool)] ref bool getNewValues);
 
        [DispId(12)]
        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)]
        Array RefreshData(out int count);
 
        [DispId(13)]
        void DisconnectData(int topicId);
 
        [DispId(14)]
        int Heartbeat();
 
        [DispId(15)]
        void ServerTerminate();
    }

    /// <summary>
    /// Passed to ServerStart; it is COM-visible so the add-in can call back into managed code.
    /// </summary>
    [ComVisible(true)]
    [Guid("A43788C1-D91B-11D3-8F39-00C04F3651B8")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IRTDUpdateEvent
    {
        [DispId(10)]
        void UpdateNotify();
 
        [DispId(11)]
        int HeartbeatInterval { get; set; }
 
        [DispId(12)]
        void Disconnect();
    }

    internal sealed class RtdHost : IDisposable
    {
        /// <summary>
        /// Turns a program name into a server; Activate by default, replaceable through the second
        /// constructor.
        /// </summary>
        private readonly Func<string, IRtdServer> start;
        /// <summary>
        /// Keyed ignoring case, so "Vendor.Rtd" and "vendor.rtd" share one started server.
        /// </summary>
        private readonly Dictionary<string, Provider> providers = new Dictionary<string, Provider>(StringComparer.OrdinalIgnoreCase);

        internal RtdHost() : this(Activate) { }

        internal RtdHost(Func<string, IRtdServer> factory) { start = factory; }

        /// <summary>
        /// Reads the default value of HKCR\&lt;name&gt;\CLSID, rejects a missing, unparsable or
        /// empty class ID, then creates the object; every failure becomes an
        /// InvalidOperationException.
        /// </summary>
        private static IRtdServer Activate(string name)
        {
            Guid classId;
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(name + "\\CLSID", false))
            if (key == null || !Guid.TryParse(key.GetValue(null) as string, out classId) || classId == Guid.Empty)
                throw new InvalidOperationException("This RTD add-in is not registered for this Windows application.");
            Guid iid = typeof(IRtdServer).GUID;
            IRtdServer provider;
            // CLSCTX_INPROC_SERVER | CLSCTX_LOCAL_SERVER | CLSCTX_NO_CODE_DOWNLOAD.
            if (CoCreateInstance(ref classId, IntPtr.Zero, 0x1 | 0x4 | 0x400, ref iid, out provider) < 0 || provider == null)
                throw new InvalidOperationException("Could not open this local Excel RTD provider. Check the add-in and its architecture.");
            return provider;
        }

        [DllImport("ole32.dll")]
        private static extern int CoCreateInstance(ref Guid clsid, IntPtr outer, uint context, ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out IRtdServer provider);

        /// <summary>
        /// Builds the reply for one topic: the token plus either "value" (string, bool or double)
        /// or "error" (a spreadsheet error text).
        /// </summary>
        private static Dictionary<string, object> Answer(string token, object value)
        {
            var answer = new Dictionary<string, object> { { "token", token } };
            var error = value as ErrorWrapper;
            if (error != null)
            {
                // Only the low 16 bits are compared, so any code whose low half is 2007 yields
                // "#DIV/0!"; unlisted codes fall back to "#N/A".
                int code = error.ErrorCode & 0xffff;
                answer["error"] = code == 2007 ? "#DIV/0!" : code == 2015 ? "#VALUE!" :
                    code == 2023 ? "#REF!" : code == 2029 ? "#NAME?" : code == 2036 ? "#NUM!" :
                    code == 2000 ? "#NULL!" : code == 2043 ? "#GETTING_DATA" : "#N/A";
            }
            else if (value is string || value is bool)
                answer["value"] = value;
            else if (value == null || value is DBNull)
                answer["error"] = "#N/A";
            else if (value is byte || value is sbyte || value is short || value is ushort || value is int ||
                     value is uint || value is long || value is ulong || value is float || value is double || value is decimal)
            {
                // Every numeric type becomes a double; NaN or infinity becomes "#NUM!", and any
                // other unlisted type becomes "#VALUE!".
                double n = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                if (double.IsNaN(n) || double.IsInfinity(n)) answer["error"] = "#NUM!"; else answer["value"] = n;
            }
            else answer["error"] = "#VALUE!";
            return answer;
        }

        /// <summary>
        /// Needs a leading letter and at least one dotted part: "Vendor.Rtd" passes, "Rtd" and
        /// "1x.y" fail.
        /// </summary>
        internal static bool ValidProgram(string name)
        {
            return !string.IsNullOrEmpty(name) &&
                Regex.IsMatch(name, @"\A[A-Za-z][A-Za-z0-9_]*(?:\.[A-Za-z0-9_]+)+\z");
        }

        internal Dictionary<string, object> Connect(string name, string server, string[] topics, Func<string, string[], bool> approve)
        {
            // Only a local server is accepted: server must be exactly "", so null is rejected too;
            // each topic must be non-null and free of NUL characters.
            if (server != "" || !ValidProgram(name) || topics == null || topics.Length == 0 ||
                topics.Any(t => t == null || t.IndexOf('\0') >= 0))
                throw new ArgumentException("Choose a local RTD add-in and at least one text topic.");
            // Approval comes before any COM object is created, so a refused request starts
            // nothing.
            if (approve == null || !approve(name, topics)) throw new OperationCanceledException("RTD connection cancelled.");
            Provider provider;
            if (!providers.TryGetValue(name, out provider))
            {
                provider = new Provider { Server = start(name) };
                try
                {
                    // A non-positive ServerStart result or an immediate disconnect counts as
                    // failure; the half-started server is terminated and never stored.
                    if (provider.Server.ServerStart(provider.Callback) <= 0 || provider.Callback.Disconnected)
                        throw new InvalidOperationException();
                    providers.Add(name, provider);
                }
                catch
                {
                    Terminate(provider);
                    throw new InvalidOperationException("The RTD provider could not start.");
                }
            }
            // IDs start at 1 per server, so 0 never names a topic, which Disconnect relies on;
            // checked makes overflow throw instead of reusing IDs.
            int id = checked(++provider.LastID);
            string token = Guid.NewGuid().ToString("N");
            try
            {
                // An object array marshals as a SAFEARRAY of VARIANTs, as ConnectData declares.
                Array t = topics.Cast<object>().ToArray();
                // True asks for new values; the value written back is not used.
                bool getNewValues = true;
                object value = provider.Server.ConnectData(id, ref t, ref getNewValues);
                if (provider.Callback.Disconnected) throw new InvalidOperationException();
                var answer = Answer(token, value);
                // The token is registered only after a usable answer, so a rejected topic never
                // appears in updates.
                provider.Tokens.Add(id, token);
                return answer;
            }
            catch
            {
                try { provider.Server.DisconnectData(id); } catch { }
                // A server started just for this topic is shut down again instead of being left
                // running with nothing connected.
                if (provider.Tokens.Count == 0) { providers.Remove(name); Terminate(provider); }
                throw new InvalidOperationException("The RTD provider rejected this topic.");
            }
        }

        internal List<Dictionary<string, object>> Refresh()
        {
            var updates = new List<Dictionary<string, object>>();
            // Copied first because failing servers are removed inside the loop.
            foreach (var pair in providers.ToArray())
            {
                Provider p = pair.Value;
                try
                {
                    if (p.Callback.Disconnected) throw new InvalidOperationException();
                    // RefreshData is called only when Consume returns true; otherwise only the
                    // heartbeat check runs.
                    if (p.Callback.Consume())
                    {
                        int count;
                        Array values = p.Server.RefreshData(out count);
                        // Expects a 2×N array, first row topic IDs and second row values; count 3
                        // with a 2×5 array passes, count 6 throws.
                        if (count < 0 || (count > 0 && (values == null || values.Rank != 2 ||
                            values.GetLength(0) != 2 || count > values.GetLength(1))))
                            throw new InvalidOperationException();
                        for (int i = 0; i < count; i++)
                        {
                            // Lower bounds are read rather than assumed zero, since a SAFEARRAY
                            // can start at any index.
                            int row = values.GetLowerBound(0), column = values.GetLowerBound(1) + i;
                            object id = values.GetValue(row, column), value = values.GetValue(row + 1, column);
                            string token;
                            // Non-integer or unknown IDs, such as topics already disconnected, are
                            // skipped.
                            if (id is int && p.Tokens.TryGetValue((int)id, out token))
                                updates.Add(Answer(token, value));
                        }
                        p.SinceUpdate.Restart();
                    }
                    else if (p.Callback.HeartbeatInterval > 0 &&
                        p.SinceUpdate.ElapsedMilliseconds >= p.Callback.HeartbeatInterval)
                    {
                        if (p.Server.Heartbeat() <= 0) throw new InvalidOperationException();
                        p.SinceUpdate.Restart();
                    }
                }
                catch
                {
                    // Any failure ends every topic of that server: each token gets a
                    // "disconnected" update and the server is removed and terminated.
                    foreach (var token in p.Tokens.Values)
                        updates.Add(new Dictionary<string, object> { { "token", token }, { "disconnected", true } });
                    providers.Remove(pair.Key);
                    Terminate(p);
                }
            }
            return updates;
        }

        /// <summary>
        /// Unknown tokens are ignored; a server with no topics left is terminated.
        /// </summary>
        internal void Disconnect(string token)
        {
            foreach (var pair in providers.ToArray())
            {
                Provider p = pair.Value;
                var kv = p.Tokens.FirstOrDefault(item => item.Value == token);
                if (kv.Key != 0)
                {
                    // Removed before DisconnectData so the topic is forgotten even if the server
                    // throws.
                    p.Tokens.Remove(kv.Key);
                    try { p.Server.DisconnectData(kv.Key); } catch { }
                    if (p.Tokens.Count == 0) { providers.Remove(pair.Key); Terminate(p); }
                    break;
                }
            }
        }

        /// <summary>
        /// Per-server state shared by Connect, Refresh and Disconnect.
        /// </summary>
        private sealed class Provider
        {
            internal IRtdServer Server;
            internal RtdCallback Callback = new RtdCallback();
            /// <summary>
            /// Restarted after each refresh or heartbeat; Refresh compares it with the heartbeat
            /// interval.
            /// </summary>
            internal Stopwatch SinceUpdate = Stopwatch.StartNew();
            internal int LastID;
            /// <summary>
            /// Maps topic ID to the token handed to callers.
            /// </summary>
            internal Dictionary<int, string> Tokens = new Dictionary<int, string>();
        }

        /// <summary>
        /// Disconnects the callback first, then each remaining topic, then terminates and releases
        /// the server; every server call swallows its own error so the later steps still run.
        /// </summary>
        private static void Terminate(Provider p)
        {
            p.Callback.Disconnect();
            foreach (int id in p.Tokens.Keys) try { p.Server.DisconnectData(id); } catch { }
            p.Tokens.Clear();
            try { p.Server.ServerTerminate(); } catch { }
            if (p.Server != null && Marshal.IsComObject(p.Server)) try { Marshal.ReleaseComObject(p.Server); } catch { }
        }

        public void Dispose()
        {
            // The dictionary is emptied before teardown, so no terminated server stays reachable.
            var all = providers.Values.ToArray();
            providers.Clear();
            foreach (Provider p in all) Terminate(p);
        }
    }
}
