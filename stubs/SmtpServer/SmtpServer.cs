// Stand-in for the mail server that licence requests are sent to: a small SMTP server on
// 127.0.0.1 with STARTTLS (a certificate it makes at start) and AUTH LOGIN/PLAIN (any user is let
// in: it stands in for delivery, not for sign-in). It keeps every message it receives, in memory
// and, when a folder is given, as .eml files there, beside its certificate (localhost.pem).
//   mono SmtpServer.exe <port> [folder]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;

namespace SmtpStub
{
    public class ReceivedMail
    {
        public string From;
        public List<string> To = new List<string>();
        public string Data;
    }

    public class SmtpServer
    {
        readonly TcpListener listener;
        readonly X509Certificate2 certificate = MakeCertificate();
        readonly string folder;
        public readonly List<ReceivedMail> Received = new List<ReceivedMail>();

        public SmtpServer(int port, string folder = null)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            this.folder = folder;
            if (folder != null)
            {
                // the certificate, for the client to trust (README)
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "localhost.pem"), "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(certificate.RawData, Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----\n");
            }
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
        }

        public void Stop() { listener.Stop(); }

        void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    bool secure = false;
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    Send(stream, "220 localhost SMTP stand-in");
                    ReceivedMail mail = null;
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        string verb = (line.Length >= 4 ? line.Substring(0, 4) : line).ToUpperInvariant();
                        string arg = line.Length > 5 ? line.Substring(5) : "";
                        if (verb == "EHLO")
                            Send(stream, "250-localhost" + (secure ? "" : "\r\n250-STARTTLS") + "\r\n250-AUTH LOGIN PLAIN\r\n250 OK");
                        else if (verb == "HELO" || verb == "RSET" || verb == "NOOP")
                            Send(stream, "250 OK");
                        else if (line.ToUpperInvariant() == "STARTTLS")
                        {
                            Send(stream, "220 Ready to start TLS");
                            var ssl = new SslStream(stream, false);
                            ssl.AuthenticateAsServer(certificate, false, System.Security.Authentication.SslProtocols.Tls | System.Security.Authentication.SslProtocols.Tls11 | System.Security.Authentication.SslProtocols.Tls12, false);
                            stream = ssl;
                            reader = new StreamReader(stream, Encoding.ASCII);
                            secure = true;
                        }
                        else if (verb == "AUTH")
                        {
                            string[] parts = arg.Split(' ');
                            if (parts[0].ToUpperInvariant() == "LOGIN")
                            {
                                Send(stream, "334 VXNlcm5hbWU6");
                                reader.ReadLine();
                                Send(stream, "334 UGFzc3dvcmQ6");
                                reader.ReadLine();
                            }
                            else if (parts.Length < 2)
                            {
                                Send(stream, "334 ");
                                reader.ReadLine();
                            }
                            Send(stream, "235 Authentication successful");
                        }
                        else if (verb == "MAIL")
                        {
                            // RCPT or DATA sent before any MAIL falls through to 502 here, while
                            // SMTP servers answer 503 for a command out of sequence.
                            mail = new ReceivedMail { From = Address(arg) };
                            Send(stream, "250 OK");
                        }
                        else if (verb == "RCPT" && mail != null)
                        {
                            mail.To.Add(Address(arg));
                            Send(stream, "250 OK");
                        }
                        else if (verb == "DATA" && mail != null)
                        {
                            // DATA is taken here even when no RCPT was accepted, while SMTP
                            // servers refuse it in that case (503 or 554).
                            Send(stream, "354 End data with <CR><LF>.<CR><LF>");
                            var data = new StringBuilder();
                            while ((line = reader.ReadLine()) != null && line != ".")
                                data.Append(line.StartsWith("..") ? line.Substring(1) : line).Append("\r\n");
                            mail.Data = data.ToString();
                            Keep(mail);
                            mail = null;
                            Send(stream, "250 OK: queued");
                        }
                        else if (verb == "QUIT")
                        {
                            Send(stream, "221 Bye");
                            break;
                        }
                        else
                            Send(stream, "502 Command not implemented");
                    }
                }
                catch (Exception e) when (e is IOException || e is System.Security.Authentication.AuthenticationException)
                {
                    Console.Error.WriteLine("SMTP stand-in: " + e.Message);
                }
            }
        }

        void Keep(ReceivedMail mail)
        {
            lock (Received)
            {
                Received.Add(mail);
                if (folder != null)
                    File.WriteAllText(Path.Combine(folder, "mail" + Received.Count + ".eml"), mail.Data);
            }
        }

        static string Address(string arg)
        {
            int start = arg.IndexOf('<'), end = arg.IndexOf('>');
            return start >= 0 && end > start ? arg.Substring(start + 1, end - start - 1) : arg;
        }

        static void Send(Stream stream, string reply)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(reply + "\r\n");
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        /// <summary>A self-signed certificate for localhost, in the PKCS#12 form Mono reads.</summary>
        static X509Certificate2 MakeCertificate()
        {
            var cert = Stubs.SelfSigned.Make("CN=localhost", out AsymmetricKeyParameter key);
            var store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry("localhost", new AsymmetricKeyEntry(key), new[] { new X509CertificateEntry(cert) });
            using (var ms = new MemoryStream())
            {
                store.Save(ms, "smtp".ToCharArray(), new SecureRandom());
                return new X509Certificate2(ms.ToArray(), "smtp", X509KeyStorageFlags.Exportable);
            }
        }

        public static void Main(string[] args)
        {
            var server = new SmtpServer(args.Length > 0 ? int.Parse(args[0]) : 2525, args.Length > 1 ? args[1] : null);
            server.Start();
            Console.WriteLine("SMTP stand-in listening on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
