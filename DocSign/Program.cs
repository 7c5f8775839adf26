/*
 * Runs manual signing tests on local files. Each test copies a source package to an output path,
 * opens the copy, has the user pick a certificate from the personal store and signs with DocSign.
 * It then empties the stream from GetHashToResign, fills it with the XML returned by ResignXML or
 * ResignXML_XPS, and closes the working package and the file. Main covers XPS and checks the first
 * signature against the chosen certificate; the Word and general Open XML tests are not called
 * from Main.
 */
using System;
using System.Linq;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;

using System.IO;
using System.IO.Packaging;
using Ionic.Zip;

using System.Windows.Xps.Packaging;

namespace DocSign
{
    class Program
    {
        private static void TestSignWordTwice()
        {
            string srcPackagePath = @"C:\000\GarneLia\test.docx";
            string outPackagePath = @"C:\000\GarneLia\out.docx";

            // Copied with overwrite, so each run starts from the unsigned source file.
            File.Copy(srcPackagePath, outPackagePath, true);
            FileStream fs = new FileStream(outPackagePath, FileMode.OpenOrCreate);

            X509Store certStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            certStore.Open(OpenFlags.MaxAllowed);
            X509Certificate2Collection certCollection = X509Certificate2UI.SelectFromCollection(certStore.Certificates, "Please select a certificate", "Please select a certificate", X509SelectionFlag.SingleSelection);
            // A selection is required: a cancelled dialog leaves the collection empty, and index 0
            // then throws.
            X509Certificate2 certificate = certCollection[0];


            DocSign docSig = new DocSign(true);
            SignatureState st = docSig.SignWord(fs, certificate, @"C:\Program Files\syraro\signserveradmin\uploads\1.jpg", "SyraRo",
                                            0, 0, 200, 150, String.Empty, SIGLEVEL.XADES_EPES, "http://www.w3.org/2000/09/xmldsig#rsa-sha1", "http://timestamping.edelweb.fr/service/tsp", WordClass.SIG_POS.BEGINING );
            var stream = docSig.GetHashToResign(st.WorkingPackage, st.SignatureUri);
            var newXml = docSig.ResignXML(certificate, stream);
            // Rewinding and truncating first stops bytes of a longer old XML from trailing after
            // the new content.
            stream.Seek(0, SeekOrigin.Begin);
            stream.SetLength(0);
            stream.Write(newXml.ToArray(), 0, Convert.ToInt32(newXml.Length));

            // The working package is closed before fs, the stream holding the output file open.
            st.WorkingPackage.Close();
            fs.Close();


            // Reopened so that the second signature goes into the output file that is already
            // signed.
            fs = new FileStream(outPackagePath, FileMode.OpenOrCreate);


            // Differs from the first call only in the second numeric argument, 300 instead of 0,
            // and in the XAdES_X_L level.
            st = docSig.SignWord(fs, certificate, @"C:\Program Files\syraro\signserveradmin\uploads\1.jpg", "SyraRo",
                                0, 300, 200, 150, String.Empty, SIGLEVEL.XAdES_X_L, "http://www.w3.org/2000/09/xmldsig#rsa-sha1", "http://timestamping.edelweb.fr/service/tsp", WordClass.SIG_POS.BEGINING);
            stream = docSig.GetHashToResign(st.WorkingPackage, st.SignatureUri);
            newXml = docSig.ResignXML(certificate, stream);
            stream.Seek(0, SeekOrigin.Begin);
            stream.SetLength(0);
            stream.Write(newXml.ToArray(), 0, Convert.ToInt32(newXml.Length));

            st.WorkingPackage.Close();
            fs.Close();

        }

        private static void TestGeneralPackage()
        {
            string srcPackagePath = @"C:\000\GarneLia\test.pptx";
            string outPackagePath = @"C:\000\GarneLia\out.pptx";

            File.Copy(srcPackagePath, outPackagePath, true);
            FileStream fs = new FileStream(outPackagePath, FileMode.OpenOrCreate);

            X509Store certStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            certStore.Open(OpenFlags.MaxAllowed);
            X509Certificate2Collection certCollection = X509Certificate2UI.SelectFromCollection(certStore.Certificates, "Please select a certificate", "Please select a certificate", X509SelectionFlag.SingleSelection);
            X509Certificate2 certificate = certCollection[0];

            DocSign docSig = new DocSign(true);

            SignatureState st = docSig.SignOpenXML(fs, certificate, SIGLEVEL.XADES_EPES, "http://www.w3.org/2000/09/xmldsig#rsa-sha1", "http://timestamping.edelweb.fr/service/tsp");
            var stream = docSig.GetHashToResign(st.WorkingPackage, st.SignatureUri);
            var newXml = docSig.ResignXML(certificate, stream);
            stream.Seek(0, SeekOrigin.Begin);
            stream.SetLength(0);
            stream.Write(newXml.ToArray(), 0, Convert.ToInt32(newXml.Length));

            st.WorkingPackage.Close();
            fs.Close();

        }
        
        static void Main(string[] args)
        {
            string srcPackagePath = @"C:\000\GarneLia\test.xps";
            string outPackagePath = @"C:\000\GarneLia\out.xps";

            File.Copy(srcPackagePath, outPackagePath, true);
            FileStream fs = new FileStream(outPackagePath, FileMode.OpenOrCreate);

            X509Store certStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            certStore.Open(OpenFlags.MaxAllowed);
            X509Certificate2Collection certCollection = X509Certificate2UI.SelectFromCollection(certStore.Certificates, "Please select a certificate", "Please select a certificate", X509SelectionFlag.SingleSelection);
            X509Certificate2 certificate = certCollection[0];

            DocSign docSig = new DocSign(true);
            
            SignatureState st = docSig.SignXPS(fs, certificate, SIGLEVEL.XMLDsig, "http://www.w3.org/2000/09/xmldsig#rsa-sha1", "http://timestamping.edelweb.fr/service/tsp","fun","Europe",XpsRestrictions.None);
            var stream = docSig.GetHashToResign(st.WorkingPackage, st.SignatureUri);
            var newXml = docSig.ResignXML_XPS(certificate, stream);
            stream.Seek(0, SeekOrigin.Begin);
            stream.SetLength(0);
            stream.Write(newXml.ToArray(), 0, Convert.ToInt32(newXml.Length));

            st.WorkingPackage.Close();
            fs.Close();

            // Opened read-only after fs is closed, so verification reads the written file.
            XpsDocument test = new XpsDocument(outPackagePath, FileAccess.Read);

            // Prints the VerifyResult of the first signature checked against the selected
            // certificate.
            Console.WriteLine(test.Signatures[0].Verify(certificate).ToString());

        }
    }
}
