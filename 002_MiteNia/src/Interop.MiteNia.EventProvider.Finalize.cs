namespace MiteNia
{

    internal sealed partial class _IDriveManagerEvents_EventProvider
    {

        /// <summary>
        /// Compiles to the Finalize that Dispose looks up by reflection. Unadvises every sink still
        /// held, then releases the connection point. A finalizer must not throw, so any failure is
        /// dropped, as in an imported event provider.
        /// </summary>
        ~_IDriveManagerEvents_EventProvider()
        {
            System.Threading.Monitor.Enter(this);
            try
            {
                if ((this.m_ConnectionPoint != null))
                {
                    int count = this.m_aEventSinkHelpers.Count;
                    int index = 0;
                    if ((0 < count))
                    {
                        do
                        {
                            MiteNia._IDriveManagerEvents_SinkHelper sinkHelper = ((MiteNia._IDriveManagerEvents_SinkHelper)(this.m_aEventSinkHelpers[index]));
                            this.m_ConnectionPoint.Unadvise(sinkHelper.m_dwCookie);
                            index = (index + 1);
                        }
                        while ((index < count));
                    }
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(this.m_ConnectionPoint);
                }
            }
            catch (System.Exception)
            {
            }
            finally
            {
                System.Threading.Monitor.Exit(this);
            }
        }
    }
}
