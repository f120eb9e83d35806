/*
 * Records live-data update notifications as one flag that a caller reads and clears with Consume,
 * beside a disconnect flag and heartbeat interval that other threads may set.
 */
using System.Runtime.InteropServices;

namespace Cellblock
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IRTDUpdateEvent))]
    public sealed class RtdCallback : IRTDUpdateEvent
    {
        private int notify;
        private volatile bool done;
        private volatile int interval = 15000;

        public int HeartbeatInterval
        {
            get { return interval; }
            set { interval = value; }
        }

        public void UpdateNotify() { System.Threading.Interlocked.Exchange(ref notify, 1); }
        public void Disconnect() { done = true; }
        internal bool Disconnected { get { return done; } }
        /// <summary>
        /// Exchange atomically swaps in zero and returns the old value, so several UpdateNotify
        /// calls between polls yield a single true.
        /// </summary>
        internal bool Consume() { return System.Threading.Interlocked.Exchange(ref notify, 0) != 0; }
    }
}
