/*
 * Holds the ordered list of files chosen for signing or verification and sorts each added path by
 * its extension into a FileViewModelItem type. Files is an ObservableCollection, so bound views
 * and MainWindow's CollectionChanged handler see every addition and removal.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using LanvoTix.Commands;
using System.Windows;

namespace LanvoTix.ViewModels
{
    class FileViewModel
    {
        public ObservableCollection<FileViewModelItem> Files { get; private set; }

        public FileItemDeleteCommand FileItemDeleteCmd { get; set; }

        public FileViewModel()
        {
            Files = new ObservableCollection<FileViewModelItem>();
            // The delete command is built with a reference to this view model.
            FileItemDeleteCmd = new FileItemDeleteCommand(this);
        }

        public void Add(string file)
        {
            var newItem = new FileViewModelItem { Name = System.IO.Path.GetFileName(file), Path = file };
            // The extension is lowercased first, so A.PDF counts as a PDF. Nothing here checks for
            // a path already listed.
            switch (System.IO.Path.GetExtension(file).ToLower())
            {
                case ".pdf":
                    newItem.FileType = FileViewModelItem.FILE_TYPE_PDF;
                    break;
                case ".xls":
                case ".xlsx":
                    newItem.FileType = FileViewModelItem.FILE_TYPE_EXCEL;
                    break;
                case ".doc":
                case ".docx":
                    newItem.FileType = FileViewModelItem.FILE_TYPE_WORD;
                    break;
                case ".png":
                case ".jpeg":
                case ".jpg":
                case ".gif":
                case ".tif":
                case ".tiff":
                    newItem.FileType = FileViewModelItem.FILE_TYPE_IMAGE;
                    break;
                case ".ppt":
                case ".pptx":
                    newItem.FileType = FileViewModelItem.FILE_TYPE_POWERPOINT;
                    break;
                case ".txt":
                    newItem.FileType = FileViewModelItem.FILE_TYPE_TXT;
                    break;
                case ".sgn":
                case ".sign":
                    newItem.FileType = FileViewModelItem.FILE_TYPE_SGN;
                    break;
                default:
                    // An unknown extension, such as notes.rtf, gets type 0 and is not added, with
                    // no message.
                    newItem.FileType = 0;
                    break;
            }
            if (newItem.FileType != 0)
            {
                Files.Add(newItem);
            }
        }
    }
}
