/*
 * Exposes a COM printer component to .NET: imported coclasses and dual interfaces whose extern
 * members the runtime dispatches to COM, an outgoing event interface, and the plumbing that turns
 * its calls into .NET events. Subscribing to an event of CPXCPrinterClass goes through
 * _IPXCPrinterEvents_Event, whose ComEventInterface attribute sends add and remove to
 * _IPXCPrinterEvents_EventProvider. The provider advises one _IPXCPrinterEvents_SinkHelper per
 * delegate on the object's connection point, and keeps sinks and cookies in a list guarded by a
 * lock on itself. Removing the last sink, or disposing the provider, unadvises and releases the
 * connection point.
 */
namespace PXCComLib5
{
    /// <summary>
    /// One sink is advised per subscribed delegate. The source calls the matching method on every
    /// advised sink, so each method forwards only when its own delegate field is set. The provider
    /// fills in a single delegate field per sink.
    /// </summary>
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.TypeLibType(System.Runtime.InteropServices.TypeLibTypeFlags.FHidden)]
    public sealed class _IPXCPrinterEvents_SinkHelper : _IPXCPrinterEvents
    {
        /// <summary>
        /// Public so the provider can write it directly after Advise. Only add_OnStartDoc fills it,
        /// and remove_OnStartDoc compares against it.
        /// </summary>
        public _IPXCPrinterEvents_OnStartDocEventHandler m_OnStartDocDelegate;

        /// <summary>
        /// Filled only by add_OnStartPage. A sink created for any other event leaves it null, so
        /// OnStartPage calls on that sink do nothing.
        /// </summary>
        public _IPXCPrinterEvents_OnStartPageEventHandler m_OnStartPageDelegate;

        /// <summary>
        /// Filled only by add_OnEndPage and matched only by remove_OnEndPage.
        /// </summary>
        public _IPXCPrinterEvents_OnEndPageEventHandler m_OnEndPageDelegate;

        /// <summary>
        /// Filled only by add_OnEndDoc and matched only by remove_OnEndDoc.
        /// </summary>
        public _IPXCPrinterEvents_OnEndDocEventHandler m_OnEndDocDelegate;

        /// <summary>
        /// Filled only by add_OnFileSaved. The provider's Finalize unadvises the sink whichever
        /// field is set.
        /// </summary>
        public _IPXCPrinterEvents_OnFileSavedEventHandler m_OnFileSavedDelegate;

        /// <summary>
        /// Filled only by add_OnFileSent and matched only by remove_OnFileSent.
        /// </summary>
        public _IPXCPrinterEvents_OnFileSentEventHandler m_OnFileSentDelegate;

        /// <summary>
        /// Filled only by add_OnError and matched only by remove_OnError.
        /// </summary>
        public _IPXCPrinterEvents_OnErrorEventHandler m_OnErrorDelegate;

        /// <summary>
        /// Filled only by add_OnDocSpooled and matched only by remove_OnDocSpooled.
        /// </summary>
        public _IPXCPrinterEvents_OnDocSpooledEventHandler m_OnDocSpooledDelegate;

        /// <summary>
        /// Cookie returned by Advise. The remove_ methods pass it to Unadvise to detach exactly
        /// this sink.
        /// </summary>
        public int m_dwCookie;

        public void OnStartDoc(int a, string b, string c)
        {
            // The null check drops events this sink holds no handler for, which is every event
            // except the one it was created for.
            if (m_OnStartDocDelegate != null) m_OnStartDocDelegate(a, b, c);
        }

        /// <summary>
        /// The source calls this on every advised sink for each start-page event. With three sinks
        /// for other events and one for this one, only one of the four calls reaches a handler.
        /// </summary>
        public void OnStartPage(int a, int b)
        {
            if (m_OnStartPageDelegate != null) m_OnStartPageDelegate(a, b);
        }

        /// <summary>
        /// A handler's exception is not caught here. It propagates out of the COM callback, where
        /// interop turns it into a failure HRESULT for the source.
        /// </summary>
        public void OnEndPage(int a, int b)
        {
            if (m_OnEndPageDelegate != null) m_OnEndPageDelegate(a, b);
        }

        /// <summary>
        /// Arguments are forwarded in the order received, with no checking or conversion.
        /// </summary>
        public void OnEndDoc(int a, int b)
        {
            if (m_OnEndDocDelegate != null) m_OnEndDocDelegate(a, b);
        }

        /// <summary>
        /// The string arrives already converted from a BSTR, because the source calls through the
        /// IDispatch-based interface.
        /// </summary>
        public void OnFileSaved(int a, string b)
        {
            if (m_OnFileSavedDelegate != null) m_OnFileSavedDelegate(a, b);
        }

        /// <summary>
        /// Forwards only from a sink created by add_OnFileSent. The int and the string pass through
        /// unchanged.
        /// </summary>
        public void OnFileSent(int a, string b)
        {
            if (m_OnFileSentDelegate != null) m_OnFileSentDelegate(a, b);
        }

        /// <summary>
        /// Forwards only from a sink created by add_OnError. Both ints pass through unchanged.
        /// </summary>
        public void OnError(int a, int b)
        {
            if (m_OnErrorDelegate != null) m_OnErrorDelegate(a, b);
        }

        /// <summary>
        /// Forwards only from a sink created by add_OnDocSpooled, passing the int and both strings
        /// as received.
        /// </summary>
        public void OnDocSpooled(int a, string b, string c)
        {
            if (m_OnDocSpooledDelegate != null) m_OnDocSpooledDelegate(a, b, c);
        }

        /// <summary>
        /// Internal, so sinks are created only inside this assembly, by the provider. All fields
        /// start empty, and the provider fills in the cookie and one delegate after Advise.
        /// </summary>
        internal _IPXCPrinterEvents_SinkHelper()
        {
            m_dwCookie = 0;
            m_OnStartDocDelegate = null;
            m_OnStartPageDelegate = null;
            m_OnEndPageDelegate = null;
            m_OnEndDocDelegate = null;
            m_OnFileSavedDelegate = null;
            m_OnFileSentDelegate = null;
            m_OnErrorDelegate = null;
            m_OnDocSpooledDelegate = null;
        }
    }

    internal sealed partial class _IPXCPrinterEvents_EventProvider : _IPXCPrinterEvents_Event, System.IDisposable
    {
        /// <summary>
        /// Turns .NET event add and remove calls into COM connection-point Advise and Unadvise.
        /// Each added delegate gets its own sink and cookie, and these are kept in
        /// m_aEventSinkHelpers.
        /// </summary>
        private System.Runtime.InteropServices.ComTypes.IConnectionPointContainer m_ConnectionPointContainer;
        /// <summary>
        /// Entries are kept in subscription order across all eight events. The remove methods scan
        /// from the front, so the oldest matching sink is detached first.
        /// </summary>
        private System.Collections.ArrayList m_aEventSinkHelpers;
        /// <summary>
        /// Every add method tests this. A null value is what makes the next add call Init.
        /// </summary>
        private System.Runtime.InteropServices.ComTypes.IConnectionPoint m_ConnectionPoint;

        /// <summary>
        /// Needs m_ConnectionPointContainer from the constructor and replaces the list outright, so
        /// the add methods call it only while m_ConnectionPoint is null.
        /// </summary>
        private void Init()
        {
            System.Runtime.InteropServices.ComTypes.IConnectionPoint val = null;
            // Identifies the outgoing event interface whose connection point is requested. It has
            // to match that interface as the event source declares it.
            System.Guid g = new System.Guid(new byte[] { 0x49, 0x89, 0x5c, 0x3a, 0x9e, 0x67, 0x2b, 0x4e, 0xba, 0x27, 0x59, 0xad, 0x6b, 0x1d, 0xbe, 0x40 });
            // If the container exposes no connection point for this interface, the call throws and
            // the list below is never created.
            m_ConnectionPointContainer.FindConnectionPoint(ref g, out val);
            m_ConnectionPoint = (System.Runtime.InteropServices.ComTypes.IConnectionPoint)val;
            // The list is created together with the connection point, so both are set or both are
            // null.
            m_aEventSinkHelpers = new System.Collections.ArrayList();
        }

        /// <summary>
        /// Every call advises a new sink, even for a delegate already subscribed, so a handler
        /// added twice runs twice per event. If a is null, a sink is still advised. It drops every
        /// event, and no remove can match it, so only Finalize unadvises it.
        /// </summary>
        public void add_OnStartDoc(_IPXCPrinterEvents_OnStartDocEventHandler a)
        {
            bool lockTaken = false;
            try
            {
                // Enter with ref lockTaken sets the flag only once the lock is held, so finally
                // exits only a lock this call owns. Every add and remove locks the provider, which
                // keeps the list and the connection point consistent across threads.
                System.Threading.Monitor.Enter(this, ref lockTaken);
                // The connection point is looked up lazily on the first subscription. It is looked
                // up again after the last remove has released it.
                if (m_ConnectionPoint == null)
                    Init();
                // One sink per delegate ties each cookie to a single handler, which lets a remove
                // detach that handler and leave the rest advised.
                _IPXCPrinterEvents_SinkHelper sink = new _IPXCPrinterEvents_SinkHelper();
                int cookie = 0;
                // Advise registers the sink with the event source and returns the cookie that the
                // remove_ methods later pass to Unadvise. The delegate is assigned only after this
                // call, so an event raised in between reaches the sink with a null field and is
                // dropped. If Advise throws, the sink never enters the list.
                m_ConnectionPoint.Advise(sink, out cookie);
                // Stored before the sink enters the list, so every listed sink carries the cookie
                // that both Unadvise paths, remove and Finalize, need.
                sink.m_dwCookie = cookie;
                sink.m_OnStartDocDelegate = a;
                // Reached only when Init and Advise both succeeded. Otherwise the exception
                // reaches the subscriber after finally releases the lock.
                m_aEventSinkHelpers.Add(sink);
            }
            finally
            {
                if (lockTaken)
                    System.Threading.Monitor.Exit(this);
            }
        }

        /// <summary>
        /// The null test skips sinks created for the other seven events, so this scan only ever
        /// matches start-document subscriptions. A combined delegate added as one subscription is
        /// matched only by an equal combined delegate, and removing one of its parts finds nothing.
        /// </summary>
        public void remove_OnStartDoc(_IPXCPrinterEvents_OnStartDocEventHandler a)
        {
            bool lockTaken = false;
            try
            {
                System.Threading.Monitor.Enter(this, ref lockTaken);
                // A null list means no sink is currently advised: either no add has run yet, or
                // the last remove released the connection point. Removing in that state does
                // nothing.
                if (m_aEventSinkHelpers != null)
                {
                    // Read once before the loop. The loop leaves by break right after RemoveAt, so
                    // this stale count never indexes the shortened list.
                    int count = m_aEventSinkHelpers.Count;
                    int i = 0;
                    // Skips an empty list, which remains when Init succeeded but the first Advise
                    // threw. Without this guard, the do-while would read element 0.
                    if (0 < count)
                    {
                        do
                        {
                            _IPXCPrinterEvents_SinkHelper helper = (_IPXCPrinterEvents_SinkHelper)m_aEventSinkHelpers[i];
                            // Matching uses Delegate.Equals, so a delegate with the same target
                            // and method finds its sink. Only the first match is removed, so a
                            // handler added twice needs two removals. A delegate that was never
                            // added leaves everything unchanged.
                            if (helper.m_OnStartDocDelegate != null && helper.m_OnStartDocDelegate.Equals(a))
                            {
                                // The entry leaves the list before Unadvise runs. If Unadvise
                                // throws, the list no longer holds the sink and the release below
                                // is skipped.
                                m_aEventSinkHelpers.RemoveAt(i);
                                // The cookie saved at Advise time identifies this sink to the
                                // source. Unadvise needs it because the sink reference alone
                                // cannot detach it.
                                m_ConnectionPoint.Unadvise(helper.m_dwCookie);
                                // count was read before RemoveAt, so count <= 1 means the sink
                                // just removed was the last one. The connection point is then
                                // released and both fields are set to null, and the next add calls
                                // Init again.
                                if (count <= 1)
                                {
                                    // For example, subscribe OnStartDoc and then OnError, and
                                    // count is 2. Removing the OnError handler keeps the point,
                                    // and a later removal of the OnStartDoc handler reads count 1
                                    // and arrives here. ReleaseComObject drops the runtime
                                    // wrapper's reference only after every sink has been
                                    // unadvised.
                                    System.Runtime.InteropServices.Marshal.ReleaseComObject(m_ConnectionPoint);
                                    m_ConnectionPoint = null;
                                    m_aEventSinkHelpers = null;
                                }
                                break;
                            }
                            // Advances only on a miss. A hit leaves through break, so at most one
                            // sink is removed per call.
                            ++i;
                        } while (i < count);
                    }
                }
            }
            finally
            {
                if (lockTaken)
                    System.Threading.Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Sinks from this method carry only m_OnStartPageDelegate. Start-document and every other
        /// event still reach them through the source, and their null checks drop those calls.
        /// </summary>
        public void add_OnStartPage(_IPXCPrinterEvents_OnStartPageEventHandler a)
        {
            bool lockTaken = false;
            try
            {
                System.Threading.Monitor.Enter(this, ref lockTaken);
                if (m_ConnectionPoint == null)
                    Init();
                _IPXCPrinterEvents_SinkHelper sink = new _IPXCPrinterEvents_SinkHelper();
                int cookie = 0;
                // Same order as add_OnStartDoc: Advise first, then the cookie and delegate, then
                // the list.
                m_ConnectionPoint.Advise(sink, out cookie);
                sink.m_dwCookie = cookie;
                sink.m_OnStartPageDelegate = a;
                m_aEventSinkHelpers.Add(sink);
            }
            finally
            {
                if (lockTaken)
                    System.Threading.Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Only sinks created by add_OnStartPage can match, because no other add method sets
        /// m_OnStartPageDelegate. count covers the whole shared list, so removing the last
        /// start-page handler keeps the connection point while sinks for other events remain.
        /// </summary>
        public void remove_OnStartPage(_IPXCPrinterEvents_OnStartPageEventHandler a)
        {
            bool lockTaken = false;
            try
            {
                System.Threading.Monitor.Enter(this, ref lockTaken);
                if (m_aEventSinkHelpers != null)
                {
                    int count = m_aEventSinkHelpers.Count;
                    int i = 0;
                    if (0 < count)
                    {
                        do
                        {
                            _IPXCPrinterEvents_SinkHelper helper = (_IPXCPrinterEvents_SinkHelper)m_aEventSinkHelpers[i];
                            // Same matching and last-sink release as remove_OnStartDoc.
                            if (helper.m_OnStartPageDelegate != null && helper.m_OnStartPageDelegate.Equals(a))
                            {
                                m_aEventSinkHelpers.RemoveAt(i);
                                m_ConnectionPoint.Unadvise(helper.m_dwCookie);
                                if (count <= 1)
                                {
                                    System.Runtime.InteropServices.Marshal.ReleaseComObject(m_ConnectionPoint);
                                    m_ConnectionPoint = null;
                                    m_aEventSinkHelpers = null;
                                }
                                break;
                            }
                            ++i;
                        } while (i < count);
                    }
                }
            }
            finally
            {
                if (lockTaken)
                    System.Threading.Monitor.Exit(this);
            }
        }

        /// <summary>
        /// This takes the same provider-wide lock as every other add and remove, so subscriptions
        /// to different events also wait for one another.
        /// </summary>
        public void add_OnEndPage(_IPXCPrinterEvents_OnEndPageEventHandler a)
        {
            bool lockTaken = false;
            try
            {
                System.Threading.Monitor.Enter(this, ref lockTaken);
                if (m_ConnectionPoint == null)
                    Init();
                _IPXCPrinterEvents_SinkHelper sink = new _IPXCPrinterEvents_SinkHelper();
                int cookie = 0;
                // Same order as add_OnStartDoc: Advise, then the cookie and delegate, then the
                // list.
                m_ConnectionPoint.Advise(sink, out cookie);
                sink.m_dwCookie = cookie;
                sink.m_OnEndPageDelegate = a;
                m_aEventSinkHelpers.Add(sink);
            }
            finally
            {
                if (lockTaken)
                    System.Threading.Monitor.Exit(this);
            }
        }

        /// <summary>
        /// For example, adding handler h twice creates two sinks with cookies c1 and c2. The first
        /// removal unadvises c1 only, and h keeps running once per event until a second removal
        /// unadvises c2.
        /// </summary>
        public void remove_OnEndPage(_IPXCPrinterEvents_OnEndPageEventHandler a)
        {
            bool lockTaken = false;
            try
            {
                System.Threading.Monitor.Enter(this, ref lockTaken);
                if (m_aEventSinkHelpers != null)
                {
                    int count = m_aEventSinkHelpers.Count;
                    int i = 0;
                    if (0 < count)
                    {
                        do
                        {
                            _IPXCPrinterEvents_SinkHelper helper = (_IPXCPrinterEvents_SinkHelper)m_aEventSinkHelpers[i];
                            // Same matching and last-sink release as remove_OnStartDoc.
                            if (helper.m_OnEndPageDelegate != null && helper.m_OnEndPageDelegate.Equals(a))
                            {
                                m_aEventSinkHelpers.RemoveAt(i);
                                m_ConnectionPoint.Unadvise(helper.m_dwCookie);
                                if (count <= 1)
                                {
                                    System.Runtime.InteropServices.Marshal.ReleaseComObject(m_ConnectionPoint);
                                    m_ConnectionPoint = null;
                                    m_aEventSinkHelpers = null;
                                }
                                break;
                            }
                            ++i;
                        } while (i < count);
                    }
                }
            }
            finally
            {
                if (lockTaken)
                    System.Threading.Monitor.Exit(this);
            }
        }

        /// <summary>
        /// If Init throws because the container offers no matching connection point,
        /// m_ConnectionPoint stays null. Each later add then retries Init and fails the same way.
        /// </summary>
        public void add_OnEndDoc(_IPXCPrinterEvents_OnEndDocEventHandler a)
        {
            bool lockTaken = false;
            try
            {
                System.Threading.Monitor.Enter(this, ref lockTaken);
                if (m_ConnectionPoint == null)
                    Init();
                _IPXCPrinterEvents_SinkHelper sink = new _IPXCPrinterEvents_SinkHelper();
                int cookie = 0;
                // Same order as add_OnStartDoc: Advise, then the cookie and delegate, then the
                // list.
                m_ConnectionPoint.Advise(sink, out cookie);
                sink.m_dwCookie = cookie;
                sink.m_OnEndDocDelegate = a;
                m_aEventSinkHelpers.Add(sink);
            }
            finally
            {
                if (lockTaken)
                    System.Threading.Monitor.Exit(this);
            }
        }

        /// <summary>
        /// When the list is null, Unadvise is never reached, so a removal before any add touches no
        /// COM object.
        /// </summary>
        public void remove_OnEndDoc(_IPXCPrinterEvents_OnEndDocEventHandler a)
        {
            bool lockTaken = false;
            try
            {
                System.Threading.Monitor.Enter(this, ref lockTaken);
                if (m_aEventSinkHelpers != null)
                {
                    int count = m_aEventSinkHelpers.Count;
                    int i = 0;
                    if (0 < count)
                    {
                        do
                        {
                            _IPXCPrinterEvents_SinkHelper helper = (_IPXCPrinterEvents_SinkHelper)m_aEventSinkHelpers[i];
                            // Same matching and last-sink release as remove_OnStartDoc.
                            if (helper.m_OnEndDocDelegate != null && helper.m_OnEndDocDelegate.Equals(a))
                            {
                                m_aEventSinkHelpers.RemoveAt(i);
                                m_ConnectionPoint.Unadvise(helper.m_dwCookie);
                                if (count <= 1)
                                {
                                    System.Runtime.InteropServices.Marshal.ReleaseComObject(m_ConnectionPoint);
                                    m_ConnectionPoint = null;
                                    m_aEventSinkHelpers = null;
                                }
                                break;
                            }
                            ++i;
                        } while (i < count);
                    }
                }
            }
            finally
            {
                if (lockTaken)
                    System.Threading.Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Advise hands the sink to COM, which holds its own reference to it. The list entry is
        /// what lets the provider find the cookie again.
        /// </summary>
        public void add_OnFileSaved(_IPXCPrinterEvents_OnFileSavedEventHandler a)
        {
            bool lockTaken = false;
            try
            {
                System.Threading.Monitor.Enter(this, ref lockTaken);
                if (m_ConnectionPoint == null)
                    Init();
                _IPXCPrinterEvents_SinkHelper sink = new _IPXCPrinterEvents_SinkHelper();
                int cookie = 0;
                // Same order as add_OnStartDoc: Advise, then the cookie and delegate, then the
                // list.
                m_ConnectionPoint.Advise(sink, out cookie);
                sink.m_dwCookie = cookie;
                sink.m_OnFileSavedDelegate = a;
                m_aEventSinkHelpers.Add(sink);
            }
            finally
            {
                if (lockTaken)
                    System.Threading.Monitor.Exit(this);
            }
        }

        /// <summary>
        /// A lambda written again at the removal site is a different delegate with a different
        /// method, so it finds no sink. Keeping the added delegate in a variable and removing that
        /// gives a match.
        /// </summary>
        public void remove_OnFileSaved(_IPXCPrinterEvents_OnFileSavedEventHandler a)
        {
            bool lockTaken = false;
            try
            {
                System.Threading.Monitor.Enter(this, ref lockTaken);
                if (m_aEventSinkHelpers != null)
                {
                    int count = m_aEventSinkHelpers.Count;
                    int i = 0;
                    if (0 < count)
                    {
                        do
                        {
                            _IPXCPrinterEvents_SinkHelper helper = (_IPXCPrinterEvents_SinkHelper)m_aEventSinkHelpers[i];
                            // Same matching and last-sink release as remove_OnStartDoc.
                            if (helper.m_OnFileSavedDelegate != null && helper.m_OnFileSavedDelegate.Equals(a))
                            {
                                m_aEventSinkHelpers.RemoveAt(i);
                                m_ConnectionPoint.Unadvise(helper.m_dwCookie);
                                if (count <= 1)
                                {
                                    System.Runtime.InteropServices.Marshal.ReleaseComObject(m_ConnectionPoint);
                                    m_ConnectionPoint = null;
                                    m_aEventSinkHelpers = null;
                                }
                                break;
                            }
                            ++i;
                        } while (i < count);
                    }
                }
            }
            finally
            {
                if (lockTaken)
                    System.Threading.Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Init, Advise and the list update all run under the lock, so two threads subscribing at
        /// once cannot both call Init and overwrite each other's list.
        /// </summary>
        public void add_OnFileSent(_IPXCPrinterEvents_OnFileSentEventHandler a)
        {
            bool lockTaken = false;
            try
            {
                System.Threading.Monitor.Enter(this, ref lockTaken);
                if (m_ConnectionPoint == null)
                    Init();
                _IPXCPrinterEvents_SinkHelper sink = new _IPXCPrinterEvents_SinkHelper();
                int cookie = 0;
                // Same order as add_OnStartDoc: Advise, then the cookie and delegate, then the
                // list.
                m_ConnectionPoint.Advise(sink, out cookie);
                sink.m_dwCookie = cookie;
                sink.m_OnFileSentDelegate = a;
                m_aEventSinkHelpers.Add(sink);
            }
            finally
            {
                if (lockTaken)
                    System.Threading.Monitor.Exit(this);
            }
        }

        /// <summary>
        /// The count read at the top includes sinks of every event, so the release here happens
        /// only when the file-sent sink was the list's sole entry.
        /// </summary>
        public void remove_OnFileSent(_IPXCPrinterEvents_OnFileSentEventHandler a)
        {
            bool lockTaken = false;
            try
            {
                System.Threading.Monitor.Enter(this, ref lockTaken);
                if (m_aEventSinkHelpers != null)
                {
                    int count = m_aEventSinkHelpers.Count;
                    int i = 0;
                    if (0 < count)
                    {
                        do
                        {
                            _IPXCPrinterEvents_SinkHelper helper = (_IPXCPrinterEvents_SinkHelper)m_aEventSinkHelpers[i];
                            // Same matching and last-sink release as remove_OnStartDoc.
                            if (helper.m_OnFileSentDelegate != null && helper.m_OnFileSentDelegate.Equals(a))
                            {
                                m_aEventSinkHelpers.RemoveAt(i);
                                m_ConnectionPoint.Unadvise(helper.m_dwCookie);
                                if (count <= 1)
                                {
                                    System.Runtime.InteropServices.Marshal.ReleaseComObject(m_ConnectionPoint);
                                    m_ConnectionPoint = null;
                                    m_aEventSinkHelpers = null;
                                }
                                break;
                            }
                            ++i;
                        } while (i < count);
                    }
                }
            }
            finally
            {
                if (lockTaken)
                    System.Threading.Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Subscribing to OnError alone is enough to obtain the connection point. After that, the
        /// source calls this sink for every event type, and all calls except OnError are dropped.
        /// </summary>
        public void add_OnError(_IPXCPrinterEvents_OnErrorEventHandler a)
        {
            bool lockTaken = false;
            try
            {
                System.Threading.Monitor.Enter(this, ref lockTaken);
                if (m_ConnectionPoint == null)
                    Init();
                _IPXCPrinterEvents_SinkHelper sink = new _IPXCPrinterEvents_SinkHelper();
                int cookie = 0;
                // Same order as add_OnStartDoc: Advise, then the cookie and delegate, then the
                // list.
                m_ConnectionPoint.Advise(sink, out cookie);
                sink.m_dwCookie = cookie;
                sink.m_OnErrorDelegate = a;
                m_aEventSinkHelpers.Add(sink);
            }
            finally
            {
                if (lockTaken)
                    System.Threading.Monitor.Exit(this);
            }
        }

        /// <summary>
        /// With no OnError handler subscribed, the source's error calls still reach any sink
        /// advised for another event and are dropped there.
        /// </summary>
        public void remove_OnError(_IPXCPrinterEvents_OnErrorEventHandler a)
        {
            bool lockTaken = false;
            try
            {
                System.Threading.Monitor.Enter(this, ref lockTaken);
                if (m_aEventSinkHelpers != null)
                {
                    int count = m_aEventSinkHelpers.Count;
                    int i = 0;
                    if (0 < count)
                    {
                        do
                        {
                            _IPXCPrinterEvents_SinkHelper helper = (_IPXCPrinterEvents_SinkHelper)m_aEventSinkHelpers[i];
                            // Same matching and last-sink release as remove_OnStartDoc.
                            if (helper.m_OnErrorDelegate != null && helper.m_OnErrorDelegate.Equals(a))
                            {
                                m_aEventSinkHelpers.RemoveAt(i);
                                m_ConnectionPoint.Unadvise(helper.m_dwCookie);
                                if (count <= 1)
                                {
                                    System.Runtime.InteropServices.Marshal.ReleaseComObject(m_ConnectionPoint);
                                    m_ConnectionPoint = null;
                                    m_aEventSinkHelpers = null;
                                }
                                break;
                            }
                            ++i;
                        } while (i < count);
                    }
                }
            }
            finally
            {
                if (lockTaken)
                    System.Threading.Monitor.Exit(this);
            }
        }

        /// <summary>
        /// All eight add methods follow one order, so a change to that order has to be made in each
        /// of them.
        /// </summary>
        public void add_OnDocSpooled(_IPXCPrinterEvents_OnDocSpooledEventHandler a)
        {
            bool lockTaken = false;
            try
            {
                System.Threading.Monitor.Enter(this, ref lockTaken);
                if (m_ConnectionPoint == null)
                    Init();
                _IPXCPrinterEvents_SinkHelper sink = new _IPXCPrinterEvents_SinkHelper();
                int cookie = 0;
                // Same order as add_OnStartDoc: Advise, then the cookie and delegate, then the
                // list.
                m_ConnectionPoint.Advise(sink, out cookie);
                sink.m_dwCookie = cookie;
                sink.m_OnDocSpooledDelegate = a;
                m_aEventSinkHelpers.Add(sink);
            }
            finally
            {
                if (lockTaken)
                    System.Threading.Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Removing the last handler of the last subscribed event returns the provider to its
        /// constructed state, with only m_ConnectionPointContainer kept.
        /// </summary>
        public void remove_OnDocSpooled(_IPXCPrinterEvents_OnDocSpooledEventHandler a)
        {
            bool lockTaken = false;
            try
            {
                System.Threading.Monitor.Enter(this, ref lockTaken);
                if (m_aEventSinkHelpers != null)
                {
                    int count = m_aEventSinkHelpers.Count;
                    int i = 0;
                    if (0 < count)
                    {
                        do
                        {
                            _IPXCPrinterEvents_SinkHelper helper = (_IPXCPrinterEvents_SinkHelper)m_aEventSinkHelpers[i];
                            // Same matching and last-sink release as remove_OnStartDoc.
                            if (helper.m_OnDocSpooledDelegate != null && helper.m_OnDocSpooledDelegate.Equals(a))
                            {
                                m_aEventSinkHelpers.RemoveAt(i);
                                m_ConnectionPoint.Unadvise(helper.m_dwCookie);
                                if (count <= 1)
                                {
                                    System.Runtime.InteropServices.Marshal.ReleaseComObject(m_ConnectionPoint);
                                    m_ConnectionPoint = null;
                                    m_aEventSinkHelpers = null;
                                }
                                break;
                            }
                            ++i;
                        } while (i < count);
                    }
                }
            }
            finally
            {
                if (lockTaken)
                    System.Threading.Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Only stores the container; no connection point is requested until the first add. The
        /// cast throws InvalidCastException if a does not implement IConnectionPointContainer.
        /// </summary>
        public _IPXCPrinterEvents_EventProvider(object a)
        {
            m_ConnectionPointContainer = (System.Runtime.InteropServices.ComTypes.IConnectionPointContainer)a;
        }

        /// <summary>
        /// A later add still works after this: m_ConnectionPoint is null, so Init runs again
        /// through the container kept from the constructor.
        /// </summary>
        public void Dispose()
        {
            // Runs the finalization logic now. SuppressFinalize then stops the finalizer from
            // running it a second time.
            Finalize();
            System.GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// ComImport coclass: its extern members have no managed body, and calls go to the COM object
    /// through its interfaces. The Guid is the class identifier used to create it.
    /// </summary>
    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.TypeLibType(System.Runtime.InteropServices.TypeLibTypeFlags.FCanCreate)]
    [System.Runtime.InteropServices.Guid("24DFB749-780D-41B4-9BE3-8894D202B944")]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    public class CPXCControlExClass : IPXCControlEx, CPXCControlEx
    {
        /// <summary>
        /// The DispId must match the type library and IPXCControlEx. BStr sends each string to COM
        /// as a BSTR.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(2)]
        public virtual extern void RemoveOrphanPrinters([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr), System.Runtime.InteropServices.In] string pServerName, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr), System.Runtime.InteropServices.In] string pPrinterName);
    }

    /// <summary>
    /// ComSourceInterfaces lists _IPXCPrinterEvents as the event source, with the names separated
    /// and ended by null characters. The class also implements _IPXCPrinterEvents_Event, so its
    /// extern events are wired to the event provider rather than to managed storage.
    /// </summary>
    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.Guid("ADB56F9B-D8B8-4852-AC0C-4A105AFC3E78")]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComSourceInterfaces("PXCComLib5._IPXCPrinterEvents\0\0")]
    public class CPXCPrinterClass : IPXCPrinter, CPXCPrinter, _IPXCPrinterEvents_Event
    {
        /// <summary>
        /// Like every extern member here, this call goes to the COM object. A failure HRESULT from
        /// the component surfaces as an exception, usually COMException, so callers get no error
        /// code back.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(3)]
        public virtual extern void SetRegInfo([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr), System.Runtime.InteropServices.In] string pRegKey, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr), System.Runtime.InteropServices.In] string pDevCode);

        /// <summary>
        /// The DispId of each member here must equal the one on IPXCPrinter, here 4, so that both
        /// declarations name the same COM method.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(4)]
        public virtual extern void ResetDefaults();

        /// <summary>
        /// dwFlags goes over as a plain 32-bit int. No enum limits which values callers pass.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(5)]
        public virtual extern void ApplyOptions([System.Runtime.InteropServices.In] int dwFlags);

        /// <summary>
        /// waitForFinish is an int, so a yes-or-no choice is passed as a number. The file name is
        /// sent as a BSTR.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(7)]
        public virtual extern void PrintDocument([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr), System.Runtime.InteropServices.In] string documentFileName, [System.Runtime.InteropServices.In] int waitForFinish);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(8)]
        public virtual extern void WaitForPrintEvent([System.Runtime.InteropServices.In] PXCComLib5.PrintEvent @event, [System.Runtime.InteropServices.In] int timeOut);

        /// <summary>
        /// All nine arguments are positional, and seven of them share the int type, so the compiler
        /// cannot catch two of them swapped. The int result comes straight back from the component.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(9)]
        public virtual extern int AddBookmarkItem([System.Runtime.InteropServices.In] int nParent, [System.Runtime.InteropServices.In] int dwDetectFlags, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr), System.Runtime.InteropServices.In] string sDet_FontName, [System.Runtime.InteropServices.In] int nDet_FontStyle, [System.Runtime.InteropServices.In] int nDet_Size, [System.Runtime.InteropServices.In] int nDet_SizeDelta, [System.Runtime.InteropServices.In] int nDet_TextColor, [System.Runtime.InteropServices.In] int dwDisplayFlags, [System.Runtime.InteropServices.In] int dwDisplayColor);

        /// <summary>
        /// Takes seventeen positional arguments, thirteen of them int, so the call site must follow
        /// this exact order. bItalic and bOutline are int flags rather than bool.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(10)]
        public virtual extern void AddTextWatermark([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr), System.Runtime.InteropServices.In] string sName, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr), System.Runtime.InteropServices.In] string sText, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr), System.Runtime.InteropServices.In] string sFontName, [System.Runtime.InteropServices.In] int dwFontWeight, [System.Runtime.InteropServices.In] int bItalic, [System.Runtime.InteropServices.In] int bOutline, [System.Runtime.InteropServices.In] int nFontSize, [System.Runtime.InteropServices.In] int nLineWidth, [System.Runtime.InteropServices.In] int nTextColor, [System.Runtime.InteropServices.In] int dwAlign, [System.Runtime.InteropServices.In] int xOffset, [System.Runtime.InteropServices.In] int yOffset, [System.Runtime.InteropServices.In] int nAngle, [System.Runtime.InteropServices.In] int dwOpacity, [System.Runtime.InteropServices.In] int dwFlags, [System.Runtime.InteropServices.In] int dwPlaceType, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr), System.Runtime.InteropServices.In] string sRange);

        /// <summary>
        /// The parameters from dwAlign through sRange come in the same order as in
        /// AddTextWatermark, so both calls can share the same placement values.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(11)]
        public virtual extern void AddImageWatermark([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr), System.Runtime.InteropServices.In] string sName, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr), System.Runtime.InteropServices.In] string sImageFileName, [System.Runtime.InteropServices.In] int dwTransColor, [System.Runtime.InteropServices.In] int dwWidth, [System.Runtime.InteropServices.In] int dwHeight, [System.Runtime.InteropServices.In] int dwAlign, [System.Runtime.InteropServices.In] int xOffset, [System.Runtime.InteropServices.In] int yOffset, [System.Runtime.InteropServices.In] int nAngle, [System.Runtime.InteropServices.In] int dwOpacity, [System.Runtime.InteropServices.In] int dwFlags, [System.Runtime.InteropServices.In] int dwPlaceType, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr), System.Runtime.InteropServices.In] string sRange);

        /// <summary>
        /// The options go to a caller-supplied stream passed as a COM interface pointer.
        /// ReStorePrinterOptions reads them back from the same kind of stream.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(12)]
        public virtual extern void StorePrinterOptions([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface), System.Runtime.InteropServices.In] IStream pStream);

        /// <summary>
        /// Takes the same kind of stream as StorePrinterOptions. MarshalAs Interface hands the COM
        /// pointer over as it is, and a null stream goes as a null pointer.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(13)]
        public virtual extern void ReStorePrinterOptions([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface), System.Runtime.InteropServices.In] IStream pStream);

        /// <summary>
        /// Paired with RestoreDefaultPrinter, DispId 15. Neither takes arguments or returns a
        /// result.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(14)]
        public virtual extern void SetAsDefaultPrinter();

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(15)]
        public virtual extern void RestoreDefaultPrinter();

        /// <summary>
        /// bNeedAuth and bSecureConnection are declared int, not bool, so callers pass numeric
        /// values.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(16)]
        public virtual extern void AddSMTPServer([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr), System.Runtime.InteropServices.In] string sName, [System.Runtime.InteropServices.In] int nPort, [System.Runtime.InteropServices.In] int bNeedAuth, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr), System.Runtime.InteropServices.In] string sUser, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr), System.Runtime.InteropServices.In] string sPassword, [System.Runtime.InteropServices.In] int bSecureConnection);

        /// <summary>
        /// hParent is declared uint although it is aliased ULONG_PTR, so a window handle must be
        /// converted to a 32-bit value before the call. bOK receives the bool returned by the
        /// component.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(17)]
        public virtual extern void ShowSettings([System.Runtime.InteropServices.In, System.Runtime.InteropServices.ComAliasName("PXCComLib5.ULONG_PTR")] uint hParent, out bool bOK);

        /// <summary>
        /// Hidden in the type library, so type browsers do not list it. It takes the same
        /// parameters as AddBookmarkItem but is reached under DispId 110.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(110)]
        [System.Runtime.InteropServices.TypeLibFunc(System.Runtime.InteropServices.TypeLibFuncFlags.FHidden)]
        public virtual extern int AddBookmakrkItem([System.Runtime.InteropServices.In] int nParent, [System.Runtime.InteropServices.In] int dwDetectFlags, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr), System.Runtime.InteropServices.In] string sDet_FontName, [System.Runtime.InteropServices.In] int nDet_FontStyle, [System.Runtime.InteropServices.In] int nDet_Size, [System.Runtime.InteropServices.In] int nDet_SizeDelta, [System.Runtime.InteropServices.In] int nDet_TextColor, [System.Runtime.InteropServices.In] int dwDisplayFlags, [System.Runtime.InteropServices.In] int dwDisplayColor);

        /// <summary>
        /// UnmanagedType.Struct on an object parameter marshals it as a VARIANT, so the boxed
        /// runtime type decides the VARIANT type: an int becomes VT_I4 and a string becomes
        /// VT_BSTR. Option is written through this setter method, not through a C# property.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(1)]
        public virtual extern void set_Option([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr), System.Runtime.InteropServices.In] string sName, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct), System.Runtime.InteropServices.In] object pValue);

        /// <summary>
        /// Read-only. The BSTR returned by the component becomes a managed string.
        /// </summary>
        [System.Runtime.InteropServices.DispId(2)]
        public virtual extern string Name { [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)][return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] get; }

        /// <summary>
        /// The runtime supplies this extern event's add and remove, routing them through
        /// _IPXCPrinterEvents_Event to add_OnStartDoc and remove_OnStartDoc on the event provider.
        /// </summary>
        public virtual extern event _IPXCPrinterEvents_OnStartDocEventHandler OnStartDoc;

        /// <summary>
        /// Routed to add_OnStartPage and remove_OnStartPage on the provider.
        /// </summary>
        public virtual extern event _IPXCPrinterEvents_OnStartPageEventHandler OnStartPage;

        /// <summary>
        /// Routed to add_OnEndPage and remove_OnEndPage on the provider.
        /// </summary>
        public virtual extern event _IPXCPrinterEvents_OnEndPageEventHandler OnEndPage;

        /// <summary>
        /// Routed to add_OnEndDoc and remove_OnEndDoc on the provider.
        /// </summary>
        public virtual extern event _IPXCPrinterEvents_OnEndDocEventHandler OnEndDoc;

        /// <summary>
        /// Routed to add_OnFileSaved and remove_OnFileSaved on the provider.
        /// </summary>
        public virtual extern event _IPXCPrinterEvents_OnFileSavedEventHandler OnFileSaved;

        /// <summary>
        /// Routed to add_OnFileSent and remove_OnFileSent on the provider.
        /// </summary>
        public virtual extern event _IPXCPrinterEvents_OnFileSentEventHandler OnFileSent;

        /// <summary>
        /// Routed to add_OnError and remove_OnError on the provider.
        /// </summary>
        public virtual extern event _IPXCPrinterEvents_OnErrorEventHandler OnError;

        /// <summary>
        /// Routed to add_OnDocSpooled and remove_OnDocSpooled on the provider.
        /// </summary>
        public virtual extern event _IPXCPrinterEvents_OnDocSpooledEventHandler OnDocSpooled;
    }

    /// <summary>
    /// Dual, non-extensible interface: calls can go through the vtable or by DispId, and late-bound
    /// callers can reach only the members declared here.
    /// </summary>
    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.TypeLibType(System.Runtime.InteropServices.TypeLibTypeFlags.FDispatchable | System.Runtime.InteropServices.TypeLibTypeFlags.FNonExtensible | System.Runtime.InteropServices.TypeLibTypeFlags.FDual)]
    [System.Runtime.InteropServices.Guid("127EDB28-902F-4487-AC32-3EF045C7AB9F")]
    public interface IPXCControlEx
    {
        /// <summary>
        /// DispId 2 here matches RemoveOrphanPrinters on CPXCControlExClass, so early-bound and
        /// late-bound calls reach the same method.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(2)]
        void RemoveOrphanPrinters(
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr), System.Runtime.InteropServices.In] string pServerName,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr), System.Runtime.InteropServices.In] string pPrinterName);
    }

    /// <summary>
    /// The printer's dual interface, as the coclass implements it. Its members keep the coclass's
    /// DispIds; Option is a parameterized property, reached through its put accessor.
    /// </summary>
    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.TypeLibType(System.Runtime.InteropServices.TypeLibTypeFlags.FDispatchable | System.Runtime.InteropServices.TypeLibTypeFlags.FNonExtensible | System.Runtime.InteropServices.TypeLibTypeFlags.FDual)]
    [System.Runtime.InteropServices.Guid("6C5A7E1D-2F3B-4B8E-9D41-0A7C3E5B9F12")]
    public interface IPXCPrinter
    {
        /// <summary>
        /// For a ComImport interface, declaration order fixes the vtable slot that early-bound
        /// calls use, so these members must stay in this order. The DispIds serve only late-bound
        /// calls, and the coclass's different member order has no effect here.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(1)]
        void set_Option([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr), System.Runtime.InteropServices.In] string sName, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct), System.Runtime.InteropServices.In] object pValue);

        /// <summary>
        /// Occupies the second slot, between set_Option and SetRegInfo, following the DispId order.
        /// </summary>
        [System.Runtime.InteropServices.DispId(2)]
        string Name { [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)][return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] get; }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(3)]
        void SetRegInfo([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr), System.Runtime.InteropServices.In] string pRegKey, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr), System.Runtime.InteropServices.In] string pDevCode);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(4)]
        void ResetDefaults();

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(5)]
        void ApplyOptions([System.Runtime.InteropServices.In] int dwFlags);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(7)]
        void PrintDocument([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr), System.Runtime.InteropServices.In] string documentFileName, [System.Runtime.InteropServices.In] int waitForFinish);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(8)]
        void WaitForPrintEvent([System.Runtime.InteropServices.In] PXCComLib5.PrintEvent @event, [System.Runtime.InteropServices.In] int timeOut);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(9)]
        int AddBookmarkItem([System.Runtime.InteropServices.In] int nParent, [System.Runtime.InteropServices.In] int dwDetectFlags, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr), System.Runtime.InteropServices.In] string sDet_FontName, [System.Runtime.InteropServices.In] int nDet_FontStyle, [System.Runtime.InteropServices.In] int nDet_Size, [System.Runtime.InteropServices.In] int nDet_SizeDelta, [System.Runtime.InteropServices.In] int nDet_TextColor, [System.Runtime.InteropServices.In] int dwDisplayFlags, [System.Runtime.InteropServices.In] int dwDisplayColor);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(10)]
        void AddTextWatermark([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr), System.Runtime.InteropServices.In] string sName, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr), System.Runtime.InteropServices.In] string sText, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr), System.Runtime.InteropServices.In] string sFontName, [System.Runtime.InteropServices.In] int dwFontWeight, [System.Runtime.InteropServices.In] int bItalic, [System.Runtime.InteropServices.In] int bOutline, [System.Runtime.InteropServices.In] int nFontSize, [System.Runtime.InteropServices.In] int nLineWidth, [System.Runtime.InteropServices.In] int nTextColor, [System.Runtime.InteropServices.In] int dwAlign, [System.Runtime.InteropServices.In] int xOffset, [System.Runtime.InteropServices.In] int yOffset, [System.Runtime.InteropServices.In] int nAngle, [System.Runtime.InteropServices.In] int dwOpacity, [System.Runtime.InteropServices.In] int dwFlags, [System.Runtime.InteropServices.In] int dwPlaceType, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr), System.Runtime.InteropServices.In] string sRange);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(11)]
        void AddImageWatermark([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr), System.Runtime.InteropServices.In] string sName, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr), System.Runtime.InteropServices.In] string sImageFileName, [System.Runtime.InteropServices.In] int dwTransColor, [System.Runtime.InteropServices.In] int dwWidth, [System.Runtime.InteropServices.In] int dwHeight, [System.Runtime.InteropServices.In] int dwAlign, [System.Runtime.InteropServices.In] int xOffset, [System.Runtime.InteropServices.In] int yOffset, [System.Runtime.InteropServices.In] int nAngle, [System.Runtime.InteropServices.In] int dwOpacity, [System.Runtime.InteropServices.In] int dwFlags, [System.Runtime.InteropServices.In] int dwPlaceType, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr), System.Runtime.InteropServices.In] string sRange);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(12)]
        void StorePrinterOptions([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface), System.Runtime.InteropServices.In] IStream pStream);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(13)]
        void ReStorePrinterOptions([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface), System.Runtime.InteropServices.In] IStream pStream);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(14)]
        void SetAsDefaultPrinter();

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(15)]
        void RestoreDefaultPrinter();

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(16)]
        void AddSMTPServer([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr), System.Runtime.InteropServices.In] string sName, [System.Runtime.InteropServices.In] int nPort, [System.Runtime.InteropServices.In] int bNeedAuth, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr), System.Runtime.InteropServices.In] string sUser, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr), System.Runtime.InteropServices.In] string sPassword, [System.Runtime.InteropServices.In] int bSecureConnection);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(17)]
        void ShowSettings([System.Runtime.InteropServices.In, System.Runtime.InteropServices.ComAliasName("PXCComLib5.ULONG_PTR")] uint hParent, out bool bOK);

        /// <summary>
        /// Declared last, so its vtable slot comes after ShowSettings even though its DispId is
        /// 110.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(110)]
        [System.Runtime.InteropServices.TypeLibFunc(System.Runtime.InteropServices.TypeLibFuncFlags.FHidden)]
        int AddBookmakrkItem([System.Runtime.InteropServices.In] int nParent, [System.Runtime.InteropServices.In] int dwDetectFlags, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr), System.Runtime.InteropServices.In] string sDet_FontName, [System.Runtime.InteropServices.In] int nDet_FontStyle, [System.Runtime.InteropServices.In] int nDet_Size, [System.Runtime.InteropServices.In] int nDet_SizeDelta, [System.Runtime.InteropServices.In] int nDet_TextColor, [System.Runtime.InteropServices.In] int dwDisplayFlags, [System.Runtime.InteropServices.In] int dwDisplayColor);

    }

    /// <summary>
    /// Coclass interface: "new CPXCPrinter()" creates CPXCPrinterClass through COM, and its events
    /// come from _IPXCPrinterEvents_Event.
    /// </summary>
    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.Guid("6C5A7E1D-2F3B-4B8E-9D41-0A7C3E5B9F12")]
    [System.Runtime.InteropServices.CoClass(typeof(CPXCPrinterClass))]
    public interface CPXCPrinter : IPXCPrinter, _IPXCPrinterEvents_Event
    {
    }

    /// <summary>
    /// Shares the Guid of IPXCControlEx, so a cast between the two asks the COM object for one and
    /// the same interface.
    /// </summary>
    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.Guid("127EDB28-902F-4487-AC32-3EF045C7AB9F")]
    [System.Runtime.InteropServices.CoClass(typeof(CPXCControlExClass))]
    public interface CPXCControlEx : IPXCControlEx
    {
    }

    /// <summary>
    /// The outgoing event interface of the printer. Its Guid is the one the event provider asks the
    /// connection-point container for.
    /// </summary>
    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.Guid("3A5C8949-679E-4E2B-BA27-59AD6B1DBE40")]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    [System.Runtime.InteropServices.TypeLibType(System.Runtime.InteropServices.TypeLibTypeFlags.FHidden | System.Runtime.InteropServices.TypeLibTypeFlags.FDispatchable)]
    public interface _IPXCPrinterEvents
    {
        /// <summary>
        /// InterfaceIsIDispatch means the source reaches these methods through IDispatch::Invoke,
        /// so the DispIds, not the declaration order, decide which sink method runs. Both strings
        /// arrive as BSTRs and reach the sink as managed strings.
        /// </summary>
        [System.Runtime.InteropServices.DispId(1)]
        void OnStartDoc(int a, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string b, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string c);

        /// <summary>
        /// DispId 2 lands on the sink's OnStartPage, which forwards only from a start-page sink.
        /// </summary>
        [System.Runtime.InteropServices.DispId(2)]
        void OnStartPage(int a, int b);

        [System.Runtime.InteropServices.DispId(3)]
        void OnEndPage(int a, int b);

        /// <summary>
        /// DispId 4 lands on the sink's OnEndDoc with both ints unchanged.
        /// </summary>
        [System.Runtime.InteropServices.DispId(4)]
        void OnEndDoc(int a, int b);

        [System.Runtime.InteropServices.DispId(5)]
        void OnFileSaved(int a, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string b);

        [System.Runtime.InteropServices.DispId(6)]
        void OnFileSent(int a, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string b);

        /// <summary>
        /// DispId 7 lands on the sink's OnError with both ints unchanged.
        /// </summary>
        [System.Runtime.InteropServices.DispId(7)]
        void OnError(int a, int b);

        [System.Runtime.InteropServices.DispId(8)]
        void OnDocSpooled(int a, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string b, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string c);
    }

    /// <summary>
    /// The .NET events over _IPXCPrinterEvents; _IPXCPrinterEvents_EventProvider turns their add and
    /// remove into Advise and Unadvise.
    /// </summary>
    [System.Runtime.InteropServices.ComEventInterface(typeof(_IPXCPrinterEvents), typeof(_IPXCPrinterEvents_EventProvider))]
    [System.Runtime.InteropServices.TypeLibType(System.Runtime.InteropServices.TypeLibTypeFlags.FHidden)]
    [System.Runtime.InteropServices.ComVisible(false)]
    public interface _IPXCPrinterEvents_Event
    {
        /// <summary>
        /// The provider implements each event explicitly, and its accessors call the provider's
        /// locked add_ and remove_ methods.
        /// </summary>
        event _IPXCPrinterEvents_OnStartDocEventHandler OnStartDoc;
        event _IPXCPrinterEvents_OnStartPageEventHandler OnStartPage;
        event _IPXCPrinterEvents_OnEndPageEventHandler OnEndPage;
        event _IPXCPrinterEvents_OnEndDocEventHandler OnEndDoc;
        event _IPXCPrinterEvents_OnFileSavedEventHandler OnFileSaved;
        event _IPXCPrinterEvents_OnFileSentEventHandler OnFileSent;
        event _IPXCPrinterEvents_OnErrorEventHandler OnError;
        event _IPXCPrinterEvents_OnDocSpooledEventHandler OnDocSpooled;
    }

    /// <summary>
    /// ComVisible(false) keeps the delegate out of COM. Its parameters mirror
    /// _IPXCPrinterEvents.OnStartDoc, so the sink forwards its arguments unchanged.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public delegate void _IPXCPrinterEvents_OnStartDocEventHandler(int a, string b, string c);

    /// <summary>
    /// Mirrors the two ints of OnStartPage.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public delegate void _IPXCPrinterEvents_OnStartPageEventHandler(int a, int b);

    [System.Runtime.InteropServices.ComVisible(false)]
    public delegate void _IPXCPrinterEvents_OnEndPageEventHandler(int a, int b);

    [System.Runtime.InteropServices.ComVisible(false)]
    public delegate void _IPXCPrinterEvents_OnEndDocEventHandler(int a, int b);

    /// <summary>
    /// Mirrors OnFileSaved: an int and a managed string converted from a BSTR.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public delegate void _IPXCPrinterEvents_OnFileSavedEventHandler(int a, string b);

    [System.Runtime.InteropServices.ComVisible(false)]
    public delegate void _IPXCPrinterEvents_OnFileSentEventHandler(int a, string b);

    [System.Runtime.InteropServices.ComVisible(false)]
    public delegate void _IPXCPrinterEvents_OnErrorEventHandler(int a, int b);

    /// <summary>
    /// Mirrors OnDocSpooled: an int and two strings.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public delegate void _IPXCPrinterEvents_OnDocSpooledEventHandler(int a, string b, string c);

    /// <summary>
    /// The print event that WaitForPrintEvent waits for. Its values are those of the type library.
    /// </summary>
    public enum PrintEvent
    {
    }

    /// <summary>
    /// The COM stream that StorePrinterOptions and ReStorePrinterOptions take.
    /// </summary>
    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.Guid("0000000C-0000-0000-C000-000000000046")]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    public interface IStream
    {
    }

    internal sealed partial class _IPXCPrinterEvents_EventProvider
    {
        /// <summary>
        /// Explicit implementation: these accessors are reachable only through
        /// _IPXCPrinterEvents_Event, and each passes the delegate straight to the locked add_ or
        /// remove_ method.
        /// </summary>
        event _IPXCPrinterEvents_OnStartDocEventHandler _IPXCPrinterEvents_Event.OnStartDoc
        {
            add { add_OnStartDoc(value); }
            remove { remove_OnStartDoc(value); }
        }

        event _IPXCPrinterEvents_OnStartPageEventHandler _IPXCPrinterEvents_Event.OnStartPage
        {
            add { add_OnStartPage(value); }
            remove { remove_OnStartPage(value); }
        }

        event _IPXCPrinterEvents_OnEndPageEventHandler _IPXCPrinterEvents_Event.OnEndPage
        {
            add { add_OnEndPage(value); }
            remove { remove_OnEndPage(value); }
        }

        event _IPXCPrinterEvents_OnEndDocEventHandler _IPXCPrinterEvents_Event.OnEndDoc
        {
            add { add_OnEndDoc(value); }
            remove { remove_OnEndDoc(value); }
        }

        event _IPXCPrinterEvents_OnFileSavedEventHandler _IPXCPrinterEvents_Event.OnFileSaved
        {
            add { add_OnFileSaved(value); }
            remove { remove_OnFileSaved(value); }
        }

        event _IPXCPrinterEvents_OnFileSentEventHandler _IPXCPrinterEvents_Event.OnFileSent
        {
            add { add_OnFileSent(value); }
            remove { remove_OnFileSent(value); }
        }

        event _IPXCPrinterEvents_OnErrorEventHandler _IPXCPrinterEvents_Event.OnError
        {
            add { add_OnError(value); }
            remove { remove_OnError(value); }
        }

        /// <summary>
        /// The last of the eight accessor pairs. No accessor keeps any state of its own.
        /// </summary>
        event _IPXCPrinterEvents_OnDocSpooledEventHandler _IPXCPrinterEvents_Event.OnDocSpooled
        {
            add { add_OnDocSpooled(value); }
            remove { remove_OnDocSpooled(value); }
        }

        /// <summary>
        /// Unadvises every sink still in the list and releases the connection point, so the
        /// provider holds nothing of the source afterwards.
        /// </summary>
        public void Finalize()
        {
            bool lockTaken = false;
            try
            {
                // Takes the same lock as the add and remove methods, so no subscription can change
                // the list while the sinks are being unadvised.
                System.Threading.Monitor.Enter(this, ref lockTaken);
                // Nothing is done when no connection point is held, for example before any add or
                // after the last remove, so a second Dispose changes nothing.
                if (m_ConnectionPoint != null)
                {
                    // Both fields are cleared before the Unadvise loop. If an Unadvise throws, the
                    // provider is still left empty and the next add starts over with Init, but the
                    // remaining sinks and the release are skipped.
                    System.Runtime.InteropServices.ComTypes.IConnectionPoint connectionPoint = m_ConnectionPoint;
                    System.Collections.ArrayList sinks = m_aEventSinkHelpers;
                    m_ConnectionPoint = null;
                    m_aEventSinkHelpers = null;
                    foreach (_IPXCPrinterEvents_SinkHelper helper in sinks)
                        connectionPoint.Unadvise(helper.m_dwCookie);
                    // Reached only when every Unadvise succeeded. Any exception in this block
                    // lands in the empty catch, so none reaches Dispose.
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(connectionPoint);
                }
            }
            catch (System.Exception)
            {
            }
            finally
            {
                if (lockTaken)
                    System.Threading.Monitor.Exit(this);
            }
        }
    }
}
