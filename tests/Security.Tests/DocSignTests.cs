/*
 * Exercises XML signing in DocSign and the Office signature-line helpers WordClass and ExcelClass.
 * SignAndResign is the flow the XML tests share: SignXML's output is re-signed by ResignXML and
 * loaded as its own document, and its root is then appended under the signed document's root,
 * where Verifies finds the first ds:Signature and checks it against the certificate. The XAdES
 * test runs local time-stamp and CRL stub servers on free ports. It checks which unsigned
 * properties each level adds and recomputes the time-stamp imprints from C14N output. MakeDocx and
 * MakeXlsx build minimal packages in memory, which the tests modify and then reopen to inspect.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using DocSign;
using DocumentFormat.OpenXml.Packaging;
using Xunit;
using W = DocumentFormat.OpenXml.Wordprocessing;
using S = DocumentFormat.OpenXml.Spreadsheet;

namespace Security.Tests
{
    public class DocSignTests
    {
        /// <summary>
        /// The signed document; its total element is later altered to show the signature covers the
        /// content.
        /// </summary>
        const string Document = "<invoice><number>17</number><total>100.00</total></invoice>";
        const string RsaSha1 = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
        const string RsaSha256 = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";

        /// <summary>Signs with the temporary key, re-signs with the certificate, and puts the signature into the document.</summary>
        public static XmlDocument SignAndResign(string xml, X509Certificate2 certificate, SIGLEVEL level, string tsaUrl = null, string algorithm = RsaSha1)
        {
            var docSign = new DocSign.DocSign();
            // SignXML takes level, algorithm, tsaUrl in that order, unlike this helper; the tests
            // pass null for levels that need no time stamp.
            string signature = docSign.SignXML(xml, certificate, level, algorithm, tsaUrl);
            MemoryStream resigned = docSign.ResignXML(certificate, new MemoryStream(Encoding.UTF8.GetBytes(signature)));
            // Preserving whitespace keeps the signed text unchanged on load, since reformatting
            // would alter the canonical form and break the signature.
            var signatureDoc = new XmlDocument { PreserveWhitespace = true };
            signatureDoc.Load(resigned);
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(xml);
            // A deep import copies the whole signature subtree into this document, which makes it
            // the root's last child.
            doc.DocumentElement.AppendChild(doc.ImportNode(signatureDoc.DocumentElement, true));
            return doc;
        }

        public static bool Verifies(XmlDocument doc, X509Certificate2 certificate)
        {
            var signedXml = new SignedXml(doc);
            // Takes the first Signature in the XML-DSig namespace; each document here carries only
            // the one SignAndResign appended.
            signedXml.LoadXml((XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
            // With verifySignatureOnly true, only the signature value and references are checked
            // against the certificate's key and no chain is built, so self-made test certificates
            // pass.
            return signedXml.CheckSignature(certificate, true);
        }

        [Theory]
        [InlineData(SIGLEVEL.XMLDsig, RsaSha1)]
        [InlineData(SIGLEVEL.XADES_EPES, RsaSha1)]
        [InlineData(SIGLEVEL.XADES_EPES, RsaSha256)]
        public void SignXML_ThenResign_VerifiesWithTheCertificate(SIGLEVEL level, string algorithm)
        {
            // names outside ASCII, and an "&"
            X509Certificate2 certificate = TestCert.Make("CN=Xml Signer, O=Müller & Söhne, OU=חתימות").ToX509Certificate2();
            XmlDocument doc = SignAndResign(Document, certificate, level, null, algorithm);
            Assert.True(Verifies(doc, certificate));
            // SignedProperties must be present exactly when the level is XADES_EPES, and absent
            // for plain XMLDsig.
            Assert.Equal(level == SIGLEVEL.XADES_EPES, doc.GetElementsByTagName("SignedProperties", "http://uri.etsi.org/01903/v1.3.2#").Count == 1);
            // Every issuer name written must equal the issuer string .NET reports, so the
            // non-ASCII characters and the ampersand must survive escaping.
            foreach (XmlNode issuer in doc.GetElementsByTagName("X509IssuerName", SignedXml.XmlDsigNamespaceUrl))
                Assert.Equal(certificate.Issuer, issuer.InnerText);

            // Editing a signed element afterwards must make verification fail.
            doc.GetElementsByTagName("total")[0].InnerText = "999.00";
            Assert.False(Verifies(doc, certificate));
        }

        [Fact]
        public void SignXML_XadesLevels_AddTimestampRefsAndValues()
        {
            // A fresh folder served by the CRL stub; files written here during the test become
            // downloadable.
            string crlFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(crlFolder);
            // FreePort only reports a port that was free a moment ago; the stubs bind to it
            // afterwards.
            var tsa = new XadesStub.TsaServer(DesktopLibraryTests.FreePort());
            var crls = new XadesStub.CrlServer(DesktopLibraryTests.FreePort(), crlFolder);
            tsa.Start();
            crls.Start();
            try
            {
                // The second argument is the stub URL of signer.crl; the XL check below shows that
                // the CRL embedded is that file's bytes.
                TestCert cert = TestCert.Make("CN=Xades Signer, O=Müller", crls.Url + "signer.crl");
                File.WriteAllBytes(Path.Combine(crlFolder, "signer.crl"), cert.MakeCrl());
                X509Certificate2 certificate = cert.ToX509Certificate2();

                string[] added = { "SignatureTimeStamp", "CompleteCertificateRefs", "CompleteRevocationRefs", "SigAndRefsTimeStamp", "CertificateValues", "RevocationValues" };
                // added lists the unsigned properties in the order the levels introduce them, and
                // count[i] is how many of them levels[i] must hold: XADES_T 1, XADES_C 3, XAdES_X
                // 4, XAdES_X_L all 6.
                int[] count = { 1, 3, 4, 6 };
                SIGLEVEL[] levels = { SIGLEVEL.XADES_T, SIGLEVEL.XADES_C, SIGLEVEL.XAdES_X, SIGLEVEL.XAdES_X_L };
                for (int i = 0; i < levels.Length; i++)
                {
                    XmlDocument doc = SignAndResign(Document, certificate, levels[i], tsa.Url);
                    // For XAdES_X (count 4), entries 0 to 3 must appear once each and entries 4
                    // and 5 not at all.
                    for (int j = 0; j < added.Length; j++)
                        Assert.Equal(j < count[i] ? 1 : 0, doc.GetElementsByTagName(added[j], "http://uri.etsi.org/01903/v1.3.2#").Count);
                    // Adding unsigned properties at any level must not break the signature.
                    Assert.True(Verifies(doc, certificate));
                }

                XmlDocument xl = SignAndResign(Document, certificate, SIGLEVEL.XAdES_X_L, tsa.Url);
                // The encapsulated CRL must be the served file exactly, base64-encoded.
                string crlValue = xl.GetElementsByTagName("EncapsulatedCRLValue", "http://uri.etsi.org/01903/v1.3.2#")[0].InnerText;
                Assert.Equal(File.ReadAllBytes(Path.Combine(crlFolder, "signer.crl")), Convert.FromBase64String(crlValue));
                string token = xl.GetElementsByTagName("EncapsulatedTimeStamp", "http://uri.etsi.org/01903/v1.3.2#")[0].InnerText;
                // Validate throws if the token was not signed with the stub TSA's certificate,
                // which fails the test.
                new Org.BouncyCastle.Tsp.TimeStampResponse(Convert.FromBase64String(token)).TimeStampToken.Validate(tsa.Certificate);

                // the time stamps cover the elements canonicalized where they stand, as UTF-8
                var x = new XmlDocument();
                // Signed anew, without ResignXML or appending, so the time-stamped elements are
                // read as SignXML produced them.
                x.LoadXml(new DocSign.DocSign().SignXML(Document, certificate, SIGLEVEL.XAdES_X, RsaSha1, tsa.Url));
                var sha1 = System.Security.Cryptography.SHA1.Create();
                // SignatureTimeStamp's imprint must be the SHA-1 of the canonical SignatureValue
                // element.
                Assert.Equal(sha1.ComputeHash(Canonical(x, "SignatureValue")), Imprint(x, "SignatureTimeStamp"));
                Assert.Equal(SignedXml.XmlDsigC14NTransformUrl, x.SelectSingleNode("//*[local-name()='SignatureTimeStamp']/*[local-name()='CanonicalizationMethod']/@Algorithm").Value);
                // SigAndRefsTimeStamp covers these four canonical elements concatenated in this
                // order; any other order gives a different hash.
                byte[] covered = new[] { "SignatureValue", "SignatureTimeStamp", "CompleteCertificateRefs", "CompleteRevocationRefs" }.SelectMany(name => Canonical(x, name)).ToArray();
                Assert.Equal(sha1.ComputeHash(covered), Imprint(x, "SigAndRefsTimeStamp"));

                // a CRL that could not be had is fetched again at the next call
                TestCert later = TestCert.Make("CN=Crl Later", crls.Url + "later.crl");
                // No file is served yet, so the result is empty; once later.crl exists, the same
                // call must return one CRL.
                Assert.Empty(ChainAndCrl.GetCRLs(later.Certificate));
                File.WriteAllBytes(Path.Combine(crlFolder, "later.crl"), later.MakeCrl());
                Assert.Single(ChainAndCrl.GetCRLs(later.Certificate));
            }
            finally
            {
                // Stops both stubs even when an assertion fails.
                tsa.Stop();
                crls.Stop();
            }
        }

        /// <summary>
        /// Returns inclusive C14N bytes of the first element with this local name in any namespace.
        /// The node set is the element with all descendants, their attributes and their in-scope
        /// namespace nodes, so inherited declarations appear in the output.
        /// </summary>
        static byte[] Canonical(XmlDocument doc, string name)
        {
            XmlNode element = doc.SelectSingleNode("//*[local-name()='" + name + "']");
            var c14n = new XmlDsigC14NTransform();
            c14n.LoadInput(element.SelectNodes("descendant-or-self::node()|descendant-or-self::*/@*|descendant-or-self::*/namespace::*"));
            return ((MemoryStream)c14n.GetOutput()).ToArray();
        }

        /// <summary>
        /// Decodes the EncapsulatedTimeStamp under the named element as a full TimeStampResponse
        /// and returns the digest the TSA stamped, for comparison with a locally computed hash.
        /// </summary>
        static byte[] Imprint(XmlDocument doc, string name)
        {
            string token = doc.SelectSingleNode("//*[local-name()='" + name + "']/*[local-name()='EncapsulatedTimeStamp']").InnerText;
            return new Org.BouncyCastle.Tsp.TimeStampResponse(Convert.FromBase64String(token)).TimeStampToken.TimeStampInfo.GetMessageImprintDigest();
        }

        [Fact]
        public void CertificateChain_TakesTheIssuerWhoseKeySignedTheCertificate()
        {
            TestCert issuer = TestCert.Make("CN=Chain Test CA");
            TestCert renewed = TestCert.Make("CN=Chain Test CA");
            // The third argument has issuer sign the leaf, so the leaf's issuer name matches both
            // CA certificates while only one key verifies it.
            TestCert leaf = TestCert.Make("CN=Chain Test Leaf", null, issuer);
            // the renewed one, same name and another key, is met first
            foreach (var entry in new[] { (StoreName.CertificateAuthority, renewed), (StoreName.Root, issuer) })
            {
                // Writes into the current user's real stores; nothing here removes the
                // certificates afterwards.
                var store = new X509Store(entry.Item1, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                store.Add(new X509Certificate2(entry.Item2.Certificate.GetEncoded()));
                store.Close();
            }
            // the second time from the cache
            for (int i = 0; i < 2; i++)
                Assert.Equal(new[] { leaf.Certificate, issuer.Certificate }, ChainAndCrl.GetCertificateChain(leaf.Certificate, null));
        }

        public static byte[] MakeDocx()
        {
            var ms = new MemoryStream();
            using (var doc = WordprocessingDocument.Create(ms, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            {
                doc.AddMainDocumentPart().Document = new W.Document(new W.Body(new W.Paragraph(new W.Run(new W.Text("Contract text")))));
            }
            // Taken after the using block, so the package has been written to the stream by
            // disposal.
            return ms.ToArray();
        }

        /// <summary>A workbook with one sheet, with a cell comment (and so a legacy drawing) when asked.</summary>
        public static byte[] MakeXlsx(string sheetName, bool comment = false)
        {
            var ms = new MemoryStream();
            using (var doc = SpreadsheetDocument.Create(ms, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook))
            {
                WorkbookPart workbook = doc.AddWorkbookPart();
                workbook.Workbook = new S.Workbook();
                WorksheetPart sheet = workbook.AddNewPart<WorksheetPart>();
                sheet.Worksheet = new S.Worksheet(new S.SheetData());
                // The sheet entry links the workbook to the worksheet part by relationship id, and
                // ExcelClass looks sheets up by this Name.
                workbook.Workbook.AppendChild(new S.Sheets(new S.Sheet { Id = workbook.GetIdOfPart(sheet), SheetId = 1, Name = sheetName }));
                if (comment)
                {
                    sheet.AddNewPart<WorksheetCommentsPart>().Comments = new S.Comments(new S.Authors(new S.Author("Dana")),
                        new S.CommentList(new S.Comment(new S.CommentText(new S.Text("Checked"))) { Reference = "A1", AuthorId = 0 }));
                    // The VML holds one hidden note shape, _x0000_s1025; the Excel test later
                    // expects the signature line to follow it as _x0000_s1026.
                    VmlDrawingPart vml = sheet.AddNewPart<VmlDrawingPart>();
                    using (var writer = new StreamWriter(vml.GetStream(FileMode.Create)))
                        writer.Write("<xml xmlns:v=\"urn:schemas-microsoft-com:vml\" xmlns:o=\"urn:schemas-microsoft-com:office:office\" xmlns:x=\"urn:schemas-microsoft-com:office:excel\">"
                            + "<o:shapelayout v:ext=\"edit\"><o:idmap v:ext=\"edit\" data=\"1\"/></o:shapelayout><v:shapetype id=\"_x0000_t202\" coordsize=\"21600,21600\" o:spt=\"202\" path=\"m,l,21600r21600,l21600,xe\"/>"
                            + "<v:shape id=\"_x0000_s1025\" type=\"#_x0000_t202\" style=\"position:absolute;visibility:hidden\"><x:ClientData ObjectType=\"Note\"><x:Row>0</x:Row><x:Column>0</x:Column></x:ClientData></v:shape></xml>");
                    // LegacyDrawing ties the VML part to the worksheet, and it is the element the
                    // Excel test follows to reach the drawing.
                    sheet.Worksheet.Append(new S.LegacyDrawing { Id = sheet.GetIdOfPart(vml) });
                }
            }
            return ms.ToArray();
        }

        [Fact]
        public void WordClass_AddsSignatureLineAndHandwrittenImage()
        {
            var stream = new MemoryStream();
            byte[] docx = MakeDocx();
            stream.Write(docx, 0, docx.Length);
            // The braced string passed last is expected back as the signature line's Id.
            var word = new WordClass("Dana Levi", 10, 20, 200, 100, true, "{11111111-2222-3333-4444-555555555555}");
            Assert.True(word.AddSignatureLine(stream, WordClass.SIG_POS.END));
            // A four-byte file with a .jpg name; the part made from it is expected to have content
            // type image/jpeg.
            string image = TempFiles.Write(new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 }, ".jpg");
            word.AddHandwrittenImage(stream, image, WordClass.SIG_POS.BEGINING);

            using (var doc = WordprocessingDocument.Open(stream, false))
            {
                MainDocumentPart main = doc.MainDocumentPart;
                var line = main.Document.Descendants<DocumentFormat.OpenXml.Vml.Office.SignatureLine>().Single();
                Assert.Equal("Dana Levi", line.SuggestedSigner.Value);
                Assert.Equal("{11111111-2222-3333-4444-555555555555}", line.Id.Value);
                // One JPEG part for the picture and one EMF part for the signature line, sorted so
                // part order does not matter.
                Assert.Equal(new[] { "image/jpeg", "image/x-emf" }, main.ImageParts.Select(p => p.ContentType).OrderBy(t => t));
                var paragraphs = main.Document.Body.Elements<W.Paragraph>().ToList();
                // The first paragraph, added at BEGINING, holds no signature line; the last, added
                // at END, holds it together with exactly one break.
                Assert.Equal(3, paragraphs.Count);
                Assert.Empty(paragraphs[0].Descendants<DocumentFormat.OpenXml.Vml.Office.SignatureLine>());
                Assert.Single(paragraphs[2].Descendants<DocumentFormat.OpenXml.Vml.Office.SignatureLine>());
                Assert.Single(paragraphs[2].Descendants<W.Break>());
            }

            // the same instance again: the picture's part is replaced, not lost
            Assert.True(word.AddSignatureLine(stream, WordClass.SIG_POS.END));
            // With the same instance, a second signature line is added, but adding the picture
            // again returns false.
            Assert.False(word.AddHandwrittenImage(stream, image, WordClass.SIG_POS.BEGINING));
            using (var doc = WordprocessingDocument.Open(stream, false))
            {
                MainDocumentPart main = doc.MainDocumentPart;
                ImagePart emf = main.ImageParts.Single(p => p.ContentType == "image/x-emf");
                // Both signature lines' ImageData refer to the single EMF part left in the
                // package.
                Assert.Equal(2, main.Document.Descendants<DocumentFormat.OpenXml.Vml.ImageData>().Count(d => d.RelationshipId == main.GetIdOfPart(emf)));
            }

            // a signed document is left as it is
            const string raw = "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>Signed text</w:t></w:r></w:p></w:body></w:document>";
            var signed = new MemoryStream();
            using (var doc = WordprocessingDocument.Create(signed, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            {
                // FeedData writes the raw XML, so the comparison below is against these exact
                // characters.
                doc.AddMainDocumentPart().FeedData(new MemoryStream(Encoding.UTF8.GetBytes(raw)));
                // The origin part marks the package as signed, and AddSignatureLine must then
                // return false and leave the main part untouched.
                doc.AddDigitalSignatureOriginPart();
            }
            Assert.False(word.AddSignatureLine(signed, WordClass.SIG_POS.END));
            using (var doc = WordprocessingDocument.Open(signed, false))
                Assert.Equal(raw, new StreamReader(doc.MainDocumentPart.GetStream()).ReadToEnd());
        }

        [Fact]
        public void ExcelClass_AddsSignatureLineToTheNamedSheet()
        {
            var stream = new MemoryStream();
            byte[] xlsx = MakeXlsx("Budget");
            stream.Write(xlsx, 0, xlsx.Length);
            // An unknown sheet name returns false, and the same stream is still accepted by the
            // next call.
            Assert.False(new ExcelClass("Missing", "Dana Levi", 0, 0, 200, 100, "{1}").AddSignatureLine(stream));
            Assert.True(new ExcelClass("Budget", "Dana Levi", 0, 0, 200, 100, "{1}").AddSignatureLine(stream));

            using (var doc = SpreadsheetDocument.Open(stream, false))
            {
                WorksheetPart sheet = doc.WorkbookPart.WorksheetParts.Single();
                // A single LegacyDrawing is the way from the sheet to the VML that carries the
                // signature line.
                var legacy = sheet.Worksheet.Elements<S.LegacyDrawing>().Single();
                var vml = (VmlDrawingPart)sheet.GetPartById(legacy.Id);
                string vmlText = new StreamReader(vml.GetStream()).ReadToEnd();
                Assert.Contains("o:signatureline", vmlText);
                Assert.Contains("o:suggestedsigner=\"Dana Levi\"", vmlText);
                ImagePart emf = vml.ImageParts.Single();
                Assert.Equal("image/x-emf", emf.ContentType);
                // The shape's o:relid must be the VML part's own relationship to the EMF image.
                Assert.Contains("o:relid=\"" + vml.GetIdOfPart(emf) + "\"", vmlText);
            }

            // a sheet with a comment already has a drawing: the signature line joins it
            stream = new MemoryStream();
            xlsx = MakeXlsx("Budget", comment: true);
            stream.Write(xlsx, 0, xlsx.Length);
            Assert.True(new ExcelClass("Budget", "Dana Levi", 0, 0, 200, 100, "{1}").AddSignatureLine(stream));
            using (var doc = SpreadsheetDocument.Open(stream, false))
            {
                WorksheetPart sheet = doc.WorkbookPart.WorksheetParts.Single();
                var legacy = sheet.Worksheet.Elements<S.LegacyDrawing>().Single();
                var vml = (VmlDrawingPart)sheet.GetPartById(legacy.Id);
                var shapes = System.Xml.Linq.XDocument.Load(vml.GetStream()).Descendants(System.Xml.Linq.XName.Get("shape", "urn:schemas-microsoft-com:vml")).ToList();
                // The note keeps its id and the signature line takes the next one, so shape ids
                // stay distinct within the part.
                Assert.Equal(new[] { "_x0000_s1025", "_x0000_s1026" }, shapes.Select(e => (string)e.Attribute("id")));
                Assert.Contains("ObjectType=\"Note\"", shapes[0].ToString());
                Assert.Contains("signatureline", shapes[1].ToString());
                // Schema validation must report no errors in the worksheet part after the merge.
                Assert.Empty(new DocumentFormat.OpenXml.Validation.OpenXmlValidator().Validate(doc).Where(e => e.Part == sheet));
            }
        }
    }
}
