/*
 * Builds a fixed dialog that shows the product name, installed version and TIA Portal line, then
 * asks the cloud service for an update once the form loads. The check runs on a thread-pool task,
 * and a 200 ms WinForms timer polls for it on the UI thread, so labels are only changed there. The
 * outcome drives the status label: an error, no release yet, up to date, or a newer version with
 * optional notes and a download button. The button uses the URL that the result stored.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using MigratorAddIn.Model;
using MigratorAddIn.Services;

namespace MigratorAddIn.Forms
{
    /// <summary>
    /// 「关于 / 检查更新」窗口：显示产品名与版本，打开时在后台检查更新。
    /// </summary>
    public sealed class AboutForm : Form
    {
        private readonly Label _status;
        private readonly Label _notes;
        private readonly Button _downloadButton;
        /// <summary>
        /// Never null, because the constructor substitutes 0.0, so the version text and update
        /// comparisons always have a value.
        /// </summary>
        private readonly System.Version _installed;
        private readonly string _tiaLine;
        private readonly string _cloudBaseUrl;
        /// <summary>
        /// Set only when ShowResult finds a newer version; until then Download returns without
        /// doing anything.
        /// </summary>
        private string _downloadUrl;

        public AboutForm(string productName, System.Version installed, string tiaLine, string cloudBaseUrl)
        {
            // A null installed version becomes 0.0, so any release version that parses counts as
            // newer.
            _installed = installed ?? new System.Version(0, 0);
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

            var version = new Label
            {
                Left = 16,
                Top = 50,
                AutoSize = true,
                ForeColor = Color.FromArgb(90, 90, 90),
                Text = "版本 " + _installed + " · TIA Portal " + _tiaLine
            };
            Controls.Add(version);

            var intro = new Label
            {
                Left = 16,
                Top = 74,
                Width = 432,
                Height = 40,
                ForeColor = Color.FromArgb(90, 90, 90),
                Text = "将 LAD 程序块转换为 SCL，或根据自然语言生成 SCL 程序块。"
            };
            Controls.Add(intro);

            var sep = new Panel { Left = 16, Top = 120, Width = 432, Height = 1, BackColor = Color.FromArgb(210, 210, 210) };
            Controls.Add(sep);

            _status = new Label { Left = 16, Top = 132, Width = 432, Height = 20, Text = "正在检查更新..." };
            Controls.Add(_status);

            _notes = new Label { Left = 16, Top = 154, Width = 432, Height = 48, ForeColor = Color.FromArgb(90, 90, 90), Visible = false };
            Controls.Add(_notes);

            _downloadButton = new Button { Left = 16, Top = 232, Width = 88, Height = 30, Text = "下载", Visible = false };
            // The button stays hidden until ShowResult finds a newer version that has a non-empty
            // download URL.
            _downloadButton.Click += delegate { Download(); };
            Controls.Add(_downloadButton);

            var close = new Button { Left = 364, Top = 232, Width = 84, Height = 30, Text = "关闭", DialogResult = DialogResult.OK };
            Controls.Add(close);
            AcceptButton = close;
            CancelButton = close;

            // The check starts on Load, so constructing the form without showing it never contacts
            // the server.
            Load += delegate { StartCheck(); };

            ClientSize = new Size(464, 278);
        }

        private void StartCheck()
        {
            UpdateInfo info = null;
            Exception error = null;

            // The task writes info and error, which are captured locals; the timer reads them only
            // after task.IsCompleted, so it never sees a half-finished result.
            Task task = Task.Run(delegate
            {
                try
                {
                    // Each check creates its own API client and disposes it when the call returns
                    // or throws.
                    using (AddInUpdateApi api = new AddInUpdateApi(_cloudBaseUrl, null))
                    {
                        info = api.CheckForUpdate(_tiaLine);
                    }
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            });

            // With these usings, Timer resolves to the WinForms timer, whose Tick runs on the UI
            // thread, so the labels can be updated directly.
            var timer = new Timer { Interval = 200 };
            timer.Tick += delegate
            {
                if (!task.IsCompleted) return;
                timer.Stop();
                timer.Dispose();
                // If the user closed the dialog before the check finished, the form is disposed
                // and its labels must not be touched; the timer is already stopped, so it does not
                // tick again.
                if (IsDisposed) return;

                if (error != null)
                {
                    // Unwrap removes AggregateException layers so the message shows the underlying
                    // cause rather than the task wrapper.
                    _status.Text = "检查更新失败：" + Unwrap(error).Message;
                }
                else
                {
                    ShowResult(info);
                }
            };
            timer.Start();
        }

        private void ShowResult(UpdateInfo info)
        {
            // A null result means the server has no release for this TIA Portal line.
            if (info == null)
            {
                _status.Text = "该 TIA Portal 版本的插件尚未发布，敬请期待。";
            }
            else if (!info.IsNewerThan(_installed))
            {
                _status.Text = "已是最新版本（" + _installed + "）。";
            }
            else
            {
                _status.Text = "发现新版本 " + info.LatestVersion + "（当前 " + _installed + "）：";
                if (!string.IsNullOrEmpty(info.Notes))
                {
                    _notes.Text = info.Notes;
                    _notes.Visible = true;
                }
                _downloadUrl = info.DownloadUrl;
                _downloadButton.Visible = !string.IsNullOrEmpty(_downloadUrl);
            }
        }

        private void Download()
        {
            if (string.IsNullOrEmpty(_downloadUrl)) return;
            string reason;
            // If the browser cannot be launched, the message includes the URL so the user can copy
            // it by hand.
            if (!UrlLauncher.TryOpen(_downloadUrl, out reason))
            {
                MessageBox.Show(this,
                    "无法在插件中打开浏览器（TIA 插件环境限制）：\r\n" + reason + "\r\n\r\n下载地址：\r\n" + _downloadUrl,
                    "关于", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private static Exception Unwrap(Exception ex)
        {
            while (ex is AggregateException && ex.InnerException != null) ex = ex.InnerException;
            return ex;
        }
    }
}
