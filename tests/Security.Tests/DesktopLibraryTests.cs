/*
 * Checks that DesktopLib.SignPDF, aimed at a loopback port where nothing listens, returns null and
 * reports CONNECTION_ERROR. FreePort finds that port by binding to port 0 and releasing it, and
 * other test classes also use it to place stub servers.
 */
using System.Net;
using System.Net.Sockets;
using DesktopLibrary;
using Xunit;

namespace Security.Tests
{
    public class DesktopLibraryTests
    {
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void SignPDF_NothingListening_GivesConnectionError()
        {
            var lib = new DesktopLib("127.0.0.1", FreePort().ToString());
            byte[] result = lib.SignPDF(new byte[] { 1 }, "P", "", "a.pdf", out DesktopLib.ERRORS error);
            Assert.Null(result);
            Assert.Equal(DesktopLib.ERRORS.CONNECTION_ERROR, error);
        }
    }
}
