/*
 * Shows a message with a "do not show again" checkbox and an OK button, and sizes the dialog to
 * the height of the wrapped message; callers read Suppress after the dialog closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MigratorAddIn.Forms
{
    /// <summary>关闭提示窗口，可勾选「不再提示」。</summary>
    public sealed class CloseNoticeForm : Form
    {
        private const int PanelWidth = 384;

        private readonly CheckBox _suppress;

        /// <summary>
        /// Reports the checkbox state however the dialog was closed.
        /// </summary>
        public bool Suppress { get { return _suppress.Checked; } }

        public CloseNoticeForm(string message)
        {
            Text = "任务中心";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            TopMost = true;
            Font = new Font("Microsoft YaHei", 9f);

            var label = new Label { Left = 12, Top = 12, AutoSize = true, MaximumSize = new Size(PanelWidth - 28, 0), Text = message ?? "" };
            Controls.Add(label);

            // Places the checkbox below the wrapped text, using at least 20 px for it. Example: a
            // preferred height of 15 gives y = 12 + 20 + 12 = 44, and the client height becomes 44
            // + 28 + 10 = 82.
            int y = label.Top + Math.Max(label.GetPreferredSize(new Size(PanelWidth - 28, 0)).Height, 20) + 12;
            _suppress = new CheckBox { Left = 12, Top = y, Width = 180, Height = 22, Text = "不再提示" };
            Controls.Add(_suppress);

            // The same button is both Accept and Cancel, so Enter and Esc both close the dialog
            // with OK.
            var ok = new Button { Left = PanelWidth - 12 - 84, Top = y - 2, Width = 84, Height = 28, Text = "确定", DialogResult = DialogResult.OK };
            Controls.Add(ok);
            AcceptButton = ok;
            CancelButton = ok;

            ClientSize = new Size(PanelWidth, y + 28 + 10);
        }
    }
}
