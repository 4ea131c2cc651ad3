/*
 * Bridges two COM connection-point events to .NET events. The constructor only stores the source
 * object. Init looks up the connection point lazily on the first add, and again after the last
 * sink has been removed. Each add advises a new sink helper that carries one delegate and keeps it
 * in a list. Each remove finds the first helper whose delegate for that event equals the handler,
 * unadvises it, and releases the connection point if that helper was the last one. All accessors
 * of both events lock on the instance itself.
 */
namespace MiteNia
{

    internal sealed partial class _IDriveManagerEvents_EventProvider : MiteNia._IDriveManagerEvents_Event, System.IDisposable
    {

        /// <summary>
        /// Source object from the constructor, kept so Init can run again after a full teardown.
        /// </summary>
        private System.Runtime.InteropServices.ComTypes.IConnectionPointContainer m_ConnectionPointContainer;

        /// <summary>
        /// Holds one sink helper per successful add, for either event, in add order. It is null
        /// until the first add and again after the last remove; Init creates a fresh list.
        /// </summary>
        private System.Collections.ArrayList m_aEventSinkHelpers;

        /// <summary>
        /// Null means not connected: add checks it to decide whether Init must run, and the last
        /// remove sets it back to null after releasing it.
        /// </summary>
        private System.Runtime.InteropServices.ComTypes.IConnectionPoint m_ConnectionPoint;

        /// <summary>
        /// Finds the connection point for the event interface whose GUID is built below and starts
        /// an empty sink list. An exception from FindConnectionPoint reaches the add that called
        /// Init and leaves the provider unconnected.
        /// </summary>
        private void Init()
        {
            System.Runtime.InteropServices.ComTypes.IConnectionPoint pConnectionPoint;
            System.Guid eventsIid;
            byte[] eventsIidBytes = new byte[16];
            eventsIidBytes[0] = 216;
            eventsIidBytes[1] = 202;
            eventsIidBytes[2] = 216;
            eventsIidBytes[3] = 110;
            eventsIidBytes[4] = 92;
            eventsIidBytes[5] = 120;
            eventsIidBytes[6] = 45;
            eventsIidBytes[7] = 79;
            eventsIidBytes[8] = 143;
            eventsIidBytes[9] = 103;
            eventsIidBytes[10] = 133;
            eventsIidBytes[11] = 231;
            eventsIidBytes[12] = 11;
            eventsIidBytes[13] = 62;
            eventsIidBytes[14] = 225;
            eventsIidBytes[15] = 194;
            // The Guid(byte[]) constructor requires exactly 16 bytes.
            eventsIid = new System.Guid(eventsIidBytes);
            this.m_ConnectionPointContainer.FindConnectionPoint(ref eventsIid, out pConnectionPoint);
            this.m_ConnectionPoint = pConnectionPoint;
            this.m_aEventSinkHelpers = new System.Collections.ArrayList();
        }

        public event MiteNia._IDriveManagerEvents_ApolloDriveAddedEventHandler ApolloDriveAdded
        {
            add
            {
                System.Threading.Monitor.Enter(this);
                try
                {
                    if ((this.m_ConnectionPoint == null))
                    {
                        this.Init();
                    }
                    MiteNia._IDriveManagerEvents_SinkHelper sinkHelper = new MiteNia._IDriveManagerEvents_SinkHelper();
                    // Advise returns the cookie that the matching remove later passes to Unadvise.
                    // It is written straight into the helper, so each helper remembers its own
                    // subscription.
                    this.m_ConnectionPoint.Advise(sinkHelper, out sinkHelper.m_dwCookie);
                    // The helper is new, so its delegate starts null and Combine just yields
                    // value; each helper carries one handler for one event.
                    sinkHelper.m_ApolloDriveAddedDelegate = ((MiteNia._IDriveManagerEvents_ApolloDriveAddedEventHandler)(System.Delegate.Combine(sinkHelper.m_ApolloDriveAddedDelegate, value)));
                    // The helper is added only after Advise succeeds, so a failed Advise leaves no
                    // entry to unadvise later.
                    this.m_aEventSinkHelpers.Add(sinkHelper);
                }
                finally
                {
                    System.Threading.Monitor.Exit(this);
                }
            }

            remove
            {
                System.Threading.Monitor.Enter(this);
                try
                {
                    // The list is null when nothing was added or after the last sink was released;
                    // a remove then does nothing.
                    if ((this.m_aEventSinkHelpers != null))
                    {
                        // count is the count before RemoveAt. count > 1 means other sinks remain, for
                        // either event, so the connection point must stay alive.
                        int count = this.m_aEventSinkHelpers.Count;
                        int index = 0;
                        if ((0 < count))
                        {
                            do
                            {
                                MiteNia._IDriveManagerEvents_SinkHelper sinkHelper = ((MiteNia._IDriveManagerEvents_SinkHelper)(this.m_aEventSinkHelpers[index]));
                                // Helpers created for the other event have a null delegate here
                                // and are skipped. Only the first match is removed, so a handler
                                // added twice needs two removes.
                                if (((sinkHelper.m_ApolloDriveAddedDelegate != null)
                                            && (Equals(sinkHelper.m_ApolloDriveAddedDelegate, value) == true)))
                                {
                                    this.m_aEventSinkHelpers.RemoveAt(index);
                                    this.m_ConnectionPoint.Unadvise(sinkHelper.m_dwCookie);
                                    // For example, with three helpers count is 3, so after one is
                                    // removed the other two stay advised and the loop stops.
                                    if ((count > 1))
                                    {
                                        break;
                                    }
                                    // Reached only when the removed helper was the sole entry
                                    // (count 1). Both fields are cleared so the next add runs Init
                                    // again.
                                    System.Runtime.InteropServices.Marshal.ReleaseComObject(this.m_ConnectionPoint);
                                    this.m_ConnectionPoint = null;
                                    this.m_aEventSinkHelpers = null;
                                    break;
                                }
                                index = (index + 1);
                            }
                            while ((index < count));
                        }
                    }
                }
                finally
                {
                    System.Threading.Monitor.Exit(this);
                }
            }
        }

        /// <summary>
        /// Follows the same pattern as ApolloDriveAdded but fills the helper's removed-event
        /// delegate. Both events share the sink list, connection point and lock.
        /// </summary>
        public event MiteNia._IDriveManagerEvents_ApolloDriveRemovedEventHandler ApolloDriveRemoved
        {
            add
            {
                System.Threading.Monitor.Enter(this);
                try
                {
                    if ((this.m_ConnectionPoint == null))
                    {
                        this.Init();
                    }
                    MiteNia._IDriveManagerEvents_SinkHelper sinkHelper = new MiteNia._IDriveManagerEvents_SinkHelper();
                    this.m_ConnectionPoint.Advise(sinkHelper, out sinkHelper.m_dwCookie);
                    sinkHelper.m_ApolloDriveRemovedDelegate = ((MiteNia._IDriveManagerEvents_ApolloDriveRemovedEventHandler)(System.Delegate.Combine(sinkHelper.m_ApolloDriveRemovedDelegate, value)));
                    this.m_aEventSinkHelpers.Add(sinkHelper);
                }
                finally
                {
                    System.Threading.Monitor.Exit(this);
                }
            }

            remove
            {
                System.Threading.Monitor.Enter(this);
                try
                {
                    if ((this.m_aEventSinkHelpers != null))
                    {
                        int count = this.m_aEventSinkHelpers.Count;
                        int index = 0;
                        if ((0 < count))
                        {
                            do
                            {
                                MiteNia._IDriveManagerEvents_SinkHelper sinkHelper = ((MiteNia._IDriveManagerEvents_SinkHelper)(this.m_aEventSinkHelpers[index]));
                                if (((sinkHelper.m_ApolloDriveRemovedDelegate != null)
                                            && (Equals(sinkHelper.m_ApolloDriveRemovedDelegate, value) == true)))
                                {
                                    this.m_aEventSinkHelpers.RemoveAt(index);
                                    this.m_ConnectionPoint.Unadvise(sinkHelper.m_dwCookie);
                                    if ((count > 1))
                                    {
                                        break;
                                    }
                                    System.Runtime.InteropServices.Marshal.ReleaseComObject(this.m_ConnectionPoint);
                                    this.m_ConnectionPoint = null;
                                    this.m_aEventSinkHelpers = null;
                                    break;
                                }
                                index = (index + 1);
                            }
                            while ((index < count));
                        }
                    }
                }
                finally
                {
                    System.Threading.Monitor.Exit(this);
                }
            }
        }

        public _IDriveManagerEvents_EventProvider(object container)
        {
            // The cast throws InvalidCastException if the object lacks IConnectionPointContainer;
            // no connection is made here.
            m_ConnectionPointContainer = ((System.Runtime.InteropServices.ComTypes.IConnectionPointContainer)(container));
        }

        public void Dispose()
        {
            // Uses reflection to find a non-public instance method named Finalize on the runtime
            // type and calls it directly. It then suppresses finalization so the garbage collector
            // does not run it a second time.
            this.GetType().GetMethod("Finalize", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(this, null);
            System.GC.SuppressFinalize(this);
        }
    }
}
