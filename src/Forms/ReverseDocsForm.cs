/*
 * Shows a generated Markdown document in a read-only, resizable dialog and lets the user save it,
 * copy it or open it. The constructor lays out the controls at fixed pixel positions with anchors
 * and wires the buttons to SaveAs, CopyDocument and OpenDocument. _savedPath is the shared state:
 * it starts as the caller's path, SaveAs replaces it after a successful write, and OpenDocument
 * only launches a file that exists there. Opening goes through UrlLauncher.TryOpen, and a warning
 * with the launcher's error is shown when that fails.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using MigratorAddIn.Services;

namespace MigratorAddIn.Forms
{
    /// <summary>
    /// 查看 / 保存 / 打开 生成的 Markdown（技术文档或带行号 SCL）—— 用只读多行文本框展示，
    /// 并提供「保存为...」（SaveFileDialog）、「复制」、「打开文档」。
    /// </summary>
    public sealed class ReverseDocsForm : Form
    {
        private readonly string _blockName;
        private readonly string _markdown;
        private readonly string _actionLabel;
        private readonly string _docLabel;
        /// <summary>
        /// Not readonly because SaveAs updates it; a null path or one whose file is missing makes
        /// OpenDocument refuse to launch.
        /// </summary>
        private string _savedPath;

        public ReverseDocsForm(string blockName, string markdown, string savedPath, string actionLabel = "逆向生成程序块文档", string docLabel = "技术文档")
        {
            // Null name and text become empty strings, so the title, label and text box still
            // build; SafeFileName later turns an empty name into "block".
            _blockName = blockName ?? "";
            _markdown = markdown ?? "";
            _savedPath = savedPath;
            // A null or empty label falls back to the default rather than leaving a blank title or
            // caption.
            _actionLabel = string.IsNullOrEmpty(actionLabel) ? "逆向生成程序块文档" : actionLabel;
            _docLabel = string.IsNullOrEmpty(docLabel) ? "技术文档" : docLabel;

            Text = _actionLabel + " - " + _blockName;
            ClientSize = new System.Drawing.Size(760, 560);
            MinimumSize = new System.Drawing.Size(520, 380);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = false;
            ShowInTaskbar = false;
            Font = new System.Drawing.Font("Microsoft YaHei", 9f);

            var label = new Label
            {
                Left = 12,
                Top = 12,
                Width = ClientSize.Width - 24,
                Height = 22,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Font = new System.Drawing.Font("Microsoft YaHei", 10.5f, System.Drawing.FontStyle.Bold),
                Text = "程序块 '" + _blockName + "' 的" + _docLabel + "（Markdown）：",
            };

            // With the 560-pixel client height, the box runs from top 40 to 508 (height 468),
            // leaving room for the 28-pixel buttons at top 520; four-way anchoring keeps that gap
            // when resized.
            var textBox = new TextBox
            {
                Left = 12,
                Top = 40,
                Width = ClientSize.Width - 24,
                Height = ClientSize.Height - 92,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                Multiline = true,
                ReadOnly = true,
                WordWrap = true,
                ScrollBars = ScrollBars.Both,
                Font = new System.Drawing.Font("Consolas", 9.5f),
                Text = _markdown,
            };

            // The four buttons sit 8 pixels apart, ending at 748 and leaving a 12-pixel right
            // margin in the 760-pixel form; bottom-right anchoring moves them together on resize.
            var saveButton = new Button
            {
                Left = 364,
                Top = ClientSize.Height - 40,
                Width = 100,
                Height = 28,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                Text = "保存为..."
            };
            saveButton.Click += (s, e) => SaveAs();

            var copyButton = new Button
            {
                Left = 472,
                Top = ClientSize.Height - 40,
                Width = 80,
                Height = 28,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                Text = "复制"
            };
            copyButton.Click += (s, e) => CopyDocument();

            var openButton = new Button
            {
                Left = 560,
                Top = ClientSize.Height - 40,
                Width = 100,
                Height = 28,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                Text = "打开文档"
            };
            openButton.Click += (s, e) => OpenDocument();

            // Setting DialogResult lets this button close the dialog without a click handler.
            var closeButton = new Button
            {
                Left = 668,
                Top = ClientSize.Height - 40,
                Width = 80,
                Height = 28,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                Text = "关闭",
                DialogResult = DialogResult.Cancel
            };

            // Enter triggers opening the document and Esc closes the dialog.
            AcceptButton = openButton;
            CancelButton = closeButton;

            Controls.AddRange(new Control[] { label, textBox, saveButton, copyButton, openButton, closeButton });
        }

        private void SaveAs()
        {
            using (var dialog = new SaveFileDialog())
            {
                dialog.Title = "保存" + _docLabel;
                dialog.Filter = "Markdown (*.md)|*.md|文本文件 (*.txt)|*.txt|所有文件 (*.*)|*.*";
                // A block named "Main/FB1" suggests "Main_FB1_" plus the document label and ".md",
                // because the slash is an invalid file-name character.
                dialog.FileName = SafeFileName(_blockName) + "_" + _docLabel + ".md";
                dialog.OverwritePrompt = true;

                if (dialog.ShowDialog(this) != DialogResult.OK) return;

                try
                {
                    // UTF-8 is written without a byte-order mark.
                    File.WriteAllText(dialog.FileName, _markdown, new UTF8Encoding(false));
                    // Updated only after the write succeeds, so "open" then targets this newest
                    // copy.
                    _savedPath = dialog.FileName;
                    MessageBox.Show(this, "已保存到：\r\n" + dialog.FileName, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    // On failure the previous _savedPath is kept and the exception message is
                    // shown.
                    MessageBox.Show(this, "保存失败：" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>把文档内容放进剪贴板，便于直接粘贴到别处。</summary>
        private void CopyDocument()
        {
            try
            {
                // Clipboard exceptions are caught and reported instead of escaping the click
                // handler.
                Clipboard.SetText(_markdown);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "复制失败：" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OpenDocument()
        {
            // The existence check also covers a file deleted after saving, not only a path that
            // was never set.
            if (string.IsNullOrEmpty(_savedPath) || !File.Exists(_savedPath))
            {
                MessageBox.Show(this, "文档文件不存在，请先使用“保存为...”保存一份。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string error;
            if (UrlLauncher.TryOpen(_savedPath, out error)) return;

            MessageBox.Show(this,
                "无法在插件中打开文档（TIA 插件环境限制）：\r\n" + error + "\r\n\r\n请使用“保存为...”后手动打开。",
                Text,
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Each character listed by Path.GetInvalidFileNameChars becomes an underscore, the result
        /// is trimmed, and a name that is empty or only whitespace (for example "  ") falls back to
        /// "block".
        /// </summary>
        private static string SafeFileName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "block";

            char[] illegal = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(name.Length);
            foreach (char c in name)
            {
                sb.Append(Array.IndexOf(illegal, c) >= 0 ? '_' : c);
            }
            string result = sb.ToString().Trim();
            return result.Length == 0 ? "block" : result;
        }
    }
}
