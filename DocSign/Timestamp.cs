/*
 * Requests an RFC 3161 timestamp for a hash from a time-stamping authority over HTTP. GetResponse
 * builds a BouncyCastle request carrying a random nonce and posts its encoded bytes. It then reads
 * the whole reply into memory, parses it and validates it against the same request. Any failure is
 * written to the console and rethrown as a general exception.
 */
using System;
using System.Net;
using System.IO;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Asn1.X509;
using System.Security.Authentication;
using System.Security.Cryptography;
 
namespace DocSign
{
    class Timestamp
    {
        const string TSAQueryContentType = "application/timestamp-query";
        private static DateTime GetCurrentTime()
        {
            return System.DateTime.UtcNow;
        }
 
        public static TimeStampResponse GetResponse(Byte[] hash, string tsaURL)
        {
            TimeStampResponse tsr = null;
            try
            {
                Uri tsaUri = new Uri(tsaURL);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(tsaUri);
                //Form the HTTP request
                request.UserAgent = "Mozilla/4.0 (Compatible; Windows NT 5.1; MSIE 6.0) (compatible; MSIE 6.0; Windows NT 5.1; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";
                request.ContentType = TSAQueryContentType;
                request.Method = "POST";
                CredentialCache cache = new CredentialCache();
                cache.Add(tsaUri, "Basic", new NetworkCredential("", ""));
                request.Credentials = cache;
 
                //Attach the TSA query
                TimeStampRequestGenerator requestGenerator = new TimeStampRequestGenerator();
                // Asks the authority to include its certificate in the returned token.
                requestGenerator.SetCertReq(true);
                byte[] nonceBytes = new byte[8];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(nonceBytes);
                }
                // The eight random bytes become a positive nonce (sign 1), so Validate can reject
                // a reply that was not produced for this request.
                BigInteger nonce = new BigInteger(1, nonceBytes);
                Org.BouncyCastle.Tsp.TimeStampRequest tsRequest = requestGenerator.Generate(
                    X509ObjectIdentifiers.IdSha1.Id, hash, nonce);
                byte[] requestBytes = tsRequest.GetEncoded();
                // Opened once the request is built, so a failure before leaves no stream open.
                Stream stream = request.GetRequestStream();
                stream.Write(requestBytes, 0, requestBytes.Length);
                stream.Close();
 
                //Get the response
                stream = request.GetResponse().GetResponseStream();
                MemoryStream mem = new MemoryStream();
                byte[] buffer = new byte[1024];
                // Reads in 1024-byte chunks until Read returns 0, because a single Read may return
                // less than the whole reply.
                int bytesRead = stream.Read(buffer, 0, buffer.Length);
                while (bytesRead > 0)
                {
                    mem.Write(buffer, 0, bytesRead);
                    bytesRead = stream.Read(buffer, 0, buffer.Length);
                }
                // Closing the reply frees its connection for the next request to the authority.
                stream.Close();
                tsr = new TimeStampResponse(mem.ToArray());
                // Checks the reply against this request, including the nonce and hash, and throws
                // on a mismatch, which the catch below turns into the generic failure.
                tsr.Validate(tsRequest);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                // The first exception is replaced, so callers see only this message and its
                // details reach only the console.
                throw new Exception("Failed to acquire timestamp");
            }
            return tsr;
        }
    }
}
