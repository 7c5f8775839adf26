// Stand-ins for the two outside servers that XAdES-T and later levels reach: a timestamp authority
// (RFC 3161 over HTTP, tokens made by BouncyCastle's TimeStampTokenGenerator with a TSA certificate
// made at start) and a CRL distribution point (serves the .crl files of a folder over HTTP). Both
// listen on 127.0.0.1.
//   mono XadesServers.exe <tsa port> <crl port> <crl folder>
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Threading;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;

namespace XadesStub
{
    /// <summary>A small HTTP server on 127.0.0.1 that hands each request to Handle.</summary>
    public abstract class LocalHttpServer
    {
        readonly HttpListener listener = new HttpListener();

        protected LocalHttpServer(int port)
        {
            Port = port;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public int Port { get; }

        public string Url { get { return "http://127.0.0.1:" + Port + "/"; } }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { break; }
                    try { Handle(context); }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine(GetType().Name + ": " + e.Message);
                        context.Response.StatusCode = 500;
                    }
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() { listener.Close(); }

        protected abstract void Handle(HttpListenerContext context);

        protected static void Reply(HttpListenerContext context, string contentType, byte[] body)
        {
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
        }
    }

    /// <summary>An RFC 3161 timestamp authority: answers each application/timestamp-query POST.</summary>
    public class TsaServer : LocalHttpServer
    {
        readonly TimeStampResponseGenerator generator;
        long serial = DateTime.UtcNow.Ticks;

        public TsaServer(int port) : base(port)
        {
            // The key and certificate are made again at each start, unlike a standing TSA. Tokens
            // from an earlier run name a certificate that a new run no longer has.
            Certificate = Stubs.SelfSigned.Make("CN=Local Timestamp Authority", out AsymmetricKeyParameter key, KeyPurposeID.IdKPTimeStamping);
            var tokens = new TimeStampTokenGenerator(key, Certificate, TspAlgorithms.Sha256, "1.3.6.1.4.1.99999.1");
            tokens.SetCertificates(X509StoreFactory.Create("Certificate/Collection", new X509CollectionStoreParameters(new ArrayList { Certificate })));
            generator = new TimeStampResponseGenerator(tokens, TspAlgorithms.Allowed);
        }

        public X509Certificate Certificate { get; }

        protected override void Handle(HttpListenerContext context)
        {
            var body = new MemoryStream();
            context.Request.InputStream.CopyTo(body);
            var request = new TimeStampRequest(body.ToArray());
            // Token serials start at the tick count taken at construction and rise by one for each
            // request.
            TimeStampResponse response = generator.Generate(request, BigInteger.ValueOf(Interlocked.Increment(ref serial)), DateTime.UtcNow);
            Reply(context, "application/timestamp-reply", response.GetEncoded());
        }
    }

    /// <summary>A CRL distribution point: GET /name.crl answers the file name.crl of its folder.</summary>
    public class CrlServer : LocalHttpServer
    {
        readonly string folder;

        public CrlServer(int port, string folder) : base(port)
        {
            this.folder = folder;
        }

        protected override void Handle(HttpListenerContext context)
        {
            // Only the last segment of the URL path is used, so any folder part of the request is
            // ignored.
            string path = Path.Combine(folder, Path.GetFileName(context.Request.Url.AbsolutePath));
            if (!path.EndsWith(".crl") || !File.Exists(path))
            {
                context.Response.StatusCode = 404;
                return;
            }
            Reply(context, "application/pkix-crl", File.ReadAllBytes(path));
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            var tsa = new TsaServer(int.Parse(args[0]));
            var crl = new CrlServer(int.Parse(args[1]), args[2]);
            tsa.Start();
            crl.Start();
            Console.WriteLine("TSA at " + tsa.Url + ", CRLs of " + args[2] + " at " + crl.Url);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
