using System;
using System.IO;
using System.Text;

namespace MigratorAddIn.Services
{
    /// <summary>
    /// Tiny append-only diagnostic log. Best-effort: never throws into TIA. It lands at
    /// %APPDATA%\Galvovo\LAD2SCL\addin.log; when APPDATA can't be resolved it falls back
    /// to %TEMP%.
    /// </summary>
    public static class AddInLog
    {
        private static readonly object Gate = new object();

        /// <summary>Absolute log file path, or null when no writable directory could be resolved.</summary>
        private static string s_path;

        private static bool s_ready;

        /// <summary>Appends one timestamped line. Never throws (best-effort diagnostics).</summary>
        public static void Write(string message)
        {
            try
            {
                // The flag is set after ResolvePath runs, so another thread never sees it set while
                // the path is still null. If that yields null, logging stays off from then on.
                if (!s_ready)
                {
                    s_path = ResolvePath();
                    s_ready = true;
                }

                if (string.IsNullOrEmpty(s_path))
                {
                    return;
                }

                // The timestamp is local time to the millisecond.
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + ' ' + message +
                              Environment.NewLine;
                lock (Gate)
                {
                    string dir = Path.GetDirectoryName(s_path);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        // The directory is re-created on every write, so logging recovers if the
                        // folder is deleted while the host is running.
                        Directory.CreateDirectory(dir);
                    }

                    // Appends are serialized under Gate, so lines from concurrent callers do not
                    // interleave within the process.
                    File.AppendAllText(s_path, line, new UTF8Encoding(false));
                }
            }
            catch
            {
                // Swallow: logging must never break the host process.
            }
        }

        /// <summary>Resolves the log path: APPDATA first, then TEMP.</summary>
        private static string ResolvePath()
        {
            try
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                if (!string.IsNullOrEmpty(appData))
                {
                    return Path.Combine(appData, "Galvovo", "LAD2SCL", "addin.log");
                }
            }
            catch
            {
                // fall through
            }

            try
            {
                return Path.Combine(Path.GetTempPath(), "lad2scl-addin.log");
            }
            catch
            {
                return null;
            }
        }
    }
}
