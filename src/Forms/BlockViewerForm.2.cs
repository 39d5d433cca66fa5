using System;
using System.Drawing;
using System.Windows.Forms;
using MigratorAddIn.Services;

namespace MigratorAddIn.Forms
{
    /// <summary>
    /// 程序块在线查看：展示链接 + 「打开链接」（调用外部浏览器）。
    /// </summary>
    public sealed class BlockViewerForm : Form
    {
        private readonly TextBox _urlBox;
        private readonly Button _openButton;
        private readonly Button _copyButton;

        public BlockViewerForm(string blockName, string url)
        {
            Text = "在线查看程序块";
            Width = 480;
            Height = 210;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;

            var label = new Label
            {
                Left = 12,
                Top = 12,
                Width = 440,
                Height = 36,
                Text = "程序块 '" + blockName + "' 已上传，可通过以下链接在线查看：",
                Font = new System.Drawing.Font("Microsoft YaHei", 9f)
            };

            _urlBox = new TextBox
            {
                Left = 12,
                Top = 52,
                Width = 440,
                Text = url ?? "",
                ReadOnly = true,
                Font = new System.Drawing.Font("Consolas", 9f)
            };
            // Preselects the whole link so a manual copy takes the full text.
            _urlBox.SelectAll();

            _openButton = new Button { Left = 252, Top = 96, Width = 95, Height = 30, Text = "打开链接" };
            _openButton.Click += (s, e) => OpenUrl();

            _copyButton = new Button { Left = 357, Top = 96, Width = 95, Height = 30, Text = "复制链接" };
            _copyButton.Click += (s, e) => CopyUrl();

            // Enter opens the link; this dialog sets no CancelButton, so Escape does not close it.
            AcceptButton = _openButton;
            Controls.AddRange(new Control[] { label, _urlBox, _openButton, _copyButton });
        }

        private void OpenUrl()
        {
            string error;
            // When launching fails, the message points to the copy button as the fallback.
            if (UrlLauncher.TryOpen(_urlBox.Text, out error)) return;

            MessageBox.Show(this,
                "无法在插件中打开浏览器（TIA 插件环境限制）：\r\n" + error + "\r\n\r\n请复制链接后手动打开。",
                "在线查看",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }

        private void CopyUrl()
        {
            try
            {
                // Clipboard access can throw when another process holds the clipboard, hence the
                // catch.
                Clipboard.SetText(_urlBox.Text);
                // The button caption stays "已复制" for the rest of the dialog's life; nothing resets
                // it.
                _copyButton.Text = "已复制";
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "复制失败：" + ex.Message, "在线查看", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
