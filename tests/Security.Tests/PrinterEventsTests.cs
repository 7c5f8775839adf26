/*
 * Checks the COM event provider against a fake connection-point source. Each handler added to an
 * event is advised as its own sink, removing a handler unadvises only its cookie, and Dispose
 * unadvises every remaining sink. Source plays the printer's part: it hands out cookies, records
 * the interface asked for, the live sinks and every unadvised cookie, and calls the sinks from
 * RaiseFileSaved.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.ComTypes;
using PXCComLib5;
using Xunit;

namespace Security.Tests
{
    public class PrinterEventsTests
    {
        /// <summary>An event source: a connection-point container with one connection point.</summary>
        class Source : IConnectionPointContainer, IConnectionPoint
        {
            public Guid Asked;
            public readonly Dictionary<int, object> Sinks = new Dictionary<int, object>();
            public readonly List<int> Unadvised = new List<int>();
            /// <summary>
            /// Cookies start at 100 and rise by one per Advise, so the test can predict them.
            /// </summary>
            int next = 100;

            /// <summary>
            /// Records the requested interface id and always returns itself as the connection
            /// point.
            /// </summary>
            public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP) { Asked = riid; ppCP = this; }
            public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum) { throw new NotSupportedException(); }
            public void Advise(object pUnkSink, out int pdwCookie) { pdwCookie = next++; Sinks.Add(pdwCookie, pUnkSink); }
            public void Unadvise(int dwCookie) { Unadvised.Add(dwCookie); Sinks.Remove(dwCookie); }
            public void GetConnectionInterface(out Guid pIID) { pIID = Asked; }
            public void GetConnectionPointContainer(out IConnectionPointContainer ppCPC) { ppCPC = this; }
            public void EnumConnections(out IEnumConnections ppEnum) { throw new NotSupportedException(); }

            public void RaiseFileSaved(int job, string file)
            {
                // Iterates over a copy, so a sink that unadvises during its callback does not
                // change the dictionary being enumerated.
                foreach (object sink in new List<object>(Sinks.Values))
                    ((_IPXCPrinterEvents)sink).OnFileSaved(job, file);
            }
        }

        [Fact]
        public void Provider_AdvisesEachHandler_UnadvisesOnRemoveAndDispose()
        {
            var source = new Source();
            var provider = new _IPXCPrinterEvents_EventProvider(source);
            _IPXCPrinterEvents_Event events = provider;
            var got = new List<string>();
            _IPXCPrinterEvents_OnFileSavedEventHandler first = (job, file) => got.Add("first " + file);
            _IPXCPrinterEvents_OnFileSavedEventHandler second = (job, file) => got.Add("second " + file);

            events.OnFileSaved += first;
            events.OnFileSaved += second;
            // The provider asked for the event interface's connection point and advised each of
            // the two handlers separately.
            Assert.Equal(typeof(_IPXCPrinterEvents).GUID, source.Asked);
            Assert.Equal(new[] { 100, 101 }, source.Sinks.Keys);

            events.OnFileSaved -= first;
            // Only the first handler's cookie 100 is unadvised, and the file-saved event then
            // reaches the second handler alone.
            Assert.Equal(new[] { 100 }, source.Unadvised);
            source.RaiseFileSaved(1, "a.pdf");
            Assert.Equal(new[] { "second a.pdf" }, got);

            // A handler on another event gets its own sink, cookie 102, so Dispose has to release
            // both 101 and 102.
            events.OnError += (job, code) => { };
            provider.Dispose();
            Assert.Equal(new[] { 100, 101, 102 }, source.Unadvised);
            Assert.Empty(source.Sinks);
        }
    }
}
