/*
 * Tests the LMS licensing library against its real stores: generating the encrypted request,
 * mailing it to an SMTP stub, refusing unsigned activations, creating, reading back and expiring
 * local licences, the .pki check on each store, usage counters and their reset periods,
 * String2Time parsing, and deactivation. LmsState gives every test the same clean slate by
 * deleting the licence files of all three stores, a registry subtree and the cached licence, and
 * it also supplies a shared property table plus JSON and mail-body decoding. LmsTests calls Reset
 * before and after each test and shares one LMSLicense singleton across them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using LMS;
using Xunit;

namespace Security.Tests
{
    /// <summary>Clears every licence store and the cached licence between tests.</summary>
    public static class LmsState
    {
        /// <summary>
        /// Each store's files are deleted on their own, and an exception from one store is ignored
        /// so the others are still cleared; the registry subtree goes next, where false means no
        /// error if it is absent, and finally the private static CurrentLicense is set to null so
        /// the next read must come from the stores.
        /// </summary>
        public static void Reset()
        {
            foreach (SavingLicense store in new SavingLicense[] { new IsolatedStorageLic(), new RegistryLic(), new LocalStorageLic() })
            {
                try
                {
                    foreach (string file in store.GetLicFiles())
                        store.DeleteFile(file);
                }
                catch (Exception) { }
            }
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree("Torrelia", false);
            typeof(SavingLicense).GetField("CurrentLicense", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
        }

        /// <summary>
        /// A new dictionary is built on each call, so a test that changes the table cannot affect
        /// another; Signatures resets every "1m" and Volume every "1d".
        /// </summary>
        public static Dictionary<string, LicenseParameters> Properties()
        {
            return new Dictionary<string, LicenseParameters>
            {
                { "Signatures", new LicenseParameters { Value = "100", ResetsEvery = "1m" } },
                { "Volume", new LicenseParameters { Value = "10.5", ResetsEvery = "1d" } },
            };
        }

        /// <summary>
        /// Parses the UTF-8 bytes of the text with DataContractJsonSerializer into the requested
        /// type.
        /// </summary>
        public static T FromJson<T>(string json)
        {
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(ms);
        }

        public static string MailBody(string data)
        {
            // The body starts after the first blank line, which ends the mail headers; the +4
            // skips that CRLF CRLF pair.
            string body = data.Substring(data.IndexOf("\r\n\r\n") + 4);
            // Quoted-printable is undone only partly, by joining soft line breaks and turning
            // "=3D" back into "=": "ab=\r\ncd=3D" becomes "abcd=". A base64 body is instead joined
            // across lines and decoded as UTF-8.
            if (data.IndexOf("quoted-printable", StringComparison.OrdinalIgnoreCase) >= 0)
                body = body.Replace("=\r\n", "").Replace("=3D", "=");
            else if (data.IndexOf("Content-Transfer-Encoding: base64", StringComparison.OrdinalIgnoreCase) >= 0)
                body = Encoding.UTF8.GetString(Convert.FromBase64String(body.Replace("\r\n", "")));
            return body.Trim();
        }
    }

    [Collection("licence")]
    public class LmsTests : IDisposable
    {
        /// <summary>
        /// One LMSLicense instance serves every test; isolation comes from LmsState.Reset, not from
        /// a new object.
        /// </summary>
        readonly LMSLicense lms = LMSLicense.GetInstance();
        static readonly Client Client = new Client { Name = "Dana Levi", Company = "Acme", Email = "dana@acme.example", Id = "12345", Phone = "555-0100" };

        public LmsTests() { LmsState.Reset(); }
        public void Dispose() { LmsState.Reset(); }

        [Fact]
        public void Generate_DecryptsToClientAndMachine()
        {
            Assert.Equal(LMSResult.Success, lms.Generate(Client, out string request));
            var back = LmsState.FromJson<LMSRequest>(Encryptor.Decrypt(request, LMSLicense._prodoctId));
            Assert.Equal(Client.Name, back.Name);
            Assert.Equal(Client.Company, back.Company);
            Assert.Equal(LMSLicense._prodoctId, back.ProdoctID);
            // The hash is a list of tagged entries; the processor entry must be longer than 15
            // characters, so at least three characters follow its 13-character "PROCESSOR_ID["
            // prefix.
            Assert.Equal(UniqueID.GetMachineUniqueID(), back.Hash);
            Assert.Contains(back.Hash, h => h.StartsWith("PROCESSOR_ID[") && h.Length > 15);
            Assert.Contains(back.Hash, h => h.StartsWith("USER_SID["));
        }

        [Fact]
        public void SubmitLicenseRequest_DeliversToSmtp_FalseWhenNothingListens()
        {
            // as the README starts it: a new mail folder, and its certificate trusted for this user
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "mail");
            // The stub also stores each received mail in this folder, the first one as mail1.eml,
            // which the test later compares with the received data.
            var server = new SmtpStub.SmtpServer(0, folder);
            server.Start();
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cert-sync", "--quiet --user " + Path.Combine(folder, "localhost.pem")) { UseShellExecute = false }).WaitForExit();
            Environment.SetEnvironmentVariable("LMS_SMTP_HOST", "localhost");
            try
            {
                Environment.SetEnvironmentVariable("LMS_SMTP_PORT", server.Port.ToString());
                Assert.True(lms.SubmitLicenseRequest(Client));
                var mail = Assert.Single(server.Received);
                Assert.Equal(LMSLicense._emailToAddress, mail.To.Single());
                Assert.Contains("License Request for", mail.Data);
                // The decoded mail body is an encrypted request that decrypts with the product id
                // back to the client's email.
                var back = LmsState.FromJson<LMSRequest>(Encryptor.Decrypt(LmsState.MailBody(mail.Data), LMSLicense._prodoctId));
                Assert.Equal(Client.Email, back.Email);
                Assert.Equal(mail.Data, File.ReadAllText(Path.Combine(folder, "mail1.eml")));

                // With the stub stopped and the port switched to one from FreePort, nothing
                // listens there, and SubmitLicenseRequest reports false instead of throwing.
                server.Stop();
                Environment.SetEnvironmentVariable("LMS_SMTP_PORT", DesktopLibraryTests.FreePort().ToString());
                Assert.False(lms.SubmitLicenseRequest(Client));
            }
            finally
            {
                server.Stop();
                Environment.SetEnvironmentVariable("LMS_SMTP_HOST", null);
                Environment.SetEnvironmentVariable("LMS_SMTP_PORT", null);
            }
        }

        [Fact]
        public void Activate_RefusesUnsignedResponseAndNonBase64()
        {
            var response = new UsageInformation
            {
                CreationTime = DateTime.UtcNow,
                ExpirationTime = DateTime.UtcNow.AddYears(1),
                LicenseTypeName = "Pro",
                LicenseProperty = LmsState.Properties(),
                Hash = UniqueID.GetMachineUniqueID(),
                Signature = Convert.ToBase64String(new byte[256]),
            };
            string text = Encryptor.Encrypt(Json.Serialize(response), LMSLicense._prodoctId);
            // The unsigned response is refused and nothing is stored, so Validate still finds no
            // licence.
            Assert.Equal(LMSResult.Invalid_License, lms.Activate(text));
            Assert.Equal(LMSResult.License_Not_Found, lms.Validate());
            Assert.Equal(LMSResult.General_Error, lms.Activate("not base64 at all!"));
        }

        [Fact]
        public void LocalLicense_CreateThenReadBack_ExpiredAndMissing()
        {
            // Before any licence exists, every query reports License_Not_Found and the type name
            // is an empty string.
            Assert.Equal(LMSResult.License_Not_Found, lms.Validate());
            Assert.Equal(string.Empty, lms.GetLicenseTypeName());
            Assert.Equal(LMSResult.License_Not_Found, lms.GetPropertiesNames(out _));

            DateTime expires = DateTime.UtcNow.AddDays(30);
            Assert.Equal(LMSResult.Success, lms.CreateLicense(true, "Trial", expires, LmsState.Properties()));
            // read back from the stores, not from the cached copy
            LmsState.Reset();
            // Reset must leave all three stores empty, which the read-back below depends on.
            foreach (SavingLicense store in new SavingLicense[] { new IsolatedStorageLic(), new RegistryLic(), new LocalStorageLic() })
                Assert.Empty(store.GetLicFiles());
            Assert.Equal(LMSResult.Success, lms.CreateLicense(true, "Trial", expires, LmsState.Properties()));
            // Unlike Reset, this clears only the cached licence, so the stores written by
            // CreateLicense stay and Validate and the getters must load from them.
            typeof(SavingLicense).GetField("CurrentLicense", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);

            Assert.Equal(LMSResult.Success, lms.Validate());
            Assert.Equal(LMSResult.Success, lms.GetExpirationTime(out DateTime expiration));
            // The stored expiry, once converted to UTC, must equal the requested one within a
            // second.
            Assert.Equal(expires, expiration.ToUniversalTime(), TimeSpan.FromSeconds(1));
            Assert.Equal(LMSResult.Success, lms.IsTrial(out bool trial));
            Assert.True(trial);
            Assert.Equal("Trial", lms.GetLicenseTypeName());
            Assert.Equal(LMSResult.Success, lms.GetPropertiesNames(out var names));
            Assert.Equal(new[] { "Signatures", "Volume" }, names.Keys.OrderBy(k => k));

            LmsState.Reset();
            // A licence that expired a day ago is still written, but Validate reports Expired, and
            // GetProperty gives Expired with a null property.
            Assert.Equal(LMSResult.Success, lms.CreateLicense(false, "Pro", DateTime.UtcNow.AddDays(-1), LmsState.Properties()));
            Assert.Equal(LMSResult.Expired, lms.Validate());
            Assert.Equal(LMSResult.Expired, lms.GetProperty("Signatures", out Property none));
            Assert.Null(none);
        }

        [Fact]
        public void Stores_EachCarryTheLicence_AndThePkiCheckGuardsIt()
        {
            var license = new UsageInformation
            {
                CreationTime = DateTime.UtcNow,
                ExpirationTime = DateTime.UtcNow.AddDays(10),
                LicenseTypeName = "Store",
                LicenseProperty = LmsState.Properties(),
                Hash = UniqueID.GetMachineUniqueID(),
            };
            string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Torrelia");
            foreach (SavingLicense store in new SavingLicense[] { new IsolatedStorageLic(), new RegistryLic(), new LocalStorageLic() })
            {
                // Only the local-storage store is handed a file path, under the application-data
                // folder; the other two must fill in File themselves, as the following asserts
                // require.
                license.File = store is LocalStorageLic ? new FileDetails { FilePath = Path.Combine(appData, "store.lic"), SaveType = SaveType.LocalStorage } : null;
                store.Save(license);
                UsageInformation back = store.Read(DateTime.Now.AddSeconds(1));
                Assert.Equal("Store", back.LicenseTypeName);
                Assert.True(back.File != null, store.GetType().Name);
                Assert.Equal(store.GetSaveType(), back.File.SaveType);

                // a changed .pki no longer vouches for the file: the licence is read, but not as this store's
                string pki = new LocalStorageLic().GetAppDataPath() + "\\" + "Torrelia" + "\\" + Path.GetFileName(back.File.FilePath) + ".pki";
                File.WriteAllText(pki, "tampered");
                Assert.Null(store.Read(DateTime.Now.AddSeconds(1)).File);
                // Each store's files are removed before the next store is tried.
                foreach (string file in store.GetLicFiles())
                    store.DeleteFile(file);
            }
        }

        [Fact]
        public void Usage_UpdateAndAddChangeTheProperty()
        {
            Assert.Equal(LMSResult.Success, lms.CreateLicense(false, "Pro", DateTime.UtcNow.AddDays(30), LmsState.Properties()));
            Assert.Equal(LMSResult.Success, lms.GetProperty("Signatures", out Property prop));
            // A new licence starts each property at 0, with its table value as the maximum.
            Assert.Equal("100", prop.MaxValue);
            Assert.Equal("0", prop.CurrentValue);

            // Values are polled through WaitFor because a change may appear only after the call
            // returns; UpdateProperty sets 5, then adding 3 gives 8.
            lms.UpdateProperty("Signatures", "5");
            Assert.Equal("5", WaitFor("Signatures", "5"));
            lms.AddToProperty("Signatures", 3);
            Assert.Equal("8", WaitFor("Signatures", "8"));
            // 1.5 plus 2.25 is exactly 3.75 in binary, and the expected text comes from ToString,
            // so its decimal separator follows the current culture.
            lms.AddToProperty("Volume", 1.5);
            lms.AddToProperty("Volume", 2.25);
            Assert.Equal(3.75.ToString(), WaitFor("Volume", 3.75.ToString()));

            // Volume resets every "1d", so its next reset is about a day from now; an unknown name
            // still gives Success, with DateTime.MaxValue.
            Assert.Equal(LMSResult.Success, lms.GetResetsEvery("Volume", out DateTime until));
            Assert.Equal(DateTime.Now.AddDays(1), until, TimeSpan.FromMinutes(1));
            Assert.Equal(LMSResult.Success, lms.GetResetsEvery("Unknown", out until));
            Assert.Equal(DateTime.MaxValue, until);
        }

        /// <summary>
        /// Polls up to 100 times, 50 ms apart (about 5 seconds), and returns the last value read,
        /// so on a timeout the failed assert shows the actual value.
        /// </summary>
        string WaitFor(string name, string expected)
        {
            string value = null;
            for (int i = 0; i < 100 && value != expected; i++)
            {
                Thread.Sleep(50);
                lms.GetProperty(name, out Property prop);
                value = prop.CurrentValue;
            }
            return value;
        }

        [Fact]
        public void String2Time_DaysWeeksMonthsYears()
        {
            DateTime now = DateTime.Now;
            // Days and weeks are fixed lengths, with 2w being 14 days; months and years follow the
            // calendar from now and are compared within an hour; an unknown unit or null gives
            // TimeSpan.MaxValue.
            Assert.Equal(TimeSpan.FromDays(3), Json.String2Time("3d"));
            Assert.Equal(TimeSpan.FromDays(14), Json.String2Time("2w"));
            Assert.InRange((Json.String2Time("1m") - (now.AddMonths(1) - now)).TotalHours, -1, 1);
            Assert.InRange((Json.String2Time("1y") - (now.AddYears(1) - now)).TotalHours, -1, 1);
            Assert.Equal(TimeSpan.MaxValue, Json.String2Time("1h"));
            Assert.Equal(TimeSpan.MaxValue, Json.String2Time(null));
        }

        [Fact]
        public void Deactivate_MarksTheLicenceAndTheFormShowsTheKey()
        {
            // Deactivate needs a licence; on success its key decrypts to that licence marked
            // deactivated, and afterwards Validate finds none.
            Assert.Equal(LMSResult.License_Not_Found, lms.Deactivate(out _));
            Assert.Equal(LMSResult.Success, lms.CreateLicense(false, "Pro", DateTime.UtcNow.AddDays(30), LmsState.Properties()));
            Assert.Equal(LMSResult.Success, lms.Deactivate(out string key));
            var back = LmsState.FromJson<UsageInformation>(Encryptor.Decrypt(key, LMSLicense._prodoctId));
            Assert.True(back.IsDeactivated);
            Assert.Equal("Pro", back.LicenseTypeName);
            Assert.Equal(LMSResult.License_Not_Found, lms.Validate());

            using (var form = new CyraLor.DeactivationForm())
            {
                form.SetDeactivation(key);
                form.Show();
                // DoEvents lets the shown form process its pending messages before its single rich
                // text box is read.
                Application.DoEvents();
                Assert.Equal(key, form.Controls.OfType<RichTextBox>().Single().Text);
            }
        }
    }
}
