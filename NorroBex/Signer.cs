/*
 * Exposes a COM-visible signing object that callers create by ProgID, and forwards each real
 * operation to types inside a separately loaded desktop assembly. Init or InitFrom must run first:
 * they load that assembly into desktopAssembly, and InitMethods binds the delegate fields to its
 * license, profile, version and crypto methods, so until then those fields are null and most calls
 * fail or fall back. Each signing entry point runs CheckAutomationLicense, wraps the input bytes
 * in a MemoryStream and hands them with desktopAssembly to a format helper, then calls Update
 * after a successful signature. The Web variants take and return Base64 strings. They return an
 * empty string when the license check fails and throw an Exception carrying the Result name when
 * signing fails.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Reflection;
using System.IO;
using System.Drawing;
using NLog;
using Microsoft.Win32;
using System.Security.Cryptography.X509Certificates;
using NorroBex.Interfaces;
using NorroBex.Classes;
using System.Xml;
using System.Windows.Forms;
using System.Net;
using System.Security.Cryptography.Pkcs;
using System.Text.RegularExpressions;

namespace NorroBex
{
	/// <summary>
	/// ClassInterfaceType.None generates no class interface, so COM clients reach these members
	/// only through ISigner and IObjectSafety. The Guid and ProgId are the identities written at
	/// registration, so changing either breaks callers that create the object by them.
	/// </summary>
	[ProgId("NorroBex.Signer")]
	[Guid("A7DED377-1EA2-4a32-9D9B-2FE26057C02E")]
	[ClassInterface(ClassInterfaceType.None)]
	[ComVisible(true)]
	public class Signer : ISigner, IObjectSafety
	{
		/// <summary>
		/// One static logger is shared by all instances; it is named after the nested LicenseType
		/// enum, so its entries appear under that name in the NLog configuration.
		/// </summary>
		static NLog.Logger logger = LogManager.GetLogger(typeof(LicenseType).Name);

		//
		// interface safety constants
		//
		const int INTERFACESAFE_FOR_UNTRUSTED_CALLER = 0x00000001;
		const int INTERFACESAFE_FOR_UNTRUSTED_DATA = 0x00000002;
		const int S_OK = 0x00000000;
		/// <summary>
		/// Answers the IObjectSafety query for any interface id riid by reporting both option bits,
		/// 1 | 2 = 3, as supported and as already enabled, and always returns S_OK, so a host that
		/// checks these bits always sees both set.
		/// </summary>
		public int GetInterfaceSafetyOptions(ref Guid riid, out int pdwSupportedOptions, out int pdwEnabledOptions)
		{
			pdwSupportedOptions = INTERFACESAFE_FOR_UNTRUSTED_CALLER | INTERFACESAFE_FOR_UNTRUSTED_DATA;
			pdwEnabledOptions = INTERFACESAFE_FOR_UNTRUSTED_CALLER | INTERFACESAFE_FOR_UNTRUSTED_DATA;
			return (S_OK);
		}

		/// <summary>
		/// Accepts any mask and option set, stores nothing and always reports S_OK, so the values
		/// GetInterfaceSafetyOptions reports stay fixed whatever the host asks for.
		/// </summary>
		public int SetInterfaceSafetyOptions(ref Guid riid, int dwOptionSetMask, int dwEnabledOptions)
		{
			return (S_OK);  // ignore the minor snafus
		}

		/// <summary>
		/// Run at COM registration with the full key of this class, such as
		/// HKEY_CLASSES_ROOT\CLSID\{guid}; the hive prefix is stripped because the path is then
		/// opened relative to Registry.ClassesRoot.
		/// </summary>
		[ComRegisterFunction]
		public static void RegisterClass(string key)
		{
			StringBuilder sb = new StringBuilder(key);
			sb.Replace(@"HKEY_CLASSES_ROOT\", "");

			// OpenSubKey returns null for a missing key, and the next line would then throw, so
			// registration depends on the class key already existing.
			RegistryKey regKey = Registry.ClassesRoot.OpenSubKey(sb.ToString(), true);
			// An empty Control subkey is added beside the standard registration entries.
			regKey.CreateSubKey("Control").Close();

			RegistryKey inprocServerKey = regKey.OpenSubKey("InprocServer32", true);
			// CodeBase records the location of this assembly under InprocServer32 so the runtime
			// can find the file when the object is created.
			inprocServerKey.SetValue("CodeBase", System.Reflection.Assembly.GetExecutingAssembly().CodeBase);

			inprocServerKey.Close();
			regKey.Close();
		}

		/// <summary>
		/// Mirrors RegisterClass. It removes the Control subkey and the CodeBase value, passing
		/// false so neither call throws when the entry is already gone.
		/// </summary>
		[ComUnregisterFunction]
		public static void UnregisterClass(string key)
		{
			StringBuilder sb = new StringBuilder(key);
			sb.Replace(@"HKEY_CLASSES_ROOT\", "");

			RegistryKey regKey = Registry.ClassesRoot.OpenSubKey(sb.ToString(), true);
			regKey.DeleteSubKey("Control", false);

			RegistryKey inprocServerKey = regKey.OpenSubKey(@"InprocServer32", true);
			inprocServerKey.DeleteValue("CodeBase", false);
			inprocServerKey.Close();

			regKey.Close();
		}

		/// <summary>
		/// Flags enum whose composite members combine single bits: ALLCERTS 7 is 1|2|4,
		/// BASIC_ALL_CERTS 9 is 8|1, PROFESSIONAL_ALL_CERTS 10 is 8|2 and AUTOMATION_ALL_CERTS 12
		/// is 8|4. Bit 8 has no member of its own, and CheckAutomationLicense tests only bit 4.
		/// </summary>
		[Flags]
		internal enum LicenseType : uint
		{
			EVALUATION = 0,
			BASIC = 1,
			PROFESSIONAL = 2,
			AUTOMATION = 4,
			ALLCERTS = 7,
			BASIC_ALL_CERTS = 9,
			PROFESSIONAL_ALL_CERTS = 10,
			AUTOMATION_ALL_CERTS = 12,
			EXPIRED = 128
		}
		/// <summary>
		/// Assembly loaded by Init or InitFrom and passed to every helper (PDF, Word, Excel,
		/// Folders and the rest) so they can reach types inside it; it is null until one of those
		/// has run.
		/// </summary>
		Assembly desktopAssembly { get; set; }
	
		/// <summary>
		/// Delegate fields bound once by InitMethods, the license ones to the object Instance
		/// returns and the others to static methods. Before initialization they are null, so
		/// calling through them throws NullReferenceException, which methods with a catch turn into
		/// their fallback value.
		/// </summary>
		Func<bool> IsEvaluation;
		Func<bool> CanSign;
		Action Update;
		Func<LicenseType> GetLicenseType;
		/// <summary>
		/// Kept as a plain Delegate because its return type is known only at run time, so it is
		/// called through DynamicInvoke.
		/// </summary>
		Delegate Instance;
		Func<String> GetSystemInfo;
		Action<String, String, String> ApplyNewLicense;
		Func<String, String[]> GetProfileNames;
		Func<String> _GetVersion;
		Func<byte[], string[]> GetSigners;
		Func<byte[], int> _GetNumOfScribbles;
		Func<byte[], byte[]> _ConvertTiffToPDF;

		/// <summary>
		/// Looks up four types by name in the loaded assembly, builds a Func over the static
		/// Instance method, invokes it once, and binds the instance methods of the returned object
		/// and the static methods of the other types. A missing type or method, or a signature that
		/// does not fit the delegate type, throws; the exception is logged and rethrown, and Init
		/// turns it into LICENSE_NOT_ACTIVATED.
		/// </summary>
		private void InitMethods(Assembly desktopAssembly)
		{
			logger.Debug("Initializing methods.");
			try
			{
				Type license = desktopAssembly.GetType("CyraLor.CLicense");
				Type profileXML = desktopAssembly.GetType("CyraLor.ProfileXML");
				Type version = desktopAssembly.GetType("CyraLor.classes.CTVersion");
				Type cryptoBouncy = desktopAssembly.GetType("CyraLor.classes.CryptoBouncy");
				var getInstance = license.GetMethod("Instance");
				// Func<> is closed over the accessor's real return type so the delegate can be
				// built without a compile-time reference to that type.
				Type CLicense_Instance = typeof(Func<>).MakeGenericType(getInstance.ReturnType);
				Instance = Delegate.CreateDelegate(CLicense_Instance, license, "Instance");
				logger.Debug("Loading license instance...");
				// The instance is fetched once here, and the license delegates below stay bound to
				// this object for the life of the Signer.
				Object instance = Instance.DynamicInvoke();
				logger.Debug("License instance acquired.");
				IsEvaluation = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), instance, "IsEvaluation"); 
				CanSign = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), instance, "CanSign"); 
				Update = (Action)Delegate.CreateDelegate(typeof(Action), instance, "Update");
				GetLicenseType = (Func<LicenseType>)Delegate.CreateDelegate(typeof(Func<LicenseType>), instance, "GetLicenseType");
				GetSystemInfo = (Func<string>)Delegate.CreateDelegate(typeof(Func<string>), instance, "GetSystemInfo");
				ApplyNewLicense = (Action<string, string, string>)Delegate.CreateDelegate(typeof(Action<string, string, string>), instance, "ApplyNewLicense");
				GetProfileNames = (Func<string, string[]>)Delegate.CreateDelegate(typeof(Func<string, string[]>), profileXML, "GetProfileNames");
				_GetVersion = (Func<String>)Delegate.CreateDelegate(typeof(Func<String>), version, "GetVersion");
				GetSigners = (Func<byte[], string[]>)Delegate.CreateDelegate(typeof(Func<byte[], string[]>), cryptoBouncy, "GetSigners");
				_GetNumOfScribbles = (Func<byte[], int>)Delegate.CreateDelegate(typeof(Func<byte[], int>), cryptoBouncy, "GetNumOfScribbles");
				_ConvertTiffToPDF = (Func<byte[], byte[]>)Delegate.CreateDelegate(typeof(Func<byte[], byte[]>), cryptoBouncy, "ConvertTiffToPDF");
			}
			catch (Exception e)
			{
				logger.Error("Failed to intialize methods", e);
				throw;
			}
		}
		/// <summary>
		/// Decides whether the automation entry points may run. Any exception, including the
		/// NullReferenceException from calling before Init, gives GENERAL_FAILURE.
		/// </summary>
		public Result CheckAutomationLicense()
		{
			logger.Trace("Check automation license.");
			try
			{
				Instance.DynamicInvoke();
				logger.Debug("License instance acquired.");
				// An evaluation license returns SUCCESS before CanSign or the license type is
				// consulted.
				if (IsEvaluation())
				{
					logger.Debug("Evaluation license.");
					return Result.SUCCESS;
				}
				if (!CanSign())
				{
					logger.Debug("Cannot sign.");
					return Result.INSUFFICIENT_LICENSE;
				}
				var type = GetLicenseType();
				logger.Debug($"License type: {type}");
				// AUTOMATION is bit 4, so AUTOMATION 4, AUTOMATION_ALL_CERTS 12 and ALLCERTS 7
				// pass, while BASIC_ALL_CERTS 9 or EXPIRED 128 alone give INSUFFICIENT_LICENSE.
				if ((type & LicenseType.AUTOMATION) > 0)
				{
					logger.Debug("License permits automation.");
					return Result.SUCCESS;
				}
				else
				{
					logger.Debug("License does not permit automation.");
					return Result.INSUFFICIENT_LICENSE;
				}
			}
			catch (Exception e)
			{
				logger.Error(e);
				return Result.GENERAL_FAILURE;
			}
		}
		/// <summary>
		/// Returns the license object's system-information string unchanged; there is no try block,
		/// so calling this before Init throws to the caller.
		/// </summary>
		public String GetRequestString()
		{
			logger.Trace("GetRequestString");
			return GetSystemInfo();
		}
		/// <summary>
		/// Passes a license XML to ApplyNewLicense with both other arguments null. Null, empty or
		/// whitespace-only input is ignored, and every failure is only logged, so the effect shows
		/// only through later license checks.
		/// </summary>
		public void SetLicense(String xml)
		{
			logger.Trace("SetLicense");
			try
			{
				if (xml == null || String.IsNullOrEmpty(xml.Trim()))
				{
					logger.Debug("Empty XML provided.");
					return;
				}
				logger.Debug("Loading license.");
				if (Instance.DynamicInvoke() != null)
				{
					logger.Debug("License Instance is not empty");
					ApplyNewLicense(xml, null, null);
				}
				else
				{
					logger.Error("Could not create license object.");
				}
			}
			catch (Exception e)
			{
				logger.Error(e);
			}
		}
		/// <summary>
		/// Only SUCCESS from the license check lets the preview run; any other result,
		/// GENERAL_FAILURE included, is reported as INSUFFICIENT_LICENSE.
		/// </summary>
		public Result PreviewPDF([In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] byte[] pdfBytes, [In, MarshalAs(UnmanagedType.BStr)] string profile)
		{
			logger.Trace("PreviewPDF");
			var result = CheckAutomationLicense();
			if (result != Result.SUCCESS)
			{
				return Result.INSUFFICIENT_LICENSE;
			}
			result = PDF.PreviewPDF(desktopAssembly, pdfBytes, profile);
			logger.Debug("Result: " + result.ToString());
			return result;
		}
		/// <summary>
		/// Unlike PreviewPDF, this returns the license check's own result. Convert.FromBase64String
		/// throws FormatException on invalid input, and nothing here catches it.
		/// </summary>
		public Result PreviewPDFWeb([In, MarshalAs(UnmanagedType.BStr)] string base64PDF, [In, MarshalAs(UnmanagedType.BStr)] string profile)
		{
			logger.Trace("PreviewPDFWeb");
			var result = CheckAutomationLicense();
			logger.Debug("Automation license check: " + result.ToString());
			if (result != Result.SUCCESS)
			{
				return result;
			}
			byte[] pdfBytes = Convert.FromBase64String(base64PDF);
			result = PDF.PreviewPDF(desktopAssembly, pdfBytes, profile);
			logger.Debug("PreviewPDF result: " + result.ToString());
			return result;
		}
		/// <summary>
		/// There is no license check here. The names come straight from the static profile method
		/// for the given document type, and SUCCESS is returned whatever it yields.
		/// </summary>
		public Result GetProfiles([In, MarshalAs(UnmanagedType.BStr)] string documentType, [Out, MarshalAs(UnmanagedType.SafeArray)] out string[] profilesList)
		{
			logger.Trace("GetProfiles");
			profilesList = GetProfileNames(documentType);
			return Result.SUCCESS;
		}
		/// <summary>
		/// Sets up logging, loads the desktop assembly from its default location and binds the
		/// delegates. When nothing throws, the loader's out result is returned; any exception
		/// becomes LICENSE_NOT_ACTIVATED.
		/// </summary>
		public Result Init()
		{
			Log.Init();
			logger.Debug("Init");
			Result result = Result.SUCCESS;
			try
			{
				desktopAssembly = AssemblyLoader.LoadSyraRoAssembly(out result);
				InitMethods(desktopAssembly);
			}
			catch (Exception e)
			{
				Log.WriteLog(e);
				logger.Error(e);
				result = Result.LICENSE_NOT_ACTIVATED;
			}
			logger.Debug($"Init result: {result}");
			return result;
		}
		/// <summary>
		/// Same as Init but loads from the given file path. The process's current directory is
		/// first set to that file's folder and stays changed afterwards; an invalid path throws
		/// there and ends in LICENSE_NOT_ACTIVATED.
		/// </summary>
		public Result InitFrom(string path)
		{
			Log.Init();
			logger.Trace("InitFrom");
			Result result = Result.SUCCESS;
			try
			{
				Directory.SetCurrentDirectory(new FileInfo(path).DirectoryName);
				desktopAssembly = AssemblyLoader.LoadSyraRoAssembly(path, out result);
				InitMethods(desktopAssembly);
			}
			catch (Exception e)
			{
				logger.Error(e);
				result = Result.LICENSE_NOT_ACTIVATED;
			}
			logger.Debug("Init result: " + result.ToString());
			// Only logs whether an assembly is now held; the returned result is decided above.
			if (desktopAssembly != null)
			{
				logger.Debug("Init operation completed, desktop assembly is loaded");
			}
			else
			{
				logger.Error("Init operation completed, desktop assembly is not loaded");
			}
			return result;
		}
		/// <summary>
		/// Forwarded with no license check, leaving all handling of position, size and page to
		/// PDF.AddFreeText.
		/// </summary>
		public Result AddFreeText([In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] byte[] pdfBytes, [In, MarshalAs(UnmanagedType.Struct)] System.Drawing.Color penColor, [In] int left, [In] int top, [In] int width, [In] int height, [In] int page, [In, MarshalAs(UnmanagedType.BStr)] string text, [In] int textSize, [In] bool isLocked, [Out, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] out byte[] resBytes)
		{
			logger.Trace("AddFreeText");
			return PDF.AddFreeText(desktopAssembly, pdfBytes, penColor, left, top, width, height, page, text, textSize, isLocked, out resBytes);
		}
		public Result SignPDF([In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] byte[] pdfBytes, [In, MarshalAs(UnmanagedType.BStr)] String profile, [In, MarshalAs(UnmanagedType.BStr)] String password, [In, MarshalAs(UnmanagedType.BStr)] String filename, [Out, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] out byte[] resBytes)
		{
			logger.Trace("SignPDF called, filename: " + filename + ", profile: " + profile);
			// resBytes is set to null first so the out value is defined on the early license
			// return.
			resBytes = null;
			if (CheckAutomationLicense() != Result.SUCCESS)
			{
				return Result.INSUFFICIENT_LICENSE;
			}
			using (MemoryStream ms = pdfBytes.ToStream())
			{
				Result result = PDF.SignPDF(desktopAssembly, ms, profile, password, filename, ref resBytes);
				if (result == Result.SUCCESS)
				{
					// Update runs only after SUCCESS, and the stream is disposed when the using
					// block ends, after PDF.SignPDF has filled resBytes.
					Update();
				}
				logger.Debug($"SignPDf result: {result}");
				return result;
			}
		}
		/// <summary>
		/// Web wrapper over SignPDF, which checks the license a second time. A license failure
		/// before decoding yields an empty string, while a later non-success Result is thrown with
		/// its name, such as INSUFFICIENT_LICENSE, as the message.
		/// </summary>
		public string SignPDFWeb([In, MarshalAs(UnmanagedType.BStr)] string base64Bytes, [In, MarshalAs(UnmanagedType.BStr)] string profile, [In, MarshalAs(UnmanagedType.BStr)] string password, [In, MarshalAs(UnmanagedType.BStr)] string filename)
		{
			logger.Trace("SignPDFWeb webenabled");
			logger.Debug("Filename: " + filename);
			if (CheckAutomationLicense() != Result.SUCCESS)
			{
				return string.Empty;
			}
			byte[] resBytes = null;
			byte[] pdfBytes = Convert.FromBase64String(base64Bytes);
			var result = SignPDF(pdfBytes, profile, password, filename, out resBytes);
			// resBytes stays null when SignPDF does not succeed, so the throw has to come before
			// resBytes.Length is read.
			if (result != Result.SUCCESS)
			{
				logger.Error(result.ToString());
				throw new Exception(result.ToString());
			}
			logger.Debug($"Result byte length: {resBytes.Length}");
			return resBytes.ToBase64();
		}
		/// <summary>
		/// Shows a certificate picker over the CurrentUser personal store entries whose lowered
		/// issuer contains a fixed substring, and returns the digits after SERIALNUMBER= in the
		/// chosen subject. A license failure throws, and a cancelled or empty selection returns an
		/// empty string.
		/// </summary>
		public String SelectCertificateID()
		{
			logger.Trace("SelectCertificateID");
			if (CheckAutomationLicense() != Result.SUCCESS)
			{
				throw new Exception(Result.INSUFFICIENT_LICENSE.ToString());
			}
			X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
			// MaxAllowed opens the store with the highest access granted to the caller.
			store.Open(OpenFlags.MaxAllowed);
			X509Certificate2Collection col = new X509Certificate2Collection();
			foreach (X509Certificate2 cert in store.Certificates)
			{
				String issuer = cert.Issuer.ToLower();
				if (issuer.Contains("velladex"))
				{
					col.Add(cert);
				}
			}
			store.Close();
			X509Certificate2Collection selected = X509Certificate2UI.SelectFromCollection(col, "Please choose a certificate", "Please choose a certificate", X509SelectionFlag.SingleSelection);
			if (selected == null || selected.Count == 0)
			{
				logger.Debug("Certificate was not selected.");
				return string.Empty;
			}

			// The 01- form is tried first because the second pattern alone would stop at the dash:
			// SERIALNUMBER=01-123456 gives 123456 here, while the second pattern on the same text
			// would give 01. A Groups count above one is taken as a match.
			string subj = selected[0].Subject;
			String id = String.Empty;
			var regex = new Regex(@"SERIALNUMBER=01-([0-9]*)");
			var match = regex.Match(subj);
			if (match.Groups.Count > 1)
			{
				id = match.Groups[1].Value;
				return id;
			}
			regex = new Regex(@"SERIALNUMBER=([0-9]*)");
			match = regex.Match(subj);
			if (match.Groups.Count > 1)
			{
				id = match.Groups[1].Value;
				return id;
			}
			return id;
		}

		/// <summary>
		/// Writes an id number into a fixed slot of the first IKUL element's text and returns the
		/// whole document Base64-encoded. Bad Base64 returns an empty string. An XML load failure
		/// is only logged, after which the empty document has no IKUL element and the method again
		/// returns an empty string.
		/// </summary>
		public String AddIDNumberToIkul(String base64EncodedXML, String idNumber)
		{
			logger.Trace("AddIDNumberToIkul");
			if (CheckAutomationLicense() != Result.SUCCESS)
			{
				throw new Exception(Result.INSUFFICIENT_LICENSE.ToString());
			}
			MemoryStream ms = null;
			try
			{
				ms = new MemoryStream(Convert.FromBase64String(base64EncodedXML));
			}
			catch (Exception e)
			{
				logger.Error("Failed to decode XML file.", e);
				return String.Empty;
			}
			XmlDocument doc = new XmlDocument();
			// A null XmlResolver keeps Load from fetching external DTDs or entities.
			doc.XmlResolver = null;
			try
			{
				doc.Load(ms);
			}
			catch (Exception e)
			{
				logger.Error("Failed to load XML file.", e);
			}
			XmlNodeList ikulNodes = doc.GetElementsByTagName("IKUL");
			if (ikulNodes.Count == 0)
			{
				logger.Error("No IKUL tag in XML");
				return String.Empty;
			}
			// Carriage returns and line feeds are trimmed from both ends and other leading
			// whitespace is removed, so the offsets below count from the first real character.
			String xmlText = ikulNodes[0].InnerXml.Trim(new char[] { '\r', '\n' }).TrimStart();
			String newIDText = String.Empty;
			// Characters 141 to 156 are replaced by the id padded with zeros to 16, so "12345"
			// becomes "0000000000012345", and 141 + 16 = 157 is where the original text resumes.
			// An id longer than 16 characters is kept whole and lengthens the text. Text shorter
			// than 157 characters makes Substring throw ArgumentOutOfRangeException, which is not
			// caught here.
			newIDText += xmlText.Substring(0, 141);
			newIDText += idNumber.PadLeft(16, '0');
			newIDText += xmlText.Substring(157);
			// InnerXml parses the new string as markup, so a character such as < in the id changes
			// the element's structure or throws.
			ikulNodes[0].InnerXml = newIDText;
			// The output bytes use code page 1255 whatever encoding the input declared.
			return Convert.ToBase64String(Encoding.GetEncoding(1255).GetBytes(doc.OuterXml));
		}
		/// <summary>
		/// Downloads the PDF into a temporary file, reads it back as Base64 and passes it to
		/// SignPDFWeb. GetTempFileName creates the empty file before the try block, and the finally
		/// block deletes it on every path. A failure in parsing, the scheme check, the download or
		/// the read is rethrown as an Exception named DOWNLOAD_FAILED, with the cause only in the
		/// log.
		/// </summary>
		public string SignPDFWebLink([In, MarshalAs(UnmanagedType.BStr)] string link, [In, MarshalAs(UnmanagedType.BStr)] string profile, [In, MarshalAs(UnmanagedType.BStr)] string password, [In, MarshalAs(UnmanagedType.BStr)] string filename)
		{
			logger.Trace("SignPDFWebLink webenabled");
			logger.Debug("filename" + filename);
			if (CheckAutomationLicense() != Result.SUCCESS)
			{
				return string.Empty;
			}
			string tempFilePath = Path.GetTempFileName();
			string base64Bytes = string.Empty;
			try
			{
				// only a web address: a local file or share is not fetched
				Uri uri = new Uri(link);
				if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
				{
					throw new ArgumentException("Not a web address: " + link);
				}
				using (WebClient wc = new WebClient())
				{
					wc.DownloadFile(uri, tempFilePath);
				}
				base64Bytes = Convert.ToBase64String(File.ReadAllBytes(tempFilePath));
			}
			catch (Exception e)
			{
				logger.Error(e);
				throw new Exception(Result.DOWNLOAD_FAILED.ToString());
			}
			finally
			{
				File.Delete(tempFilePath);
			}
			// SignPDFWeb repeats the license check and throws on a signing failure.
			return SignPDFWeb(base64Bytes, profile, password, filename);
		}
		
		/// <summary>
		/// Signs with a certificate chosen by common name; the layout values arrive as strings and
		/// are passed unparsed to PDF.SignPDFEx_ID. The digest name SHA256, the value "0" and an
		/// empty string are supplied here rather than by the caller.
		/// </summary>
		public Result SignPDF_ID([In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] byte[] pdfBytes, [In, MarshalAs(UnmanagedType.BStr)] string commonName, [In, MarshalAs(UnmanagedType.BStr)] String left, [In, MarshalAs(UnmanagedType.BStr)] String top, [In, MarshalAs(UnmanagedType.BStr)] String width, [In, MarshalAs(UnmanagedType.BStr)] String height, [In, MarshalAs(UnmanagedType.BStr)] String base64Image, [In, MarshalAs(UnmanagedType.BStr)] String page, [In, MarshalAs(UnmanagedType.BStr)] String visible, [In, MarshalAs(UnmanagedType.BStr)] String password, [In, MarshalAs(UnmanagedType.BStr)] String filename, [Out, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] out byte[] resBytes)
		{
			logger.Debug("SignPDF_ID, CommonName: " + commonName + ", Filename: " + filename);

			resBytes = null;
			if (CheckAutomationLicense() != Result.SUCCESS)
			{
				return Result.INSUFFICIENT_LICENSE;
			}
			using (MemoryStream ms = pdfBytes.ToStream())
			{
				Result result = PDF.SignPDFEx_ID(desktopAssembly, ms, base64Image, left, top, width, height, commonName, page, visible, "SHA256", "0", string.Empty, password, filename, ref resBytes);
				logger.Debug($"Result: {result}");
				if (result == Result.SUCCESS)
				{
					Update();
				}
				return result;
			}
		}
		/// <summary>
		/// Decodes through the Extensions helper and relies on SignPDF_ID for the second license
		/// check, the signing and the Update call. A non-success Result is thrown by name.
		/// </summary>
		public string SignPDFWeb_ID([In, MarshalAs(UnmanagedType.BStr)] string base64Bytes, [In, MarshalAs(UnmanagedType.BStr)] string commonName, [In, MarshalAs(UnmanagedType.BStr)] String left, [In, MarshalAs(UnmanagedType.BStr)] String top, [In, MarshalAs(UnmanagedType.BStr)] String width, [In, MarshalAs(UnmanagedType.BStr)] String height, [In, MarshalAs(UnmanagedType.BStr)] String base64Image, [In, MarshalAs(UnmanagedType.BStr)] String page, [In, MarshalAs(UnmanagedType.BStr)] String visible, [In, MarshalAs(UnmanagedType.BStr)] String password, [In, MarshalAs(UnmanagedType.BStr)] String filename)
		{
			logger.Debug("SignPDFWeb_ID webenabled, CommonName: " + commonName + ", Filename: " + filename);
			if (CheckAutomationLicense() != Result.SUCCESS)
			{
				return string.Empty;
			}
			byte[] resBytes = null;
			byte[] pdfBytes = NorroBex.Classes.Extensions.FromBase64(base64Bytes);
			var result = SignPDF_ID(pdfBytes, commonName, left, top, width, height, base64Image, page, visible, password, filename, out resBytes);
			logger.Debug($"Result: {result}");
			if (result != Result.SUCCESS)
			{
				throw new Exception(result.ToString());
			}
			return Convert.ToBase64String(resBytes);
		}

		/// <summary>
		/// Same flow as SignPDF_ID, with the certificate picked by thumbprint instead of common
		/// name.
		/// </summary>
		public Result SignPDF_Thumbprint([In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] byte[] pdfBytes, [In, MarshalAs(UnmanagedType.BStr)] string thumbprint, [In, MarshalAs(UnmanagedType.BStr)] String left, [In, MarshalAs(UnmanagedType.BStr)] String top, [In, MarshalAs(UnmanagedType.BStr)] String width, [In, MarshalAs(UnmanagedType.BStr)] String height, [In, MarshalAs(UnmanagedType.BStr)] String base64Image, [In, MarshalAs(UnmanagedType.BStr)] String page, [In, MarshalAs(UnmanagedType.BStr)] String visible, [In, MarshalAs(UnmanagedType.BStr)] String password, [In, MarshalAs(UnmanagedType.BStr)] String filename, [Out, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] out byte[] resBytes)
		{
			logger.Debug("SignPDF_Thumbprint, Thumbprint: " + thumbprint + ", filename: " + filename);

			resBytes = null;
			if (CheckAutomationLicense() != Result.SUCCESS)
			{
				return Result.INSUFFICIENT_LICENSE;
			}
			using (MemoryStream ms = pdfBytes.ToStream())
			{
				Result result = PDF.SignPDFEx_Thumbprint(desktopAssembly, ms, base64Image, left, top, width, height, thumbprint, page, visible, "SHA256", "0", string.Empty, password, filename, ref resBytes);
				if (result == Result.SUCCESS)
				{
					Update();
				}
				logger.Debug(result.ToString());
				return result;
			}
		}

		/// <summary>
		/// The image bytes are converted to Base64 because PdfImage.SignPDFImage takes the image in
		/// that form. bottom is passed right after left, and reverseCoordinates and isInk go along
		/// unchanged.
		/// </summary>
		public Result SignPDFImage([In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] byte[] pdfBytes, [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] byte[] image, [In, MarshalAs(UnmanagedType.BStr)] String page, [In, MarshalAs(UnmanagedType.BStr)] String left, [In, MarshalAs(UnmanagedType.BStr)] String width, [In, MarshalAs(UnmanagedType.BStr)] String height, [In, MarshalAs(UnmanagedType.BStr)] String bottom, [In, MarshalAs(UnmanagedType.VariantBool)] bool reverseCoordinates, [In, MarshalAs(UnmanagedType.BStr)] String filename, [In, MarshalAs(UnmanagedType.VariantBool)] bool isInk, [Out, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] out byte[] resBytes)
		{
			logger.Trace("SignPDFImage");
			resBytes = null;
			if (CheckAutomationLicense() != Result.SUCCESS)
			{
				return Result.INSUFFICIENT_LICENSE;
			}
			using (MemoryStream ms = pdfBytes.ToStream())
			{
				Result result = PdfImage.SignPDFImage(desktopAssembly, ms, filename, image.ToBase64(), left, bottom, width, height, page, reverseCoordinates, isInk, ref resBytes);
				if (result == Result.SUCCESS)
				{
					Update();
				}
				logger.Debug($"Result: {result}");
				return result;
			}
		}
		/// <summary>
		/// rgb must hold at least three bytes, read as red, green and blue with full opacity, so
		/// {255, 0, 0} gives opaque red. A shorter array throws IndexOutOfRangeException, which is
		/// not caught here.
		/// </summary>
		public Result SignPDFInk([In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] byte[] pdfBytes, [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] byte[] rgb, [Out, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] out byte[] resBytes)
		{
			logger.Trace("SignPDF_Ink");
			resBytes = null;
			if (CheckAutomationLicense() != Result.SUCCESS)
			{
				return Result.INSUFFICIENT_LICENSE;
			}
			var color = Color.FromArgb(rgb[0], rgb[1], rgb[2]);
			Result result = PDF.SignInk(desktopAssembly, pdfBytes, color, ref resBytes);
			if (result == Result.SUCCESS)
			{
				Update();
			}
			logger.Debug(result.ToString());
			return result;
		}
		/// <summary>
		/// Same as SignPDFInk but with an explicit rectangle and page, passed as given to
		/// PDF.SignInk_AtPosition.
		/// </summary>
		public Result SignPDFInkAtPosition([In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] byte[] pdfBytes, [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] byte[] rgb, int left, int top, int width, int height, int page, [Out, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] out byte[] resBytes)
		{
			logger.Trace("SignPDF_InkAtPosition");
			resBytes = null;
			if (CheckAutomationLicense() != Result.SUCCESS)
			{
				return Result.INSUFFICIENT_LICENSE;
			}
			var color = Color.FromArgb(rgb[0], rgb[1], rgb[2]);
			Result result = PDF.SignInk_AtPosition(desktopAssembly, pdfBytes, color, left, top, width, height, page, ref resBytes);
			if (result == Result.SUCCESS)
			{
				Update();
			}
			logger.Debug(result.ToString());
			return result;
		}
		/// <summary>
		/// Decodes the input, signs it through PdfImage and throws the Result name on failure.
		/// Because failure leaves by the throw, Update and the Base64 return are reached only after
		/// success.
		/// </summary>
		public string SignPDFWebImage([In, MarshalAs(UnmanagedType.BStr)] String base64Bytes, [In, MarshalAs(UnmanagedType.BStr)] String base64Image, [In, MarshalAs(UnmanagedType.BStr)] String page, [In, MarshalAs(UnmanagedType.BStr)] String left, [In, MarshalAs(UnmanagedType.BStr)] String top, [In, MarshalAs(UnmanagedType.BStr)] String width, [In, MarshalAs(UnmanagedType.BStr)] String height, [In, MarshalAs(UnmanagedType.VariantBool)] bool reverseCoordinates, [In, MarshalAs(UnmanagedType.BStr)] String filename, [In, MarshalAs(UnmanagedType.VariantBool)] bool isInk)
		{
			logger.Trace("SignPDFWebImage webenabled, filename: " + filename);
			if (CheckAutomationLicense() != Result.SUCCESS)
			{
				return string.Empty;
			}
			byte[] resBytes = null;
			using (MemoryStream ms = NorroBex.Classes.Extensions.FromBase64(base64Bytes).ToStream())
			{
				Result result = PdfImage.SignPDFImage(desktopAssembly, ms, filename, base64Image, left, top, width, height, page, reverseCoordinates, isInk, ref resBytes);
				logger.Debug($"Result: {result}");
				if (result != Result.SUCCESS)
				{
					throw new Exception(result.ToString());
				}
				Update();
				logger.Debug($"Result bytes length: {resBytes.Length}");
				return resBytes.ToBase64();
			}
		}

		/// <summary>
		/// resBytes is passed by ref and keeps whatever the caller supplied when the license check
		/// fails.
		/// </summary>
		public Result SignPDFContainer(byte[] pdfBytes, string profile, string password, string filename, ref byte[] resBytes)
		{
			if (CheckAutomationLicense() != Result.SUCCESS)
			{
				return Result.INSUFFICIENT_LICENSE;
			}
			using (MemoryStream ms = pdfBytes.ToStream())
			{
				Result result = PdfContainer.SignPDFContainer(desktopAssembly, ms, profile, password, filename, ref resBytes);
				if (result == Result.SUCCESS)
				{
					Update();
				}
				logger.Debug($"Result: {result}");
				return result;
			}
		}
		/// <summary>
		/// Web form of SignPDFContainer: an empty string on license failure, the thrown Result name
		/// on signing failure, and otherwise the signed bytes in Base64 after Update.
		/// </summary>
		public string SignPDFContainerWeb([In, MarshalAs(UnmanagedType.BStr)] string base64Bytes, [In, MarshalAs(UnmanagedType.BStr)] string profile, [In, MarshalAs(UnmanagedType.BStr)] string password, [In, MarshalAs(UnmanagedType.BStr)] string filename)
		{
			logger.Trace("SignPDFContainerWeb web enabled");
			if (CheckAutomationLicense() != Result.SUCCESS)
			{
				return string.Empty;
			}
			byte[] resBytes = null;
			using (MemoryStream ms = NorroBex.Classes.Extensions.FromBase64(base64Bytes).ToStream())
			{
				Result result = PdfContainer.SignPDFContainer(desktopAssembly, ms, profile, password, filename, ref resBytes);
				logger.Debug(result.ToString());
				if (result != Result.SUCCESS)
				{
					throw new Exception(result.ToString());
				}
				Update();
				logger.Debug($"result bytes length: {resBytes.Length}");
				return resBytes.ToBase64();
			}
		}

		/// <summary>
		/// Same shape as SignPDFContainer for Word documents; resBytes is left untouched on a
		/// license failure.
		/// </summary>
		public Result SignWord(byte[] wordBytes, string profile, string password, string filename, ref byte[] resBytes)
		{
			if (CheckAutomationLicense() != Result.SUCCESS)
			{
				return Result.INSUFFICIENT_LICENSE;
			}
			using (MemoryStream ms = wordBytes.ToStream())
			{
				Result result = Word.SignWord(desktopAssembly, ms, profile, password, filename, ref resBytes);
				if (result == Result.SUCCESS)
				{
					Update();
				}
				logger.Debug($"Result: {result}");
				return result;
			}
		}
		/// <summary>
		/// Web form of SignWord. Because the decode is logged before and after, a failure in
		/// Extensions.FromBase64 shows as a missing second log entry.
		/// </summary>
		public string SignWordWeb([In, MarshalAs(UnmanagedType.BStr)] string base64Bytes, [In, MarshalAs(UnmanagedType.BStr)] string profile, [In, MarshalAs(UnmanagedType.BStr)] string password, [In, MarshalAs(UnmanagedType.BStr)] string filename)
		{
			logger.Trace("SignWordWeb webenabled");
			if (CheckAutomationLicense() != Result.SUCCESS)
			{
				return string.Empty;
			}
			byte[] resBytes = null;
			logger.Debug("Decoding.");
			byte[] bytes = NorroBex.Classes.Extensions.FromBase64(base64Bytes);
			logger.Debug("Successfully decoded.");
			using (MemoryStream ms = bytes.ToStream())
			{
				Result result = Word.SignWord(desktopAssembly, ms, profile, password, filename, ref resBytes);
				logger.Debug($"Result: {result}");
				if (result != Result.SUCCESS)
				{
					logger.Error(result.ToString());
					throw new Exception(result.ToString());
				}
				Update();
				logger.Debug($"result bytes length: {resBytes.Length}");
				return resBytes.ToBase64();
			}
		}
		/// <summary>
		/// Same shape as SignWord for Excel workbooks.
		/// </summary>
		public Result SignExcel(byte[] excelBytes, string profile, string password, string filename, ref byte[] resBytes)
		{
			logger.Trace("SignExcel");
			if (CheckAutomationLicense() != Result.SUCCESS)
			{
				return Result.INSUFFICIENT_LICENSE;
			}
			using (MemoryStream ms = excelBytes.ToStream())
			{
				Result result = Excel.SignExcel(desktopAssembly, ms, profile, password, filename, ref resBytes);
				if (result == Result.SUCCESS)
				{
					Update();
				}
				logger.Debug($"Result: {result}");
				return result;
			}
		}
		/// <summary>
		/// Web form of SignExcel with the same empty-string and thrown-name outcomes.
		/// </summary>
		public string SignExcelWeb([In, MarshalAs(UnmanagedType.BStr)] string base64Bytes, [In, MarshalAs(UnmanagedType.BStr)] string profile, [In, MarshalAs(UnmanagedType.BStr)] string password, [In, MarshalAs(UnmanagedType.BStr)] string filename)
		{
			logger.Trace("SignExcelWeb webenabled");
			if (CheckAutomationLicense() != Result.SUCCESS)
			{
				return string.Empty;
			}
			byte[] resBytes = null;
			using (MemoryStream ms = NorroBex.Classes.Extensions.FromBase64(base64Bytes).ToStream())
			{
				Result result = Excel.SignExcel(desktopAssembly, ms, profile, password, filename, ref resBytes);
				if (result != Result.SUCCESS)
				{
					logger.Error(result.ToString());
					throw new Exception(result.ToString());
				}
				Update();
				logger.Debug($"Result bytes length: {resBytes.Length}");
				return resBytes.ToBase64();
			}
		}
		/// <summary>
		/// Same flow for OpenOffice documents with the branches reversed; resBytes is ref and keeps
		/// its value when the license check fails.
		/// </summary>
		public Result SignOpenOffice([In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] byte[] openOfficeBytes, [In, MarshalAs(UnmanagedType.BStr)] string profile, [In, MarshalAs(UnmanagedType.BStr)] string password, [In, MarshalAs(UnmanagedType.BStr)] string filename, [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] ref byte[] resBytes)
		{
			logger.Trace("SignOpenOffice, profile: " + profile);
			if (CheckAutomationLicense() == Result.SUCCESS)
			{
				using (MemoryStream ms = openOfficeBytes.ToStream())
				{
					Result result = OpenOffice.SignOpenOffice(desktopAssembly, ms, profile, password, filename, ref resBytes);
					if (result == Result.SUCCESS)
					{
						Update();
					}
					return result;
				}
			}
			else
			{
				return Result.INSUFFICIENT_LICENSE;
			}
		}
		/// <summary>
		/// Web form of SignOpenOffice; Update runs only after a SUCCESS result.
		/// </summary>
		public string SignOpenOfficeWeb([In, MarshalAs(UnmanagedType.BStr)] string base64Bytes, [In, MarshalAs(UnmanagedType.BStr)] string profile, [In, MarshalAs(UnmanagedType.BStr)] string password, [In, MarshalAs(UnmanagedType.BStr)] string filename)
		{
			logger.Trace("SignOpenOfficeWeb webenabled, profile: " + profile + ", filename: " + filename);
			if (CheckAutomationLicense() == Result.SUCCESS)
			{
				byte[] resBytes = null;
				using (MemoryStream ms = NorroBex.Classes.Extensions.FromBase64(base64Bytes).ToStream())
				{
					Result result = OpenOffice.SignOpenOffice(desktopAssembly, ms, profile, password, filename, ref resBytes);
					if (result != Result.SUCCESS)
					{
						throw new Exception(result.ToString());
					}
					Update();
					logger.Debug($"result bytes length: {resBytes.Length}");
					return resBytes.ToBase64();
				}
			}
			else
			{
				return string.Empty;
			}
		}

		/// <summary>
		/// Update runs before folder signing starts, and only the license result is returned, with
		/// no outcome from Folders.StartFolderSigning.
		/// </summary>
		public Result StartFolderMonitoring([In, MarshalAs(UnmanagedType.BStr)] string rule, [In, MarshalAs(UnmanagedType.BStr)] string password)
		{
			logger.Trace("StartFolderMonitoring");
			Result status = CheckAutomationLicense();
			if (status == Result.SUCCESS)
			{
				Update();
				Folders.StartFolderSigning(desktopAssembly, rule, password);
			}
			return status;
		}
		/// <summary>
		/// SUCCESS is returned once StopFolderSigning has been called, whatever it did; only a
		/// failed license check gives INSUFFICIENT_LICENSE.
		/// </summary>
		public Result StopFolderRule([In, MarshalAs(UnmanagedType.BStr)] string rule)
		{
			logger.Trace("StopFolderRule");
			if (CheckAutomationLicense() == Result.SUCCESS)
			{				
				Folders.StopFolderSigning(desktopAssembly, rule);
				return Result.SUCCESS;
			}
			return Result.INSUFFICIENT_LICENSE;
		}

		/// <summary>
		/// Detached signature over the given bytes; resBytes is null on the license failure path.
		/// </summary>
		public Result SignDetached([In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] byte[] detachedBytes, [In, MarshalAs(UnmanagedType.BStr)] string profile, [In, MarshalAs(UnmanagedType.BStr)] string password, [In, MarshalAs(UnmanagedType.BStr)] string filename, [Out, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] out byte[] resBytes)
		{
			logger.Trace("SignDetached, profile: " + profile + ", filename: " + filename);
			resBytes = null;
			if (CheckAutomationLicense() == Result.SUCCESS)
			{
				using (MemoryStream ms = detachedBytes.ToStream())
				{
					Result result = Detached.SignDetached(desktopAssembly, ms, profile, password, filename, ref resBytes);
					if (result == Result.SUCCESS)
					{
						Update();
					}
					return result;
				}
			}
			else
			{
				logger.Error("Insufficient license");
				return Result.INSUFFICIENT_LICENSE;
			}
		}
		/// <summary>
		/// Passes every string option through to Detached.SignDetached_ID and returns its Result
		/// directly; this path does not call Update.
		/// </summary>
		public Result SignDetached_ID([In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] byte[] detachedBytes, [In, MarshalAs(UnmanagedType.BStr)] string signaturePosition, [In, MarshalAs(UnmanagedType.BStr)] string commonName, [In, MarshalAs(UnmanagedType.BStr)] string digestAlg, [In, MarshalAs(UnmanagedType.BStr)] string useTsa, [In, MarshalAs(UnmanagedType.BStr)] string tsaServer, [In, MarshalAs(UnmanagedType.BStr)] string password, [In, MarshalAs(UnmanagedType.BStr)] string filename, [Out, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] out byte[] resBytes)
		{
			logger.Trace("SignedDetached_ID");
			logger.Debug("commonName: " + commonName + ", filename: " + filename + ", digestAlg: " + digestAlg);
			resBytes = null;
			if (CheckAutomationLicense() == Result.SUCCESS)
			{
				using (MemoryStream ms = detachedBytes.ToStream())
				{
					return Detached.SignDetached_ID(desktopAssembly, ms, signaturePosition, commonName, digestAlg, useTsa, tsaServer, password, filename, ref resBytes);
				}
			}
			else
			{
				return Result.INSUFFICIENT_LICENSE;
			}
		}
		/// <summary>
		/// Web form of SignDetached that returns the signed bytes in Base64 or throws the Result
		/// name.
		/// </summary>
		public string SignDetachedWeb([In, MarshalAs(UnmanagedType.BStr)] string base64Bytes, [In, MarshalAs(UnmanagedType.BStr)] string profile, [In, MarshalAs(UnmanagedType.BStr)] string password, [In, MarshalAs(UnmanagedType.BStr)] string filename)
		{
			logger.Trace("SignDetachedWeb webenabled, profile: " + profile + ", filename: " + filename);
			if (CheckAutomationLicense() == Result.SUCCESS)
			{
				byte[] resBytes = null;
				using (MemoryStream ms = NorroBex.Classes.Extensions.FromBase64(base64Bytes).ToStream())
				{
					logger.Debug("Detached.SignDetached");
					Result result = Detached.SignDetached(desktopAssembly, ms, profile, password, filename, ref resBytes);
					if (result != Result.SUCCESS)
					{
						throw new Exception(result.ToString());
					}
					logger.Debug($"Result size: {resBytes.Length}");
					return resBytes.ToBase64();
				}
			}
			else
			{
				return string.Empty;
			}
		}
		/// <summary>
		/// Web form of SignDetached_ID. Note that commonName comes before signaturePosition here,
		/// while SignDetached_ID takes them in the opposite order.
		/// </summary>
		public string SignDetachedWeb_ID([In, MarshalAs(UnmanagedType.BStr)] string base64Bytes, [In, MarshalAs(UnmanagedType.BStr)] string commonName, [In, MarshalAs(UnmanagedType.BStr)] string signaturePosition, [In, MarshalAs(UnmanagedType.BStr)] string digestAlg, [In, MarshalAs(UnmanagedType.BStr)] string useTsa, [In, MarshalAs(UnmanagedType.BStr)] string tsaServer, [In, MarshalAs(UnmanagedType.BStr)] string password, [In, MarshalAs(UnmanagedType.BStr)] string filename)
		{
			logger.Trace("SignDetachedWeb_ID webenabled, commonName: " + commonName + ", filename: " + filename);
			if (CheckAutomationLicense() == Result.SUCCESS)
			{
				byte[] resBytes = null;
				using (MemoryStream ms = NorroBex.Classes.Extensions.FromBase64(base64Bytes).ToStream())
				{
					Result result = Detached.SignDetached_ID(desktopAssembly, ms, signaturePosition, commonName, digestAlg, useTsa, tsaServer, password, filename, ref resBytes);
					if (result != Result.SUCCESS)
					{
						throw new Exception(result.ToString());
					}
					logger.Debug($"Result size: {resBytes.Length}");
					return resBytes.ToBase64();
				}
			}
			else
			{
				return string.Empty;
			}
		}
		/// <summary>
		/// Verifies a detached CMS signature by wrapping content as the detached content and
		/// decoding signature against it. The outputs start false and empty, and a decode failure
		/// returns GENERAL_FAILURE. A failed check inside leaves the flags at whatever they had
		/// reached and still returns SUCCESS, so callers must read signatureValid and signerValid
		/// rather than the Result.
		/// </summary>
		public Result DetachedVerify(byte[] content, byte[] signature, bool verifySigner, out bool signatureValid, out bool signerValid, out string signerSubject)
		{
			signerValid = false;
			signatureValid = false;
			signerSubject = string.Empty;
			try
			{
				SignedCms signedCms = new SignedCms(new ContentInfo(content), true);
				signedCms.Decode(signature);
				try
				{
					logger.Debug("DetachedVerify checking signature...");
					// This first check covers only the signature value, and the subject is taken
					// from the first signer alone. For example, a correct signature from a
					// certificate whose chain does not validate gives signatureValid true,
					// signerValid false and SUCCESS.
					signedCms.CheckSignature(verifySignatureOnly: true);
					signerSubject = signedCms.SignerInfos[0].Certificate.Subject;
					signatureValid = true;
					if (verifySigner)
					{
						logger.Debug("DetachedVerify full check with signer validation.");
						signedCms.CheckSignature(verifySignatureOnly: false); //for check trust on signer certificate and location must use false
						signerValid = true;
					}
				}
				catch (Exception e)
				{
					logger.Error(e);
				}
			}
			catch (Exception e)
			{
				logger.Error(e);
				return Result.GENERAL_FAILURE;
			}
			return Result.SUCCESS;
		}
		/// <summary>
		/// Appends a SignedSignatureProperties element holding a SigningTime with the given text to
		/// the root of the decoded XML, and returns the result in Base64. The date is written
		/// exactly as passed, with no format check, and any failure, including invalid Base64 or
		/// XML, gives an empty string.
		/// </summary>
		public string AddSigningTime([In, MarshalAs(UnmanagedType.BStr)] string base64Bytes, [In, MarshalAs(UnmanagedType.BStr)] string date)
		{
			try
			{
				logger.Trace("AddSigningTime");
				byte[] signedBytes = NorroBex.Classes.Extensions.FromBase64(base64Bytes);
				XmlDocument objXmlDoc = new XmlDocument();
				objXmlDoc.XmlResolver = null;
				using (MemoryStream ms = signedBytes.ToStream())
				{	
					objXmlDoc.Load(ms);
					XmlElement signedSignatureProperties = objXmlDoc.CreateElement("SignedSignatureProperties", @"http://www.w3.org/2009/09/xmldsig#");
					XmlElement signingTime = objXmlDoc.CreateElement("SigningTime", @"http://www.w3.org/2009/09/xmldsig#");
					signingTime.InnerText = date;
					signedSignatureProperties.AppendChild(signingTime);
					// The new element is added as the last child of the document element, after
					// any existing content.
					objXmlDoc.DocumentElement.AppendChild(signedSignatureProperties);
					MemoryStream msResult = new MemoryStream();
					objXmlDoc.Save(msResult);
					return msResult.ToArray().ToBase64();
				}
			}
			catch (Exception e)
			{
				logger.Error(e);
				return string.Empty;
			}
		}

		/// <summary>
		/// Finds a certificate in the CurrentUser personal store whose subject name matches
		/// idNumber, confirms its private key can be used and returns a small XML document with the
		/// holder's names and the id. Find runs with validOnly true, so only certificates that pass
		/// validation are candidates, and the first match is used. No match, a key failure or any
		/// exception returns null, and the store is closed in the finally block.
		/// </summary>
		public string GetCardInfo(string idNumber, string PIN)
		{
			logger.Debug("GetCardInfo, idNumber: " + idNumber);
			X509Store store = null;
			X509Certificate2 certificate = null;
			X509Certificate2Collection certCollection = null;
			Match match = null;
			try
			{
				store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
				store.Open(OpenFlags.MaxAllowed);
				certCollection = store.Certificates.Find(X509FindType.FindBySubjectName, idNumber, true);

				if (certCollection.Count == 0)
				{
					logger.Warn("No certificates in store with that subject name.");
					store.Close();
					return null;
				}
				certificate = certCollection[0];
				// With a PIN, SignatureType.SetPassword gets the PIN, an empty second value and
				// the thumbprint. Without one, signing a single zero byte with SHA1 forces access
				// to the private key. The cast uses as, so a key of another type gives a
				// NullReferenceException that is caught below.
				if (!string.IsNullOrEmpty(PIN))
				{
					if (!SignatureType.SetPassword(desktopAssembly, PIN, "", certificate.Thumbprint))
					{
						logger.Error("Failed to set PIN");
						return null;
					}
				}
				else
				{
					if (certificate.PrivateKey == null)
					{
						logger.Error("No private key for certificate.");
						return null;
					}
					var trysigndata = (certificate.PrivateKey as System.Security.Cryptography.RSACryptoServiceProvider).SignData(new byte[1], "SHA1");
					if (trysigndata == null)
					{
						return null;
					}
				}
				using (MemoryStream stm = new MemoryStream())
				{
					XmlWriter wtr = XmlWriter.Create(stm);
					wtr.WriteStartDocument(true);
					wtr.WriteStartElement("root");
					// G= and SN= are read lazily up to the next comma, so the subject "CN=X, G=A,
					// SN=B, C=Y" gives FirstName A and LastName B. An attribute at the very end of
					// the subject has no trailing comma and is not matched. LastName and IdNumber
					// are written only when both names are found; otherwise the result is just the
					// root element.
					var regex = new Regex(@"G=(.*?),", RegexOptions.IgnoreCase | RegexOptions.Multiline);
					match = regex.Match(certificate.Subject);
					if (match.Groups.Count > 1)
					{
						string fname = match.Groups[1].Value;

						wtr.WriteStartElement("FirstName");
						wtr.WriteValue(fname);
						wtr.WriteEndElement();
						regex = new Regex(@"SN=(.*?),", RegexOptions.IgnoreCase | RegexOptions.Multiline);
						match = regex.Match(certificate.Subject);
						if (match.Groups.Count > 1)
						{
							string lname = match.Groups[1].Value;

							wtr.WriteStartElement("LastName");
							wtr.WriteValue(lname);
							wtr.WriteEndElement();

							wtr.WriteStartElement("IdNumber");
							wtr.WriteValue(idNumber);
							wtr.WriteEndElement();
						}
					}
					wtr.WriteEndElement();
					wtr.Flush();
					// The bytes are decoded as UTF-8, the encoding XmlWriter.Create uses by
					// default.
					string result = Encoding.UTF8.GetString(stm.ToArray());
					logger.Debug("Returning: " + result);
					return result;
				}
			}
			catch (Exception e)
			{
				logger.Error(e);
			}
			finally
			{
				store?.Close();
			}
			return null;
		}
		
		/// <summary>
		/// Shows a save dialog and writes the decoded bytes to the chosen file. The Base64 text is
		/// decoded only after the file has been opened. Cancelling writes nothing, and every
		/// failure is logged and not reported to the caller.
		/// </summary>
		public void SaveFileWeb([In, MarshalAs(UnmanagedType.BStr)] string base64Bytes)
		{
			logger.Trace("SaveFileWeb");
			logger.Debug("Input size: " + base64Bytes.Length);
			try
			{
				SaveFileDialog saveDialog = new SaveFileDialog();
				if (saveDialog.ShowDialog() == DialogResult.OK)
				{
					logger.Debug("Opening file...");
					Stream s = saveDialog.OpenFile();
					if (s == null)
					{
						logger.Error("Failed to open file stream...");
					}
					else
					{
						logger.Debug("Successfully opened file stream...");
					}
					var buffer = Convert.FromBase64String(base64Bytes);
					logger.Debug("Buffer Length: " + buffer.Length);
					s.Write(buffer, 0, buffer.Length);
					s.Flush();
					s.Close();
				}
				else
				{
					logger.Debug("Canceled action.");
				}
			}
			catch (Exception e)
			{
				logger.Error(e);
			}
		}
		/// <summary>
		/// Reads the file picked in an open dialog and returns its bytes in Base64; cancelling or
		/// any failure returns an empty string.
		/// </summary>
		public String OpenFileWeb()
		{
			logger.Trace("OpenFileWeb");
			try
			{
				OpenFileDialog openDialog = new OpenFileDialog();
				if (openDialog.ShowDialog() == DialogResult.OK)
				{
					Stream s = openDialog.OpenFile();
					byte[] buf = new byte[s.Length];
					s.Read(buf, 0, buf.Length);
					s.Close();

					return Convert.ToBase64String(buf);
				}
			}
			catch (Exception e)
			{
				logger.Error(e);
			}
			return string.Empty;
		}
		
		/// <summary>
		/// Returns the version string from the desktop assembly's static version method. Before
		/// Init the null delegate throws, which is caught and yields an empty string.
		/// </summary>
		public String GetVersion()
		{
			logger.Trace("GetVersion");
			try
			{
				return _GetVersion();
			}
			catch (Exception e)
			{
				logger.Error(e);
			}
			return string.Empty;
		}

		/// <summary>
		/// Forwards to the bound GetSigners. On any exception, including the uninitialized state,
		/// it returns null rather than an empty array.
		/// </summary>
		public string[] GetPDFSigners(byte[] fileBytes)
		{
			logger.Trace("GetPDFSigners");
			try
			{
				return GetSigners(fileBytes);
			}
			catch (Exception e)
			{
				logger.Error(e);
			}
			return null;
		}

		/// <summary>
		/// Returns 0 on failure, the same value as a file with no scribbles, so the two cases
		/// cannot be told apart from the result.
		/// </summary>
		public int GetNumOfScribbles(byte[] fileBytes)
		{
			logger.Trace("GetNumOfScribbles");
			try
			{
				return _GetNumOfScribbles(fileBytes);
			}
			catch (Exception e)
			{
				logger.Error(e);
			}
			return 0;
		}

		/// <summary>
		/// Forwards the TIFF bytes to the bound converter and returns null on any failure.
		/// </summary>
		public byte[] ConvertTiffToPDF(byte[] tiff)
		{
			logger.Trace("ConvertTiffToPDF");
			try
			{
				return _ConvertTiffToPDF(tiff);
			}
			catch (Exception e)
			{
				logger.Error(e);
			}
			return null;
		}
	}
}
