/*
 * Bridges a COM connection point to the .NET KeyChanged event. Each handler added gets its own
 * sink helper, which is advised on the connection point, and removing the handler unadvises that
 * sink. The connection point is looked up on the first add, using the container passed to the
 * constructor. It is released when the last sink is removed or on Dispose. Add, remove and
 * teardown all lock this instance, so the list and the connection point always change together.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace CryptoManagerLib
{
    internal sealed partial class ICryptoMgrEvents_EventProvider : ICryptoMgrEvents_Event, IDisposable
    {
        /// <summary>
        /// Only Init reads this; the cast in the constructor fixes its type.
        /// </summary>
        private IConnectionPointContainer m_ConnectionPointContainer;
        /// <summary>
        /// One sink helper per added handler; null before the first add and after teardown.
        /// </summary>
        private ArrayList m_aEventSinkHelpers;
        /// <summary>
        /// Null means either not yet looked up or already released, so an add after teardown runs
        /// Init again and reconnects.
        /// </summary>
        private IConnectionPoint m_ConnectionPoint;
        private void Init()
        {
            // The connection point is found by the event interface's GUID.
            Guid riid = typeof(ICryptoMgrEvents).GUID;
            m_ConnectionPointContainer.FindConnectionPoint(ref riid, out m_ConnectionPoint);
            // A fresh list is needed because teardown sets it to null.
            m_aEventSinkHelpers = new ArrayList();
        }

        public event ICryptoMgrEvents_KeyChangedEventHandler KeyChanged
        {
            add
            {
                System.Threading.Monitor.Enter(this);
                try
                {
                    if (m_ConnectionPoint == null)
                    {
                        Init();
                    }
                    ICryptoMgrEvents_SinkHelper sinkHelper = new ICryptoMgrEvents_SinkHelper();
                    // If Advise throws, the helper is never added to the list. The cookie is kept
                    // so Unadvise can detach this exact sink.
                    m_ConnectionPoint.Advise(sinkHelper, out sinkHelper.m_dwCookie);
                    sinkHelper.m_KeyChangedDelegate = value;
                    m_aEventSinkHelpers.Add(sinkHelper);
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
                    if (m_aEventSinkHelpers != null)
                    {
                        // Count is taken before removal, so count == 1 means the list just became
                        // empty: with one handler, it is removed at index 0 and the connection
                        // point is released.
                        int count = m_aEventSinkHelpers.Count;
                        for (int cnt = 0; cnt < count; cnt++)
                        {
                            ICryptoMgrEvents_SinkHelper sinkHelper = (ICryptoMgrEvents_SinkHelper)m_aEventSinkHelpers[cnt];
                            // Matching uses Equals and stops at the first hit, so a handler added
                            // twice must be removed twice.
                            if (sinkHelper.m_KeyChangedDelegate != null && sinkHelper.m_KeyChangedDelegate.Equals(value))
                            {
                                m_aEventSinkHelpers.RemoveAt(cnt);
                                m_ConnectionPoint.Unadvise(sinkHelper.m_dwCookie);
                                if (count == 1)
                                {
                                    Marshal.ReleaseComObject(m_ConnectionPoint);
                                    m_ConnectionPoint = null;
                                    m_aEventSinkHelpers = null;
                                }
                                break;
                            }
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
        /// The cast throws InvalidCastException if the object is not an IConnectionPointContainer.
        /// </summary>
        public ICryptoMgrEvents_EventProvider(object ConnectionPointContainerObj)
        {
            m_ConnectionPointContainer = (IConnectionPointContainer)ConnectionPointContainerObj;
        }

        // Called by Dispose: unadvises every sink still advised and releases the connection point,
        // as remove does for the last subscriber.
        public void Finalize()
        {
            System.Threading.Monitor.Enter(this);
            try
            {
                // Nothing to unadvise or release if no handler was added or all were removed.
                if (m_ConnectionPoint != null)
                {
                    foreach (ICryptoMgrEvents_SinkHelper sinkHelper in m_aEventSinkHelpers)
                    {
                        m_ConnectionPoint.Unadvise(sinkHelper.m_dwCookie);
                    }
                    Marshal.ReleaseComObject(m_ConnectionPoint);
                    m_ConnectionPoint = null;
                    m_aEventSinkHelpers = null;
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(this);
            }
        }

        public void Dispose()
        {
            Finalize();
            GC.SuppressFinalize(this);
        }
    }
}
