/*
 * Converts byte arrays to and from Base64 and wraps a byte array in a MemoryStream. Null input to
 * ToBase64, and null or empty input to FromBase64, give null instead of throwing.
 */
using System;
using System.IO;

namespace NorroBex.Classes
{
    public static class Extensions
    {
        public static string ToBase64(this byte[] buffer)
        {
            if (null != buffer)
            {
                return Convert.ToBase64String(buffer);
            }
            return null;
        }

        public static byte[] FromBase64(this string base64str)
        {
            if (!string.IsNullOrEmpty(base64str))
            {
                return Convert.FromBase64String(base64str);
            }

            return null;
        }

        public static MemoryStream ToStream(this byte[] buffer)
        {
            MemoryStream stream = new MemoryStream();
            stream.Write(buffer, 0, buffer.Length);
            // Rewinds the stream so the caller reads from the first byte; otherwise a reader would
            // start at the end and get nothing.
            stream.Position = 0;

            return stream;
        }
    }
}
