using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using MigratorAddIn.Model;
using MigratorAddIn.Services;

namespace MigratorAddIn.Forms
{
    /// <summary>关于 / 检查更新（异步）。</summary>
    public sealed class AboutForm : Form
    {
        private readonly Label _status;
        private readonly Label _notes;
        private readonly Button _downloadButton;
        private readonly Version _installed;
        private readonly string _tiaLine;
        private readonly string _cloudBaseUrl;
        private string _downloadUrl;

        public AboutForm(string productName, Version installed, string tiaLine, string cloudBaseUrl)
        {
            // A null version falls back to 0.0, so a missing installed version compares older than
            // any published release and the subtitle still prints a version.
            _installed = installed ?? new Version(0, 0);
            _tiaLine = tiaLine;
            _cloudBaseUrl = cloudBaseUrl;

            Text = "关于 / 检查更新";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            TopMost = true;
            Font = new Font("Microsoft YaHei", 9f);

            var title = new Label
            {
                Left = 16,
                Top = 16,
                AutoSize = true,
                Text = productName ?? "博途项目迁移工具",
                Font = new Font("Microsoft YaHei", 12f, FontStyle.Bold)
            };
            Controls.Add(title);

            var subtitle = new Label
            {
                Left = 16,
                Top = 50,
                AutoSize = true,
                ForeColor = Color.FromArgb(90, 90, 90),
                Text = "版本 " + _installed + " · TIA Portal " + _tiaLine
            };
            Controls.Add(subtitle);

            var desc = new Label
            {
                Left = 16,
                Top = 74,
                Width = 432,
                Height = 40,
                ForeColor = Color.FromArgb(90, 90, 90),
                Text = "将 LAD 程序块转换为 SCL，或根据自然语言生成 SCL 程序块。"
            };
            Controls.Add(desc);

            var divider = new Panel
            {
                Left = 16,
                Top = 120,
                Width = 432,
                Height = 1,
                BackColor = Color.FromArgb(210, 210, 210)
            };
            Controls.Add(divider);

            _status = new Label
            {
                Left = 16,
                Top = 132,
                Width = 432,
                Height = 20,
                Text = "正在检查更新..."
            };
            Controls.Add(_status);

            _notes = new Label
            {
                Left = 16,
                Top = 154,
                Width = 432,
                Height = 48,
                ForeColor = Color.FromArgb(90, 90, 90),
                Visible = false
            };
            Controls.Add(_notes);

            _downloadButton = new Button { Left = 16, Top = 232, Width = 88, Height = 30, Text = "下载", Visible = false };
            _downloadButton.Click += (s, e) => Download();
            Controls.Add(_downloadButton);

            var ok = new Button { Left = 364, Top = 232, Width = 84, Height = 30, Text = "关闭", DialogResult = DialogResult.OK };
            Controls.Add(ok);
            AcceptButton = ok;
            CancelButton = ok;
            ClientSize = new Size(464, 278);

            Load += (s, e) => StartCheck();
        }

        /// <summary>
        /// Runs the update check off the UI thread and polls for its end with a WinForms timer, so
        /// the results are applied only on the UI thread without Invoke.
        /// </summary>
        private void StartCheck()
        {
            // These locals are written by the worker and read in the Tick handler only after
            // task.IsCompleted is true, so completion orders the write before the read.
            UpdateInfo info = null;
            Exception error = null;

            Task task = Task.Run(() =>
            {
                try
                {
                    using (var api = new AddInUpdateApi(_cloudBaseUrl, null))
                    {
                        info = api.CheckForUpdate(_tiaLine);
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are captured here rather than left on the task, so nothing goes
                    // unobserved and the Tick handler reports them.
                    error = ex;
                }
            });

            // A 200 ms poll keeps the UI responsive; the timer stops and disposes itself on the
            // first tick that sees the task finished.
            var timer = new Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                if (!task.IsCompleted) return;
                timer.Stop();
                timer.Dispose();
                // The form may have closed while the request was running; touching its labels
                // after disposal would throw.
                if (IsDisposed) return;

                if (error != null)
                {
                    _status.Text = "检查更新失败：" + Unwrap(error).Message;
                    return;
                }
                ShowResult(info);
            };
            timer.Start();
        }

        /// <summary>
        /// A null result means no release exists for this TIA line, which is a different message
        /// from "up to date".
        /// </summary>
        private void ShowResult(UpdateInfo info)
        {
            if (info == null)
            {
                _status.Text = "该 TIA Portal 版本的插件尚未发布，敬请期待。";
                return;
            }
            if (!info.IsNewerThan(_installed))
            {
                _status.Text = "已是最新版本（" + _installed + "）。";
                return;
            }

            _status.Text = "发现新版本 " + info.LatestVersion + "（当前 " + _installed + "）：";
            if (!string.IsNullOrEmpty(info.Notes))
            {
                _notes.Text = info.Notes;
                _notes.Visible = true;
            }
            _downloadUrl = info.DownloadUrl;
            // The download button appears only when the server returned a URL, so Download
            // normally has one.
            _downloadButton.Visible = !string.IsNullOrEmpty(_downloadUrl);
        }

        private void Download()
        {
            if (string.IsNullOrEmpty(_downloadUrl)) return;
            string error;
            // If the browser cannot be launched, the URL is shown in the message box so the user
            // can still copy it by hand.
            if (UrlLauncher.TryOpen(_downloadUrl, out error)) return;

            MessageBox.Show(this,
                "无法在插件中打开浏览器（TIA 插件环境限制）：\r\n" + error + "\r\n\r\n下载地址：\r\n" + _downloadUrl,
                "关于",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Unwraps nested AggregateException layers so the status line shows the underlying cause
        /// rather than the wrapper text.
        /// </summary>
        private static Exception Unwrap(Exception ex)
        {
            while (ex is AggregateException && ex.InnerException != null)
                ex = ex.InnerException;
            return ex;
        }
    }
}
