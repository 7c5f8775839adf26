/*
 * Declares the late-bound COM surface of the signer. The interface is dispatch-only, so script and
 * other IDispatch callers reach each method by its DispId, and renumbering or reusing an id breaks
 * them. The ids are grouped: 1 to 8 common setup, 1xx detached, 2xx signing extensions, 3xx
 * automation licensing, 4xx office formats and 5xx PDF. Byte content crosses as SafeArrays and
 * text as BSTRs. Many methods come in pairs: a byte-array form returns a Result and hands back
 * bytes through an out or ref array, while a sibling form takes and returns a BSTR instead.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace NorroBex.Interfaces
{
    /// <summary>
    /// function list of signer
    /// </summary>
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch),
    Guid("74B9F42A-E7E1-4FCC-A577-96F210EBA622")]
    public interface ISigner
    {
        #region Detached

        /// <summary>
        /// Sign a detached file
        /// </summary>
        /// <param name="detachedBytes">byte[] to be signed</param>
        /// <param name="profile">profile name in "profiles.xml"</param>
        /// <param name="password">password of the profile</param>
        /// <param name="filename">name of the file to be saved - use for display</param>
        /// <param name="resBytes">resulted byte[]</param>
        /// <returns>Result</returns>
        [DispId(101)]
        Result SignDetached
      (
          [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I1)] byte[] detachedBytes,
          [In, MarshalAs(UnmanagedType.BStr)] string profile,
          [In, MarshalAs(UnmanagedType.BStr)] string password,
          [In, MarshalAs(UnmanagedType.BStr)] string filename,
          [Out, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I1)] out byte[] resBytes
      );

        /// <summary>
        /// Sign a detached file with ID
        /// </summary>
        /// <param name="detachedBytes">byte[] to be signed</param>
        /// <param name="signaturePosition">Attached / Detached or XML / Code</param>
        /// <param name="commonName">ID Number or email address that exist in the certificate</param>
        /// <param name="digestAlg">digest algorithm</param>
        /// <param name="useTsa">use TSA</param>
        /// <param name="tsaServer">TSA server</param>
        /// <param name="password">password of claster certificate</param>
        /// <param name="filename">name of the file to be saved - use for display</param>
        /// <param name="resBytes">resulted byte[]</param>
        /// <returns>Result</returns>
        [DispId(102)]
        Result SignDetached_ID
       (
           [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I1)] byte[] detachedBytes,
           [In, MarshalAs(UnmanagedType.BStr)] string signaturePosition,
           [In, MarshalAs(UnmanagedType.BStr)] string commonName,
           [In, MarshalAs(UnmanagedType.BStr)] string digestAlg,
           [In, MarshalAs(UnmanagedType.BStr)] string useTsa,
           [In, MarshalAs(UnmanagedType.BStr)] string tsaServer,
           [In, MarshalAs(UnmanagedType.BStr)] string password,
           [In, MarshalAs(UnmanagedType.BStr)] string filename,
           [Out, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I1)] out byte[] resBytes
       );

        /// <summary>
        /// Sign a detached file (WEB)
        /// </summary>
        /// <param name="base64Bytes">base64 string of byte[] to be signed</param>
        /// <param name="profile">profile name in "profiles.xml"</param>
        /// <param name="password">password of the profile</param>
        /// <param name="filename">name of the file to be saved - use for display</param>
        /// <returns>base64 string of the resulted file</returns>
        [DispId(103)]
        string SignDetachedWeb
        (
            [In, MarshalAs(UnmanagedType.BStr)] string base64Bytes,
            [In, MarshalAs(UnmanagedType.BStr)] string profile,
            [In, MarshalAs(UnmanagedType.BStr)] string password,
            [In, MarshalAs(UnmanagedType.BStr)] string filename
        );

        /// <summary>
        /// Takes the same values as SignDetached_ID, but with the content as a BSTR and no out
        /// parameter, so the result comes back as the return string. commonName comes before
        /// signaturePosition here, the reverse of DispId 102, so late-bound callers must pass them
        /// in this order.
        /// </summary>
        [DispId(104)]
        string SignDetachedWeb_ID
        (
            [In, MarshalAs(UnmanagedType.BStr)] string base64Bytes,
            [In, MarshalAs(UnmanagedType.BStr)] string commonName,
            [In, MarshalAs(UnmanagedType.BStr)] string signaturePosition,
            [In, MarshalAs(UnmanagedType.BStr)] string digestAlg,
            [In, MarshalAs(UnmanagedType.BStr)] string useTsa,
            [In, MarshalAs(UnmanagedType.BStr)] string tsaServer,
            [In, MarshalAs(UnmanagedType.BStr)] string password,
            [In, MarshalAs(UnmanagedType.BStr)] string filename
        );

        /// <summary>
        /// Takes the content and the detached signature as two separate arrays, plus a verifySigner
        /// flag. signatureValid and signerValid come back as four-byte Win32 BOOLs and
        /// signerSubject as a BSTR, while the returned Result is separate from those flags.
        /// </summary>
        [DispId(105)]
        Result DetachedVerify
        (
            [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I1)] byte[] content,
            [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I1)] byte[] signature,
            [MarshalAs(UnmanagedType.Bool)] bool verifySigner,
            [Out, MarshalAs(UnmanagedType.Bool)] out bool signatureValid,
            [Out, MarshalAs(UnmanagedType.Bool)] out bool signerValid,
            [Out, MarshalAs(UnmanagedType.BStr)] out string signerSubject
        );

        #endregion

        #region Signing extentions
        /// <summary>
        /// Select the certificate according to ID number
        /// </summary>
        [DispId(201)]
        string SelectCertificateID();

        /// <summary>
        /// Add ID number to IkulWeb txt file
        /// </summary>
        /// <param name="base64EncodedXML">xml File</param>
        [DispId(202)]
        string AddIDNumberToIkul(string base64EncodedXML, string idNumber);

        /// <summary>
        /// Add Signing time to Ikul
        /// </summary>
        /// <param name="base64Bytes">xml base64 encoded</param>
        /// <param name="date">signing date</param>
        [DispId(203)]
        string AddSigningTime([In, MarshalAs(UnmanagedType.BStr)] string base64Bytes, [In, MarshalAs(UnmanagedType.BStr)] string date);

        /// <summary>
        /// Both strings lack MarshalAs. On a COM interface, strings marshal as BSTR by default, so
        /// these match the explicitly attributed BSTR parameters elsewhere.
        /// </summary>
        [DispId(204)]
        string GetCardInfo(string idNumber, string PIN);
        #endregion

        #region Signing Automations

        /// <summary>
        /// Takes no arguments and reports only through its Result value. It sits in the 3xx
        /// licensing range with GetRequestString and SetLicense.
        /// </summary>
        [DispId(301)]
        Result CheckAutomationLicense();

        /// <summary>
        /// To use the Automation License, call this method and send the string
        /// to Support via email.  The response will be an activation
        /// string which you will pass in as the “xml” argument to SetLicense.
        /// </summary>
        /// <returns>A string used for activaing the Automation license</returns>
        [DispId(302)]
        string GetRequestString();

        /// <summary>
        /// Install the license based upon the registrationid (machine code or MAC), expiration date and license type that is generated when calling GetRequestString.
        /// </summary>
        [DispId(303)]
        void SetLicense(string xml);
        #endregion

        /// <summary>
        /// The inputs are marked Optional, so type information lets late-bound callers leave them
        /// out. resBytes is a ref array without MarshalAs, so by default it marshals as a SafeArray
        /// of VT_UI1, while the input is declared VT_I1.
        /// </summary>
        [DispId(401)]
        Result SignWord
        (
            [Optional, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I1)] byte[] wordBytes,
            [Optional, MarshalAs(UnmanagedType.BStr)] string profile,
            [Optional, MarshalAs(UnmanagedType.BStr)] string password,
            [Optional, MarshalAs(UnmanagedType.BStr)] string filename,
            ref byte[] resBytes
        );

        /// <summary>
        /// String-in, string-out counterpart of SignWord. With no Result and no output parameter,
        /// success and failure can be told only from the returned string.
        /// </summary>
        [DispId(402)]
        string SignWordWeb
        (
            [Optional, MarshalAs(UnmanagedType.BStr)] string base64Bytes,
            [Optional, MarshalAs(UnmanagedType.BStr)] string profile,
            [Optional, MarshalAs(UnmanagedType.BStr)] string password,
            [Optional, MarshalAs(UnmanagedType.BStr)] string filename
        );

        /// <summary>
        /// Same shape as SignWord for spreadsheet bytes: Optional inputs and a ref resBytes with
        /// default marshaling. Keep the two signatures in step when changing either.
        /// </summary>
        [DispId(403)]
        Result SignExcel
        (
            [Optional, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I1)] byte[] excelBytes,
            [Optional, MarshalAs(UnmanagedType.BStr)] string profile,
            [Optional, MarshalAs(UnmanagedType.BStr)] string password,
            [Optional, MarshalAs(UnmanagedType.BStr)] string filename,
            ref byte[] resBytes
        );

        /// <summary>
        /// String counterpart of SignExcel. It takes the same three trailing arguments in the same
        /// order and returns a string rather than a Result.
        /// </summary>
        [DispId(404)]
        string SignExcelWeb
        (
            [Optional, MarshalAs(UnmanagedType.BStr)] string base64Bytes,
            [Optional, MarshalAs(UnmanagedType.BStr)] string profile,
            [Optional, MarshalAs(UnmanagedType.BStr)] string password,
            [Optional, MarshalAs(UnmanagedType.BStr)] string filename
        );

        /// <summary>
        /// Follows the SignWord pattern for another document format: Optional inputs, then a ref
        /// output array that callers must pass as a variable.
        /// </summary>
        [DispId(405)]
        Result SignOpenOffice
        (
            [Optional, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I1)] byte[] openOfficeBytes,
            [Optional, MarshalAs(UnmanagedType.BStr)] string profile,
            [Optional, MarshalAs(UnmanagedType.BStr)] string password,
            [Optional, MarshalAs(UnmanagedType.BStr)] string filename,
            ref byte[] resBytes
        );

        /// <summary>
        /// String counterpart of SignOpenOffice. Like the other office Web calls, every parameter
        /// is Optional and the output is the return string.
        /// </summary>
        [DispId(406)]
        string SignOpenOfficeWeb
        (
            [Optional, MarshalAs(UnmanagedType.BStr)] string base64Bytes,
            [Optional, MarshalAs(UnmanagedType.BStr)] string profile,
            [Optional, MarshalAs(UnmanagedType.BStr)] string password,
            [Optional, MarshalAs(UnmanagedType.BStr)] string filename
        );

        /// <summary>
        /// Returns only a Result and has no output array, unlike SignPDF at DispId 504, which takes
        /// the same first two arguments.
        /// </summary>
        [DispId(501)]
        Result PreviewPDF
        (
            [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I1)] byte[] pdfBytes,
            [In, MarshalAs(UnmanagedType.BStr)] string profile
        );

        /// <summary>
        /// Unlike most other Web variants, it returns a Result rather than a string. The PDF
        /// arrives as a BSTR instead of a SafeArray.
        /// </summary>
        [DispId(502)]
        Result PreviewPDFWeb
        (
            [In, MarshalAs(UnmanagedType.BStr)] string base64PDF,
            [In, MarshalAs(UnmanagedType.BStr)] string profile
        );

        /// <summary>
        /// penColor is a System.Drawing.Color marshaled as a struct. Position, size, page and text
        /// size are four-byte integers here, while the SignPDF_ID family passes such values as BSTR
        /// strings. isLocked is a four-byte BOOL.
        /// </summary>
        [DispId(503)]
        Result AddFreeText(
               [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I1)] byte[] pdfBytes,
               [MarshalAs(UnmanagedType.Struct)] System.Drawing.Color penColor,
               [MarshalAs(UnmanagedType.I4)] int left,
               [MarshalAs(UnmanagedType.I4)] int top,
               [MarshalAs(UnmanagedType.I4)] int width,
               [MarshalAs(UnmanagedType.I4)] int height,
               [MarshalAs(UnmanagedType.I4)] int page,
               [MarshalAs(UnmanagedType.BStr)] string text,
               [MarshalAs(UnmanagedType.I4)] int textSize,
               [MarshalAs(UnmanagedType.Bool)] bool isLocked,
               [Out, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I1)] out byte[] resBytes
        );

        /// <summary>
        /// Uses the same argument order as SignDetached at DispId 101: content, profile, password,
        /// filename. The signed PDF comes back only through the out array, with the Result as
        /// status.
        /// </summary>
        [DispId(504)]
        Result SignPDF
        (
            [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I1)] byte[] pdfBytes,
            [In, MarshalAs(UnmanagedType.BStr)] string profile,
            [In, MarshalAs(UnmanagedType.BStr)] string password,
            [In, MarshalAs(UnmanagedType.BStr)] string filename,
            [Out, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I1)] out byte[] resBytes
        );

        /// <summary>
        /// Has no In attributes, which by-value parameters get by default anyway. The signed
        /// content comes back as the return string.
        /// </summary>
        [DispId(505)]
        string SignPDFWeb
        (
            [MarshalAs(UnmanagedType.BStr)] string base64Bytes,
            [MarshalAs(UnmanagedType.BStr)] string profile,
            [MarshalAs(UnmanagedType.BStr)] string password,
            [MarshalAs(UnmanagedType.BStr)] string filename
        );

        /// <summary>
        /// Takes a link string where the other calls take document content. The remaining three
        /// arguments follow the same order as SignPDFWeb, and the result is returned as a string.
        /// </summary>
        [DispId(506)]
        string SignPDFWebLink
        (
            [MarshalAs(UnmanagedType.BStr)] string link,
            [MarshalAs(UnmanagedType.BStr)] string profile,
            [MarshalAs(UnmanagedType.BStr)] string password,
            [MarshalAs(UnmanagedType.BStr)] string filename
        );

        /// <summary>
        /// Selects the certificate by commonName. left, top, width, height, page and visible are
        /// all strings, so a caller passes numbers as text, for example "100" rather than 100.
        /// base64Image is a string, not a byte array.
        /// </summary>
        [DispId(507)]
        Result SignPDF_ID
        (
          [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I1)] byte[] pdfBytes,
          [MarshalAs(UnmanagedType.BStr)] string commonName,
          [MarshalAs(UnmanagedType.BStr)] string left,
          [MarshalAs(UnmanagedType.BStr)] string top,
          [MarshalAs(UnmanagedType.BStr)] string width,
          [MarshalAs(UnmanagedType.BStr)] string height,
          [MarshalAs(UnmanagedType.BStr)] string base64Image,
          [MarshalAs(UnmanagedType.BStr)] string page,
          [MarshalAs(UnmanagedType.BStr)] string visible,
          [MarshalAs(UnmanagedType.BStr)] string password,
          [MarshalAs(UnmanagedType.BStr)] string filename,
          [Out, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I1)] out byte[] resBytes
        );

        /// <summary>
        /// The first eleven arguments match SignPDF_ID in the same order, with the content as a
        /// BSTR instead of a SafeArray. There is no out array, so the result is the return string.
        /// </summary>
        [DispId(508)]
        string SignPDFWeb_ID
        (
           [MarshalAs(UnmanagedType.BStr)] string base64Bytes,
           [MarshalAs(UnmanagedType.BStr)] string commonName,
           [MarshalAs(UnmanagedType.BStr)] string left,
           [MarshalAs(UnmanagedType.BStr)] string top,
           [MarshalAs(UnmanagedType.BStr)] string width,
           [MarshalAs(UnmanagedType.BStr)] string height,
           [MarshalAs(UnmanagedType.BStr)] string base64Image,
           [MarshalAs(UnmanagedType.BStr)] string page,
           [MarshalAs(UnmanagedType.BStr)] string visible,
           [MarshalAs(UnmanagedType.BStr)] string password,
           [MarshalAs(UnmanagedType.BStr)] string filename
        );

        /// <summary>
        /// Same parameter list as SignPDF_ID, except the second argument is a certificate
        /// thumbprint instead of a common name. Every input carries an explicit In attribute.
        /// </summary>
        [DispId(509)]
        Result SignPDF_Thumbprint
        (
             [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I1)] byte[] pdfBytes,
             [In, MarshalAs(UnmanagedType.BStr)] string thumbprint,
             [In, MarshalAs(UnmanagedType.BStr)] string left,
             [In, MarshalAs(UnmanagedType.BStr)] string top,
             [In, MarshalAs(UnmanagedType.BStr)] string width,
             [In, MarshalAs(UnmanagedType.BStr)] string height,
             [In, MarshalAs(UnmanagedType.BStr)] string base64Image,
             [In, MarshalAs(UnmanagedType.BStr)] string page,
             [In, MarshalAs(UnmanagedType.BStr)] string visible,
             [In, MarshalAs(UnmanagedType.BStr)] string password,
             [In, MarshalAs(UnmanagedType.BStr)] string filename,
             [Out, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I1)] out byte[] resBytes
        );

        /// <summary>
        /// The order here is page, left, width, height, bottom, while SignPDFWebImage at DispId 513
        /// uses page, left, top, width, height. This call takes a bottom edge after the size
        /// instead of a top edge before it. Both bools are VARIANT_BOOL, where true is -1.
        /// </summary>
        [DispId(510)]
        Result SignPDFImage(
            [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I1)] byte[] pdfBytes,
            [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I1)] byte[] image,
            [In, MarshalAs(UnmanagedType.BStr)] string page,
            [In, MarshalAs(UnmanagedType.BStr)] string left,
            [In, MarshalAs(UnmanagedType.BStr)] string width,
            [In, MarshalAs(UnmanagedType.BStr)] string height,
            [In, MarshalAs(UnmanagedType.BStr)] string bottom,
            [In, MarshalAs(UnmanagedType.VariantBool)] bool reverseCoordinates,
            [In, MarshalAs(UnmanagedType.BStr)] string filename,
            [In, MarshalAs(UnmanagedType.VariantBool)] bool isInk,
            [Out, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I1)] out byte[] resBytes
        );

        /// <summary>
        /// Its only inputs are the PDF and an optional rgb byte array, with no position arguments.
        /// SignPDFInkAtPosition at DispId 512 takes the same inputs plus placement.
        /// </summary>
        [DispId(511)]
        Result SignPDFInk(
            [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I1)] byte[] pdfBytes,
            [In, Optional, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I1)] byte[] rgb,
            [Out, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I1)] out byte[] resBytes
        );

        /// <summary>
        /// Adds left, top, width, height and page as Optional four-byte integers, all placed
        /// between the rgb array and the out array.
        /// </summary>
        [DispId(512)]
        Result SignPDFInkAtPosition(
            [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I1)] byte[] pdfBytes,
            [In, Optional, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I1)] byte[] rgb,
            [Optional, MarshalAs(UnmanagedType.I4)] int left,
            [Optional, MarshalAs(UnmanagedType.I4)] int top,
            [Optional, MarshalAs(UnmanagedType.I4)] int width,
            [Optional, MarshalAs(UnmanagedType.I4)] int height,
            [Optional, MarshalAs(UnmanagedType.I4)] int page,
            [Out, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I1)] out byte[] resBytes
        );

        /// <summary>
        /// String-based counterpart of SignPDFImage, but it takes top before the size instead of
        /// bottom after it (see DispId 510). The image arrives as a string rather than a byte
        /// array, and both bools keep VARIANT_BOOL marshaling.
        /// </summary>
        [DispId(513)]
        string SignPDFWebImage(
            [In, MarshalAs(UnmanagedType.BStr)] string base64Bytes,
            [In, MarshalAs(UnmanagedType.BStr)] string base64Image,
            [In, MarshalAs(UnmanagedType.BStr)] string page,
            [In, MarshalAs(UnmanagedType.BStr)] string left,
            [In, MarshalAs(UnmanagedType.BStr)] string top,
            [In, MarshalAs(UnmanagedType.BStr)] string width,
            [In, MarshalAs(UnmanagedType.BStr)] string height,
            [In, MarshalAs(UnmanagedType.VariantBool)] bool reverseCoordinates,
            [In, MarshalAs(UnmanagedType.BStr)] string filename,
            [In, MarshalAs(UnmanagedType.VariantBool)] bool isInk
        );

        /// <summary>
        /// Follows the SignWord pattern: Optional inputs and a ref output array without MarshalAs.
        /// SignPDF at DispId 504 uses an out array with explicit SafeArray marshaling instead.
        /// </summary>
        [DispId(514)]
        Result SignPDFContainer
        (
            [Optional, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I1)] byte[] pdfBytes,
            [Optional, MarshalAs(UnmanagedType.BStr)] string profile,
            [Optional, MarshalAs(UnmanagedType.BStr)] string password,
            [Optional, MarshalAs(UnmanagedType.BStr)] string filename,
            ref byte[] resBytes
        );

        /// <summary>
        /// String counterpart of SignPDFContainer with the same argument order. All parameters are
        /// Optional and the result is the return string.
        /// </summary>
        [DispId(515)]
        string SignPDFContainerWeb
        (
            [Optional, MarshalAs(UnmanagedType.BStr)] string base64Bytes,
            [Optional, MarshalAs(UnmanagedType.BStr)] string profile,
            [Optional, MarshalAs(UnmanagedType.BStr)] string password,
            [Optional, MarshalAs(UnmanagedType.BStr)] string filename
        );

        /// <summary>
        /// The returned list is declared with VARIANT elements; the input is a VT_I1 byte array
        /// like those of the other calls.
        /// </summary>
        [DispId(516)]
        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)]
        string[] GetPDFSigners([MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I1)] byte[] fileBytes);

        /// <summary>
        /// Returns a plain int rather than a Result, so there is no separate status code. The input
        /// array is Optional.
        /// </summary>
        [DispId(517)]
        int GetNumOfScribbles([Optional, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I1)] byte[] fileBytes);

        /// <summary>
        /// Returns the converted bytes directly as the return value with default marshaling, a
        /// SafeArray of VT_UI1. There is no out parameter and no Result, so the call has no status
        /// code to return.
        /// </summary>
        [DispId(518)]
        byte[] ConvertTiffToPDF(
            [Optional, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I1)] byte[] tiff
       );
        #region Common

        /// <summary>
        /// Initialize!
        /// </summary>
        [DispId(1)]
        Result Init();

        /// <summary>
        /// initialize library from specific path
        /// </summary>
        /// <param name="path">path of automation config file</param>
        /// <returns>Result</returns>
        [DispId(2)]
        Result InitFrom(string path);

        /// <summary>
        /// get all avaiable profiles
        /// </summary>
        /// <param name="documentType">media type - detached, word, PocketOffice, excel, PDF</param>
        /// <param name="profilesList">list of avaiable profiles</param>
        /// <returns>Result</returns>
        [DispId(3)]
        Result GetProfiles([In, MarshalAs(UnmanagedType.BStr)] string documentType, [Out, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BSTR)] out string[] profilesList);

        /// <summary>
        /// Start monitoring on a rule
        /// </summary>
        /// <param name="rule">Rule name</param>
        /// <returns>Result</returns>
        [DispId(4)]
        Result StartFolderMonitoring(string rule, string password);

        /// <summary>
        /// Stop monitoring on a rule
        /// </summary>
        /// <param name="rule">Rule name</param>
        /// <returns>Result</returns>
        [DispId(5)]
        Result StopFolderRule(string rule);

        /// <summary>
        /// Save file (WEB)
        /// </summary>
        /// <param name="base64Bytes">base64 string of byte[] to be signed</param>
        /// <returns>void</returns>
        [DispId(6)]
        void SaveFileWeb
        (
            [In, MarshalAs(UnmanagedType.BStr)] string base64Bytes
        );

        /// <summary>
        /// Open file window and return base 64 string of file
        /// </summary>
        /// <returns>File</returns>
        [DispId(7)]
        string OpenFileWeb();

        /// <summary>
        /// Get the application version number
        /// </summary>
        [DispId(8)]
        string GetVersion();
        #endregion
    }
}
