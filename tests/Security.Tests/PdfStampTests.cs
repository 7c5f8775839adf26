/*
 * Tests stamping, ink and free-text annotations, the placement preview and signer queries by
 * calling the engine and checking the resulting PDF both by structure with PdfSharp and by look
 * through a pdftoppm render. Calls that open dialogs run inside WithDialog, whose timer finds each
 * modal form as it opens and hands it to a callback. That callback uses Find to locate controls
 * and Mouse to send mouse events to them. PDF annotations measure y upward from the bottom, so
 * AssertInk expects page height minus the top-left offset, while rendered pixels are read from the
 * top left.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CyraLor;
using NorroBex;
using NorroBex.Classes;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection never run in parallel, so these take turns with the other
    /// "licence" tests over engine, working folder and profile state.
    /// </summary>
    [Collection("licence")]
    public class PdfStampTests
    {
        /// <summary>Page 1 of the PDF as pdftoppm draws it, 1 pixel a point.</summary>
        internal static Bitmap Render(byte[] pdf)
        {
            // pdftoppm writes its PNG beside the PDF, named from the prefix given as the second
            // path, so the same temporary path serves as both input and prefix.
            string path = TempFiles.Write(pdf, ".pdf");
            // -r 72 gives one pixel per point, and -f 1 -l 1 limits output to page 1; WaitForExit
            // makes sure the PNG exists before the folder is searched.
            Process.Start(new ProcessStartInfo("pdftoppm", "-r 72 -f 1 -l 1 -png \"" + path + "\" \"" + path + "\"") { UseShellExecute = false }).WaitForExit();
            // pdftoppm appends a page suffix to the prefix, hence the wildcard; Single fails the
            // test unless exactly one image was written.
            return new Bitmap(Directory.GetFiles(Path.GetDirectoryName(path), Path.GetFileName(path) + "*.png").Single());
        }

        /// <summary>
        /// Thresholds rather than an exact colour, so a blended edge pixel still matches, while
        /// white (R 255) and black (B 0) both fail.
        /// </summary>
        internal static bool IsBlue(Color c) { return c.B > 150 && c.R < 120; }

        /// <summary>Runs action on each new top window the dialog code opens, until the dialog returns.</summary>
        static T WithDialog<T>(Action<Form> action, Func<T> run)
        {
            // A WinForms timer ticks through the UI thread's message loop, and a modal dialog runs
            // its own loop, so the handler still fires while run() is blocked inside the dialog.
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            // Remembers the last form handed to action, so each dialog is acted on once even
            // though the timer keeps ticking while it stays open.
            Form handled = null;
            timer.Tick += (s, e) =>
            {
                // The last visible modal form is taken as the newest, so a pad opened over a
                // preview is found instead of the preview.
                Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.Modal);
                if (dialog != null && dialog != handled)
                {
                    handled = dialog;
                    action(dialog);
                }
            };
            timer.Start();
            // Stopping the timer in finally keeps a throwing run from leaving it active to act on
            // dialogs opened by later tests.
            try { return run(); }
            finally { timer.Stop(); }
        }

        /// <summary>
        /// Depth-first search in Controls order that returns the first T passing match (any T when
        /// match is null), or null when nothing matches.
        /// </summary>
        static T Find<T>(Control parent, Func<T, bool> match = null) where T : Control
        {
            foreach (Control c in parent.Controls)
            {
                if (c is T t && (match == null || match(t)))
                    return t;
                T inner = Find(c, match);
                if (inner != null)
                    return inner;
            }
            return null;
        }

        /// <summary>
        /// Invokes Control's protected handler method, such as OnMouseDown, by reflection, which
        /// raises the control's mouse events for a left click at x, y without real input.
        /// </summary>
        static void Mouse(Control control, string handler, int x, int y)
        {
            typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
        }

        [Fact]
        public void SignPDFImage_StampsTheBox_FromTopOrBottom_BadImageFails()
        {
            Assembly engine = Engine.Load();
            string png = Convert.ToBase64String(Engine.Png());
            byte[] result = null;
            // With 100, 150, 80, 40 the stamp is expected to cover x 100 to 180 and y 150 to 190
            // from the top left; the pixels below probe inside the box, above its top edge and
            // left of its left edge.
            Assert.Equal(Result.SUCCESS, PdfImage.SignPDFImage(engine, Engine.Pdf().ToStream(), "a.pdf", png, "100", "150", "80", "40", "1", false, false, ref result));
            using (Bitmap page = Render(result))
            {
                Assert.True(IsBlue(page.GetPixel(140, 170)));
                Assert.False(IsBlue(page.GetPixel(140, 140)));
                Assert.False(IsBlue(page.GetPixel(90, 170)));
            }
            // With the first flag true, the same top value is measured from the page bottom, so
            // blue is expected at page height minus 170.
            Assert.Equal(Result.SUCCESS, PdfImage.SignPDFImage(engine, Engine.Pdf().ToStream(), "a.pdf", png, "100", "150", "80", "40", "1", true, false, ref result));
            using (Bitmap page = Render(result))
                Assert.True(IsBlue(page.GetPixel(140, page.Height - 170)));

            // Text that is not base64 image data fails to sign and sets result back to null
            // instead of leaving the previous output.
            Assert.Equal(Result.FAILED_TO_SIGN, PdfImage.SignPDFImage(engine, Engine.Pdf().ToStream(), "a.pdf", "no image!", "100", "150", "80", "40", "1", false, false, ref result));
            Assert.Null(result);
        }

        [Fact]
        public void SignInk_AtPositionAndThroughThePreview_StrokesLandInTheBox_ClosedPadFails()
        {
            Assembly engine = Engine.Load();
            byte[] result = null;
            var padSizes = new System.Collections.Generic.List<Size>();
            // Draws one stroke through (10, 10), (60, 30), (90, 40) on the pad's panel and presses
            // its first button, and records the panel size so the test can check that the pad
            // matched the box.
            Action<Form> draw = pad =>
            {
                Panel canvas = Find<Panel>(pad);
                padSizes.Add(canvas.Size);
                Mouse(canvas, "OnMouseDown", 10, 10);
                Mouse(canvas, "OnMouseMove", 60, 30);
                Mouse(canvas, "OnMouseMove", 90, 40);
                Mouse(canvas, "OnMouseUp", 90, 40);
                Find<Button>(pad).PerformClick();
            };
            // SignInk_AtPosition opens the pad straight away for the box at 100, 200 sized 150 by
            // 60.
            Assert.Equal(Result.SUCCESS, WithDialog(draw, () => PDF.SignInk_AtPosition(engine, Engine.Pdf(), Color.Red, 100, 200, 150, 60, 1, ref result)));
            AssertInk(result);
            // The scribble count is read after a Signer is initialised from the work folder's
            // config; -1 marks a failed init, so that case also fails the assertion.
            Assert.Equal(1, new Signer().InitFrom(Path.Combine(Engine.WorkFolder(), "a.config")) == Result.SUCCESS ? CyraLor.classes.CryptoBouncy.GetNumOfScribbles(result) : -1);

            // the preview's box (100 by 100 at 0, 0) resized to 150 by 60 and moved to 100, 200
            Result signed = WithDialog(form =>
            {
                // SignInk shows the preview first and the pad after it; only the preview has a
                // PictureBox, so any form without one is drawn on.
                PictureBox picture = Find<PictureBox>(form);
                if (picture == null)
                {
                    draw(form);
                    return;
                }
                // Dragging from 95, 95, at the box's bottom right, to 150, 60 resizes it to 150 by
                // 60; dragging from 5, 5 inside it to 105, 205 then moves it by 100, 200.
                Mouse(picture, "OnMouseDown", 95, 95);
                Mouse(picture, "OnMouseMove", 150, 60);
                Mouse(picture, "OnMouseDown", 5, 5);
                Mouse(picture, "OnMouseMove", 105, 205);
                Find<Button>(form, b => b.Text == "OK").PerformClick();
            }, () => PDF.SignInk(engine, Engine.Pdf(), Color.Red, ref result));
            Assert.Equal(Result.SUCCESS, signed);
            AssertInk(result);
            // Both pads, the direct one and the one after the preview, were sized to the 150 by 60
            // box.
            Assert.Equal(new[] { new Size(150, 60), new Size(150, 60) }, padSizes);

            // Closing the pad without pressing its button makes the call fail with
            // GENERAL_FAILURE.
            Assert.Equal(Result.GENERAL_FAILURE, WithDialog(pad => pad.Close(), () => PDF.SignInk_AtPosition(engine, Engine.Pdf(), Color.Red, 100, 200, 150, 60, 1, ref result)));
        }

        /// <summary>The pad's strokes (10, 10), (60, 30), (90, 40) in the box at 100, 200 from the page's top left.</summary>
        static void AssertInk(byte[] result)
        {
            PdfDocument document = PdfReader.Open(new MemoryStream(result), PdfDocumentOpenMode.Import);
            // Annotation entries are references, so each one is dereferenced to its dictionary;
            // Single requires exactly one annotation on page 1.
            var ink = document.Pages[0].Annotations.Elements.Select(a => ((PdfSharp.Pdf.Advanced.PdfReference)a).Value as PdfDictionary).Single();
            Assert.Equal("/Ink", ink.Elements.GetName("/Subtype"));
            // The first ink path is a flat x, y list, parsed with the invariant culture so that a
            // locale using decimal commas cannot change the values.
            var points = ((PdfArray)ink.Elements.GetArray("/InkList").Elements[0]).Elements.Select(e => double.Parse(e.ToString(), System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            double pageHeight = document.Pages[0].Height.Point;
            // Stroke point (10, 10) in the box at 100, 200 from the top left becomes x 110, y
            // pageHeight - 210 in PDF space.
            Assert.Equal(new[] { 110, pageHeight - 210, 160, pageHeight - 230, 190, pageHeight - 240 }, points);
            // In the top-left pixel grid, (160, 230) is the second stroke point, which is expected
            // to be drawn red.
            using (Bitmap page = Render(result))
                Assert.True(page.GetPixel(160, 230).R > 150 && page.GetPixel(160, 230).G < 100);
        }

        [Fact]
        public void AddFreeText_AddsTheLockedAnnotation()
        {
            Signer signer = SignerTests.InitFrom();
            Assert.Equal(Result.SUCCESS, signer.AddFreeText(Engine.Pdf(), Color.Red, 50, 60, 200, 30, 1, "Approved", 12, true, out byte[] result));
            var note = PdfReader.Open(new MemoryStream(result), PdfDocumentOpenMode.Import).Pages[0].Annotations[0];
            Assert.Equal("/FreeText", note.Elements.GetName("/Subtype"));
            Assert.Equal("Approved", note.Contents);
            Assert.True(note.Flags.HasFlag(PdfSharp.Pdf.Annotations.PdfAnnotationFlags.Locked));
            // The default appearance string must set 12 point text and fill colour 1 0 0, which is
            // Color.Red as RGB fractions.
            Assert.Contains("12 Tf 1 0 0 rg", note.Elements.GetString("/DA"));
            // Two bytes that are not a PDF make the call fail with GENERAL_FAILURE.
            Assert.Equal(Result.GENERAL_FAILURE, signer.AddFreeText(new byte[] { 1, 2 }, Color.Red, 50, 60, 200, 30, 1, "x", 12, false, out result));
        }

        [Fact]
        public void PreviewPDF_OkSavesTheMovedBox_CancelLeavesIt()
        {
            Assembly engine = Engine.Load();
            Engine.WorkFolder();
            Engine.PdfProfile("Default", TestCert.Make("CN=Preview").ToX509Certificate2());
            byte[] pdf = Engine.Pdf(2);

            // Cancel returns ACTION_CANCELED and leaves the stored left at 50.
            Assert.Equal(Result.ACTION_CANCELED, WithDialog(form => Find<Button>(form, b => b.Text == "Cancel").PerformClick(), () => PDF.PreviewPDF(engine, pdf, "Default")));
            Assert.Equal("50", PDFProfileXML.GetPDFProfile("Default").left);

            Result result = WithDialog(form =>
            {
                PictureBox picture = Find<PictureBox>(form);
                // Dragging from 5, 5 to 155, 245 moves the box by 150, 240, so left 50 becomes 200
                // and top becomes 300; the up-down control then selects page 2 of the two-page
                // PDF.
                Mouse(picture, "OnMouseDown", 5, 5);
                Mouse(picture, "OnMouseMove", 155, 245);
                Find<NumericUpDown>(form).Value = 2;
                Find<Button>(form, b => b.Text == "OK").PerformClick();
            }, () => PDF.PreviewPDF(engine, pdf, "Default"));
            Assert.Equal(Result.SUCCESS, result);
            PDFProfileXML saved = PDFProfileXML.GetPDFProfile("Default");
            Assert.Equal(new[] { "200", "300", "120", "40", "2" }, new[] { saved.left, saved.top, saved.width, saved.height, saved.page });
            // This call runs without WithDialog, so an unknown profile must return
            // PROFILE_NOT_DEFINED before any dialog opens.
            Assert.Equal(Result.PROFILE_NOT_DEFINED, PDF.PreviewPDF(engine, pdf, "Missing"));
        }

        /// <summary>
        /// An uncompressed grey TIFF with one page per size (libgdiplus reads several pages but
        /// writes only one).
        /// </summary>
        static byte[] Tiff(params Size[] pages)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // Little-endian header with the TIFF magic 42, followed by the offset of the first
            // directory, which is written as 0 and patched once that directory's position is
            // known.
            w.Write(new byte[] { (byte)'I', (byte)'I', 42, 0 });
            long nextOffset = ms.Position;
            w.Write(0);
            foreach (Size size in pages)
            {
                long pixels = ms.Position;
                // Each page's pixels come first: one mid-grey byte per pixel, Width times Height
                // bytes.
                w.Write(Enumerable.Repeat((byte)128, size.Width * size.Height).ToArray());
                long ifd = ms.Position;
                // Seeks back to patch the previous next-directory slot (the header's slot for the
                // first page) with this directory's offset, then returns to write the directory
                // here.
                ms.Position = nextOffset;
                w.Write((int)ifd);
                ms.Position = ifd;
                // Each entry is a tag, a field type and one value; the data offset comes from the
                // pixel position recorded above.
                var tags = new[] { new[] { 256, 4, size.Width }, new[] { 257, 4, size.Height }, new[] { 258, 3, 8 }, new[] { 259, 3, 1 }, new[] { 262, 3, 1 },
                    new[] { 273, 4, (int)pixels }, new[] { 277, 3, 1 }, new[] { 278, 4, size.Height }, new[] { 279, 4, size.Width * size.Height } };
                w.Write((short)tags.Length);
                foreach (int[] tag in tags)
                {
                    w.Write((short)tag[0]);
                    w.Write((short)tag[1]);
                    w.Write(1);
                    // Type 3 entries hold a 16-bit value padded to four bytes and the others a
                    // 32-bit value, each after a count of 1.
                    if (tag[1] == 3) { w.Write((short)tag[2]); w.Write((short)0); } else w.Write(tag[2]);
                }
                // The last directory's next offset stays 0, which ends the chain of pages.
                nextOffset = ms.Position;
                w.Write(0);
            }
            return ms.ToArray();
        }

        [Fact]
        public void Facts_SignersScribblesAndTiffPages()
        {
            Assembly engine = Engine.Load();
            Engine.WorkFolder();
            Engine.PdfProfile("Default", TestCert.Make("CN=Known Signer, O=Acme").AddToStore());
            byte[] signed = null;
            Assert.Equal(Result.SUCCESS, PDF.SignPDF(engine, Engine.Pdf().ToStream(), "Default", "", "a.pdf", ref signed));
            Signer signer = SignerTests.InitFrom();
            // The signer comes back as its DN with no space after the comma.
            Assert.Equal(new[] { "CN=Known Signer,O=Acme" }, signer.GetPDFSigners(signed));
            Assert.Empty(signer.GetPDFSigners(Engine.Pdf()));
            // A signature alone adds no scribbles.
            Assert.Equal(0, signer.GetNumOfScribbles(signed));

            // A landscape page followed by a portrait one, so each PDF page's orientation shows
            // that it was sized from its own TIFF page.
            byte[] tiff = Tiff(new Size(200, 100), new Size(100, 300));
            PdfDocument pages = PdfReader.Open(new MemoryStream(signer.ConvertTiffToPDF(tiff)), PdfDocumentOpenMode.Import);
            Assert.Equal(2, pages.PageCount);
            Assert.True(pages.Pages[0].Width.Point > pages.Pages[0].Height.Point);
            Assert.True(pages.Pages[1].Width.Point < pages.Pages[1].Height.Point);
        }
    }
}
