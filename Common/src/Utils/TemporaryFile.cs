/*
 * Writes bytes to a uniquely named file in the system temp folder and deletes it when the owning
 * object is disposed or finalized. Callers should wrap it in a using block for prompt deletion,
 * with the finalizer as the fallback.
 */
using System;
using System.IO;

namespace Common.Utils
{
    /// <summary>
    /// Class implementing management of file placed in temporary folder. When instance of the class is destroyed, file is removed from
    /// file system. This works similarly to using block.
    /// </summary>
    public sealed class TemporaryFile : IDisposable
    {
        public string Path { get; private set; }

        private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

        private TemporaryFile(string path)
        {
            Path = path;
        }

        /// <summary>
        /// Fallback deletion when Dispose was never called.
        /// </summary>
        ~TemporaryFile()
        {
            Cleanup();
        }

        public void Dispose()
        {
            // Suppressing finalization first keeps the finalizer from deleting again. A repeated
            // Dispose is harmless, since File.Delete on a missing file does not throw.
            GC.SuppressFinalize(this);
            Cleanup();
        }

        public static TemporaryFile CreateTemporaryFile(byte[] content, string suffix = null)
        {
            var tempPath = System.IO.Path.GetTempPath();
            TemporaryFile temporaryFile = null;

            try
            {
                // A new GUID plus the optional suffix, such as ".pdf", makes name clashes very
                // unlikely. When the name already exists, no object is created and the result is
                // null.
                var fileName = String.Format("{0}{1}", Guid.NewGuid().ToString(), suffix ?? "");
                var filePath = System.IO.Path.Combine(tempPath, fileName);
                if (!File.Exists(filePath))
                {
                    temporaryFile = new TemporaryFile(filePath);
                    File.WriteAllBytes(temporaryFile.Path, content);
                }
            }
            catch (Exception exc)
            {
                Log.Error("Failed to create temporary file: {0}", exc.Message);
                // A file that could not be written is removed, and the result is null.
                temporaryFile?.Dispose();
                temporaryFile = null;
            }

            return temporaryFile;
        }

        private void Cleanup()
        {
            try
            {
                if (Path != null)
                {
                    // Errors from deletion are logged, never thrown, so the finalizer cannot crash
                    // the process.
                    File.Delete(Path);
                }
            }
            catch (Exception exc)
            {
                Log.Error(String.Format("Failed to remove temporary file: {0}", Path), exc.Message);
            }
        }
    }
}
