/*
 * Gives one temporary file a unique path in the temp folder, writes bytes to it on request, and
 * deletes it on dispose. A failed write returns false, and a failed delete is ignored.
 */
using System;
using System.IO;

namespace NorroBex
{
    /// <summary>
    /// A temporary file with the given extension, deleted on dispose.
    /// </summary>
    internal class CTempFile : IDisposable
    {
        public string FilePath { get; private set; }

        public CTempFile(string extension)
        {
            // The extension is appended as given, so it must include its own dot.
            FilePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
        }

        public bool SetContent(byte[] content)
        {
            try
            {
                File.WriteAllBytes(FilePath, content);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Dispose()
        {
            try
            {
                File.Delete(FilePath);
            }
            catch (Exception)
            {
            }
        }
    }
}
