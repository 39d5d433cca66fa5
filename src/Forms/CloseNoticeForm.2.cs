using System;
using System.Drawing;
using System.Windows.Forms;

namespace MigratorAddIn.Forms
{
    /// <summary>
    /// 退出时的轻提示：一段文字 +「不再提示」复选框 +「确定」按钮。
    /// </summary>
    public sealed class CloseNoticeForm : Form
    {
        private readonly CheckBox _suppress;

        /// <summary>用户是否勾选了「不再提示」。</summary>
        public bool Suppress
        {
            get { return _suppress.Checked; }
        }

        public CloseNoticeForm(string message)
        {
            Text = "任务中心";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            TopMost = true;
            Font = new System.Drawing.Font("Microsoft YaHei", 9f);

            var label = new Label
            {
                Left = 12,
                Top = 12,
                AutoSize = true,
                MaximumSize = new Size(356, 0),
                Text = message ?? ""
            };
            Controls.Add(label);

            // The checkbox and button sit below the wrapped text with a 12 px gap, with at least
            // 20 px reserved even for an empty message. Example: text 60 px high gives 12 + 60 +
            // 12 = 84.
            int buttonTop = label.Top + Math.Max(label.GetPreferredSize(new Size(356, 0)).Height, 20) + 12;

            _suppress = new CheckBox
            {
                Left = 12,
                Top = buttonTop,
                Width = 180,
                Height = 22,
                Text = "不再提示"
            };
            Controls.Add(_suppress);

            var ok = new Button { Left = 288, Top = buttonTop - 2, Width = 84, Height = 28, Text = "确定", DialogResult = DialogResult.OK };
            Controls.Add(ok);
            AcceptButton = ok;
            CancelButton = ok;

            // The client height follows the text: the 28 px button plus a 10 px bottom margin
            // below buttonTop.
            ClientSize = new Size(384, buttonTop + 28 + 10);
        }
    }
}
