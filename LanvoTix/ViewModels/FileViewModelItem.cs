/*
 * Describes one listed file: its name and path, a FILE_TYPE_ code set by FileViewModel.Add, and
 * what MainWindow records at each stage, namely the converted PDF path, the conversion, signing
 * and verification results, and the last error text.
 */
namespace LanvoTix.ViewModels
{
    class FileViewModelItem
    {
        public const int FILE_TYPE_PDF = 1;
        public const int FILE_TYPE_WORD = 2;
        public const int FILE_TYPE_EXCEL = 3;
        public const int FILE_TYPE_POWERPOINT = 4;
        public const int FILE_TYPE_IMAGE = 5;
        public const int FILE_TYPE_TXT = 6;
        public const int FILE_TYPE_SGN = 7;
        public string Name { get; set; }

        public string Path { get; set; }

        public int FileType { get; set; }

        public bool IsSelected { get; set; }

        public string ConvertedPath { get; set; }

        public bool IsConvertSuccess { get; set; }
        
        public bool IsSignSuccess { get; set; }

        public bool IsVerifySuccess { get; set; }

        public string ErrText { get; set; }
    }
}
