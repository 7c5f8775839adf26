/*
 * Sign finds the newest cross-reference section through the last startxref, reads its trailer and
 * tells a classic table from a cross-reference stream, then numbers every new object above the
 * original's highest. It builds the signature dictionary and a widget that is also the signature
 * field, with a drawn appearance when the box has a size, and links the widget into the page's
 * /Annots and the form's /Fields. Along the way it collects in changed each existing object that
 * must be rewritten; ArrayOf adds arrays to that list. The changed and new objects are appended
 * after the original bytes with their offsets recorded, and Sections groups those numbers into
 * runs for whichever section kind is written. Last, the finished bytes are patched in place: the
 * real /ByteRange goes over its reserved text, everything but /Contents is signed, and the
 * signature's hex goes into /Contents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Annotations;

namespace CyraLor.slots
{
    /// <summary>
    /// Signs a PDF as an incremental update: the original bytes stay as they are (and so the
    /// signatures they hold), followed by the new and changed objects (the signature, its field
    /// and appearance, the page and the form that list the field), a cross-reference section of
    /// the same kind as the original's and a trailer that points back at it.
    /// </summary>
    internal static class PdfUpdate
    {
        /// <summary>
        /// Fixed-width text that the real byte range later overwrites in place, so no offset after
        /// it moves; each of the last three numbers gets room for 10 digits.
        /// </summary>
        private const string ByteRangePlaceholder = "[0 0000000000 0000000000 0000000000]";

        /// <summary>
        /// Writes original, with a signature of signer in box (points from the page's bottom left;
        /// empty for an invisible one) on the page, to output. document is original opened for
        /// import, where the objects keep their numbers.
        /// </summary>
        public static void Sign(byte[] original, PdfDocument document, int pageIndex, XRect box, IAnnotationAppearanceHandler appearance, PdfSlot.CmsSigner signer, Stream output)
        {
            // pages are written back as they are read
            document.Options.ColorMode = PdfColorMode.Undefined;
            // ISO-8859-1 maps each byte to exactly one char, so string indices here equal byte
            // offsets in original, which the Substring calls with prev rely on.
            string text = Encoding.GetEncoding("ISO-8859-1").GetString(original);
            // Searching right to left finds the last startxref, the one an earlier update would
            // have appended, so prev is the offset of the newest cross-reference section.
            Match startxref = Regex.Match(text, @"startxref\s+(\d+)", RegexOptions.RightToLeft);
            long prev = long.Parse(startxref.Groups[1].Value);
            // A classic section begins with the keyword xref at that offset; anything else is
            // taken as the start of a cross-reference stream object.
            bool xrefStream = !text.Substring((int)prev, 4).StartsWith("xref", StringComparison.Ordinal);
            // For a stream, the trailer keys sit in the object's dictionary before the word
            // stream; for a table, they lie between xref and startxref, so /Size, /Info and /ID
            // are searched only in that slice.
            int trailerEnd = xrefStream ? text.IndexOf("stream", (int)prev, StringComparison.Ordinal) : startxref.Index;
            string trailer = text.Substring((int)prev, Math.Max(0, trailerEnd - (int)prev));
            // Takes the larger of /Size - 1 and the highest number PdfSharp loaded, so no new
            // object reuses a number in use; for example, /Size 20 with objects up to 22 gives 22.
            // A trailer without /Size makes Number return 0, leaving only the loaded objects to
            // decide.
            int lastOriginal = Math.Max(Number(trailer, @"/Size\s+(\d+)") - 1, document.Internals.GetAllObjects().Max(PdfInternals.GetObjectNumber));

            PdfPage page = document.Pages[pageIndex];
            PdfCatalog catalog = document.Internals.Catalog;
            List<PdfObject> changed = new List<PdfObject> { page, catalog };
            // new objects are numbered after the original's last
            PdfDictionary signature;
            // Each number at or below lastOriginal that AddObject hands out is given back and
            // another taken, until the signature gets one above the original's.
            do
            {
                signature = new PdfDictionary(document);
                document.Internals.AddObject(signature);
                if (PdfInternals.GetObjectNumber(signature) <= lastOriginal)
                    document.Internals.RemoveObject(signature);
            }
            while (PdfInternals.GetObjectNumber(signature) <= lastOriginal);
            PdfDictionary widget = new PdfDictionary(document);
            widget.Elements.SetName("/Type", "/Annot");
            widget.Elements.SetName("/Subtype", "/Widget");
            widget.Elements.SetName("/FT", "/Sig");
            // Annotation flags 4 (Print) plus 128 (Locked) = 132.
            widget.Elements.SetInteger("/F", 132);
            // An empty box gives a zero-size /Rect, which is how an invisible signature is
            // written.
            widget.Elements["/Rect"] = new PdfRectangle(box);
            widget.Elements["/P"] = page.Reference;
            widget.Elements["/V"] = signature.Reference;
            // Only a box with positive width and height gets an /AP; otherwise the widget has no
            // appearance at all.
            if (box.Width > 0 && box.Height > 0)
            {
                // The appearance is drawn in the form's own space, from 0,0 to the box's size;
                // /Rect places it on the page.
                XForm form = new XForm(document, XUnit.FromPoint(box.Width), XUnit.FromPoint(box.Height));
                using (XGraphics gfx = XGraphics.FromForm(form))
                    appearance.DrawAppearance(gfx, new XRect(0, 0, box.Width, box.Height));
                PdfDictionary normal = new PdfDictionary(document);
                // The form XObject is not taken from form itself: the one with the highest object
                // number is used, on the understanding that the XForm just drawn was numbered
                // last.
                normal.Elements["/N"] = document.Internals.GetAllObjects().OfType<PdfFormXObject>().OrderBy(PdfInternals.GetObjectNumber).Last().Reference;
                widget.Elements["/AP"] = normal;
            }
            // The widget must be in the document before its Reference is used below in /Annots and
            // /Fields.
            document.Internals.AddObject(widget);
            // The page is already in changed, so an /Annots array held directly in it is written
            // out with the page.
            ArrayOf(document, page, "/Annots", changed).Elements.Add(widget.Reference);

            PdfItem formItem = catalog.Elements["/AcroForm"];
            // /AcroForm can be a reference or a dictionary held directly in the catalog. A direct
            // one is written with the catalog, which is already in changed, while a referenced one
            // is added to changed below.
            PdfDictionary acroForm = (formItem as PdfReference)?.Value as PdfDictionary ?? formItem as PdfDictionary;
            if (acroForm == null)
            {
                // A new form is numbered above lastOriginal, so the write loop picks it up without
                // being listed in changed.
                acroForm = new PdfDictionary(document);
                document.Internals.AddObject(acroForm);
                catalog.Elements["/AcroForm"] = acroForm.Reference;
            }
            else if (formItem is PdfReference)
                changed.Add(acroForm);
            PdfArray fields = ArrayOf(document, acroForm, "/Fields", changed);
            // Collects the /T names of the top-level fields only; an entry that does not resolve
            // to a dictionary contributes null.
            HashSet<string> names = new HashSet<string>(fields.Elements.Select(f => ((f as PdfReference)?.Value as PdfDictionary)?.Elements.GetString("/T")));
            // Picks the first free name: with Signature1 and Signature2 taken, the new field is
            // Signature3.
            int n = 1;
            while (names.Contains("Signature" + n))
                n++;
            widget.Elements.SetString("/T", "Signature" + n);
            fields.Elements.Add(widget.Reference);
            // SigFlags 1 (SignaturesExist) plus 2 (AppendOnly) = 3.
            acroForm.Elements.SetInteger("/SigFlags", 3);

            signature.Elements.SetName("/Type", "/Sig");
            signature.Elements.SetName("/Filter", "/Adobe.PPKLite");
            signature.Elements.SetName("/SubFilter", "/adbe.pkcs7.detached");
            signature.Elements["/ByteRange"] = new PdfLiteral(ByteRangePlaceholder);
            // Reserves /Contents as zeros, two hex digits per byte of the expected signature size;
            // for example, 8192 bytes give 16384 zeros. The call blocks on Result.
            signature.Elements["/Contents"] = new PdfLiteral("<" + new string('0', 2 * signer.GetSignatureSizeAsync().Result) + ">");
            signature.Elements.SetString("/Name", signer.CertificateName);
            signature.Elements.SetDateTime("/M", DateTime.Now);

            MemoryStream update = new MemoryStream();
            // The original bytes are copied unchanged; a missing final newline is added so the
            // first appended object starts on its own line.
            update.Write(original, 0, original.Length);
            if (original[original.Length - 1] != '\n')
                update.WriteByte((byte)'\n');
            // Sorted by object number so Sections can find runs of consecutive numbers;
            // generations is kept beside it under the same keys.
            SortedDictionary<int, long> offsets = new SortedDictionary<int, long>();
            Dictionary<int, int> generations = new Dictionary<int, int>();
            // Writes the changed objects plus every object numbered above lastOriginal, which
            // includes the signature, widget and any new form; Distinct keeps an object listed
            // twice from being written twice.
            foreach (PdfObject item in changed.Concat(document.Internals.GetAllObjects().Where(o => PdfInternals.GetObjectNumber(o) > lastOriginal)).Distinct())
            {
                offsets[PdfInternals.GetObjectNumber(item)] = update.Position;
                generations[PdfInternals.GetObjectNumber(item)] = PdfInternals.GenerationNumber(item);
                document.Internals.WriteObject(update, item);
            }

            long xref = update.Position;
            // One past the highest number written. For a stream, the xref object itself takes this
            // number and size grows by one.
            int size = offsets.Keys.Max() + 1;
            // The new trailer names the catalog, copies /Info and /ID from the old trailer when
            // present, and points through /Prev to the section it extends.
            StringBuilder entries = new StringBuilder("/Root " + catalog.Reference.ObjectID + " R");
            foreach (string key in new[] { "Info", "ID" })
            {
                // Matches either an indirect reference "n g R" or a bracketed array, so /ID is
                // copied as it stands.
                Match value = Regex.Match(trailer, "/" + key + @"\s*(\d+\s+\d+\s+R|\[[^\]]*\])");
                if (value.Success)
                    entries.Append("/" + key + " " + value.Groups[1].Value);
            }
            entries.Append("/Prev " + prev);
            if (xrefStream)
            {
                // The xref stream lists itself, at the offset where it starts.
                generations[size] = 0;
                offsets[size++] = xref;
                MemoryStream rows = new MemoryStream();
                foreach (KeyValuePair<int, long> entry in offsets)
                    rows.Write(new byte[] { 1, (byte)(entry.Value >> 24), (byte)(entry.Value >> 16), (byte)(entry.Value >> 8), (byte)entry.Value, (byte)(generations[entry.Key] >> 8), (byte)generations[entry.Key] }, 0, 7);
                // /Index holds "start count" pairs from Sections; the rows are written unfiltered,
                // so /Length is their raw size.
                Write(update, (size - 1) + " 0 obj\n<</Type/XRef/Size " + size + "/Index[" + Sections(offsets, (start, count) => start + " " + count + " ") + "]/W[1 4 2]"
                    + entries + "/Length " + rows.Length + ">>\nstream\n");
                rows.WriteTo(update);
                Write(update, "\nendstream\nendobj\n");
            }
            else
            {
                // Each subsection header "start count" is followed by 20-byte entries: a 10-digit
                // offset, a 5-digit generation, n and CR LF. For example, objects 5, 6 and 9 give
                // the headers "5 2" and "9 1".
                Write(update, "xref\n" + Sections(offsets, (start, count) => start + " " + count + "\n" + string.Concat(offsets.Keys.Where(k => k >= start && k < start + count).Select(k => offsets[k].ToString("D10") + " " + generations[k].ToString("D5") + " n\r\n")))
                    + "trailer\n<</Size " + size + entries + ">>\n");
            }
            Write(update, "startxref\n" + xref + "\n%%EOF\n");

            byte[] pdf = update.ToArray();
            // Both searches start at the signature's own offset, so the byte range and the first
            // "<00" found are the signature dictionary's.
            long signatureAt = offsets[PdfInternals.GetObjectNumber(signature)];
            int rangeAt = IndexOf(pdf, ByteRangePlaceholder, signatureAt);
            // contentsEnd is one past the closing '>', so the brackets fall outside the signed
            // ranges.
            int contentsStart = IndexOf(pdf, "<00", signatureAt), contentsEnd = Array.IndexOf(pdf, (byte)'>', contentsStart) + 1;
            // The range covers everything but the hex string, padded with spaces to the reserved
            // width so the file length is unchanged. For example, a 50000-byte file with /Contents
            // at 30000 to 46386 gives [0 30000 46386 3614].
            Encoding.ASCII.GetBytes(("[0 " + contentsStart + " " + contentsEnd + " " + (pdf.Length - contentsEnd) + "]").PadRight(ByteRangePlaceholder.Length)).CopyTo(pdf, rangeAt);
            // The bytes to sign are both ranges joined, taken after the byte range itself has been
            // written in.
            byte[] signed = new byte[contentsStart + pdf.Length - contentsEnd];
            Array.Copy(pdf, signed, contentsStart);
            Array.Copy(pdf, contentsEnd, signed, contentsStart, pdf.Length - contentsEnd);
            string hex = BitConverter.ToString(signer.Sign(signed)).Replace("-", "");
            // The hex must fit between the brackets; any zeros left after it stay in place as
            // padding.
            if (hex.Length > contentsEnd - contentsStart - 2)
                throw new InvalidOperationException("The signature does not fit its place");
            // Written just after the '<', so the file's length and every recorded offset stay as
            // they are.
            Encoding.ASCII.GetBytes(hex).CopyTo(pdf, contentsStart + 1);
            output.Write(pdf, 0, pdf.Length);
        }

        /// <summary>
        /// The array under key, which is marked changed when it is an object of its own, or a new
        /// array in the dictionary.
        /// </summary>
        private static PdfArray ArrayOf(PdfDocument document, PdfDictionary dictionary, string key, List<PdfObject> changed)
        {
            // The array under key may be held directly or referenced. A direct one is written as
            // part of its dictionary, so only a referenced one needs its own place in changed.
            PdfItem item = dictionary.Elements[key];
            PdfArray array = (item as PdfReference)?.Value as PdfArray ?? item as PdfArray;
            if (array == null)
                dictionary.Elements[key] = array = new PdfArray(document);
            else if (item is PdfReference)
                changed.Add(array);
            return array;
        }

        /// <summary>
        /// The runs of consecutive object numbers, each as section gives it.
        /// </summary>
        private static string Sections(SortedDictionary<int, long> offsets, Func<int, int, string> section)
        {
            StringBuilder sections = new StringBuilder();
            int[] numbers = offsets.Keys.ToArray();
            for (int i = 0, j; i < numbers.Length; i = j)
            {
                // Advances j while numbers stay consecutive; for example, keys 3, 4, 5 and 9 give
                // section(3, 3), then section(9, 1).
                for (j = i + 1; j < numbers.Length && numbers[j] == numbers[j - 1] + 1; j++)
                {
                }
                sections.Append(section(numbers[i], j - i));
            }
            return sections.ToString();
        }

        private static int Number(string text, string pattern)
        {
            Match match = Regex.Match(text, pattern);
            // Takes the first match only; no match gives 0.
            return match.Success ? int.Parse(match.Groups[1].Value) : 0;
        }

        private static int IndexOf(byte[] data, string value, long from)
        {
            byte[] pattern = Encoding.ASCII.GetBytes(value);
            // A plain byte-by-byte search starting at from; it returns -1 when value does not
            // occur.
            for (int i = (int)from; i <= data.Length - pattern.Length; i++)
            {
                int k = 0;
                while (k < pattern.Length && data[i + k] == pattern[k])
                    k++;
                if (k == pattern.Length)
                    return i;
            }
            return -1;
        }

        private static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
