/*
 * Modal input dialog that collects a free-text requirement and an optional block name. The
 * three-argument constructor lets it be reused under other titles and hints. Clicking the generate
 * button, or pressing Ctrl+Enter in the requirement box, accepts only when the trimmed requirement
 * is non-empty. Cancel and Esc close the dialog with DialogResult.Cancel and skip that check.
 * After a DialogResult of OK, the caller reads RequirementText and BlockName, both trimmed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MigratorAddIn.Forms
{
    /// <summary>
    /// 文本需求输入窗口：让用户用自然语言描述要生成的 SCL 程序块。
    /// </summary>
    public sealed class Txt2SclForm : Form
    {
        private static readonly Color Accent = Color.FromArgb(0, 114, 198);
        private static readonly Color Hint = Color.FromArgb(120, 120, 120);

        private const string DefaultTitle = "文本转SCL";
        private const string DefaultHeader = "用自然语言描述要生成的 SCL 程序块";
        private const string DefaultHint = "示例：实现一个带启停、故障复位和过载保护的电机控制块，含运行指示。";

        private readonly TextBox _requirementBox;
        private readonly TextBox _blockNameBox;
        private readonly Label _counter;

        /// <summary>用户输入的需求描述（已去除首尾空白）。</summary>
        public string RequirementText { get { return _requirementBox.Text.Trim(); } }

        /// <summary>用户输入的块名称（已去除首尾空白，可能为空串）。</summary>
        public string BlockName { get { return _blockNameBox.Text.Trim(); } }

        /// <summary>
        /// Delegates to the main constructor with the text-to-SCL defaults.
        /// </summary>
        public Txt2SclForm() : this(DefaultTitle, DefaultHeader, DefaultHint) { }

        /// <summary>按指定标题/提示语构造（文本转SCL / 文本转梯形图共用）。</summary>
        public Txt2SclForm(string title, string headerText, string hintText)
        {
            // Null or empty arguments fall back to the defaults, so a caller can override only the
            // header by passing null for the other two.
            Text = string.IsNullOrEmpty(title) ? DefaultTitle : title;
            string header = string.IsNullOrEmpty(headerText) ? DefaultHeader : headerText;
            string hint = string.IsNullOrEmpty(hintText) ? DefaultHint : hintText;
            // Must be set before the controls below, whose widths are derived from
            // ClientSize.Width; their anchors then keep them stretched when the window is resized.
            ClientSize = new Size(580, 480);
            MinimumSize = new Size(460, 380);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = false;
            ShowInTaskbar = false;
            Font = new Font("Microsoft YaHei", 9f);

            // With the 580-pixel client width this label spans 548 pixels, which leaves 16-pixel
            // margins on both sides.
            var lbl = new Label
            {
                Left = 16, Top = 14, Width = ClientSize.Width - 32, Height = 22,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Text = header,
                Font = new Font("Microsoft YaHei", 10.5f, FontStyle.Bold),
            };

            // AcceptsReturn lets a plain Enter insert a newline here instead of triggering
            // AcceptButton, which is why submitting from this box needs Ctrl+Enter.
            _requirementBox = new TextBox
            {
                Left = 16, Top = 42, Width = ClientSize.Width - 32, Height = 300,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                AcceptsReturn = true,
                WordWrap = true,
                Font = new Font("Microsoft YaHei", 10f),
            };
            _requirementBox.TextChanged += (s, e) => UpdateCounter();
            _requirementBox.KeyDown += OnRequirementKeyDown;

            _counter = new Label
            {
                Left = 16, Top = 352, Width = 120, Height = 18,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
                ForeColor = Hint,
                Text = "0 字",
            };

            var hintLbl = new Label
            {
                Left = 150, Top = 348, Width = ClientSize.Width - 166, Height = 40,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                ForeColor = Hint,
                Text = hint,
            };

            var blockLbl = new Label
            {
                Left = 16, Top = 400, Width = 96, Height = 20,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
                Text = "块名称（可选）",
            };

            _blockNameBox = new TextBox
            {
                Left = 116, Top = 396, Width = ClientSize.Width - 132, Height = 23,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            };

            // This button has no DialogResult of its own, so both a click and the AcceptButton
            // route go through the validation in OnOkClicked.
            var btnOk = new Button
            {
                Left = 380, Top = 432, Width = 90, Height = 32,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                Text = "生成",
                FlatStyle = FlatStyle.Flat,
                BackColor = Accent, ForeColor = Color.White,
            };
            btnOk.FlatAppearance.BorderSize = 0;
            btnOk.Click += OnOkClicked;

            // DialogResult.Cancel closes the dialog directly, and as the CancelButton it also
            // answers Esc.
            var btnCancel = new Button
            {
                Left = 476, Top = 432, Width = 88, Height = 32,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                Text = "取消",
                DialogResult = DialogResult.Cancel,
            };

            AcceptButton = btnOk;
            CancelButton = btnCancel;

            Controls.AddRange(new Control[] { lbl, _requirementBox, _counter, hintLbl, blockLbl, _blockNameBox, btnOk, btnCancel });
            // Called once so the counter matches the box's initial empty text.
            UpdateCounter();
        }

        private void UpdateCounter()
        {
            // Counts the raw text, including spaces and line breaks, unlike the trimmed
            // RequirementText: "  ab\r\n" shows 6 字 while RequirementText is "ab".
            _counter.Text = _requirementBox.Text.Length + " 字";
        }

        private void OnRequirementKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+Enter 快捷提交（单纯回车在需求输入框内换行）。
            if (e.Control && (e.KeyCode == Keys.Return || e.KeyCode == Keys.Enter))
            {
                // Suppressing the key press stops the Enter from also inserting a newline into the
                // box.
                e.SuppressKeyPress = true;
                e.Handled = true;
                OnOkClicked(sender, EventArgs.Empty);
            }
        }

        private void OnOkClicked(object sender, EventArgs e)
        {
            // Input made only of whitespace trims to an empty string and is rejected here.
            if (string.IsNullOrEmpty(RequirementText))
            {
                MessageBox.Show(this, "请输入程序块需求描述。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _requirementBox.Focus();
                return;
            }
            // The caller checks for a DialogResult of OK, and Close also ends the form when it is
            // shown modelessly.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
