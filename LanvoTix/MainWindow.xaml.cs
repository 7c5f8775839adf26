/*
 * Gathers files by browsing or dropping, then signs or verifies them, with the list's contents
 * choosing which. Signing runs on a background task that makes a PDF of each file in the output
 * folder, by copying it, printing it through the PDF printer object or drawing an image onto a
 * page. A continuation then asks for a certificate from the user's personal store and writes a
 * signed copy beside each PDF. Printer events pass their result to the waiting loop through
 * m_lastErrorCode and m_syncPrinter. The output folder persists in a per-user config file through
 * OutputDir, and IsIdle, IsSigningMode and Progress notify the bindings.
 */
using LanvoTix.ViewModels;
using MahApps.Metro.Controls;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using PXCComLib5;
using Microsoft.Win32;
using System.Windows.Input;
using LanvoTix.View.ViewModel;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using System.Configuration;

namespace LanvoTix
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow, INotifyPropertyChanged
    {
        private static NLog.ILogger log = NLog.LogManager.GetLogger("MainWindow");
        /// <summary>
        /// Passed as the show-window argument of every "printto" call in DoSigning.
        /// </summary>
        private static int SHOW_MODE = 11;
        /// <summary>
        /// Per-user folder under the application data folder that holds the config file behind
        /// OutputDir; MetroWindow_Loaded creates it before the first read.
        /// </summary>
        private static readonly string SPECIAL_CONFIG_FILE_PATH = string.Format("{0}\\{1}\\{2}", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), 
            "Torrelia", "CTDLAW");

        /// <summary>
        /// Holds a count of files rather than a percentage, to match the progress bar, whose
        /// Maximum DoSigning sets to the number of files.
        /// </summary>
        private double _progress;

        /// <summary>
        /// Called with the "printto" verb, which hands a document and a printer name to the program
        /// registered for that document's type, so that program prints it.
        /// </summary>
        [DllImport("Shell32.dll")]
        private static extern int ShellExecuteA(int hwnd, string lpOperation, string lpFile, string lpParameters, string lpDirectory, int nShowCmd);

        /// <summary>
        /// Created by InitPrinter on the first signing run and kept, with its event handlers, for
        /// every later run; its Name is the printer each document is sent to.
        /// </summary>
        private static PXCComLib5.CPXCPrinter PDFPrinter = null;

        private FileViewModel m_fileViewModel = new FileViewModel();
        /// <summary>
        /// Error code of the last printer job as text. PDFPrinter_OnError sets it and
        /// PDFPrinter_OnStartDoc empties it; once the conversion loop wakes, it treats empty as
        /// success.
        /// </summary>
        private string m_lastErrorCode = "";
        /// <summary>
        /// Auto-reset, so each Set from PDFPrinter_OnFileSaved or PDFPrinter_OnError releases one
        /// WaitOne and then clears itself.
        /// </summary>
        private AutoResetEvent m_syncPrinter = new AutoResetEvent(false);

        public MainWindow()
        {
            InitializeComponent();
        }

        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The folder must exist before OutputDir's setter saves a config file into it;
            // creating a folder that already exists does nothing.
            Directory.CreateDirectory(SPECIAL_CONFIG_FILE_PATH);
            // Subscribing before the list is bound keeps the drop hint in step with every later
            // change to Files.
            m_fileViewModel.Files.CollectionChanged += Files_CollectionChanged;
            lstInputFiles.DataContext = m_fileViewModel;
            // A config file that cannot be parsed makes OutputDir throw; the error is logged and
            // the folder box stays empty.
            try
            {
                txtOutputFolder.Text = OutputDir;
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        /// <summary>
        /// Each get or set opens the config file anew, so nothing is cached here. The file is named
        /// after the running assembly: an assembly LanvoTix.exe maps to LanvoTix.config inside
        /// SPECIAL_CONFIG_FILE_PATH. A missing key reads as an empty string.
        /// </summary>
        private string OutputDir
        {
            get
            {
                ExeConfigurationFileMap map = new ExeConfigurationFileMap();
                map.ExeConfigFilename = Path.Combine(SPECIAL_CONFIG_FILE_PATH, Path.GetFileNameWithoutExtension(Application.ResourceAssembly.Location) + ".config");
                System.Configuration.Configuration config = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
                KeyValueConfigurationCollection settings = config.AppSettings.Settings;

                if (settings["OutputDir"] == null)
                {
                    return string.Empty;
                }
                return settings["OutputDir"].Value;
            }
            set
            {
                ExeConfigurationFileMap map = new ExeConfigurationFileMap();
                map.ExeConfigFilename = Path.Combine(SPECIAL_CONFIG_FILE_PATH, Path.GetFileNameWithoutExtension(Application.ResourceAssembly.Location) + ".config");
                System.Configuration.Configuration config = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
                KeyValueConfigurationCollection settings = config.AppSettings.Settings;

                // The first save adds the key and later saves overwrite it.
                if (settings["OutputDir"] == null)
                {
                    settings.Add("OutputDir", value);
                }
                else
                {
                    settings["OutputDir"].Value = value;
                }
                // Saving with Modified writes only what changed.
                config.Save(ConfigurationSaveMode.Modified);

                // Makes ConfigurationManager reread the appSettings section on its next access
                // instead of using a cached copy.
                ConfigurationManager.RefreshSection(config.AppSettings.SectionInformation.Name);
            }
        }

        private void Files_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // The drag hint shows only while the list is empty.
            if (m_fileViewModel.Files.Count > 0)
            {
                txtDragNotify.Visibility = Visibility.Collapsed;
            }
            else
            {
                txtDragNotify.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Only configuration errors are caught and logged; any other exception reaches the caller.
        /// </summary>
        private void AddUpdateAppSettings(string value)
        {
            try
            {
                OutputDir = value;
            }
            catch (ConfigurationErrorsException ex)
            {
                log.Error(string.Format("Error writing app settings: {0}", ex) );
            }
        }

        /// <summary>
        /// Saves whatever text the folder box holds, without checking that it names a folder.
        /// </summary>
        private void SaveDefaults()
        {
            lstInputFiles.DataContext = m_fileViewModel;
            AddUpdateAppSettings(txtOutputFolder.Text);
        }

        /// <summary>
        /// Keeps the list to one kind: either signed files (.sgn or .sign) or files to sign, never
        /// both, and an empty list accepts anything. Example: with a.pdf listed, adding b.sgn makes
        /// the second clause true, so the message shows and false is returned; with a.sgn listed,
        /// adding c.docx trips the first clause. Extensions compare without case, so B.SGN counts
        /// as signed.
        /// </summary>
        private bool VerifyFile(string filename)
        {
            if ((m_fileViewModel.Files.Any(f => f.FileType == FileViewModelItem.FILE_TYPE_SGN) &&
                 (!filename.EndsWith(".sgn", StringComparison.InvariantCultureIgnoreCase) && 
                  !filename.EndsWith(".sign", StringComparison.InvariantCultureIgnoreCase))) ||
                (m_fileViewModel.Files.Any(f => f.FileType != FileViewModelItem.FILE_TYPE_SGN) &&
                 (filename.EndsWith(".sgn", StringComparison.InvariantCultureIgnoreCase) ||
                  filename.EndsWith(".sign", StringComparison.InvariantCultureIgnoreCase))))
            {
                MessageBox.Show("לא ניתן לערבב ביחד קיבצי משני סוגים");
                return false;
            }

            return true;
        }

        private void SetOperationMode()
        {
            // Any signed file switches the window to verification; an empty list, or one holding
            // only unsigned files, gives signing.
            IsSigningMode = !m_fileViewModel.Files.Any(f => f.FileType == FileViewModelItem.FILE_TYPE_SGN);
        }
        
        public ICommand BrowseCmd
        {
            get
            {
                // A new command object is built on each get; it keeps no state of its own.
                return new RelayCommand(o =>
                {
                    OpenFileDialog ofd = new OpenFileDialog();
                    // Filter entries come in label|pattern pairs. "All files" lets through types
                    // that FileViewModel.Add does not know, and Add then drops them without a
                    // message.
                    ofd.Filter = "PDF files *.pdf|*.pdf|Word files " +
                        "*.docx;*.doc|*.docx;*.doc|Excel files *.xlsx;*.xls|*.xlsx;" +
                        "*.xls|Power point files *.ppt;*.pptx|*.ppt;*.pptx|Image files " +
                        "*.jpeg;*.jpg;*.gif;*.png;*.tif;*.tiff|*.png;*.jpeg;*.jpg;" +
                        "*.gif;*.tif;*.tiff|Signed Files *.sgn;*.sign|*.sgn;*.sign" +
                        "|All files *.*|*.*";
                    var result = ofd.ShowDialog();
                    if (result == true)
                    {
                        // Checked before adding, so a rejected file never reaches the list.
                        if (!VerifyFile(ofd.FileName))
                            return;
                        m_fileViewModel.Add(ofd.FileName);
                        // Recomputed after every add, since the new file may be the first of its
                        // kind.
                        SetOperationMode();
                    }
                });
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised by the IsSigningMode, IsIdle and Progress setters on whichever thread sets them,
        /// including the background tasks in DoSigning and DoVerification.
        /// </summary>
        private void OnPropertyChanged(string property)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }

        /// <summary>
        /// Starts as true, which matches what SetOperationMode gives for an empty list.
        /// </summary>
        private bool _isSigningMode = true;

        public bool IsSigningMode
        {
            set
            {   
                _isSigningMode = value;
                OnPropertyChanged("IsSigningMode");
            }
            get { return _isSigningMode; }
        }


        /// <summary>
        /// False while a signing or verification run is working. DoSigning and DoVerification set
        /// it back when their work ends, including on failure.
        /// </summary>
        private bool _isIdle = true;

        public bool IsIdle
        {
            set
            {
                _isIdle = value;
                OnPropertyChanged("IsIdle");
            }
            get { return _isIdle; }
        }

        public double Progress
        {
            get { return _progress; }
            set { _progress = value; OnPropertyChanged("Progress"); }
        }

        /// <summary>
        /// Needs an existing output folder before anything starts. A folder typed by hand that
        /// differs from the saved one, ignoring case, is saved first. The work then runs as a
        /// chain: conversion on a background task, signing in a continuation, and a last
        /// continuation that runs only if signing faults.
        /// </summary>
        private void DoSigning()
        {
            //Validate target directory
            if (string.IsNullOrEmpty(txtOutputFolder.Text) || !Directory.Exists(txtOutputFolder.Text))
            {
                // An empty or missing folder makes the user pick one; cancelling ends the run
                // before any file is touched or the printer is created.
                var fbd = new System.Windows.Forms.FolderBrowserDialog();
                if (fbd.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }
                txtOutputFolder.Text = fbd.SelectedPath;
                SaveDefaults();
            }
            else if (txtOutputFolder.Text.ToLower() != OutputDir.ToLower())
                SaveDefaults();
            // Copied into a local so the background task never reads the text box, which WPF lets
            // only its own thread touch.
            var outputFolder = txtOutputFolder.Text;
            //Prepare printer for work
            if (PDFPrinter == null)
            {
                InitPrinter();
            }
            Progress = 0;
            progressBar.Minimum = 0;
            // One step per file, so Progress counts files.
            progressBar.Maximum = m_fileViewModel.Files.Count();
            this.IsIdle = false;
            // Conversion runs off the UI thread; each item is updated in place, and the status
            // dialog shows it later.
            Task.Factory.StartNew(() =>
            {
                // Starts at 1 so Progress shows the number of the file being worked on: with three
                // files it reads 1, 2, 3, then 4 after the loop.
                int progress = 1;
                //Decide on pdf. word, excel, powerpoint, image
                foreach (var item in m_fileViewModel.Files)
                {
                    Progress = progress;
                    switch (item.FileType)
                    {
                        case FileViewModelItem.FILE_TYPE_PDF:
                            // A PDF needs no conversion. Its bytes are copied to the output folder
                            // under the same name, replacing any file already there.
                            item.ConvertedPath = Path.Combine(outputFolder, item.Name);
                            log.Debug(string.Format("File type: {0}, path: {1}", item.FileType, item.ConvertedPath));
                            try
                            {
                                var bytes = File.ReadAllBytes(item.Path);
                                File.WriteAllBytes(item.ConvertedPath, bytes);
                                item.IsConvertSuccess = true;
                                log.Debug("No need to convert, read all file bytes");
                            }
                            catch (Exception ex)
                            {
                                // As for images: the item is marked failed and the loop goes on.
                                item.ErrText = ex.Message;
                                item.IsConvertSuccess = false;
                                log.Error(ex);
                            }
                            break;
                        case FileViewModelItem.FILE_TYPE_WORD:
                        case FileViewModelItem.FILE_TYPE_EXCEL:
                        case FileViewModelItem.FILE_TYPE_POWERPOINT:
                        case FileViewModelItem.FILE_TYPE_TXT:
                            // Office and text files are printed to PDF, so report.docx becomes
                            // report.pdf in the output folder.
                            item.ConvertedPath = Path.Combine(outputFolder, Path.ChangeExtension(item.Name, ".pdf"));
                            // The save path is set before the print is queued, so this job's
                            // output goes to item.ConvertedPath, which is the path the checks
                            // below look for.
                            PDFPrinter.set_Option("Save.File", item.ConvertedPath);
                            // A signal left by an earlier job that ended late is dropped first.
                            m_syncPrinter.Reset();
                            // Printing starts on another pool thread so this thread can go
                            // straight to waiting. ShellExecuteA's result is not checked, so a
                            // file with no print handler shows up only as a timeout.
                            System.Threading.ThreadPool.QueueUserWorkItem((o) =>
                            {
                                // The printer name is quoted so a name with spaces stays one
                                // argument.
                                ShellExecuteA(0, "printto", item.Path, "\"" + PDFPrinter.Name + "\"", null, SHOW_MODE);
                            });
                            // Waits up to 30 seconds per file for OnFileSaved or OnError. A success
                            // signal while this file's output is still missing belongs to an earlier
                            // job that ended late, and the wait goes on.
                            bool signaled;
                            do
                                signaled = m_syncPrinter.WaitOne(new TimeSpan(0, 0, 30));
                            while (signaled && string.IsNullOrEmpty(m_lastErrorCode) && !File.Exists(item.ConvertedPath));
                            //If no event was signaled, check whether the output file was created
                            if (signaled == false)
                            {
                                // Success here rests only on the output file, and ErrText keeps
                                // whatever it held before.
                                if (File.Exists(item.ConvertedPath) == false)
                                    item.IsConvertSuccess = false;
                                else
                                {
                                    item.IsConvertSuccess = true;
                                }
                            }
                            else
                            {
                                // Woken by a signal: an empty error code means success, and any
                                // other code becomes the item's ErrText.
                                if (string.IsNullOrEmpty(m_lastErrorCode))
                                    item.IsConvertSuccess = true;
                                else
                                {
                                    item.IsConvertSuccess = false;
                                    item.ErrText = m_lastErrorCode;
                                }
                            }
                            break;
                        case FileViewModelItem.FILE_TYPE_IMAGE:
                            {
                                try
                                {
                                    // The image becomes a one-page PDF named like the image with
                                    // .pdf, so scan.png gives scan.pdf.
                                    item.ConvertedPath = Path.Combine(outputFolder, Path.ChangeExtension(item.Name, ".pdf"));
                                    PdfSharp.Pdf.PdfDocument pdfDocument = new PdfSharp.Pdf.PdfDocument();

                                    // Create new page
                                    PdfSharp.Pdf.PdfPage pdfPage = pdfDocument.AddPage();

                                    // Load the image and size the page to it
                                    PdfSharp.Drawing.XImage xImage = PdfSharp.Drawing.XImage.FromFile(item.Path);
                                    // The page takes the image's size in points and the image is
                                    // drawn at the origin at that size, so it fills the page
                                    // exactly.
                                    pdfPage.Width = new PdfSharp.Drawing.XUnit(xImage.PointWidth);
                                    pdfPage.Height = new PdfSharp.Drawing.XUnit(xImage.PointHeight);
                                    PdfSharp.Drawing.XGraphics xGraphics = PdfSharp.Drawing.XGraphics.FromPdfPage(pdfPage);
                                    xGraphics.DrawImage(xImage, 0, 0, xImage.PointWidth, xImage.PointHeight);

                                    pdfDocument.Save(item.ConvertedPath);
                                    item.IsConvertSuccess = true;
                                }
                                catch (Exception ex)
                                {
                                    item.ErrText = ex.Message;
                                    item.IsConvertSuccess = false;
                                    log.Error(ex);
                                }
                            }
                            break;
                        // Types with no case here, such as FILE_TYPE_SGN, are marked failed; the
                        // signing continuation still visits them and sets IsSignSuccess again.
                        default:
                            item.IsConvertSuccess = false;
                            item.IsSignSuccess = false;
                            break;
                    }
                    progress++;
                }
                Progress = progress;
            }).ContinueWith(t =>
            {
                // This continuation runs once the conversion task ends, whether or not it faulted.
                // Progress restarts at 0 and now counts signed files. If anything here throws, the
                // last continuation logs it and restores IsIdle; otherwise that one is cancelled.
                var progress = 0;
                Progress = progress;
                //Select signing certificate
                var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                // MaxAllowed opens the store with the most access the user has.
                store.Open(OpenFlags.MaxAllowed);
                var certificates = X509Certificate2UI.SelectFromCollection(store.Certificates, "Please choose a signing certificate", "",
                                                                     X509SelectionFlag.SingleSelection);
                // The picker allows one choice. Cancelling it gives an empty collection, and then
                // every item is marked unsigned and nothing is written.
                if (certificates.Count > 0)
                {
                    var selectedCert = certificates[0];
                    log.Debug("Selected certificate: " + selectedCert.Subject);
                    // Every item is signed, including ones whose conversion failed.
                    // Signature.SignPDF reports each result through its return value and ErrText,
                    // which replaces any conversion error text.
                    foreach (var item in m_fileViewModel.Files)
                    {
                        progress++;
                        Progress = progress;
                        string errText;
                        // The suffix comes from the "extension" key in the application's own
                        // config, not the per-user file, with ".sgn" when the key is absent:
                        // out\report.pdf is signed to out\report.pdf.sgn.
                        var extension = ConfigurationManager.AppSettings["extension"] ?? ".sgn";
                        item.IsSignSuccess = Signature.SignPDF(item.ConvertedPath, selectedCert, item.ConvertedPath + extension, out errText);
                        item.ErrText = errText;
                    }
                    Progress = m_fileViewModel.Files.Count;
                }
                else
                    foreach (var item in m_fileViewModel.Files)
                        item.IsSignSuccess = false;
                store.Close();
                // The result dialog must be built on the UI thread. Invoke waits until the dialog
                // closes, and only then is the window idle again.
                Dispatcher.Invoke(new Action(() =>
                {
                    var signStatusView = new SignStatus();
                    signStatusView.SetModel(m_fileViewModel);
                    signStatusView.ShowDialog();
                    this.IsIdle = true;
                }));
            }).ContinueWith(t =>
            {
                // Choosing the certificate or signing failed: the error is logged and the buttons
                // come back.
                log.Error(t.Exception);
                this.IsIdle = true;
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Verification reads each listed file's own path, since these are the signed files
        /// themselves; no printer or output folder is involved.
        /// </summary>
        private void DoVerification()
        {
            log.Debug("DoVerification");
            this.IsIdle = false;
            Task.Factory.StartNew(() =>
            {
                try
                {
                    foreach (var item in m_fileViewModel.Files)
                    {
                        string errText;
                        // ErrText is replaced for every item, so texts from an earlier run do not
                        // linger.
                        item.IsVerifySuccess = Signature.Verify(item.Path, out errText);
                        item.ErrText = errText;
                    }
                    Dispatcher.Invoke(new Action(() =>
                    {
                        var verifyStatus = new VerifyStatus();
                        verifyStatus.SetModel(m_fileViewModel);
                        verifyStatus.ShowDialog();
                    }));
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                }
                finally 
                {
                    // Runs after the dialog closes or after a logged failure, so the buttons come
                    // back either way.
                    this.IsIdle = true;
                }
            });
        }
        
        public ICommand SignCmd
        {
            get
            {
                return new RelayCommand(o =>
                {
                    // An empty list does nothing beyond a log entry.
                    if (m_fileViewModel.Files.Count == 0)
                    {
                        log.Warn("No files selected");
                        return;
                    }

                    DateTime expiration;
                    //If license does not exist or already expired show license dialog
                    if (!License.DoesLicenseExists(out expiration) || expiration < DateTime.Now) 
                    {
                        // The command ends here; the user must run it again once licensed.
                        log.Warn(string.Format("License expiry date: {0}", expiration));
                        var license = new License();
                        license.ShowDialog();
                        return;
                    }
                    //File is chosen. Decide on signing or verify
                    if (IsSigningMode)
                    {
                        DoSigning();
                    }
                    else
                    {
                        DoVerification();
                    }
                    
                });
            }
        }

        /// <summary>
        /// Creates the PDF printer and hooks its four events to this window's handlers.
        /// </summary>
        private void InitPrinter()
        {
            PDFPrinter = new CPXCPrinter();
            PDFPrinter.OnStartDoc += PDFPrinter_OnStartDoc;
            PDFPrinter.OnFileSaved += PDFPrinter_OnFileSaved;
            PDFPrinter.OnError += PDFPrinter_OnError;
            PDFPrinter.OnDocSpooled += PDFPrinter_OnDocSpooled;
        }

        /// <summary>
        /// The code is stored before Set so that the woken loop reads this job's error.
        /// </summary>
        void PDFPrinter_OnError(int JobID, int dwErrorCode)
        {
            m_lastErrorCode = dwErrorCode.ToString();
            m_syncPrinter.Set();
        }

        /// <summary>
        /// Emptied as each job starts, so an error from an earlier job is not charged to this one.
        /// </summary>
        void PDFPrinter_OnStartDoc(int JobID, string lpszDocName, string lpszAppName)
        {
            m_lastErrorCode = "";
        }

        /// <summary>
        /// Signals without touching the error code, which stays empty for a job that did not fail.
        /// </summary>
        void PDFPrinter_OnFileSaved(int JobID, string lpszFileName)
        {
            m_syncPrinter.Set();
        }

        void PDFPrinter_OnDocSpooled(int JobID, string lpszDocName, string lpszAppName)
        {
        }

        private void lstInputFiles_Drop(object sender, DragEventArgs e)
        {
            // Only file drops are handled; other dragged data is ignored.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var items = e.Data.GetData(DataFormats.FileDrop) as string[];
                for (int i = 0; i < items.Length; i++)
                {
                    var file = items[i];
                    // Paths already listed are skipped; the match is exact and case-sensitive.
                    if (!m_fileViewModel.Files.Any(a => a.Path.Equals(file)))
                    {
                        // The first rejected file stops the loop. Files before it stay added, and
                        // files after it are not looked at.
                        if (!VerifyFile(file))
                            break;
                        m_fileViewModel.Add(file);
                    }
                }
                // Called even when the loop stopped early, so the mode matches whatever was added.
                SetOperationMode();
            }
        }

        private void lstInputFiles_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The clicked element's DataContext is a list item only when the click lands on one;
            // anywhere else the cast gives null and nothing opens.
            var item = ((FrameworkElement)e.OriginalSource).DataContext as FileViewModelItem;
            if (item != null)
                Process.Start(item.Path);
        }

        public ICommand LicenseCmd
        {
            get
            {
                // Opens the licence dialog whatever the state of the current licence, unlike
                // SignCmd, which opens it only when the licence is missing or expired.
                return new RelayCommand(o => 
                {
                    // the licence request is built from the user's saved details: ask for them first
                    if (!LanvoTix.license.UserInformation.IsFinishToFill())
                        new LanvoTix.license.UserInformation().ShowDialog();
                    var license = new License();
                    license.ShowDialog();
                });
            }
        }

        public ICommand ChooseFolderCmd
        {
            get
            {
                return new RelayCommand(o =>
                {
                    // Cancelling leaves the folder as it was; a chosen folder is saved at once.
                    var fbd = new System.Windows.Forms.FolderBrowserDialog();
                    if (fbd.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    {
                        return;
                    }
                    txtOutputFolder.Text = fbd.SelectedPath;
                    SaveDefaults();
                });
            }
        }
    }
}
