using DesktopLibrary.SignWebService;
using System;
using System.ServiceModel;
using System.Diagnostics;
using System.ServiceModel.Description;


namespace DesktopLibrary
{
    /// <summary>
    /// Only the constructor sets IP and Port, so an instance stays bound to one host and port, and
    /// every call goes through the single client cached in m_client.
    /// </summary>
    public class DesktopLib
    {
        /// <summary>
        /// Response.ResCode is cast straight to this type, so service codes map by number. A number
        /// outside the list still casts, giving an ERRORS value that has no name.
        /// </summary>
        public enum ERRORS
        {
            /// <summary>
            /// Zero is the only result the sign methods treat as success, and they test ResCode ==
            /// 0 directly rather than this member.
            /// </summary>
            Success = 0,
            FileIsCorrupt = 1,
            PasswordIncorrect = 2,
            CertificateNotFound = 3,
            LicenseExpired = 4,
            SignignProcessError = 5,
            FailedToSendMail = 6,
            DeviceIsDisconnected = 7,
            LimitedLicense = 8,
            DigestAlgorithmIsNotSupported = 9,
            CertificateIsNotSelected = 10,
            PopupCanceled = 11,
            InsufficientLicenseType = 12,
            TsaIsEmptyOrNotEnabled = 13,
            DocumentAlreadySigned = 14,
            InvalidCMS = 15,
            ProfileDoesNotExist = 16,
            ImageNotOK = 17,
            CannotWRiteToOutputFile = 18,
            PdfSigNotEnoughSpace = 19,
            FailedToGenerateSig = 20,
            RuleIsAlreadyRunning = 21,
            OutputFolderDoesNotExist = 22,
            /// <summary>
            /// Every public method also sets this locally when an exception escapes the service
            /// call or the Base64 decoding.
            /// </summary>
            InternalError = 23,
            NoFilesSelected = 24,
            CorruptedLicenseFile = 25,
            OutOfMemory = 26,
            FailedToReadFromFile = 27,
            /// <summary>
            /// Set only locally, when GetClient yields no client, which means no service operation
            /// was called.
            /// </summary>
            CONNECTION_ERROR = 1000
        }

        public enum EndpointType
        {
            PDF,
            PLAIN,
            XLSX,
            DOCX,
            SIGNED_XML,
            PROFILES_LIST,
            SET_PROFILE
        }

        /// <summary>
        /// Null until the first call. GetClient replaces it whenever it is not in the Opened state,
        /// and all public methods share it.
        /// </summary>
        private SignWebService.SignServiceClient m_client;
        /// <summary>
        /// Private and written only by the constructor. Each public method passes IP and Port to
        /// GetClient on every call.
        /// </summary>
        private String IP
        {
            get;
            set;
        }
        private String Port
        {
            get;
            set;
        }

        /// <summary>
        /// Stores the address only. No connection is made until the first public call, so a bad
        /// host or port first shows up there as CONNECTION_ERROR.
        /// </summary>
        public DesktopLib(String ip,String port)
        {
            IP = ip;
            Port = port;
        }
        
        /// <summary>
        /// Returns the cached client while it is Opened, and otherwise builds and opens a new one.
        /// If building or opening throws, it logs the exception and returns null instead of
        /// throwing.
        /// </summary>
        private SignWebService.SignServiceClient GetClient(String ip, String port)
        {
            try
            {
                // Only the Opened state short-circuits here. A client that is Created, Closed or
                // Faulted falls through and is replaced.
                if(m_client != null && m_client.State == CommunicationState.Opened)
                {
                    return m_client;
                }
                // a client that failed is let go before a new one takes its place
                m_client?.Abort();

                // SecurityMode.None has to match the service's binding, or opening the channel
                // fails and the callers report CONNECTION_ERROR.
                NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
                // The buffer and quota limits are raised to Int32.MaxValue so that whole documents
                // and their Base64 results fit in one message. The WCF defaults of 65536 bytes
                // would make larger files fail with a quota exception, which the callers report as
                // InternalError.
                binding.MaxBufferPoolSize = Int32.MaxValue;
                binding.MaxBufferSize = Int32.MaxValue;
                // Caps the connections pooled to this endpoint at 10.
                binding.MaxConnections = 10;
                binding.MaxReceivedMessageSize = Int32.MaxValue;
                binding.ReaderQuotas.MaxArrayLength = Int32.MaxValue;
                binding.ReaderQuotas.MaxBytesPerRead = Int32.MaxValue;
                binding.ReaderQuotas.MaxDepth = Int32.MaxValue;
                binding.ReaderQuotas.MaxNameTableCharCount = Int32.MaxValue;
                binding.ReaderQuotas.MaxStringContentLength = Int32.MaxValue;

                EndpointAddress address = new EndpointAddress("net.tcp://" + ip + ":" + port + "/SignService");
                m_client = new SignWebService.SignServiceClient(binding,address);
                // Open connects synchronously. If it throws, m_client keeps the unopened instance,
                // and the next call sees that it is not Opened and replaces it.
                m_client.Open();

                return m_client;
            }
            catch(Exception e)
            {
                // Log.E swallows its own failures, so logging cannot turn this null return into an
                // exception.
                Log.E(e);
                return null;
            }
        }

        

        /// <summary>
        /// Sends the raw file bytes and returns the signed file. On a non-zero ResCode it returns
        /// null and puts that code in error, and FileData is decoded only on success.
        /// </summary>
        public byte[] SignPDF(byte[] input, String profile, String password,String filename,out ERRORS error)
        {
            // error starts as Success and is overwritten by whichever path ends the call, so the
            // out value is assigned on every path.
            error = ERRORS.Success;
            try
            {
                SignWebService.SignServiceClient client = GetClient(IP, Port);
                // GetClient reports a failed connection as null rather than throwing, so that case
                // is checked here and not left to the catch.
                if (client == null)
                {
                    error = ERRORS.CONNECTION_ERROR;
                    return null;
                }

                // The input goes whole in one message, which is what the raised binding limits
                // allow. The Response carries both the result code and the Base64 data.
                Response response = client.SignPDF(input,profile,password,filename);
                String base64 = response.FileData;
                // Assigned before the success test, so a failed signing still reports the
                // service's own code. For example, ResCode 2 becomes PasswordIncorrect.
                error = (ERRORS)response.ResCode;
                if (response.ResCode == 0)
                {
                    // FromBase64String throws on malformed or null data. The catch then replaces
                    // the Success already stored with InternalError.
                    return System.Convert.FromBase64String(base64);
                }
                else
                {
                    // On a failure code, FileData is not read at all.
                    return null;
                }
            }
            catch (Exception e)
            {
                // Overrides any code already taken from the response, for example when decoding
                // fails after ResCode 0. A communication failure here usually leaves m_client
                // faulted, and the next GetClient then sees a state other than Opened and builds a
                // new client.
                error = ERRORS.InternalError;
                Log.E(e);
                return null;
            }
        }

        /// <summary>
        /// Asks the service to restart. Restart returns nothing that is read, so Success here only
        /// means the call returned without an exception.
        /// </summary>
        public void RestartCTD(out ERRORS error)
        {
            error = ERRORS.Success;
            try
            {
                SignWebService.SignServiceClient client = GetClient(IP, Port);
                if (client == null)
                {
                    error = ERRORS.CONNECTION_ERROR;
                    return;
                }
                client.Restart();

            }
            catch (Exception e)
            {
                error = ERRORS.InternalError;
                Log.E(e);
            }
        }
        
        /// <summary>
        /// Sends the profile settings for the given type and profile name. The only outcome is
        /// ResCode cast to ERRORS.
        /// </summary>
        public void SetProfileDetails(String type, String profileName, ProfileDetails profileDetails, out ERRORS error)
        {
            error = ERRORS.Success;
            try
            {
                SignWebService.SignServiceClient client = GetClient(IP, Port);
                if (client == null)
                {
                    error = ERRORS.CONNECTION_ERROR;
                    return;
                }

                Response response = client.SetProfileData(type,profileName,profileDetails);
                // The service returns no data here, so this code is the whole result.
                error = (ERRORS)response.ResCode;
            }
            catch (Exception e)
            {
                error = ERRORS.InternalError;
                Log.E(e);
            }
        }

        /// <summary>
        /// Follows the same flow as SignPDF, through the service's SignWord operation.
        /// </summary>
        public byte[] SignWord(byte[] input, String profile, String password, String filename, out ERRORS error)
        {
            error = ERRORS.Success;
            try
            {
                SignWebService.SignServiceClient client = GetClient(IP, Port);
                if (client == null)
                {
                    error = ERRORS.CONNECTION_ERROR;
                    return null;
                }

                Response response = client.SignWord(input, profile, password, filename);
                String base64 = response.FileData;
                error = (ERRORS)response.ResCode;
                if (response.ResCode == 0)
                {
                    return System.Convert.FromBase64String(base64);
                }
                else
                {
                    return null;
                }
            }
            catch (Exception e)
            {
                error = ERRORS.InternalError;
                Log.E(e);
                return null;
            }
        }

        /// <summary>
        /// Follows the same flow as SignPDF, through SignExcel. Here error is first set inside the
        /// try, but every path, the catch included, still assigns it.
        /// </summary>
        public byte[] SignExcel(byte[] input, String profile, String password, String filename, out ERRORS error)
        {
            try
            {
                error = ERRORS.Success;
                SignWebService.SignServiceClient client = GetClient(IP, Port);
                if (client == null)
                {
                    error = ERRORS.CONNECTION_ERROR;
                    return null;
                }

                Response response = client.SignExcel(input, profile, password, filename);
                String base64 = response.FileData;
                error = (ERRORS)response.ResCode;
                if (response.ResCode == 0)
                {
                    return System.Convert.FromBase64String(base64);
                }
                else
                {
                    return null;
                }
            }
            catch (Exception e)
            {
                error = ERRORS.InternalError;
                Log.E(e);
                return null;
            }
        }

        /// <summary>
        /// Returns the service's array as it arrives. error stays Success whatever the array holds,
        /// so callers must handle null or empty results themselves.
        /// </summary>
        public ProfileData[] GetProfilesList(String type,out ERRORS error)
        {
            error = ERRORS.Success;
            try
            {
                SignWebService.SignServiceClient client = GetClient(IP, Port);
                if (client == null)
                {
                    error = ERRORS.CONNECTION_ERROR;
                    return null;
                }

               return client.GetProfilesList(type);
               
            }
            catch (Exception e)
            {
                error = ERRORS.InternalError;
                Log.E(e);
                return null;
            }
        }

        /// <summary>
        /// Follows the same flow as SignPDF, through SignPlain.
        /// </summary>
        public byte[] SignPlain(byte[] input, String profile, String password, String filename,out ERRORS error)
        {
            error = ERRORS.Success;
            try
            {
                SignWebService.SignServiceClient client = GetClient(IP, Port);
                if (client == null)
                {
                    error = ERRORS.CONNECTION_ERROR;
                    return null;
                }

                Response response = client.SignPlain(input, profile, password, filename);
                String base64 = response.FileData;
                error = (ERRORS)response.ResCode;
                if (response.ResCode == 0)
                {
                    return System.Convert.FromBase64String(base64);
                }
                else
                {
                    return null;
                }
            }
            catch (Exception e)
            {
                error = ERRORS.InternalError;
                Log.E(e);
                return null;
            }
        }

        /// <summary>
        /// Returns the service's verdict directly. false also comes back on a connection failure or
        /// an exception, so only error tells a failed check from a failed call.
        /// </summary>
        public bool VerifyPlain(byte[] input, String profile, String filename,out ERRORS error)
        {
            error = ERRORS.Success;
            try
            {
                SignWebService.SignServiceClient client = GetClient(IP, Port);
                if (client == null)
                {
                    error = ERRORS.CONNECTION_ERROR;
                    return false;
                }

                return client.VerifyPlain(input, profile, filename);
            }
            catch (Exception e)
            {
                error = ERRORS.InternalError;
                Log.E(e);
                return false;
            }
        }


        /// <summary>
        /// Writes to the Windows Application event log under LogSource, registering the source
        /// first if it is missing. Every failure inside is swallowed, so logging never throws into
        /// its callers.
        /// </summary>
        private class Log
        {
            /// <summary>
            /// The same name is used to register the source and to write entries, so the two calls
            /// always agree.
            /// </summary>
            private static String LogSource = "Torrelia";

            /// <summary>
            /// Writes an Information entry, with the same source handling as E.
            /// </summary>
            public static void D(String message)
            {
                try
                {
   
                    // Creating an event source needs administrative rights. Without them this
                    // throws, the empty catch swallows it, and nothing is logged.
                    if (!EventLog.SourceExists(LogSource))
                    {
                        EventLog.CreateEventSource(LogSource, "Application");
                    }

                    // Checked again after creation, so WriteEntry runs only once the source is
                    // registered.
                    if (EventLog.SourceExists(LogSource))
                    {
                        EventLog.WriteEntry(LogSource, message, EventLogEntryType.Information);
                    }
                }
                catch { }
            }

            public static void E(Exception e)
            {
                try
                {

                    if (!EventLog.SourceExists(LogSource))
                    {
                        EventLog.CreateEventSource(LogSource, "Application");
                    }

                    if (EventLog.SourceExists(LogSource))
                    {
                        // e.ToString() includes the exception type, message, inner exceptions and
                        // stack trace, so the entry holds the full failure.
                        EventLog.WriteEntry(LogSource, e.ToString(), EventLogEntryType.Error);
                    }
                }
                catch { }
            }
        
        }

    }

}
