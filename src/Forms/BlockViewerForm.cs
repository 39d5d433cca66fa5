/*
 * Shows a fixed dialog with a read-only box that holds an uploaded block's link, plus buttons to
 * open it in the browser or copy it. Both actions read the link from the text box, so that box is
 * the only source. When the link cannot be opened, a warning tells the user to copy it instead.
 */
using System.Drawing;
using System.Windows.Forms;
using MigratorAddIn.Services;

namespace MigratorAddIn.Forms
{
    /// <summary>
    /// 在线查看程序块的窗口。链接在默认浏览器中打开（<see cref="UrlLauncher"/>），
    /// 无法打开时提示用户复制链接。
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

            var intro = new Label
            {
                Left = 12,
                Top = 12,
                Width = 440,
                Height = 36,
                Text = "程序块 '" + blockName + "' 已上传，可通过以下链接在线查看：",
                Font = new Font("Microsoft YaHei", 9f)
            };

            // A null URL becomes empty text, so Open and Copy then act on an empty string.
            _urlBox = new TextBox
            {
                Left = 12,
                Top = 52,
                Width = 440,
                Text = url ?? "",
                ReadOnly = true,
                Font = new Font("Consolas", 9f)
            };
            // Preselects the link so it is highlighted and ready for copying.
            _urlBox.SelectAll();

            _openButton = new Button { Left = 252, Top = 96, Width = 95, Height = 30, Text = "打开链接" };
            _openButton.Click += delegate { OpenUrl(); };

            _copyButton = new Button { Left = 357, Top = 96, Width = 95, Height = 30, Text = "复制链接" };
            _copyButton.Click += delegate { CopyUrl(); };

            // Pressing Enter opens the link.
            AcceptButton = _openButton;

            Controls.AddRange(new Control[] { intro, _urlBox, _openButton, _copyButton });
        }

        private void OpenUrl()
        {
            string reason;
            // On success the method returns quietly; the reason text is only used when opening
            // fails.
            if (UrlLauncher.TryOpen(_urlBox.Text, out reason)) return;

            MessageBox.Show(this,
                "无法在插件中打开浏览器（TIA 插件环境限制）：\r\n" + reason + "\r\n\r\n请复制链接后手动打开。",
                "在线查看", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private void CopyUrl()
        {
            try
            {
                // Failures land in the catch and are shown to the user; examples are an empty
                // link, which Clipboard.SetText rejects, or a clipboard held by another process.
                Clipboard.SetText(_urlBox.Text);
                // The label confirms the copy and is never reset while the dialog stays open.
                _copyButton.Text = "已复制";
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(this, "复制失败：" + ex.Message, "在线查看", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
