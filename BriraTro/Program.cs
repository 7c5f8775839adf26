/*
 * Runs a command-line tool that either starts folder monitoring for a named rule or signs one PDF,
 * Word or Excel file through the Signer type from NorroBex. Main parses switch/value pairs into a
 * static dictionary, then initializes the signer and checks its automation license before choosing
 * a branch. Each failure returns a CMD_RES code, or -1, as the process exit code. The /rule branch
 * holds a named system mutex so that only one monitoring instance runs, and it waits for a key
 * press. The /inp branch picks a signing call by file extension and writes the signed bytes to
 * /out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorroBex;
using System.IO;
using System.Threading;

namespace BriraTro
{
    /// <summary>
    /// Exit codes returned by Main: SUCCESS is 0 and ARGS_ERROR is 1, and the rest count on
    /// implicitly from 2 to 6. Main also returns -1, outside this enum, for an already running
    /// monitor and for an unsupported extension.
    /// </summary>
    public enum CMD_RES
    {
        SUCCESS = 0,
        ARGS_ERROR = 1,
        SIGN_LIB_LOAD_ERROR,
        LICENSE_ERROR,
        FOLDER_SIGNING_ERROR,
        FAILED_TO_SIGN,
        PERMISSIONS_ERROR,
    }

    class Program
    {
        /// <summary>
        /// Filled by ParseArgs and read by Main. Keys keep their leading slash, as in "/inp", and
        /// are compared case-sensitively by the default comparer, so "/INP" would not match.
        /// </summary>
        static Dictionary<string, string> m_parameters = new Dictionary<string, string>();
        /// <summary>
        /// Prints both command forms in white under green headings, then restores the caller's
        /// console color.
        /// </summary>
        static void PrintUsage()
        {
            ConsoleColor orig = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("Usage:");
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("BriraTro /inp <filename> /out <filename> /profile <outname> [/password <password>]");
            Console.WriteLine("BriraTro /rule <rule> [/password <password>]");
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("Examples:");
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("1. BriraTro /inp \"c:\\test.pdf\" /out \"c:\\out.pdf\" /profile Default /password 1234");
            Console.WriteLine("2. BriraTro /rule ruleName [/password 1234] ");

            Console.ForegroundColor = orig;
        }

        static bool ParseArgs(string[] args)
        {
            // Help is recognized only as the single argument; ParseArgs then returns false, so
            // Main exits with ARGS_ERROR after printing usage.
            if (args.Length == 1)
            {
                if (args[0].Trim() == "/?" || args[0].Trim() == "-h")
                {
                    PrintUsage();
                    return false;
                }
            }
            int argIdx = 0;
            // Every token that starts with "/" and has a following token becomes a key, with that
            // next token as its value. The index moves by one, so values are visited too. Example:
            // "/inp a.pdf /v /out b.pdf" stores /inp=a.pdf, /v="/out" and /out=b.pdf. Tokens
            // without a slash, such as "-h" among other arguments, are skipped.
            while (args.Length >= argIdx + 1)
            {
                if (args[argIdx].StartsWith("/"))
                {
                    if (args.Length >= argIdx + 2)
                    {
                        // The same option passed twice is an argument error. A switch in last
                        // position has no value and is silently ignored.
                        if (m_parameters.ContainsKey(args[argIdx]))
                        {
                            return false;
                        }
                        m_parameters.Add(args[argIdx], args[argIdx + 1]);
                    }
                }
                argIdx++;
            }
            return true;
        }

        /// <summary>
        /// Returns true only when the file can be opened for reading while sharing read and write.
        /// Any IOException, including a missing file, gives false, and other exception types
        /// propagate to the caller.
        /// </summary>
        private static bool FileNotInUse(string filename)
        {
            try
            {
                // Open the file for reading with shared read write to check if it is in use. 
                using (File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    return true;
                }
            }
            catch (IOException)
            {
                return false;
            }
        }


        /// <summary>
        /// Copies the whole file into a growable MemoryStream and rewinds it to position 0, so the
        /// caller reads from the start and owns the stream.
        /// </summary>
        private static MemoryStream LoadFileToMemory(string filename)
        {
            MemoryStream memstrm = new MemoryStream();
            byte[] bytes = File.ReadAllBytes(filename);
            memstrm.Write(bytes, 0, bytes.Length);
            memstrm.Seek(0, SeekOrigin.Begin);
            return memstrm;
        }

        /// <summary>
        /// Prints only when verbose is true. Main passes true directly for the "Already running"
        /// message, so that message always shows.
        /// </summary>
        static void WriteLog(bool verbose, string text)
        {
            if (verbose)
                Console.WriteLine(text);
        }
        /// <summary>
        /// Writes the text in red and restores the previous color.
        /// </summary>
        static void WriteError(string text)
        {
            ConsoleColor orig = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(text);
            Console.ForegroundColor = orig;
        }


        static void WriteSuccess(string text)
        {
            ConsoleColor orig = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine(text);
            Console.ForegroundColor = orig;
        }

        /// <summary>
        /// Builds a report from the exception message, one level of inner message and the stack
        /// trace. It shows the report on the console and writes it to exception.txt under the
        /// application data folder. Any failure while printing or writing is swallowed, so the
        /// handler itself does not throw.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            string errorDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + Path.DirectorySeparatorChar + "CyraLor";
            string errorfilename = errorDir + "\\exception.txt";
            Exception ex = (Exception)e.ExceptionObject;
            string errorStr = "Unhandled Exception\n";
            errorStr += ex.Message + "\n";
            if (ex.InnerException != null)
            {
                errorStr += ex.InnerException.Message + "\n";
            }
            errorStr += ex.StackTrace;

            try
            {
                Console.WriteLine(errorStr);
                File.WriteAllText(errorfilename, errorStr);
            }
            catch
            {
            }
        }

        static int Main(string[] args)
        {
            // Registered before anything else, so exceptions from parsing or from the signer reach
            // the handler.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            if (!ParseArgs(args))
            {
                return (int)CMD_RES.ARGS_ERROR;
            }
            // Read from the raw arguments rather than the dictionary, so /v works anywhere, even
            // as the last token, where ParseArgs would ignore it.
            bool verbose = args.Contains("/v");

            Signer signingService = new Signer();

            // Init must succeed before the license check runs. A non-SUCCESS result from either
            // call maps to exit code 2 or 3 respectively.
            Result res = signingService.Init();
            if (res != Result.SUCCESS)
            {
                WriteError("Failed to load signing library");
                return (int)CMD_RES.SIGN_LIB_LOAD_ERROR;
            }

            res = signingService.CheckAutomationLicense();
            if (res != Result.SUCCESS)
            {
                WriteError("Signing from command line is available only with the automation version of the product.");
                return (int)CMD_RES.LICENSE_ERROR;
            }

            // When both /rule and /inp are given, /rule wins and the input file is ignored.
            if (m_parameters.ContainsKey("/rule"))
            {
                string password = string.Empty;
                if (m_parameters.ContainsKey("/password"))
                {
                    password = m_parameters["/password"];
                }
                bool isFirst = false;
                // Requests initial ownership of a machine-wide named mutex. isFirst comes back
                // true only when this call created the mutex, so a second process gets false and
                // exits with -1.
                Mutex mutex = new Mutex(true, "CTFolderSigningMutex", out isFirst);
                if (!isFirst)
                {
                    WriteLog(true, "Already running...");
                    return -1;
                }

                GC.KeepAlive(mutex);
                // Monitoring keeps running inside the signer while the console waits for a key. A
                // failure returns exit code 4 and shows the Result name.
                res = signingService.StartFolderMonitoring(m_parameters["/rule"], password);
                if (res == Result.SUCCESS)
                {
                    WriteSuccess("Successfully started folder monitoring");
                    Console.WriteLine("Press any key to stop.");
                    Console.ReadKey();
                    // Ownership is held while monitoring runs, so a second instance started
                    // while this one waits for a key gets isFirst false.
                    mutex.ReleaseMutex();
                }
                else
                {
                    WriteError("Failed to start folder signing: " + res.ToString());
                    return (int)CMD_RES.FOLDER_SIGNING_ERROR;
                }
            }
            else if (m_parameters.ContainsKey("/inp"))
            {
                // A missing input file is reported as an argument error, exit code 1.
                if (File.Exists(m_parameters["/inp"]))
                {
                    // The extension is lowercased before matching, so "Report.PDF" gives ".pdf"
                    // and the profile type "pdf". Any extension other than the three listed
                    // returns -1 with no message.
                    string ext = Path.GetExtension(m_parameters["/inp"]);
                    string profileType = string.Empty;
                    switch (ext.ToLower())
                    {
                        case ".pdf":
                            profileType = "pdf";
                            break;
                        case ".docx":
                            profileType = "word";
                            break;
                        case ".xlsx":
                            profileType = "excel";
                            break;
                        default:
                            return -1;
                    }
                    // /out is checked before /profile, and a missing one of either gives
                    // ARGS_ERROR.
                    if (m_parameters.ContainsKey("/out"))
                    {
                        if (m_parameters.ContainsKey("/profile"))
                        {
                            //change att
                            try
                            {
                                // Resets the input's attributes, such as read-only, to Normal. A
                                // failure here is ignored and signing goes ahead.
                                File.SetAttributes(m_parameters["/inp"], FileAttributes.Normal);
                            }
                            catch
                            {

                            }
                            WriteLog(verbose, "Profile type: " + profileType);
                            string password = string.Empty;
                            if (m_parameters.ContainsKey("/password"))
                            {
                                password = m_parameters["/password"];
                            }
                            // Filled by the chosen signing call; the PDF call takes it as out,
                            // while the Word and Excel calls take it as ref. Each call receives
                            // the whole input in memory and its bare file name without the
                            // directory.
                            byte[] outputBytes = null;
                            Result signRes = Result.SUCCESS;
                            // profileType is always one of these three cases here, because the
                            // extension switch returned on anything else.
                            switch (profileType)
                            {
                                case "pdf":
                                    {
                                        signRes = signingService.SignPDF(File.ReadAllBytes(m_parameters["/inp"]), m_parameters["/profile"], password, Path.GetFileName(m_parameters["/inp"]), out outputBytes);
                                        break;
                                    }
                                case "word":
                                    {
                                        signRes = signingService.SignWord(File.ReadAllBytes(m_parameters["/inp"]), m_parameters["/profile"], password, Path.GetFileName(m_parameters["/inp"]), ref outputBytes);
                                        break;
                                    }
                                case "excel":
                                    {
                                        signRes = signingService.SignExcel(File.ReadAllBytes(m_parameters["/inp"]), m_parameters["/profile"], password, Path.GetFileName(m_parameters["/inp"]), ref outputBytes);
                                        break;
                                    }
                            }
                            // Any exception while writing the output maps to PERMISSIONS_ERROR
                            // (6). WriteAllBytes replaces an existing /out file.
                            if (signRes == Result.SUCCESS)
                            {
                                try
                                {
                                    File.WriteAllBytes(m_parameters["/out"], outputBytes);
                                }
                                catch (Exception)
                                {
                                    WriteError("Could not write output file.");
                                    return (int)CMD_RES.PERMISSIONS_ERROR;
                                }
                                WriteSuccess("Successfully signed document");
                            }
                            else
                            {
                                WriteError("Failed to sign: " + signRes.ToString());
                                return (int)CMD_RES.FAILED_TO_SIGN;
                            }
                        }
                        else
                        {
                            WriteError("Profile was not specified!");
                            return (int)CMD_RES.ARGS_ERROR;
                        }
                    }
                    else
                    {
                        WriteError("Not output file was specified!");
                        return (int)CMD_RES.ARGS_ERROR;
                    }
                }
                else
                {
                    WriteError("Input file does not exist!");
                    return (int)CMD_RES.ARGS_ERROR;
                }
            }
            else
            {
                WriteError("No input file was specified!");
                return (int)CMD_RES.ARGS_ERROR;
            }
            // Reached after a document is signed and written, or after folder monitoring is
            // stopped by a key press.
            return (int)CMD_RES.SUCCESS;
        }
    }
}
