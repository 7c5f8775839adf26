/*
 * A dialog for placing a signature box on one page of a PDF at true scale. LoadFile fills the
 * page-size list, ShowPage sizes the white sheet to the page chosen in the spinner, and the
 * picture box inside the sheet is the box the user drags and resizes. Callers load a file before
 * calling SetPosition, because SetPosition rejects any page beyond those loaded. They then show
 * the dialog and read the Picture, PdfPage and ReversedPictureTop properties afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace CyraLor
{
    /// <summary>
    /// Places the signature picture on a page of a PDF: the chosen page is drawn as a blank sheet
    /// of its real size (1 pixel a point), and the picture on it is moved by dragging and resized
    /// by dragging its lower right corner. Positions are points from the page's top left.
    /// </summary>
    public class PreviewForm2 : Form
    {
        public string CurrentProfile;

        /// <summary>
        /// Holds page sizes in points, in file order; the spinner value minus one indexes into it.
        /// The list stays empty until a PDF loads, and until then ShowPage does nothing.
        /// </summary>
        private readonly List<SizeF> m_pages = new List<SizeF>();
        private readonly Panel m_sheet = new Panel { BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Location = new Point(10, 10) };
        private readonly PictureBox m_picture = new PictureBox { SizeMode = PictureBoxSizeMode.StretchImage, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.LightSteelBlue, Cursor = Cursors.SizeAll };
        /// <summary>
        /// With Minimum and Maximum both at 1, page 1 stays selected until LoadFile raises the
        /// maximum.
        /// </summary>
        private readonly NumericUpDown m_page = new NumericUpDown { Minimum = 1, Maximum = 1, Width = 60 };
        private readonly Button m_load = new Button { Text = "Load...", AutoSize = true };
        /// <summary>
        /// The pointer's position inside the picture at the moment the button went down.
        /// </summary>
        private Point m_dragStart;
        /// <summary>
        /// Set on each button press when the press falls in the 10-pixel corner zone. Until the
        /// next press, it decides whether moves resize the box or drag it.
        /// </summary>
        private bool m_resizing;

        public PreviewForm2()
        {
            Text = "Signature position";
            ClientSize = new Size(700, 760);
            Panel scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.Gray };
            FlowLayoutPanel top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            FlowLayoutPanel bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            top.Controls.AddRange(new Control[] { new Label { Text = "Page", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, m_page, m_load });
            bottom.Controls.AddRange(new Control[] { cancel, ok });
            scroll.Controls.Add(m_sheet);
            m_sheet.Controls.Add(m_picture);
            Controls.Add(scroll);
            Controls.Add(top);
            Controls.Add(bottom);
            AcceptButton = ok;
            CancelButton = cancel;
            m_page.ValueChanged += (s, e) => ShowPage();
            // A file picked here replaces the loaded pages; a file that fails to open leaves the
            // previous pages shown.
            m_load.Click += (s, e) =>
            {
                using (OpenFileDialog dialog = new OpenFileDialog { Filter = "PDF files|*.pdf" })
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                        LoadFile(dialog.FileName);
            };
            m_picture.MouseDown += (s, e) =>
            {
                m_dragStart = e.Location;
                // The corner zone is the last 10 pixels on both axes: for a 100 x 50 box, a press
                // at (95, 45) resizes and a press at (95, 20) drags.
                m_resizing = e.X > m_picture.Width - 10 && e.Y > m_picture.Height - 10;
            };
            m_picture.MouseMove += (s, e) =>
            {
                m_picture.Cursor = e.X > m_picture.Width - 10 && e.Y > m_picture.Height - 10 ? Cursors.SizeNWSE : Cursors.SizeAll;
                // With no left button pressed, only the cursor shape changes, so hovering shows
                // where a press would resize.
                if (e.Button != MouseButtons.Left)
                    return;
                // When resizing, the pointer's position inside the box becomes the new size, at
                // least 10 x 10, so a corner dragged to (130, 60) gives 130 x 60. When dragging,
                // the box moves by the pointer's offset from the grab point; because the box then
                // moves under the pointer, each event adds only the motion since the last one. For
                // example, a grab at (20, 15) followed by the pointer at (25, 15) shifts the box 5
                // to the right.
                if (m_resizing)
                    m_picture.Size = new Size(Math.Max(10, e.X), Math.Max(10, e.Y));
                else
                    m_picture.Location = new Point(m_picture.Left + e.X - m_dragStart.X, m_picture.Top + e.Y - m_dragStart.Y);
            };
        }

        /// <summary>
        /// Reads the page sizes of the PDF; false when it is no PDF.
        /// </summary>
        public bool LoadFile(string path)
        {
            try
            {
                // Import mode only reads the pages. A file that does not open throws before
                // m_pages is cleared, so the method returns false and the earlier pages stay.
                PdfDocument document = PdfReader.Open(path, PdfDocumentOpenMode.Import);
                m_pages.Clear();
                foreach (PdfPage page in document.Pages)
                    m_pages.Add(new SizeF((float)page.Width.Point, (float)page.Height.Point));
                // Keeps the maximum at least 1 so the spinner value stays valid even for a file
                // with no pages. A lower maximum pulls the value down, which can raise
                // ValueChanged.
                m_page.Maximum = Math.Max(1, m_pages.Count);
                // Called directly because the spinner value may not change; in that case
                // ValueChanged does not run and the sheet would keep the old page's size.
                ShowPage();
                // A readable PDF with no pages still counts as failure.
                return m_pages.Count > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Places the picture; false when the page is not in the file.
        /// </summary>
        public bool SetPosition(int left, int top, int width, int height, int page)
        {
            if (page < 1 || page > m_pages.Count)
                return false;
            // Setting the page first resizes the sheet through ValueChanged before the box is
            // placed on it. The values are taken as points and are not clipped to the page.
            m_page.Value = page;
            m_picture.Bounds = new Rectangle(left, top, width, height);
            return true;
        }

        public void HideLoadButton()
        {
            m_load.Visible = false;
        }

        /// <summary>
        /// Shows the box as the area for a handwritten signature.
        /// </summary>
        public void SetScribbleImage()
        {
            // Builds a hatched 100 x 50 placeholder; StretchImage fits it to whatever size the box
            // has.
            Bitmap scribble = new Bitmap(100, 50);
            using (Graphics g = Graphics.FromImage(scribble))
            using (HatchBrush brush = new HatchBrush(HatchStyle.WideUpwardDiagonal, Color.SteelBlue, Color.White))
                g.FillRectangle(brush, 0, 0, 100, 50);
            m_picture.Image = scribble;
        }

        /// <summary>
        /// The signature image: a file, or base64.
        /// </summary>
        public string ImageLocation
        {
            get { return m_imageLocation; }
            set
            {
                m_imageLocation = value;
                try
                {
                    // A value naming an existing file is read from disk, and any other value is
                    // decoded as base64. When neither gives a loadable image, the exception is
                    // swallowed and the previous picture stays, while the property already returns
                    // the new value.
                    byte[] image = File.Exists(value) ? File.ReadAllBytes(value) : Convert.FromBase64String(value ?? string.Empty);
                    m_picture.Image = Image.FromStream(new MemoryStream(image));
                }
                catch (Exception)
                {
                }
            }
        }
        private string m_imageLocation;

        public int PictureLeft { get { return m_picture.Left; } }
        public int PictureTop { get { return m_picture.Top; } }
        public int PictureWidth { get { return m_picture.Width; } }
        public int PictureHeight { get { return m_picture.Height; } }
        public int PdfPage { get { return (int)m_page.Value; } }

        /// <summary>
        /// The picture's bottom, counted from the page's bottom.
        /// </summary>
        public int ReversedPictureTop { get { return m_sheet.ClientSize.Height - m_picture.Bottom; } }

        private void ShowPage()
        {
            if (m_pages.Count == 0)
                return;
            // The spinner is 1-based, and page sizes are truncated to whole pixels, so 595.28 x
            // 841.89 points gives a 595 x 841 sheet.
            SizeF size = m_pages[(int)m_page.Value - 1];
            m_sheet.ClientSize = new Size((int)size.Width, (int)size.Height);
        }
    }
}
