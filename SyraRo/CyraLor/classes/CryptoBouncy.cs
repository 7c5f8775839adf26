/*
 * Reads signature and ink-annotation facts out of PDF bytes with PdfSharp and BouncyCastle, and
 * builds PDFs from TIFF images. The readers open the bytes in Import mode and walk either every
 * dictionary object of the file or each page's annotations; nothing is written back. The TIFF
 * converter works on its own, drawing each frame as a full-page image into a new document and
 * returning the saved bytes.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.X509;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace CyraLor.classes
{
    /// <summary>
    /// Facts of PDF files, and TIFF to PDF.
    /// </summary>
    public static class CryptoBouncy
    {
        /// <summary>
        /// The subjects of the certificates that signed the PDF, one for each signature.
        /// </summary>
        public static string[] GetSigners(byte[] pdf)
        {
            PdfDocument document = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);
            List<string> signers = new List<string>();
            // Every dictionary in the file is checked, not only form fields. A dictionary counts
            // as a signature when its Type is Sig or its Filter is Adobe.PPKLite, and one without
            // a Contents string is skipped.
            foreach (PdfDictionary signature in Objects(document).Where(d => d.Elements.GetName("/Type") == "/Sig" || d.Elements.GetName("/Filter") == "/Adobe.PPKLite"))
            {
                PdfString contents = signature.Elements["/Contents"] as PdfString;
                if (contents == null)
                    continue;
                // Each character of the Contents string is taken as one byte. Reading a single
                // ASN.1 object and encoding it again drops the zero padding that PDF signatures
                // leave after the CMS data, so CmsSignedData gets the exact structure.
                CmsSignedData cms = new CmsSignedData(new Org.BouncyCastle.Asn1.Asn1InputStream(contents.Value.Select(c => (byte)c).ToArray()).ReadObject().GetEncoded());
                // Each SignerInfo adds the subjects of the embedded certificates that match its
                // signer ID. It adds none when the certificate is not embedded, and several when
                // several match.
                foreach (SignerInformation signer in cms.GetSignerInfos().GetSigners())
                    foreach (X509Certificate certificate in cms.GetCertificates("Collection").GetMatches(signer.SignerID))
                        signers.Add(certificate.SubjectDN.ToString());
            }
            return signers.ToArray();
        }

        /// <summary>
        /// How many ink stamps (ink annotations) the PDF holds.
        /// </summary>
        public static int GetNumOfScribbles(byte[] pdf)
        {
            PdfDocument document = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);
            // Only annotation entries that are references to dictionaries are examined. Each one
            // whose Subtype is Ink counts once, summed over all pages.
            return document.Pages.Cast<PdfPage>().Sum(page => page.Annotations.Elements.Count(a => (a as PdfSharp.Pdf.Advanced.PdfReference)?.Value is PdfDictionary d && d.Elements.GetName("/Subtype") == "/Ink"));
        }

        /// <summary>
        /// A PDF with one page for each frame of the TIFF, each page the frame's size.
        /// </summary>
        public static byte[] ConvertTiffToPDF(byte[] tiff)
        {
            PdfDocument document = new PdfDocument();
            using (Image image = Image.FromStream(new MemoryStream(tiff)))
            {
                int frames = image.GetFrameCount(FrameDimension.Page);
                for (int i = 0; i < frames; i++)
                {
                    // Frames are selected one at a time on the same image and saved again as PNG,
                    // which XImage reads.
                    image.SelectActiveFrame(FrameDimension.Page, i);
                    MemoryStream png = new MemoryStream();
                    image.Save(png, ImageFormat.Png);
                    XImage frame = XImage.FromStream(png);
                    PdfPage page = document.AddPage();
                    // The page takes the frame's size in points, which depends on the frame's
                    // resolution: 1700 pixels at 200 dpi make a 612-point width.
                    page.Width = PdfSharp.Drawing.XUnit.FromPoint(frame.PointWidth);
                    page.Height = PdfSharp.Drawing.XUnit.FromPoint(frame.PointHeight);
                    using (XGraphics gfx = XGraphics.FromPdfPage(page))
                        gfx.DrawImage(frame, 0, 0, frame.PointWidth, frame.PointHeight);
                }
            }
            MemoryStream output = new MemoryStream();
            document.Save(output, false);
            return output.ToArray();
        }

        private static IEnumerable<PdfDictionary> Objects(PdfDocument document)
        {
            // Returns all indirect objects of the file that are dictionaries, in the order
            // PdfSharp keeps them.
            return document.Internals.GetAllObjects().OfType<PdfDictionary>();
        }
    }
}
