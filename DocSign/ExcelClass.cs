using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace DocSign
{
    /// <summary>
    /// The Excel twin of WordClass: adds a signature line to the named sheet through the Open XML
    /// SDK, as a VML shape in the sheet's legacy drawing part with the same EMF picture.
    /// </summary>
    public class ExcelClass
    {
        string m_sheetName;
        string m_suggestedSigner;
        int m_left;
        int m_top;
        int m_width;
        int m_height;
        string m_setupID;

        public ExcelClass(string sheetName, string suggestedSigner, int left, int top, int width, int height, string setupID)
        {
            m_sheetName = sheetName;
            m_suggestedSigner = suggestedSigner;
            m_left = left;
            m_top = top;
            m_width = width;
            m_height = height;
            m_setupID = setupID;
        }

        /// <summary>
        /// Returns false when the package already holds a digital signature origin part, or when
        /// the workbook has no sheet of that name; the workbook is then left unchanged.
        /// </summary>
        public bool AddSignatureLine(Stream stream)
        {
            using (SpreadsheetDocument parent = SpreadsheetDocument.Open(stream, true))
            {
                if (parent.Parts.Any(p => p.OpenXmlPart.ContentType == "application/vnd.openxmlformats-package.digital-signature-origin"))
                    return false;

                WorkbookPart workbookPart = parent.WorkbookPart;
                Sheet sheet = workbookPart.Workbook.Descendants<Sheet>().FirstOrDefault(s => s.Name == m_sheetName);
                if (sheet == null)
                    return false;
                WorksheetPart worksheetPart = (WorksheetPart)workbookPart.GetPartById(sheet.Id);

                // a sheet has one legacy drawing (cell comments make one): the shape goes into it
                Worksheet worksheet = worksheetPart.Worksheet;
                LegacyDrawing existing = worksheet.Elements<LegacyDrawing>().FirstOrDefault();
                VmlDrawingPart vmlPart = existing == null ? worksheetPart.AddNewPart<VmlDrawingPart>() : (VmlDrawingPart)worksheetPart.GetPartById(existing.Id);
                string drawing = null;
                if (existing != null)
                    using (StreamReader reader = new StreamReader(vmlPart.GetStream()))
                        drawing = reader.ReadToEnd();
                ImagePart imagePart = vmlPart.AddImagePart(ImagePartType.Emf);
                new WordClass(m_suggestedSigner, m_left, m_top, m_width, m_height, true, m_setupID).GenerateImagePart1(imagePart);
                using (StreamWriter writer = new StreamWriter(vmlPart.GetStream(FileMode.Create), new UTF8Encoding(false)))
                    writer.Write(GenerateSignatureLineVml(vmlPart.GetIdOfPart(imagePart), drawing));
                if (existing != null)
                    return true;

                LegacyDrawing legacyDrawing = new LegacyDrawing() { Id = worksheetPart.GetIdOfPart(vmlPart) };
                // The schema orders legacyDrawing before these elements, so it goes ahead of the first one present.
                OpenXmlElement next = worksheet.ChildElements.FirstOrDefault(e => e is LegacyDrawingHeaderFooter || e is Picture || e is OleObjects
                    || e is Controls || e is WebPublishItems || e is TableParts || e is WorksheetExtensionList);
                if (next != null)
                    worksheet.InsertBefore(legacyDrawing, next);
                else
                    worksheet.Append(legacyDrawing);
                worksheet.Save();
                return true;
            }
        }

        /// <summary>
        /// The VML shape marked as a signature line, in pixels, its picture the EMF part relID: a
        /// new drawing, or the given drawing with the shape added under a shape id of its own.
        /// </summary>
        private string GenerateSignatureLineVml(string relID, string drawing)
        {
            int shapeId = drawing == null ? 1025 : Regex.Matches(drawing, "_x0000_s(\\d+)").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).DefaultIfEmpty(1024).Max() + 1;
            StringBuilder sb = new StringBuilder();
            if (drawing == null)
            {
                sb.Append("<xml xmlns:v=\"urn:schemas-microsoft-com:vml\" xmlns:o=\"urn:schemas-microsoft-com:office:office\" xmlns:x=\"urn:schemas-microsoft-com:office:excel\">");
                sb.Append("<o:shapelayout v:ext=\"edit\"><o:idmap v:ext=\"edit\" data=\"1\"/></o:shapelayout>");
            }
            if (drawing == null || !drawing.Contains("\"_x0000_t75\""))
            {
                sb.Append("<v:shapetype id=\"_x0000_t75\" coordsize=\"21600,21600\" o:spt=\"75\" o:preferrelative=\"t\" path=\"m@4@5l@4@11@9@11@9@5xe\" filled=\"f\" stroked=\"f\">");
                sb.Append("<v:stroke joinstyle=\"miter\"/><v:formulas><v:f eqn=\"if lineDrawn pixelLineWidth 0\"/><v:f eqn=\"sum @0 1 0\"/><v:f eqn=\"sum 0 0 @1\"/><v:f eqn=\"prod @2 1 2\"/><v:f eqn=\"prod @3 21600 pixelWidth\"/><v:f eqn=\"prod @3 21600 pixelHeight\"/><v:f eqn=\"sum @0 0 1\"/><v:f eqn=\"prod @6 1 2\"/><v:f eqn=\"prod @7 21600 pixelWidth\"/><v:f eqn=\"sum @8 21600 0\"/><v:f eqn=\"prod @7 21600 pixelHeight\"/><v:f eqn=\"sum @10 21600 0\"/></v:formulas>");
                sb.Append("<v:path o:extrusionok=\"f\" gradientshapeok=\"t\" o:connecttype=\"rect\"/><o:lock v:ext=\"edit\" aspectratio=\"t\"/></v:shapetype>");
            }
            sb.AppendFormat("<v:shape id=\"_x0000_s{4}\" type=\"#_x0000_t75\" style=\"position:absolute;margin-left:{0}px;margin-top:{1}px;width:{2}px;height:{3}px;z-index:1\">", m_left, m_top, m_width, m_height, shapeId);
            sb.AppendFormat("<v:imagedata o:relid=\"{0}\" o:title=\"\"/>", relID);
            sb.Append("<o:lock v:ext=\"edit\" rotation=\"t\" cropping=\"t\" verticies=\"t\" text=\"t\" grouping=\"t\" ungrouping=\"t\"/>");
            sb.AppendFormat("<o:signatureline v:ext=\"edit\" id=\"{0}\" provid=\"{{00000000-0000-0000-0000-000000000000}}\" o:suggestedsigner=\"{1}\" issignatureline=\"t\"/>", m_setupID, SecurityElement.Escape(m_suggestedSigner));
            sb.Append("<x:ClientData ObjectType=\"Pict\"><x:SizeWithCells/><x:CF>Pict</x:CF></x:ClientData></v:shape>");
            return drawing == null ? sb.Append("</xml>").ToString() : drawing.Insert(drawing.LastIndexOf("</xml>", StringComparison.Ordinal), sb.ToString());
        }
    }
}
