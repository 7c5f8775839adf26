// The ink pad (InkPad, the window AcquireInk opens) is a stand-in for the signature pad device.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NorroBex;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.IO;

namespace CyraLor
{
    /// <summary>
    /// An image or ink stamp on page (from 1): a base64 image in the box (points, from the page's
    /// top left, or from its bottom when reverseCoordinates), or ink strokes, each a float array
    /// of x, y pairs on the page (as AcquireInk gives them, moved by left and top), drawn in
    /// penColor.
    /// </summary>
    public class PDFImageProfileXML : ProfileXML
    {
        public string base64Image;
        public string left = "0";
        public string top = "0";
        public string width = "0";
        public string height = "0";
        public string page = "1";
        public bool reverseCoordinates;
        public bool isInk;
        public float[][] inkPoints;
        public Color penColor = Color.Blue;
    }
}

namespace CyraLor.slots
{
    /// <summary>
    /// Stamps the profile's image into the page's content, or its ink strokes as an ink
    /// annotation (which GetNumOfScribbles counts).
    /// </summary>
    public class PdfImageSlot
    {
        private readonly Stream m_input;
        private readonly Stream m_output;
        private readonly PDFImageProfileXML m_profile;

        public PdfImageSlot(string filename, string displayName, Stream input, Stream output, PDFImageProfileXML profile)
        {
            m_input = input;
            m_output = output;
            m_profile = profile;
        }

        public ErrorNumbers TrySign()
        {
            byte[] image = null;
            if (!m_profile.isInk)
            {
                try
                {
                    image = Convert.FromBase64String(m_profile.base64Image ?? string.Empty);
                    using (Image.FromStream(new MemoryStream(image)))
                    {
                    }
                }
                catch (Exception)
                {
                    return ErrorNumbers.ImageNotOK;
                }
            }
            else if (m_profile.inkPoints == null || m_profile.inkPoints.Length == 0)
                return ErrorNumbers.ImageNotOK;
            PdfDocument document = PdfSlot.Open(m_input);
            if (document == null)
                return ErrorNumbers.FileIsCorrupt;
            int pageNumber = int.TryParse(m_profile.page, out int p) ? p : 1;
            if (pageNumber < 1 || pageNumber > document.PageCount)
                return ErrorNumbers.SigningProcessError;
            PdfPage page = document.Pages[pageNumber - 1];
            double left = Parse(m_profile.left), top = Parse(m_profile.top), width = Parse(m_profile.width), height = Parse(m_profile.height);
            // the box's top, counted from the page's top
            double boxTop = m_profile.reverseCoordinates ? page.Height.Point - top - height : top;
            if (image != null)
            {
                using (XGraphics gfx = XGraphics.FromPdfPage(page))
                    gfx.DrawImage(XImage.FromStream(new MemoryStream(image)), left, boxTop, width, height);
            }
            else
            {
                page.Annotations.Add(new InkAnnotation(document, m_profile.inkPoints, m_profile.penColor, left, boxTop, page.Height.Point));
            }
            document.Save(m_output, false);
            return ErrorNumbers.Success;
        }

        private static double Parse(string value)
        {
            return double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double result) ? result : 0;
        }

        /// <summary>
        /// Opens the ink pad, a window of the box's size where the mouse draws, and returns its
        /// strokes as x, y pairs on the page (the box's left and top added), or null when it
        /// closes with none.
        /// </summary>
        public static float[][] AcquireInk(float left, float top, float height, float width)
        {
            using (InkPad pad = new InkPad((int)Math.Max(width, 50), (int)Math.Max(height, 50)))
            {
                if (pad.ShowDialog() != DialogResult.OK || pad.Strokes.Count == 0)
                    return null;
                return pad.Strokes.ConvertAll(stroke => stroke.Select((v, i) => v + (i % 2 == 0 ? left : top)).ToArray()).ToArray();
            }
        }

        /// <summary>
        /// The stand-in for the signature pad device: a small window where the mouse draws.
        /// </summary>
        private class InkPad : Form
        {
            public readonly List<List<float>> Strokes = new List<List<float>>();
            private List<float> m_stroke;

            public InkPad(int width, int height)
            {
                Text = "Sign here";
                FormBorderStyle = FormBorderStyle.FixedDialog;
                StartPosition = FormStartPosition.CenterScreen;
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
                Panel canvas = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
                Controls.Add(canvas);
                Controls.Add(ok);
                AcceptButton = ok;
                ClientSize = new Size(width, height + ok.Height);
                canvas.MouseDown += (s, e) => { m_stroke = new List<float> { e.X, e.Y }; Strokes.Add(m_stroke); };
                canvas.MouseMove += (s, e) =>
                {
                    if (m_stroke == null)
                        return;
                    using (Graphics g = canvas.CreateGraphics())
                        g.DrawLine(Pens.Black, m_stroke[m_stroke.Count - 2], m_stroke[m_stroke.Count - 1], e.X, e.Y);
                    m_stroke.Add(e.X);
                    m_stroke.Add(e.Y);
                };
                canvas.MouseUp += (s, e) => m_stroke = null;
            }
        }

        /// <summary>
        /// An ink annotation (a scribble) of the strokes, whose points are moved by left and top
        /// (from the page's top left); its box is the strokes' bounds.
        /// </summary>
        private class InkAnnotation : PdfAnnotation
        {
            public InkAnnotation(PdfDocument document, float[][] strokes, Color color, double left, double top, double pageHeight) : base(document)
            {
                Elements.SetName(Keys.Subtype, "/Ink");
                PdfArray inkList = new PdfArray(document);
                double x1 = double.MaxValue, y1 = double.MaxValue, x2 = double.MinValue, y2 = double.MinValue;
                foreach (float[] stroke in strokes)
                {
                    PdfArray points = new PdfArray(document);
                    for (int i = 0; i + 1 < stroke.Length; i += 2)
                    {
                        double x = left + stroke[i], y = pageHeight - top - stroke[i + 1];
                        points.Elements.Add(new PdfReal(x));
                        points.Elements.Add(new PdfReal(y));
                        x1 = Math.Min(x1, x); x2 = Math.Max(x2, x);
                        y1 = Math.Min(y1, y); y2 = Math.Max(y2, y);
                    }
                    inkList.Elements.Add(points);
                }
                Elements["/InkList"] = inkList;
                Rectangle = new PdfRectangle(new XPoint(x1 - 1, y1 - 1), new XPoint(x2 + 1, y2 + 1));
                Elements["/C"] = new PdfArray(document, new PdfReal(color.R / 255.0), new PdfReal(color.G / 255.0), new PdfReal(color.B / 255.0));
            }
        }
    }

    /// <summary>
    /// Free-text annotations.
    /// </summary>
    public class PdfCommentSlot
    {
        /// <summary>
        /// Adds a free-text annotation with the text in the colour and size, in the box (points
        /// from the page's top left) on page (from 1); isLocked locks it against changes.
        /// </summary>
        public bool AddFreeText(byte[] pdf, Color color, int left, int top, int width, int height, int page, string text, int textSize, bool isLocked, out byte[] result)
        {
            result = null;
            try
            {
                PdfDocument document = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Modify);
                PdfPage pdfPage = document.Pages[page - 1];
                FreeTextAnnotation annotation = new FreeTextAnnotation(document);
                annotation.Rectangle = new PdfRectangle(new XRect(left, pdfPage.Height.Point - top - height, width, height));
                annotation.Contents = text;
                annotation.Elements.SetString("/DA", string.Format(System.Globalization.CultureInfo.InvariantCulture, "/Helv {0} Tf {1:0.###} {2:0.###} {3:0.###} rg", textSize, color.R / 255.0, color.G / 255.0, color.B / 255.0));
                annotation.Flags = isLocked ? PdfAnnotationFlags.Print | PdfAnnotationFlags.Locked : PdfAnnotationFlags.Print;
                pdfPage.Annotations.Add(annotation);
                MemoryStream output = new MemoryStream();
                document.Save(output, false);
                result = output.ToArray();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private class FreeTextAnnotation : PdfAnnotation
        {
            public FreeTextAnnotation(PdfDocument document) : base(document)
            {
                Elements.SetName(Keys.Subtype, "/FreeText");
            }
        }
    }
}
