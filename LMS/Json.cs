/*
 * Converts license data between objects and JSON with DataContractJsonSerializer and checks RSA
 * signatures over serialized payloads. Deserialize fills in values the stored JSON may lack: an
 * empty property map, one usage record per property when none exist, and an update time.
 * String2Time turns a reset period string into a TimeSpan measured from the current local time.
 * VerifySignedData serializes a payload again so its text can be checked against a Base64
 * signature with a certificate's public key.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace LMS
{
    class Json
    {
        /// <summary>
        /// Takes a JSON string and converts it to a license object, filling in missing usage information
        /// </summary>
        /// <param name="json">JSON formated string(a class cannot be sent only a string "{ \"key\": \"value\" }")</param>
        /// <returns>Returns the deserialized license</returns>
        internal static UsageInformation Deserialize(string json, DateTime timeNow)
        {
            // This first instance only supplies the type to the serializer and is then replaced by
            // the deserialized result.
            UsageInformation obj = new UsageInformation();
            MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(json));
            obj = new DataContractJsonSerializer(obj.GetType()).ReadObject(ms) as UsageInformation;
            ms.Close();
            if (obj.LicenseProperty == null)
                obj.LicenseProperty = new System.Collections.Generic.Dictionary<string, LicenseParameters>();

            // Usage records are rebuilt only when they are absent or empty. Each one starts at
            // timeNow with the period taken from its property's ResetsEvery. Existing records are
            // kept as they are, even when LicenseProperty has keys they lack.
            if (obj.LicensePropertyUses == null || obj.LicensePropertyUses.Count == 0)
            {
                obj.LicensePropertyUses = new System.Collections.Generic.Dictionary<string, PropertyUses>();
                foreach (var cv in obj.LicenseProperty)
                    obj.LicensePropertyUses.Add(cv.Key, new PropertyUses() {
                        StartTime = timeNow,
                        ResetEvery = String2Time(cv.Value.ResetsEvery),
                    });
            }

            //if update time not set, set it to the current time
            if (obj.UpdateTime == DateTime.MinValue)
                obj.UpdateTime = DateTime.UtcNow;

            return obj;
        }

        internal static TimeSpan String2Time(string resetsEvery)
        {
            try
            {
                // The last character is the unit and the rest is the count, so "3w" gives num 3
                // and a period of 21 days. A null, empty or non-numeric string throws and ends at
                // TimeSpan.MaxValue, as does any unit other than d, w, m or y.
                var num = int.Parse(resetsEvery.Substring(0, resetsEvery.Length - 1));
                var timeNow = DateTime.Now;
                if (resetsEvery.EndsWith("d"))
                {
                    var temp = timeNow.AddDays(num);
                    return temp.Subtract(timeNow);
                }
                if (resetsEvery.EndsWith("w"))
                {
                    var temp = timeNow.AddDays(num * 7);
                    return temp.Subtract(timeNow);
                }
                if (resetsEvery.EndsWith("m"))
                {
                    // Months and years are counted from now, so "1m" yields 28 to 31 days,
                    // depending on the current date.
                    var temp = timeNow.AddMonths(num);
                    return temp.Subtract(timeNow);
                }
                if (resetsEvery.EndsWith("y"))
                {
                    var temp = timeNow.AddYears(num);
                    return temp.Subtract(timeNow);
                }
            }
            catch { }
            return TimeSpan.MaxValue;
        }

        /// <summary>
        /// Takes a object and serializes it to JSON string
        /// </summary>
        /// <param name="obj">Any C# object that can be serialized</param>
        /// <returns>Returns a JSON formated sting</returns>
        internal static string Serialize(object obj)
        {
            MemoryStream stream1 = new MemoryStream();
            DataContractJsonSerializer ser = new DataContractJsonSerializer(obj.GetType());
            ser.WriteObject(stream1, obj);
            byte[] json = stream1.ToArray();
            stream1.Close();
            return Encoding.UTF8.GetString(json, 0, json.Length);
        }

        internal static bool VerifySignedData(LMSResponsePayload originalObject, UsageInformation signedObject, X509Certificate2 certificate)
        {
            // The signature is checked against a fresh serialization of the original payload. It
            // matches only if serializing gives exactly the text that was signed, with the same
            // member order and formatting.
            return Json.Verify(Json.Serialize(originalObject), System.Convert.FromBase64String(signedObject.Signature), certificate);
        }

        internal static bool Verify(string text, byte[] signature, X509Certificate2 certificate)
        {
            // The cast throws if the certificate's public key is not an RSACryptoServiceProvider.
            RSACryptoServiceProvider publicKey = (RSACryptoServiceProvider)certificate.PublicKey.Key;

            SHA256Managed HashProvider = new SHA256Managed();
            // The text is encoded as UTF-16 and hashed with SHA-256. That hash is the data
            // VerifyData checks the signature against, with SHA-256 as its algorithm.
            byte[] textHashed = HashProvider.ComputeHash(new UnicodeEncoding().GetBytes(text));
            return publicKey.VerifyData(textHashed, CryptoConfig.MapNameToOID("SHA256"), signature);
        }
    }
}
