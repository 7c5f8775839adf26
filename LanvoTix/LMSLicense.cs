/*
 * Issues licence requests and applies licence responses for one product on this machine. Generate
 * packs client details, the machine ID and the current UTC time into JSON and encrypts it with the
 * product ID as passphrase. Activate reverses that on a response, checks its signature against the
 * embedded certificate and the machine ID, merges usage counters with any licence already stored,
 * and saves the result to every store. The query methods read the stored licence at the time from
 * Helpers.GetTime and report it together with the verdict from SavingLicense.IsValid.
 */
using LanvoTix.Properties;
using LMS;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;
using System.Security.Cryptography.X509Certificates;

namespace LanvoTix
{
    public class LMSLicense
    {
        #region Constants

        // Response Constants
        private static X509Certificate2 _cert = new X509Certificate2(Resources.cert, "<CERT_PASSWORD>");

        // Company Constants 
        internal const string _productId = "<PRODUCT_ID>";

        internal const string _productName = "CTD";

        internal const string _emailToAddress = "CTD@support.example";
        internal const string _emailFromAddress = "lms-sender@mail.example";
        internal const string _emailFromPassword = "<EMAIL_PASSWORD>";

        /// <summary>
        /// Created on the first GetInstance call and shared afterwards.
        /// </summary>
        private static LMSLicense Instance;

        #endregion

        public static LMSLicense GetInstance()
        {
            if (Instance == null)
                Instance = new LMSLicense();
            return Instance;
        }

        #region Request

        public LMSResult Generate(Client Client, out string license)
        {
            // Set before the try, so the out value is an empty string whenever an exception turns
            // the result into General_Error.
            license = string.Empty;
            try
            {
                LMSRequest req = new LMSRequest
                {
                    ProdoctID = _productId,
                    Hash = UniqueID.GetMachineUniqueID(),
                    CreationTime = DateTime.UtcNow, // Current time.
                    Name = Client.Name,
                    Email = Client.Email,
                    Id = Client.Id,
                    Phone = Client.Phone,
                    Company = Client.Company,
                    LicenseType = LicenseType.User
                };

                string json = Json.Serialize(req);

                // Encrypt returns base64 text of a fresh salt, IV and cipher text, so two requests
                // for the same client never match. Activate decrypts with the same product ID.
                license = Encryptor.Encrypt(json, _productId); // Generate a license request for the product type, security id and wanted unique id.
                return LMSResult.Success;
            }
            catch (Exception)
            {
                return LMSResult.General_Error;
            }
        }

        /// <summary>
        /// The order matters. The text must be valid base64 and decrypt under the product ID, the
        /// signature must verify (otherwise Invalid_License), and the machine ID must match; only
        /// then is the stored licence merged and overwritten. Every other failure, including any
        /// exception, gives General_Error.
        /// </summary>
        public LMSResult Activate(string license)
        {
            try
            {
                DateTime NowTime = Helpers.GetTime();
                // Throws FormatException for text that is not base64, and the catch turns that
                // into General_Error.
                Convert.FromBase64String(license);
                string json = Encryptor.Decrypt(license, _productId); // Decrypt license request for the product type, security id and unique id.
                UsageInformation NewData = Json.Deserialize(json, Helpers.GetTime()); // Create usage info from the request.


                if (!Json.VerifySignedData(new LMSResponsePayload(NewData), NewData, _cert))
                    return LMSResult.Invalid_License;


                if (!UniqueID.VerifiedMachineUniqueID(NewData))
                    return LMSResult.General_Error;


                // With nothing stored yet, the merge is skipped and the new licence is saved
                // unchanged.
                UsageInformation OldData = SavingLicense.GetInstance(NowTime);
                if (OldData!=null && !MargeLicenses(NowTime, NewData, OldData))
                    return LMSResult.General_Error;

                if (SavingLicense.SaveToAll(NewData) != LMSResult.Success)
                    return LMSResult.General_Error;
                return LMSResult.Success;
            }
            catch (Exception )
            {
                return LMSResult.General_Error;
            }
        }

        #endregion

        #region Public API

        public LMSResult GetExpirationTime(out DateTime ExpirationTime)
        {
            DateTime RealTime = Helpers.GetTime();

            UsageInformation licenseinfo = SavingLicense.GetInstance(RealTime);
           // IsValid is given the licence even when it is null, and its result is returned in both
           // branches. ExpirationTime is DateTime.MinValue when nothing is stored.
           LMSResult  err = SavingLicense.IsValid(licenseinfo, RealTime);
            if (licenseinfo == null)
            {
                ExpirationTime = DateTime.MinValue;

                return err;
            }

            ExpirationTime = licenseinfo.ExpirationTime;
            return err;
        }

        public LMSResult IsTrial(out bool IsTrial)
        {
            DateTime RealTime = Helpers.GetTime();

            UsageInformation licenseinfo = SavingLicense.GetInstance(RealTime);
            LMSResult err = SavingLicense.IsValid(licenseinfo, RealTime);

            if (licenseinfo == null)
            {
                IsTrial = false;

                return err;
            }

            IsTrial = licenseinfo.IsTrial;

            return err;
        }

        public string GetLicenseTypeName()
        {
            UsageInformation licenseinfo = SavingLicense.GetInstance(Helpers.GetTime());
            if (licenseinfo == null)
                return string.Empty;

            return licenseinfo.LicenseTypeName;
        }

        /// <summary>
        /// Builds a licence locally for this machine, without a request or signature check, and
        /// saves it to every store.
        /// </summary>
        public LMSResult CreateLicense(bool IsTrial, string LicenseTypeName, DateTime ExpirationTime, Dictionary<string, LicenseParameters> LicenseProperty)
        {
            DateTime NowTime = Helpers.GetTime();
            UsageInformation licenseinfo = new UsageInformation
            {
                IsTrial = IsTrial,
                IsDeactivated = false,
                LicenseTypeName = LicenseTypeName,
                ExpirationTime = ExpirationTime,
                Hash = UniqueID.GetMachineUniqueID(),
                CreationTime = DateTime.UtcNow,
                LicenseProperty = LicenseProperty
            };

            // Derived from the machine hash length: a hash of 34 characters gives 32.
            licenseinfo.LicenseStrength = (licenseinfo.Hash.Length - 2);
            licenseinfo.LicensePropertyUses = new Dictionary<string, PropertyUses>();

            // Each property gets a usage entry that starts now and resets at the interval parsed
            // from its ResetsEvery text.
            foreach (var item in licenseinfo.LicenseProperty)
            {
                licenseinfo.LicensePropertyUses.Add(item.Key, new PropertyUses()
                {
                    StartTime = NowTime,
                    ResetEvery = Json.String2Time(item.Value.ResetsEvery)
                });
            }

            return SavingLicense.SaveToAll(licenseinfo);
        }

        #endregion

        #region Email

        /// <summary>
        /// Returns true only when Generate succeeds and the message is sent. Any exception,
        /// including a bad port setting or a send that exceeds the 20000 ms (20 second) timeout,
        /// returns false.
        /// </summary>
        public bool SubmitLicenseRequest(Client Client)
        {
            try
            {
                string license;
                LMSResult res = Generate(Client, out license);
                if (res == LMSResult.Success)
                {
                    MailAddress fromAddress = new MailAddress(_emailFromAddress, "Torrelia LMS");
                    MailAddress toAddress = new MailAddress(_emailToAddress, "Technical Support");

                    string subject = $"License Request for CTD - { Client.Name} ({ Client.Company})";

                    // Host and port come from the LMS_SMTP_HOST and LMS_SMTP_PORT environment
                    // variables, falling back to the defaults shown.
                    SmtpClient client = new SmtpClient
                    {
                        Host = Helpers.Setting("LMS_SMTP_HOST", "smtp.gmail.com"),
                        Port = int.Parse(Helpers.Setting("LMS_SMTP_PORT", "587")),
                        EnableSsl = true,
                        DeliveryMethod = SmtpDeliveryMethod.Network,
                        Credentials = new NetworkCredential(fromAddress.Address, _emailFromPassword),
                        Timeout = 20000
                    };
                    using (MailMessage message = new MailMessage(fromAddress, toAddress)
                    {
                        Subject = subject,
                        Body = license
                    })
                    {
                        client.Send(message);
                    } 
                    return true;
                }
            }
            catch
            {
            }
            return false;
    }

        #endregion

        #region Helping Methods

        /// <summary>
        /// Returns false, which blocks activation, when the new licence has the same creation time
        /// or signature as the stored one, or is not newer. Otherwise the new licence takes over
        /// the stored File and CreationTime before usage is merged.
        /// </summary>
        private bool MargeLicenses(DateTime TimeNow, UsageInformation NewLicense, UsageInformation OldLicense)
        {
            
            if (NewLicense.CreationTime == OldLicense.CreationTime || OldLicense.Signature == NewLicense.Signature)
                return false;

            if(OldLicense.CreationTime>= NewLicense.CreationTime)
            {
                return false;
            }
            NewLicense.File = OldLicense.File;
            NewLicense.CreationTime = OldLicense.CreationTime;
            // A new trial keeps the old usage counters as they are.
            if(NewLicense.IsTrial)
            {
                NewLicense.LicensePropertyUses = OldLicense.LicensePropertyUses;
                return true;
            }
            // After a trial or deactivated licence, the new one starts with its own counters.
            if(OldLicense.IsTrial || OldLicense.IsDeactivated)
            {
                return true;
            }
            // Each property in the new licence must already have a LicensePropertyUses entry, or
            // the lookup throws and Activate reports General_Error.
            foreach (var NewProperty in NewLicense.LicenseProperty)
            {
                if (!Helpers.IsNumeric(NewProperty.Value.Value))
                {
                    NewLicense.LicensePropertyUses[NewProperty.Key].StartTime = TimeNow;
                    continue;
                }
                // Uses default to "0" when the old licence kept no counter, so the carried balance
                // becomes minus the old limit. With an old limit of "100", 30 uses give "-70" and
                // no counter gives "-100".
                string uses = "0";
                if (OldLicense.LicensePropertyUses != null && OldLicense.LicensePropertyUses.ContainsKey(NewProperty.Key))
                    uses = OldLicense.LicensePropertyUses[NewProperty.Key].CurrentValue;

                // The balance is carried only when the old licence also defined this property. In
                // every numeric case StartTime restarts at TimeNow.
                if (OldLicense.LicensePropertyUses != null && OldLicense.LicenseProperty.ContainsKey(NewProperty.Key))
                {
                    NewLicense.LicensePropertyUses[NewProperty.Key].CurrentValue = Helpers.CalculateBalance(OldLicense.LicenseProperty[NewProperty.Key].Value, uses);
                    NewLicense.LicensePropertyUses[NewProperty.Key].StartTime = TimeNow;
                }
                else
                {
                    NewLicense.LicensePropertyUses[NewProperty.Key].StartTime = TimeNow;
                }
            }
            return true;
        }

        #endregion


    }
}
