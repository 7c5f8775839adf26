/*
 * Adds a signature-line picture, or a handwritten signature image, to a WordprocessingML package
 * using the Open XML SDK. The public methods open a package from a path or a stream. They call
 * AddParts or AddImagePart, then save the main document part. Each of those two methods inserts a
 * VML picture paragraph into the body and adds an image part under a relationship ID that the
 * paragraph's ImageData names. The instance holds the layout box, the signer text, the setup ID
 * and both relationship IDs, which are fixed at construction. The paragraph and its image part
 * therefore agree only when both come from the same instance. SIG_POS decides whether the
 * paragraph goes first in the body or after the existing content, following a page break.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing.Wordprocessing;
using DocumentFormat.OpenXml.Vml.Office;

namespace DocSign
{
    /// <summary>
    /// Each instance carries one layout box and one pair of relationship IDs, and every document it
    /// touches gets the same values. A second document processed by the same instance reuses the
    /// same IDs.
    /// </summary>
    public class WordClass
    {
        /// <summary>
        /// Selects where the generated paragraph lands. BEGINING inserts it as the first child of
        /// the body with no page break. END appends it after all existing body content, with a page
        /// break put first in its run.
        /// </summary>
        public enum SIG_POS
        {
            BEGINING, END
        }

        /// <summary>
        /// Left, top, width and height are pixel values written into the absolute-position CSS
        /// style of the VML shape. The handwritten image uses m_height only to offset its top, not
        /// as its own height.
        /// </summary>
        int m_left;
        int m_top;
        int m_width;
        int m_height;
        bool m_visible;
        /// <summary>
        /// Written to the SignatureLine element's SuggestedSigner attribute. The handwritten image
        /// does not use it.
        /// </summary>
        string m_suggestedSigner = "";
        /// <summary>
        /// Relationship ID shared by the signature-line paragraph's ImageData and the EMF image
        /// part that AddParts adds under this ID.
        /// </summary>
        string m_imagePartRelID = string.Empty;
        /// <summary>
        /// Relationship ID shared by the handwritten paragraph's ImageData and the image part that
        /// AddImagePart adds under this ID.
        /// </summary>
        string m_handwrittenPartRelID = string.Empty;
        /// <summary>
        /// Written unchanged to the SignatureLine element's Id attribute.
        /// </summary>
        string m_setupID = string.Empty;

        /// <summary>
        /// The constructor only stores its values and picks the two relationship IDs. No document
        /// is opened until one of the Add methods is called.
        /// </summary>
        public WordClass(string suggestedSigner, int left, int top, int width, int height, bool visible, string setupID)
        {
            m_suggestedSigner = suggestedSigner;
            m_left = left;
            m_top = top;
            m_width = width;
            m_height = height;
            m_visible = visible;

            // The seed is the millisecond part of the current time, so it falls between 0 and 999.
            // Two instances created in the same millisecond get the same pair of IDs.
            Random random = new Random(DateTime.Now.Millisecond);

            // Next(1000, 5000) yields 1000 to 4999, giving IDs such as "rId1234". The handwritten
            // range starts at 5000, so the two IDs of one instance never equal each other.
            m_imagePartRelID = "rId" + random.Next(1000, 5000);

            // Next(5000, 9000) yields 5000 to 8999. This keeps the ID apart from the
            // signature-line range above.
            m_handwrittenPartRelID = "rId" + random.Next(5000, 9000);

            m_setupID = setupID;
        }

        /// <summary>
        /// Opens the file for editing, adds the signature line, and saves over the original file.
        /// A signed document is skipped without telling the caller, and is not saved again.
        /// </summary>
        public void AddSignatureLine(string filePath, SIG_POS sigPosition)
        {
            using (WordprocessingDocument parent = WordprocessingDocument.Open(filePath, true))
            {
                // Save runs only when AddParts reports success. A document that already holds a
                // signature origin part, or one where the insertion threw, is closed without
                // writing the body back.
                if (this.AddParts(parent, sigPosition))
                    parent.MainDocumentPart.Document.Save();
                parent.Dispose();
            }
        }

        /// <summary>
        /// Stream overload. The stream must be readable, writable and seekable for Open with
        /// editing enabled. The package is written back into the same stream when it is disposed.
        /// </summary>
        public bool AddHandwrittenImage(Stream stream, string imagePath, SIG_POS sigPosition)
        {
            using (WordprocessingDocument parent = WordprocessingDocument.Open(stream, true))
            {
                bool bAdded = AddImagePart(parent, imagePath, sigPosition);
                // The main part is saved whether AddImagePart returned true or false, and the
                // result is then handed back to the caller.
                parent.MainDocumentPart.Document.Save();
                parent.Dispose();
                return bAdded;
            }
        }

        /// <summary>
        /// Path overload with the same flow as the stream version. The file is overwritten in place
        /// when the package is disposed.
        /// </summary>
        public bool AddHandwrittenImage(string filePath, string imagePath, SIG_POS sigPosition)
        {
            using (WordprocessingDocument parent = WordprocessingDocument.Open(filePath, true))
            {
                bool bAdded = AddImagePart(parent, imagePath, sigPosition);
                parent.MainDocumentPart.Document.Save();
                parent.Dispose();
                return bAdded;
            }
        }

        /// <summary>
        /// The image part must exist under m_handwrittenPartRelID before the paragraph is added,
        /// because the paragraph's ImageData points at that ID. Any exception, including an ID
        /// already in use or an unreadable image path, is written to the console, and the method
        /// returns false.
        /// </summary>
        private bool AddImagePart(WordprocessingDocument parent, string imagePath, SIG_POS sigPosition)
        {
            try
            {
                MainDocumentPart mainPart = parent.MainDocumentPart;

                // The content type follows the image file's extension: image/png for .png,
                // image/jpeg for .jpg and .jpeg.
                string extension = Path.GetExtension(imagePath).TrimStart('.').ToLowerInvariant();
                ImagePart imagePart = mainPart.AddNewPart<ImagePart>(extension == "jpg" ? "image/jpeg" : "image/" + extension, m_handwrittenPartRelID);
                GenerateHandwrittenImagePart(imagePart, imagePath);

                if (sigPosition == SIG_POS.BEGINING)
                    mainPart.Document.Body.InsertAt(GenerateHandwrittenImage(), 0);
                else
                {
                    Paragraph para = GenerateHandwrittenImage();
                    // ChildElements[0] is the Run built by GenerateHandwrittenImage. Putting the
                    // page break first in that run starts the image on a new page after the
                    // existing content.
                    para.ChildElements[0].InsertAt(new Break() { Type = BreakValues.Page }, 0);
                    mainPart.Document.Body.Append(para);
                }
            }
            catch (System.Exception ex)
            {
                Console.WriteLine(ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The whole image file is read into memory and copied into the part. A missing or
        /// unreadable path throws here, and AddImagePart catches that and returns false. The method
        /// returns true whenever it does not throw.
        /// </summary>
        private bool GenerateHandwrittenImagePart(ImagePart imagePart, string imagePath)
        {
            byte[] bytes = File.ReadAllBytes(imagePath);

            Stream data = new MemoryStream(bytes);

            // FeedData copies the stream's contents into the image part. The MemoryStream is
            // closed right after, because the part keeps its own copy.
            imagePart.FeedData(data);
            data.Close();

            return true;
        }

        /// <summary>
        /// Returns false when the package already holds a digital signature origin part; in that
        /// case the document is left unchanged and its main part is not saved again.
        /// </summary>
        public bool AddSignatureLine(Stream stream, SIG_POS sigPosition)
        {
            // The caller can use the returned flag to tell a skipped or failed insertion apart
            // from a successful one. The path overload gives no such signal.
            using (WordprocessingDocument parent = WordprocessingDocument.Open(stream, true))
            {
                bool bAdded =  this.AddParts(parent, sigPosition);
                if (bAdded)
                    parent.MainDocumentPart.Document.Save();
                parent.Dispose();
                return bAdded;
            }
        }

        /// <summary>
        /// Steps, in order: stop if the package already has a digital signature origin part; insert
        /// the picture paragraph; remove any image part already bound to m_imagePartRelID; add a
        /// fresh EMF part under that ID. The paragraph refers to the part only by ID, so it can be
        /// built before the part exists.
        /// </summary>
        private bool AddParts(WordprocessingDocument parent, SIG_POS sigPosition)
        { 
            try
            {
                MainDocumentPart mainPart = parent.MainDocumentPart;

                try
                {
                    // Only the package-level parts in parent.Parts are checked by content type. If
                    // enumerating them throws, the empty catch lets the insertion go ahead as if
                    // no signature were present.
                    foreach (var idPartPair in parent.Parts)
                    {
                        if (idPartPair.OpenXmlPart.ContentType
                            .Equals("application/vnd.openxmlformats-package.digital-signature-origin"))
                        {
                            return false;
                        }
                    }
                }
                catch { }
                
                
                // With BEGINING the paragraph becomes the body's first child and needs no page
                // break.
                if (sigPosition == SIG_POS.BEGINING)
                mainPart.Document.Body.InsertAt(GenerateSignaturePicture(), 0);
                else
                {
                    // As in AddImagePart, ChildElements[0] is the Run, so the page break put at
                    // index 0 comes before the Picture. The signature line therefore starts on a
                    // new page after the existing content.
                    Paragraph para = GenerateSignaturePicture();
                    para.ChildElements[0].InsertAt(new Break() { Type = BreakValues.Page }, 0);
                    mainPart.Document.Body.Append(para);
                }

                // ToList takes a snapshot before parts are deleted, so removing a part does not
                // change the collection being looped over. This step lets a second call with the
                // same instance replace its earlier image part. Otherwise adding a part under an
                // ID already in use would throw.
                foreach (ImagePart img in mainPart
                    .GetPartsOfType<ImagePart>().ToList())
                {
                    // At most one part can hold a given relationship ID, so at most one deletion
                    // happens per call.
                    if (mainPart.GetIdOfPart(img) == m_imagePartRelID)
                    {
                        mainPart
                            .DeletePart(m_imagePartRelID);
                    }
                }

                // The content type must match the EMF bytes written by GenerateImagePart1. Any
                // exception here or above is logged, and the method returns false.
                ImagePart imagePart = mainPart.AddNewPart<ImagePart>("image/x-emf", m_imagePartRelID);
                GenerateImagePart1(imagePart);
            }
            catch (System.Exception ex)
            {
                Console.WriteLine(ex.Message);
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Writes a fixed core-properties XML document into the given part's stream with WriteRaw,
        /// so the text goes out exactly as written, without escaping or validation. Flush and Close
        /// push the bytes into the part before the caller goes on.
        /// </summary>
        public void GenerateCoreFilePropertiesPart1(OpenXmlPart part)
        {
            // The encoding argument resolves to UTF8 through the Encoding base class. This matches
            // the encoding named in the XML declaration that is written next.
            System.Xml.XmlTextWriter writer = new System.Xml.XmlTextWriter(part.GetStream(), System.Text.
                ASCIIEncoding.UTF8);
            writer.WriteRaw("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\r\n<cp:coreProperties xmlns:cp=\"http://schemas.openxmlformats.org/package/2006/metadata/core-properties\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\" xmlns:dcterms=\"http://purl.org/dc/terms/\" xmlns:dcmitype=\"http://purl.org/dc/dcmitype/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"><dc:title></dc:title><dc:subject></dc:subject><dc:creator>user1</dc:creator><cp:keywords></cp:keywords><dc:description></dc:description><cp:lastModifiedBy>user1</cp:lastModifiedBy><cp:revision>5</cp:revision><dcterms:created xsi:type=\"dcterms:W3CDTF\">2009-08-30T22:18:00Z</dcterms:created><dcterms:modified xsi:type=\"dcterms:W3CDTF\">2009-08-31T09:56:00Z</dcterms:modified></cp:coreProperties>");
            writer.Flush();
            writer.Close();
        }

        // Generate part content.
        public void GenerateImagePart1(OpenXmlPart part)
        {
            // The decoded bytes fill the part created with the image/x-emf content type in
            // AddParts. This is the picture that the signature-line shape shows through
            // m_imagePartRelID.
            System.IO.BinaryWriter data = new System.IO.BinaryWriter(part.GetStream());
            data.Write(System.Convert.FromBase64String("AQAAAGwAAAAAAAAAAAAAAP8AAAB/AAAAAAAAAAAAAAAAGQAAgAwAACBFTUYAAAEArA0AAF4AAAAFAAAAAAAAAAAAAAAAAAAAAAUAACADAABAAQAAyAAAAAAAAAAAAAAAAAAAAADiBABADQMACgAAABAAAAAAAAAAAAAAACcAAAAYAAAAAQAAAAAAAAD///8AAAAAACUAAAAMAAAAAQAAAEwAAABkAAAAAAAAAAAAAAD/AAAAfwAAAAAAAAAAAAAAAAEAAIAAAAAhAPAAAAAAAAAAAAAAAIA/AAAAAAAAAAAAAIA/AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAlAAAADAAAAAAAAIAKAAAAEAAAAAAAAAAAAAAAJwAAABgAAAACAAAAAAAAANTQyAAAAAAAJQAAAAwAAAACAAAATAAAAGQAAAAAAAAAAAAAAP8AAAB/AAAAAAAAAAAAAAAAAQAAgAAAACEA8AAAAAAAAAAAAAAAgD8AAAAAAAAAAAAAgD8AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAACUAAAAMAAAAAAAAgCUAAAAMAAAAAgAAAEwAAABkAAAAAAAAAAAAAAD/AAAAfwAAAAAAAAAAAAAAAAEAAIAAAAAhAPAAAAAAAAAAAAAAAIA/AAAAAAAAAAAAAIA/AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAlAAAADAAAAAAAAIAlAAAADAAAAAIAAABMAAAAZAAAAAAAAAAAAAAA/wAAAH8AAAAAAAAAAAAAAAABAACAAAAAIQDwAAAAAAAAAAAAAACAPwAAAAAAAAAAAACAPwAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAJQAAAAwAAAAAAACAJQAAAAwAAAACAAAATAAAAGQAAAAAAAAAAAAAAP8AAAB/AAAAAAAAAAAAAAAAAQAAgAAAACEA8AAAAAAAAAAAAAAAgD8AAAAAAAAAAAAAgD8AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAACUAAAAMAAAAAAAAgCcAAAAYAAAAAwAAAAAAAAD///8CAAAAACUAAAAMAAAAAwAAAEwAAABkAAAAAAAAAAAAAAD/AAAAfwAAAAAAAAAAAAAAAAEAAIAAAAAhAPAAAAAAAAAAAAAAAIA/AAAAAAAAAAAAAIA/AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAlAAAADAAAAAAAAIAoAAAADAAAAAMAAAAnAAAAGAAAAAMAAAAAAAAA////AgAAAAAlAAAADAAAAAMAAABMAAAAZAAAAAAAAAAAAAAA/wAAAH8AAAAAAAAAAAAAAAABAACAAAAAIQDwAAAAAAAAAAAAAACAPwAAAAAAAAAAAACAPwAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAJQAAAAwAAAAAAACAKAAAAAwAAAADAAAAJwAAABgAAAADAAAAAAAAAP///wIAAAAAJQAAAAwAAAADAAAATAAAAGQAAAAAAAAAAwAAAP8AAAASAAAAAAAAAAMAAAAAAQAAEAAAACEA8AAAAAAAAAAAAAAAgD8AAAAAAAAAAAAAgD8AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAACUAAAAMAAAAAAAAgCgAAAAMAAAAAwAAACcAAAAYAAAAAwAAAAAAAAAAAAACAAAAACUAAAAMAAAAAwAAAEwAAABkAAAAAAAAAAAAAAD//////////wAAAAAWAAAAAAAAAEUAAAAhAPAAAAAAAAAAAAAAAIA/AAAAAAAAAAAAAIA/AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAlAAAADAAAAAAAAIAlAAAADAAAAAMAAABMAAAAZAAAAAAAAAAAAAAA//////////8AAAAAFgAAAAABAAAAAAAAIQDwAAAAAAAAAAAAAACAPwAAAAAAAAAAAACAPwAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAJQAAAAwAAAAAAACAJQAAAAwAAAADAAAATAAAAGQAAAAAAAAAAAAAAP//////////AAEAABYAAAAAAAAARQAAACEA8AAAAAAAAAAAAAAAgD8AAAAAAAAAAAAAgD8AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAACUAAAAMAAAAAAAAgCUAAAAMAAAAAwAAAEwAAABkAAAAAAAAAFsAAAD/AAAAXAAAAAAAAABbAAAAAAEAAAIAAAAhAPAAAAAAAAAAAAAAAIA/AAAAAAAAAAAAAIA/AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAlAAAADAAAAAAAAIAoAAAADAAAAAMAAAAnAAAAGAAAAAMAAAAAAAAA////AgAAAAAlAAAADAAAAAMAAABMAAAAZAAAAAAAAAAWAAAA/wAAAFoAAAAAAAAAFgAAAAABAABFAAAAIQDwAAAAAAAAAAAAAACAPwAAAAAAAAAAAACAPwAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAJQAAAAwAAAAAAACAKAAAAAwAAAADAAAAJwAAABgAAAADAAAAAAAAAP///wIAAAAAJQAAAAwAAAADAAAATAAAAGQAAAAJAAAANwAAAB8AAABaAAAACQAAADcAAAAXAAAAJAAAACEA8AAAAAAAAAAAAAAAgD8AAAAAAAAAAAAAgD8AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAACUAAAAMAAAAAAAAgCgAAAAMAAAAAwAAAFIAAABwAQAAAwAAAOD///8AAAAAAAAAAAAAAACQAQAAAAAAAQAABQBhAHIAaQBhAGwAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAGBQB4GgYAAAQAEkZRAQAAAAAAAAAAUwBpAGcAbgBhAHQAdQByAGUATABpAG4AZQAAACYhYTKGIGEyALIjBuSSpjL4R1AzAAAEALzREgAsS2QyEBT0ArF+YTJJS2QyKla5MVTSEgABAAQAAAAEACAdIgaAeZcAAAAEALjREgAAAG0yAGIjBgBkIwZU0hIAVNISAAEABAAAAAQAJNISAAAAAAD/////6NESACTSEgAdAm4ysX5hMicCbjKyVbkxAAASABAU9ALg2/ADAAAAADAAAAA40hIAAAAAAHtVYDIAAAAAgASQAAAAAACQsiMGHNISAA9SYDKU3PAD19ISAGR2AAgAAAAAJQAAAAwAAAADAAAAGAAAAAwAAAAAAAACEgAAAAwAAAABAAAAFgAAAAwAAAAIAAAAVAAAAFQAAAAKAAAANwAAAB4AAABaAAAAAQAAAAAAyEEAAMhBCgAAAFsAAAABAAAATAAAAAQAAAAJAAAANwAAACAAAABbAAAAUAAAAFgAdGkVAAAAFgAAAAwAAAAAAAAAJQAAAAwAAAANAACAJwAAABgAAAAEAAAAAAAAAP///wIAAAAAJQAAAAwAAAAEAAAATAAAAGQAAAApAAAAGQAAAPYAAABaAAAAKQAAABkAAADOAAAAQgAAACEA8AAAAAAAAAAAAAAAgD8AAAAAAAAAAAAAgD8AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAACUAAAAMAAAAAAAAgCgAAAAMAAAABAAAACcAAAAYAAAABAAAAAAAAAD///8CAAAAACUAAAAMAAAABAAAAEwAAABkAAAAKQAAABkAAAD2AAAAVwAAACkAAAAZAAAAzgAAAD8AAAAhAPAAAAAAAAAAAAAAAIA/AAAAAAAAAAAAAIA/AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAlAAAADAAAAAAAAIAoAAAADAAAAAQAAAAnAAAAGAAAAAQAAAAAAAAA////AgAAAAAlAAAADAAAAAQAAABMAAAAZAAAAAAAAABgAAAA/wAAAHwAAAAAAAAAYAAAAAABAAAdAAAAIQDwAAAAAAAAAAAAAACAPwAAAAAAAAAAAACAPwAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAJQAAAAwAAAAAAACAKAAAAAwAAAAEAAAAJwAAABgAAAAEAAAAAAAAAP///wIAAAAAJQAAAAwAAAAEAAAATAAAAGQAAAAJAAAAYAAAAPYAAABsAAAACQAAAGAAAADuAAAADQAAACEA8AAAAAAAAAAAAAAAgD8AAAAAAAAAAAAAgD8AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAACUAAAAMAAAAAAAAgCgAAAAMAAAABAAAACcAAAAYAAAABAAAAAAAAAD///8CAAAAACUAAAAMAAAABAAAAEwAAABkAAAACQAAAHAAAAD2AAAAfAAAAAkAAABwAAAA7gAAAA0AAAAhAPAAAAAAAAAAAAAAAIA/AAAAAAAAAAAAAIA/AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAlAAAADAAAAAAAAIAoAAAADAAAAAQAAAAKAAAAEAAAAAAAAAAAAAAADgAAABQAAAAAAAAAEAAAABQAAAA="));
            // Flush before Close so that every byte reaches the part stream. Closing the
            // BinaryWriter also closes the stream returned by GetStream.
            data.Flush();
            data.Close();
        }

        // Generate part content.
        public void GenerateDigitalSignatureOriginPart1(OpenXmlPart part)
        {
            // Writes the decoded bytes of the literal into the given part's stream in the same way
            // as GenerateImagePart1, then flushes and closes it.
            System.IO.BinaryWriter data = new System.IO.BinaryWriter(part.GetStream());
            data.Write(System.Convert.FromBase64String(""));
            data.Flush();
            data.Close();
        }

        /// <summary>
        /// Builds one paragraph holding one run with a single VML picture. The shape lies at
        /// absolute pixel coordinates from the instance fields, its ImageData points at
        /// m_imagePartRelID, and its SignatureLine child carries the setup ID and signer. The run
        /// is the paragraph's first child, which AddParts relies on when it puts in the page break.
        /// </summary>
        private Paragraph GenerateSignaturePicture()
        {
            StringBuilder sb = new StringBuilder();

            // Every value is an int, so the style string does not depend on culture. For example,
            // left 10, top 20, width 200 and height 100 give
            // "position:absolute;left:10px;top:20px;width:200px;height:100px;z-index:2222;".
            sb.AppendFormat("position:absolute;left:{0}px;top:{1}px;width:{2}px;height:{3}px;z-index:2222;", m_left, m_top, m_width, m_height);

            return new Paragraph(
                 new Run(
                     new Picture(
                           new DocumentFormat.OpenXml.Vml.Shape(
                               new DocumentFormat.OpenXml.Vml.Shapetype(new DocumentFormat.OpenXml.Vml.Stroke()
                               {
                                   JoinStyle = DocumentFormat.OpenXml.Vml.StrokeJoinStyleValues.Miter
                               },
                                 new DocumentFormat.OpenXml.Vml.Formulas(
                                     new DocumentFormat.OpenXml.Vml.Formula()
                                     {
                                         Equation = "if lineDrawn pixelLineWidth 0"
                                     },
                                     new DocumentFormat.OpenXml.Vml.Formula()
                                     {
                                         Equation = "sum @0 1 0"
                                     },
                                     new DocumentFormat.OpenXml.Vml.Formula()
                                     {
                                         Equation = "sum 0 0 @1"
                                     },
                                     new DocumentFormat.OpenXml.Vml.Formula()
                                     {
                                         Equation = "prod @2 1 2"
                                     },
                                     new DocumentFormat.OpenXml.Vml.Formula()
                                     {
                                         Equation = "prod @3 21600 pixelWidth"
                                     },
                                     new DocumentFormat.OpenXml.Vml.Formula()
                                     {
                                         Equation = "prod @3 21600 pixelHeight"
                                     },
                                     new DocumentFormat.OpenXml.Vml.Formula()
                                     {
                                         Equation = "sum @0 0 1"
                                     },
                                     new DocumentFormat.OpenXml.Vml.Formula()
                                     {
                                         Equation = "prod @6 1 2"
                                     },
                                     new DocumentFormat.OpenXml.Vml.Formula()
                                     {
                                         Equation = "prod @7 21600 pixelWidth"
                                     },
                                     new DocumentFormat.OpenXml.Vml.Formula()
                                     {
                                         Equation = "sum @8 21600 0"
                                     },
                                     new DocumentFormat.OpenXml.Vml.Formula()
                                     {
                                         Equation = "prod @7 21600 pixelHeight"
                                     },
                                     new DocumentFormat.OpenXml.Vml.Formula()
                                     {
                                         Equation = "sum @10 21600 0"
                                     }
                                 ),
                                 new DocumentFormat.OpenXml.Vml.Path()
                                 {
                                     AllowGradientShape = true,
                                     ConnectionPointType = DocumentFormat.OpenXml.Vml.Office.ConnectValues.Rectangle,
                                     AllowExtrusion = false
                                 },
                                 new DocumentFormat.OpenXml.Vml.Office.Lock()
                                 {
                                     Extension = DocumentFormat.OpenXml.Vml.ExtensionHandlingBehaviorValues.Edit,
                                     AspectRatio = true
                                 })
                               {
                                   // This shapetype is the picture frame that the shape refers to
                                   // through Type "#_x0000_t75". In its formulas, "sum a b c"
                                   // means a+b−c and "prod a b c" means a·b/c, in a 21600-unit
                                   // box. With no line drawn, @0=0, @1=1, @3=−1/2 and @7=−1/2. For
                                   // pixelWidth 216 that gives @4=−50 and @9=−50+21600=21550.
                                   // EdgePath then draws the rectangle between those insets.
                                   Id = "_x0000_t75",
                                   CoordinateSize = "21600,21600",
                                   Filled = false,
                                   Stroked = false,
                                   OptionalNumber = 75,
                                   PreferRelative = true,
                                   EdgePath = "m@4@5l@4@11@9@11@9@5xe"
                               },
                              new DocumentFormat.OpenXml.Vml.ImageData()
                                                            {
                                                                Title = "",
                                                                RelationshipId = m_imagePartRelID
                                                            },
                               new DocumentFormat.OpenXml.Vml.Office.Lock()
                                                            {
                                                                Extension = DocumentFormat.OpenXml.Vml.ExtensionHandlingBehaviorValues.Edit,
                                                                Grouping = true,
                                                                Ungrouping = true,
                                                                Rotation = true,
                                                                Cropping = true,
                                                                Verticies = true,
                                                                TextLock = true
                                                            },
                               new DocumentFormat.OpenXml.Vml.Office.SignatureLine()
                                                            {
                                                                Extension = DocumentFormat.OpenXml.Vml.ExtensionHandlingBehaviorValues.Edit,
                                                                IsSignatureLine = true,
                                                                Id = m_setupID,
                                                                ProviderId = "{00000000-0000-0000-0000-000000000000}",
                                                                SuggestedSigner = m_suggestedSigner
                                                            })
                           {
                               // The same shape ID is used by GenerateHandwrittenImage, so a
                               // document that gets both pictures contains two shapes with this
                               // ID.
                               Id = "_x0000_i1027",
                               Style = sb.ToString(),
                               Alternate = "",
                               Type = "#_x0000_t75"
                           }
                    )
                )
            )
            {
                // The revision-session IDs are fixed hex strings. Every paragraph produced here
                // and in GenerateHandwrittenImage carries the same values.
                RsidParagraphAddition = "00BC5205",
                RsidParagraphProperties = "00BC5205",
                RsidRunAdditionDefault = "000060B8"
            };
        }

        /// <summary>
        /// Builds the same picture-frame paragraph as GenerateSignaturePicture, but with no
        /// SignatureLine element. Its ImageData points at m_handwrittenPartRelID, and it uses a
        /// different position and a fixed height. AddImagePart relies on the Run being the
        /// paragraph's first child.
        /// </summary>
        private Paragraph GenerateHandwrittenImage()
        {
            // The top value is a double, so the invariant culture keeps a '.' decimal separator in
            // the CSS style. For example, top 100 and height 45 give 100 + 58.5 = "top:158.5px".
            // The height is always written as 37px, whatever m_height is.
            StringBuilder sb = new StringBuilder();

            //sign image is added below the date. Not ideal but will do for out test cases
            sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "position:absolute;left:{0}px;top:{1}px;width:{2}px;height:{3}px;z-index:2222;", m_left, m_top + (m_height * 1.3), m_width, 37);

            return new Paragraph(
                 new Run(
                     new Picture(
                           new DocumentFormat.OpenXml.Vml.Shape(
                               new DocumentFormat.OpenXml.Vml.Shapetype(new DocumentFormat.OpenXml.Vml.Stroke()
                               {
                                   JoinStyle = DocumentFormat.OpenXml.Vml.StrokeJoinStyleValues.Miter
                               },
                                 new DocumentFormat.OpenXml.Vml.Formulas(
                                     new DocumentFormat.OpenXml.Vml.Formula()
                                     {
                                         Equation = "if lineDrawn pixelLineWidth 0"
                                     },
                                     new DocumentFormat.OpenXml.Vml.Formula()
                                     {
                                         Equation = "sum @0 1 0"
                                     },
                                     new DocumentFormat.OpenXml.Vml.Formula()
                                     {
                                         Equation = "sum 0 0 @1"
                                     },
                                     new DocumentFormat.OpenXml.Vml.Formula()
                                     {
                                         Equation = "prod @2 1 2"
                                     },
                                     new DocumentFormat.OpenXml.Vml.Formula()
                                     {
                                         Equation = "prod @3 21600 pixelWidth"
                                     },
                                     new DocumentFormat.OpenXml.Vml.Formula()
                                     {
                                         Equation = "prod @3 21600 pixelHeight"
                                     },
                                     new DocumentFormat.OpenXml.Vml.Formula()
                                     {
                                         Equation = "sum @0 0 1"
                                     },
                                     new DocumentFormat.OpenXml.Vml.Formula()
                                     {
                                         Equation = "prod @6 1 2"
                                     },
                                     new DocumentFormat.OpenXml.Vml.Formula()
                                     {
                                         Equation = "prod @7 21600 pixelWidth"
                                     },
                                     new DocumentFormat.OpenXml.Vml.Formula()
                                     {
                                         Equation = "sum @8 21600 0"
                                     },
                                     new DocumentFormat.OpenXml.Vml.Formula()
                                     {
                                         Equation = "prod @7 21600 pixelHeight"
                                     },
                                     new DocumentFormat.OpenXml.Vml.Formula()
                                     {
                                         Equation = "sum @10 21600 0"
                                     }
                                 ),
                                 new DocumentFormat.OpenXml.Vml.Path()
                                 {
                                     AllowGradientShape = true,
                                     ConnectionPointType = DocumentFormat.OpenXml.Vml.Office.ConnectValues.Rectangle,
                                     AllowExtrusion = false
                                 },
                                 new DocumentFormat.OpenXml.Vml.Office.Lock()
                                 {
                                     Extension = DocumentFormat.OpenXml.Vml.ExtensionHandlingBehaviorValues.Edit,
                                     AspectRatio = true
                                 })
                               {
                                   // The shapetype is identical to the one in
                                   // GenerateSignaturePicture and uses the same ID. When both
                                   // pictures are in one document, each shape's Type reference
                                   // resolves to the same definition.
                                   Id = "_x0000_t75",
                                   CoordinateSize = "21600,21600",
                                   Filled = false,
                                   Stroked = false,
                                   OptionalNumber = 75,
                                   PreferRelative = true,
                                   EdgePath = "m@4@5l@4@11@9@11@9@5xe"
                               },
                              new DocumentFormat.OpenXml.Vml.ImageData()
                              {
                                  Title = "",
                                  RelationshipId = m_handwrittenPartRelID
                              },
                               new DocumentFormat.OpenXml.Vml.Office.Lock()
                              {
                                  Extension = DocumentFormat.OpenXml.Vml.ExtensionHandlingBehaviorValues.Edit,
                                  Grouping = true,
                                  Ungrouping = true,
                                  Rotation = true,
                                  Cropping = true,
                                  Verticies = true,
                                  TextLock = true
                              })
                           {
                               // The Type attribute must match the shapetype ID above with a
                               // leading '#', or the shape has no frame definition to refer to.
                               Id = "_x0000_i1027",
                               Style = sb.ToString(),
                               Alternate = "",
                               Type = "#_x0000_t75"
                           }
                    )
                )
            )
            {
                // These revision-session values are identical to those on the signature-line
                // paragraph.
                RsidParagraphAddition = "00BC5205",
                RsidParagraphProperties = "00BC5205",
                RsidRunAdditionDefault = "000060B8"
            };
        }
    }
}
