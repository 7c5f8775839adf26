/*
 * LMSLicense is a process-wide singleton that fronts the stored license. It builds encrypted
 * license requests from client details and can mail them, activates a returned license after
 * checking its signature and machine binding, and answers queries about validity, expiry, trial
 * state and per-property limits. Almost every query reloads the stored license through
 * SavingLicense.GetInstance with the time from Helpers.GetTime, and most then check it with
 * SavingLicense.IsValid. Usage counters change asynchronously: UpdateProperty and AddToProperty
 * enqueue jobs under a lock on _jobs, and a single thread-pool worker, ProcessQueuedItems, drains
 * them and saves after each change. Activating over an existing license first merges usage
 * counters through MargeLicenses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace LMS
{
    public class LMSLicense
    {
        /// <summary>
        /// Passed as the second argument to Encryptor.Encrypt and Decrypt as well as sent as the
        /// product id, so requests, licenses and deactivation keys all depend on this value.
        /// </summary>
        internal const string _prodoctId = "<PRODUCT_ID>";
        internal const string _prodoctName = "CTD Server";
        internal const string _emailToAddress = "support@vendor.example";
        internal const string _emailFromAddress = "licensing@mailer.example";
        internal const string _emailFromPassword = "<SMTP_PASSWORD>";

        #region  Initialization

        /// <summary>
        /// Read and written only under lock(_jobs): set when a worker is queued and cleared by that
        /// worker once it finds the queue empty, so enqueuers start a new worker only when none is
        /// pending.
        /// </summary>
        bool _delegateQueuedOrRunning = false;
        /// <summary>
        /// Loaded once per process from an embedded resource; Activate checks each license's
        /// signature against it.
        /// </summary>
        static X509Certificate2 _cert = new X509Certificate2(DesktopLicenseServer.Properties.Resources.cert, "<CERT_PASSWORD>"); // for private key

        Queue<UpdateParameter> _jobs = new Queue<UpdateParameter>();
        static LMSLicense Instance;

        /// <summary>
        /// Creates the instance on first call; because the job queue lives on the instance, every
        /// caller of GetInstance shares one queue and one worker flag.
        /// </summary>
        public static LMSLicense GetInstance()
        {
            if (Instance == null)
                Instance = new LMSLicense();
            return Instance;
        }


        #endregion
        #region Public Functions

        /// <summary>
        /// Serializes the machine hash, the UTC creation time, the client details and
        /// LicenseType.User, then encrypts the text; any exception yields General_Error with
        /// license left empty.
        /// </summary>
        public LMSResult Generate(Client Client, out string license)
        {
            license = string.Empty;
            try
            {
                string temp = Json.Serialize(new LMSRequest()
                {
                    ProdoctID = _prodoctId,
                    Hash = UniqueID.GetMachineUniqueID(),
                    CreationTime = DateTime.UtcNow,
                    Name = Client.Name,
                    Email = Client.Email,
                    Id = Client.Id,
                    Phone = Client.Phone,
                    Company = Client.Company,
                    LicenseType = LicenseType.User
                });

                license = Encryptor.Encrypt(temp, _prodoctId);
                return LMSResult.Success;
            }
            catch
            {
                return LMSResult.General_Error;
            }
        }

        public LMSResult Activate(string license)
        {
            try
            {
                var timeNow = Helpers.GetTime();
                // The decoded bytes are discarded; the call throws FormatException on text that is
                // not Base64, and the catch turns that into General_Error before decryption is
                // tried.
                Convert.FromBase64String(license);

                var licenseInformation = Json.Deserialize(Encryptor.Decrypt(license, _prodoctId), Helpers.GetTime());
                // A signature mismatch is the only failure reported as Invalid_License; every
                // other failure in this method returns General_Error.
                if (!Json.VerifySignedData(new LMSResponsePayload(licenseInformation), licenseInformation, _cert))
                    return LMSResult.Invalid_License;
                if (!UniqueID.VerifiedMachineUniqueID(licenseInformation))
                    return LMSResult.General_Error;

                var OldLicense = SavingLicense.GetInstance(timeNow);
                // With a license already stored, MargeLicenses must accept the new one, which
                // requires a strictly later creation time, or activation fails and nothing is
                // saved.
                if (OldLicense != null)
                {
                    if (!MargeLicenses(timeNow, licenseInformation, OldLicense))
                        return LMSResult.General_Error;
                }

                if (SavingLicense.SaveToAll(licenseInformation) != LMSResult.Success)
                    return LMSResult.General_Error;
                return LMSResult.Success;
            }
            catch (Exception e)
            {
                return LMSResult.General_Error;
            }
        }

        /// <summary>
        /// The license is saved as deactivated before the key is built, so a failed save returns no
        /// key, and the key is the whole serialized license, encrypted.
        /// </summary>
        public LMSResult Deactivate(out string DeactivateKey)
        {
            DeactivateKey = string.Empty;
            var License = SavingLicense.GetInstance(Helpers.GetTime());
            if (License == null)
                return LMSResult.License_Not_Found;
            License.IsDeactivated = true;
            if (SavingLicense.SaveToAll(License) != LMSResult.Success)
                return LMSResult.General_Error;

            var temp = Json.Serialize(License);
            DeactivateKey = Encryptor.Encrypt(temp, _prodoctId);
            return LMSResult.Success;

        }

        public LMSResult Validate()
        {
            var timeNow = Helpers.GetTime();
            var License = SavingLicense.GetInstance(timeNow);
            if (License == null)
                return LMSResult.License_Not_Found;
            return SavingLicense.IsValid(License, timeNow);
        }

        /// <summary>
        /// Finds the end of the current reset window. With StartTime S, ResetEvery one day and now
        /// at S plus 2.5 days, until goes S+1d, S+2d, S+3d and stops at S+3d. A missing property or
        /// license throws inside the try and leaves until at MaxValue, while res is still returned.
        /// </summary>
        public LMSResult GetResetsEvery(string PropertyName, out DateTime until)
        {
            var timeNow = Helpers.GetTime();
            var License = SavingLicense.GetInstance(timeNow);
            LMSResult res = SavingLicense.IsValid(License, timeNow);

            until = DateTime.MaxValue;

            try
            {
                // A ResetEvery of TimeSpan.MaxValue means the property never resets, so until
                // stays at DateTime.MaxValue and the loop below is skipped.
                if (License.LicensePropertyUses[PropertyName].ResetEvery != TimeSpan.MaxValue)
                {
                    until = License.LicensePropertyUses[PropertyName].StartTime.Add(License.LicensePropertyUses[PropertyName].ResetEvery);
                }

                if (timeNow >= until)
                {
                    while (timeNow > until)
                    {
                        until = until.Add(License.LicensePropertyUses[PropertyName].ResetEvery);
                    }
                }

            }
            catch
            {

            }

            return res;

        }

        /// <summary>
        /// Returns the limit as MaxValue, the usage in the current window as CurrentValue and the
        /// window end as TimeLeft; an invalid license returns its result with Prop null.
        /// </summary>
        public LMSResult GetProperty(string PropertyName, out Property Prop)
        {
            var timeNow = Helpers.GetTime();
            var License = SavingLicense.GetInstance(timeNow);
            LMSResult res = SavingLicense.IsValid(License, timeNow);
            if (res != LMSResult.Success)
            {
                Prop = null;
                return res;
            }

            try
            {
                Prop = new Property()
                {
                    MaxValue = License.LicenseProperty[PropertyName].Value,
                };

                try
                {

                    DateTime until = DateTime.MaxValue;

                    if (License.LicensePropertyUses[PropertyName].ResetEvery != TimeSpan.MaxValue)
                    {
                        until = License.LicensePropertyUses[PropertyName].StartTime.Add(License.LicensePropertyUses[PropertyName].ResetEvery);
                    }
                    // The stored window has ended: TimeLeft gets the end of the window that holds
                    // now, and the usage is reset.
                    if (timeNow >= until)
                    {
                        while (timeNow > until)
                        {
                            until = until.Add(License.LicensePropertyUses[PropertyName].ResetEvery);
                        }
                        Prop.TimeLeft = until;

                        if (Prop.CurrentValue == null)
                        {
                            if (double.TryParse(Prop.MaxValue, out double _))
                                Prop.CurrentValue = "0";
                        }
                        // Moves the stored window start to the start of the window holding now and
                        // stores the reset value, so usage counts from zero until the next
                        // boundary.
                        License.LicensePropertyUses[PropertyName].StartTime = until.Subtract(License.LicensePropertyUses[PropertyName].ResetEvery);
                        License.LicensePropertyUses[PropertyName].CurrentValue = Prop.CurrentValue;
                        SavingLicense.SaveToAll(License);

                    }
                    else
                    {
                        // Still inside the stored window, so the recorded usage is reported as it
                        // stands.
                        Prop.TimeLeft = until;

                        Prop.CurrentValue = License.LicensePropertyUses[PropertyName].CurrentValue;
                    }

                    // A numeric limit with no recorded use reports "0"; a non-numeric limit keeps
                    // a null CurrentValue.
                    if (Prop.CurrentValue == null)
                    {
                        if (double.TryParse(Prop.MaxValue, out double _))
                            Prop.CurrentValue = "0";
                    }

                }
                catch
                {
                }
                return LMSResult.Success;
            }
            catch
            {
                Prop = null;
                return LMSResult.General_Error;
            }
        }
        /// <summary>
        /// The validity result is returned as is, so a caller still gets the expiration time of a
        /// license that failed validation; MinValue means no license is stored.
        /// </summary>
        public LMSResult GetExpirationTime(out DateTime ExpirationTime)
        {
            var timeNow = Helpers.GetTime();
            var License = SavingLicense.GetInstance(timeNow);
            LMSResult res = SavingLicense.IsValid(License, timeNow);
            if (License == null)
            {
                ExpirationTime = DateTime.MinValue;
                return res;
            }
            ExpirationTime = License.ExpirationTime;
            return res;
        }
        public LMSResult IsTrial(out bool IsTrial)
        {
            var timeNow = Helpers.GetTime();
            var License = SavingLicense.GetInstance(timeNow);
            LMSResult res = SavingLicense.IsValid(License, timeNow);
            if (License == null)
            {
                IsTrial = false;
                return res;
            }
            IsTrial = License.IsTrial;
            return res;
        }
        /// <summary>
        /// Performs no validity check; an empty string means no license is stored.
        /// </summary>
        public string GetLicenseTypeName()
        {
            UsageInformation License = SavingLicense.GetInstance(Helpers.GetTime());
            if (License == null)
                return string.Empty;
            return License.LicenseTypeName;
        }
        /// <summary>
        /// Time is captured when the job is queued, and the worker validates the license against
        /// that time, not the time it runs. NewValue is stored as a string and replaces the current
        /// value.
        /// </summary>
        public void UpdateProperty(string PropertyName, string NewValue)
        {
            lock (_jobs)
            {
                _jobs.Enqueue(new UpdateParameter()
                {
                    PropertyName = PropertyName,
                    NewValue = NewValue,
                    Action = Action.Update,
                    Time = Helpers.GetTime()
                });
                if (!_delegateQueuedOrRunning)
                {
                    _delegateQueuedOrRunning = true;
                    ThreadPool.UnsafeQueueUserWorkItem(ProcessQueuedItems, null);
                }
            }
        }
        /// <summary>
        /// The worker adds value as a double when it is one and otherwise casts it to int, so
        /// values of any other numeric type end in the swallowed catch and are dropped.
        /// </summary>
        public void AddToProperty(string PropertyName, object value)
        {
            lock (_jobs)
            {
                _jobs.Enqueue(new UpdateParameter()
                {
                    PropertyName = PropertyName,
                    NewValue = value,
                    Action = Action.Add,
                    Time = Helpers.GetTime()
                });
                if (!_delegateQueuedOrRunning)
                {
                    _delegateQueuedOrRunning = true;
                    ThreadPool.UnsafeQueueUserWorkItem(ProcessQueuedItems, null);
                }
            }
        }
        /// <summary>
        /// Returns the stored dictionary itself without a validity check, so changes made by the
        /// caller affect this loaded license object.
        /// </summary>
        public LMSResult GetPropertiesNames(out Dictionary<string, LicenseParameters> LicenseProperty)
        {
            var License = SavingLicense.GetInstance(Helpers.GetTime());
            if (License == null)
            {
                LicenseProperty = null;
                return LMSResult.License_Not_Found;
            }
            LicenseProperty = License.LicenseProperty;
            return LMSResult.Success;
        }

        public LMSResult CreateLicense(bool IsTrial,
                                       string LicenseTypeName,
                                       DateTime ExpirationTime,
                                       Dictionary<string, LicenseParameters> LicenseProperty)
        {
            DateTime TimeNow = Helpers.GetTime();
            UsageInformation License = new UsageInformation()
            {
                IsTrial = IsTrial,
                IsDeactivated = false,
                LicenseTypeName = LicenseTypeName,
                ExpirationTime = ExpirationTime,
                Hash = UniqueID.GetMachineUniqueID(),
                CreationTime = DateTime.UtcNow,
                LicenseProperty = LicenseProperty,

            };

            // Derived from the machine hash length: a 34-character hash gives 32.
            License.LicenseStrength = License.Hash.Length - 2;

            // Each property gets a usage entry whose window starts now, with its reset interval
            // parsed from ResetsEvery by Json.String2Time.
            License.LicensePropertyUses = new Dictionary<string, PropertyUses>();
            foreach (var item in License.LicenseProperty)
            {
                License.LicensePropertyUses.Add(item.Key, new PropertyUses()
                {
                    StartTime = TimeNow,
                    ResetEvery = Json.String2Time(item.Value.ResetsEvery)
                });
            }
            return SavingLicense.SaveToAll(License);
        }

        /// <summary>
        /// Generates the request key and mails it as the message body; the SMTP host and port come
        /// from Helpers.Setting with defaults, and the timeout is 20000 milliseconds, that is 20
        /// seconds. A bad port setting or a failed send is caught and returns false.
        /// </summary>
        public bool SubmitLicenseRequest(Client Client)
        {
            try
            {
                string requestKey;
                if (Generate(Client, out requestKey) == LMSResult.Success)
                {
                    var fromAddress = new MailAddress(_emailFromAddress, "Torrelia LMS");
                    var toAddress = new MailAddress(_emailToAddress, "Technical Support");
                    string subject = $"License Request for {_prodoctName} - {Client.Name} ({Client.Company})";

                    var smtp = new SmtpClient
                    {
                        Host = Helpers.Setting("LMS_SMTP_HOST", "smtp.gmail.com"),
                        Port = int.Parse(Helpers.Setting("LMS_SMTP_PORT", "587")),
                        EnableSsl = true,
                        DeliveryMethod = SmtpDeliveryMethod.Network,
                        Credentials = new NetworkCredential(fromAddress.Address, _emailFromPassword),
                        Timeout = 20000
                    };
                    using (var message = new MailMessage(fromAddress, toAddress)
                    {
                        Subject = subject,
                        Body = requestKey
                    })
                    {
                        smtp.Send(message);
                    }
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        #endregion

        #region Private Functions
        /// <summary>
        /// Dequeues under the lock but processes outside it, so enqueuers are not blocked while the
        /// license is saved.
        /// </summary>
        void ProcessQueuedItems(object ignored)
        {
            while (true)
            {
                UpdateParameter parameter;
                lock (_jobs)
                {
                    if (_jobs.Count == 0)
                    {
                        // Cleared under the same lock that enqueuers check, so a job queued after
                        // this point finds the flag false and starts a new worker.
                        _delegateQueuedOrRunning = false;
                        break;
                    }
                    parameter = _jobs.Dequeue();
                }
                try
                {
                    var License = SavingLicense.GetInstance(parameter.Time);
                    LMSResult res = SavingLicense.IsValid(License, parameter.Time);
                    // A job against a license that is not valid at its enqueue time is dropped.
                    if (res != LMSResult.Success)
                        continue;

                    try
                    {

                        // Write to the file.
                        if (parameter.Action == Action.Update)
                        {
                            License.LicensePropertyUses[parameter.PropertyName].CurrentValue = (string)parameter.NewValue;
                        }
                        else if (License.LicensePropertyUses[parameter.PropertyName].CurrentValue == null)
                        {
                            // An Add with no recorded value stores the added value as text; later
                            // adds parse that text.
                            License.LicensePropertyUses[parameter.PropertyName].CurrentValue = parameter.NewValue?.ToString() ?? "";
                        }
                        else if (parameter.NewValue is double)
                        {
                            License.LicensePropertyUses[parameter.PropertyName].CurrentValue =
                            (double.Parse(License.LicensePropertyUses[parameter.PropertyName].CurrentValue) + (double)parameter.NewValue).ToString();
                        }
                        else
                        {
                            // Integer addition: a current value of "5" plus 3 stores "8". A parse
                            // or cast failure is swallowed and the job is lost.
                            License.LicensePropertyUses[parameter.PropertyName].CurrentValue =
                            (int.Parse(License.LicensePropertyUses[parameter.PropertyName].CurrentValue) + (int)parameter.NewValue).ToString();
                        }

                        SavingLicense.SaveToAll(License);
                    }
                    catch { }
                }
                catch
                {
                    // When loading or validating throws, a replacement worker is queued before
                    // rethrowing, so the remaining jobs are still processed; the flag stays set
                    // for that worker.
                    ThreadPool.UnsafeQueueUserWorkItem(ProcessQueuedItems, null);
                    throw;
                }
            }
        }

        bool MargeLicenses(DateTime TimeNow, UsageInformation NewLicense, UsageInformation OldLicense)
        {
            // Rejects a license whose creation time is not strictly later than the stored one's,
            // which also blocks activating the same key twice.
            if (NewLicense.CreationTime == OldLicense.CreationTime || OldLicense.CreationTime >= NewLicense.CreationTime) // The Same Key
                return false;

            NewLicense.File = OldLicense.File;

            // A trial license takes over the stored usage counters unchanged.
            if (NewLicense.IsTrial) // Transitional license, counter will made the same as the expiring license
            {
                NewLicense.LicensePropertyUses = OldLicense.LicensePropertyUses;
                return true;
            }

            // Over a trial or deactivated license, the new license keeps the usage entries it came
            // with.
            if (OldLicense.IsTrial || OldLicense.IsDeactivated) // expired license
            {
                return true;
            }

            foreach (var item in NewLicense.LicenseProperty)
            {
                // Non-numeric limits keep their value and only restart their window now.
                if (!Helpers.IsNumeric(item.Value.Value))
                {
                    NewLicense.LicensePropertyUses[item.Key].StartTime = TimeNow;
                    continue;
                }

                // Used when the old license has no usage record for this property, so the old
                // usage counts as nothing spent.
                string currentLicenseValue = "0"; //if Property is not exist in the current Setting - will set as is not used
                if (OldLicense.LicensePropertyUses != null && OldLicense.LicensePropertyUses.ContainsKey(item.Key))
                {
                    currentLicenseValue = OldLicense.LicensePropertyUses[item.Key].CurrentValue;
                }
                if (OldLicense.LicensePropertyUses != null && OldLicense.LicenseProperty.ContainsKey(item.Key)) // value of unlimited
                {
                    // The counter becomes the result of Helpers.CalculateBalance applied to the
                    // old limit and the old usage, with a new window starting now.
                    NewLicense.LicensePropertyUses[item.Key].CurrentValue = Helpers.CalculateBalance(OldLicense.LicenseProperty[item.Key].Value, currentLicenseValue);
                    NewLicense.LicensePropertyUses[item.Key].StartTime = TimeNow;
                    continue;
                }
                // A property the old license did not define keeps its counter and starts its
                // window now.
                NewLicense.LicensePropertyUses[item.Key].StartTime = TimeNow;
            }
            return true;

        }



        #endregion
    }
}
