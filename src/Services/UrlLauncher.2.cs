using System;
using Proc = Siemens.Engineering.AddIn.Utilities.Process;
using PInfo = Siemens.Engineering.AddIn.Utilities.ProcessStartInfo;
using Siemens.Engineering.AddIn.Utilities;

namespace MigratorAddIn.Services
{
    /// <summary>
    /// 打开 URL：先用 Process.Start(string)，失败后再用 ProcessStartInfo + UseShellExecute 尝试。
    ///
    /// <para>使用 Siemens.Engineering.AddIn.Utilities.Process 而非 System.Diagnostics。</para>
    ///
    /// <para>失败不抛异常；由调用方负责显示提示。</para>
    /// </summary>
    public static class UrlLauncher
    {
        /// <summary>
        /// 打开 URL。失败返回 false 并给出错误描述（URL 为空、启动失败等），不抛异常。
        /// </summary>
        public static bool TryOpen(string url, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(url))
            {
                error = "链接为空。";
                return false;
            }

            // 路径 1：Process.Start(url) — 交由系统默认处理
            try
            {
                // The first attempt hands the string to the system default handler.
                Proc.Start(url);
                AddInLog.Write("OPENURL Process.Start(url) ok");
                return true;
            }
            catch (Exception ex)
            {
                // The first error is kept so that if the second path also fails, both messages are
                // returned together.
                error = ex.Message;
                AddInLog.Write($"OPENURL Process.Start(url) failed: {ex.Message}");
            }

            // 路径 2：ProcessStartInfo + UseShellExecute 启动（路径 1 失败后尝试）
            try
            {
                // UseShellExecute lets the shell resolve a URL through its registered protocol
                // handler instead of treating it as an executable.
                var info = new PInfo { FileName = url, UseShellExecute = true };
                var p = new Proc { StartInfo = info };
                p.Start();
                AddInLog.Write("OPENURL StartInfo(UseShellExecute) ok");
                return true;
            }
            catch (Exception ex)
            {
                // The combined message reads "first error / second error".
                error = error + " / " + ex.Message;
                AddInLog.Write($"OPENURL StartInfo(UseShellExecute) failed: {ex.Message}");
                return false;
            }
        }
    }
}
