namespace MiteNia
{

    internal sealed partial class _IDriveManagerEvents_EventProvider : MiteNia._IDriveManagerEvents_Event, System.IDisposable
    {

        private System.Runtime.InteropServices.ComTypes.IConnectionPointContainer m_ConnectionPointContainer;

        private System.Collections.ArrayList m_aEventSinkHelpers;

        private System.Runtime.InteropServices.ComTypes.IConnectionPoint m_ConnectionPoint;

        /// <summary>
        /// Runs lazily on the first add, and again after the last handler is removed, since that
        /// resets m_ConnectionPoint to null. It starts a fresh, empty sink list.
        /// </summary>
        private void Init()
        {
            System.Runtime.InteropServices.ComTypes.IConnectionPoint pConnectionPoint = default(System.Runtime.InteropServices.ComTypes.IConnectionPoint);
            System.Guid tmp_guid;
            // These 16 bytes form the interface ID passed to FindConnectionPoint; the same
            // connection point serves both events.
            byte[] tmp_guid_bytes = new byte[16];
            tmp_guid_bytes[0] = ((byte)(216));
            tmp_guid_bytes[1] = ((byte)(202));
            tmp_guid_bytes[2] = ((byte)(216));
            tmp_guid_bytes[3] = ((byte)(110));
            tmp_guid_bytes[4] = ((byte)(92));
            tmp_guid_bytes[5] = ((byte)(120));
            tmp_guid_bytes[6] = ((byte)(45));
            tmp_guid_bytes[7] = ((byte)(79));
            tmp_guid_bytes[8] = ((byte)(143));
            tmp_guid_bytes[9] = ((byte)(103));
            tmp_guid_bytes[10] = ((byte)(133));
            tmp_guid_bytes[11] = ((byte)(231));
            tmp_guid_bytes[12] = ((byte)(11));
            tmp_guid_bytes[13] = ((byte)(62));
            tmp_guid_bytes[14] = ((byte)(225));
            tmp_guid_bytes[15] = ((byte)(194));
            tmp_guid = new System.Guid(tmp_guid_bytes);
            this.m_ConnectionPointContainer.FindConnectionPoint(ref tmp_guid, out pConnectionPoint);
            this.m_ConnectionPoint = ((System.Runtime.InteropServices.ComTypes.IConnectionPoint)(pConnectionPoint));
            this.m_aEventSinkHelpers = new System.Collections.ArrayList();
        }

        public event MiteNia._IDriveManagerEvents_ApolloDriveAddedEventHandler ApolloDriveAdded
        {
            add
            {
                // Locks on the instance so that add, remove and Init cannot interleave on the
                // shared connection point and sink list.
                System.Threading.Monitor.Enter(this);
                try
                {
                    if ((this.m_ConnectionPoint == null))
                    {
                        this.Init();
                    }
                    // Each handler gets its own sink and its own Advise. A handler added twice
                    // therefore holds two subscriptions and needs two removes.
                    MiteNia._IDriveManagerEvents_SinkHelper _SinkHelper = new MiteNia._IDriveManagerEvents_SinkHelper();
                    int tmpCookie = default(int);
                    this.m_ConnectionPoint.Advise(_SinkHelper, out tmpCookie);
                    // The cookie is the only way to Unadvise this sink later.
                    _SinkHelper.m_dwCookie = tmpCookie;
                    _SinkHelper.m_ApolloDriveAddedDelegate = ((MiteNia._IDriveManagerEvents_ApolloDriveAddedEventHandler)(System.Delegate.Combine(_SinkHelper.m_ApolloDriveAddedDelegate, value)));
                    this.m_aEventSinkHelpers.Add(_SinkHelper);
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
                        // cnt is the count before RemoveAt. cnt > 1 means other sinks remain, for
                        // either event, so the connection point must stay alive.
                        int cnt = this.m_aEventSinkHelpers.Count;
                        int index = 0;
                        if ((0 < cnt))
                        {
                            do
                            {
                                MiteNia._IDriveManagerEvents_SinkHelper _SinkHelper = ((MiteNia._IDriveManagerEvents_SinkHelper)(this.m_aEventSinkHelpers[index]));
                                // Each sink's delegate holds exactly one handler, so Equals
                                // matches only the exact handler that was added. Only the first
                                // match is removed. A handler that was never added is ignored.
                                if (((_SinkHelper.m_ApolloDriveAddedDelegate != null)
                                            && (Equals(_SinkHelper.m_ApolloDriveAddedDelegate, value) == true)))
                                {
                                    this.m_aEventSinkHelpers.RemoveAt(index);
                                    this.m_ConnectionPoint.Unadvise(_SinkHelper.m_dwCookie);
                                    if ((cnt > 1))
                                    {
                                        break;
                                    }
                                    // This was the last sink. Releasing the connection point and
                                    // clearing both fields makes the next add run Init again.
                                    System.Runtime.InteropServices.Marshal.ReleaseComObject(this.m_ConnectionPoint);
                                    this.m_ConnectionPoint = null;
                                    this.m_aEventSinkHelpers = null;
                                    break;
                                }
                                index = (index + 1);
                            }
                            while ((index < cnt));
                        }
                    }
                }
                finally
                {
                    System.Threading.Monitor.Exit(this);
                }
            }
        }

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
                    MiteNia._IDriveManagerEvents_SinkHelper _SinkHelper = new MiteNia._IDriveManagerEvents_SinkHelper();
                    int tmpCookie = default(int);
                    this.m_ConnectionPoint.Advise(_SinkHelper, out tmpCookie);
                    _SinkHelper.m_dwCookie = tmpCookie;
                    _SinkHelper.m_ApolloDriveRemovedDelegate = ((MiteNia._IDriveManagerEvents_ApolloDriveRemovedEventHandler)(System.Delegate.Combine(_SinkHelper.m_ApolloDriveRemovedDelegate, value)));
                    this.m_aEventSinkHelpers.Add(_SinkHelper);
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
                        int cnt = this.m_aEventSinkHelpers.Count;
                        int index = 0;
                        if ((0 < cnt))
                        {
                            do
                            {
                                MiteNia._IDriveManagerEvents_SinkHelper _SinkHelper = ((MiteNia._IDriveManagerEvents_SinkHelper)(this.m_aEventSinkHelpers[index]));
                                if (((_SinkHelper.m_ApolloDriveRemovedDelegate != null)
                                            && (Equals(_SinkHelper.m_ApolloDriveRemovedDelegate, value) == true)))
                                {
                                    this.m_aEventSinkHelpers.RemoveAt(index);
                                    this.m_ConnectionPoint.Unadvise(_SinkHelper.m_dwCookie);
                                    if ((cnt > 1))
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
                            while ((index < cnt));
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
        /// The cast throws if container does not implement IConnectionPointContainer. Nothing is
        /// connected until the first handler is added.
        /// </summary>
        public _IDriveManagerEvents_EventProvider(object container)
        {
            m_ConnectionPointContainer = ((System.Runtime.InteropServices.ComTypes.IConnectionPointContainer)(container));
        }

        public void Dispose()
        {
            // Invokes the non-public Finalize through reflection, then suppresses finalization so
            // the finalizer does not run a second time on collection.
            this.GetType().GetMethod("Finalize", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(this, null);
            System.GC.SuppressFinalize(this);
        }
    }
}
