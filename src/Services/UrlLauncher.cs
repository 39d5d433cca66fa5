using System;
using Siemens.Engineering.AddIn.Utilities;

namespace MigratorAddIn.Services
{
    /// <summary>
    /// Open a browser tab on a URL through the TIA Portal add-in <see cref="Process"/> facade.
    /// </summary>
    public static class UrlLauncher
    {
        /// <summary>
        /// Opens <paramref name="url"/> in the user's default browser. On failure — <paramref name="url"/>
        /// is empty, or every strategy threw — sets <paramref name="error"/> to a human-readable
        /// explanation and returns <c>false</c> (never throws).
        /// <para/>
        /// First tries the plain <c>url</c> as the file name, letting the shell pick the default
        /// browser; if that throws, retries with an explicit <c>UseShellExecute</c> start info.
        /// </summary>
        public static bool TryOpen(string url, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(url))
            {
                error = "链接为空。";
                return false;
            }

            try
            {
                // This is the first strategy. Its error message is kept so that a second failure
                // can report both.
                Process.Start(url);
                AddInLog.Write("OPENURL Process.Start(url) ok");
                return true;
            }
            catch (Exception e)
            {
                error = e.Message;
                AddInLog.Write("OPENURL Process.Start(url) failed: " + e.Message);
            }

            try
            {
                var info = new ProcessStartInfo { FileName = url, UseShellExecute = true };
                var p = new Process { StartInfo = info };
                p.Start();
                AddInLog.Write("OPENURL StartInfo(UseShellExecute) ok");
                return true;
            }
            catch (Exception e)
            {
                // Messages are joined as "first / second", so the caller sees why each attempt
                // failed.
                error = error + " / " + e.Message;
                AddInLog.Write("OPENURL StartInfo(UseShellExecute) failed: " + e.Message);
            }
            // This is reached only when both attempts threw, and error then holds both messages.
            return false;
        }
    }
}
