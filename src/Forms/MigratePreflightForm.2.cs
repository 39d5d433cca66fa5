using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Siemens.Engineering.SW.Blocks;

namespace MigratorAddIn.Forms
{
    /// <summary>
    /// 迁移前编译状态检查：列出工程所有 PLC 程序块及其编译一致性，
    /// 灰色（不一致）的程序块无法导出，默认排除；至少还有一个一致块时才允许继续。
    /// </summary>
    public sealed class MigratePreflightForm : Form
    {
        private readonly ListView _list;
        private readonly Label _title;
        private readonly Label _note;

        /// <summary>通过检查后可迁移的程序块（编译一致的块）。</summary>
        public IList<PlcBlock> ConsistentBlocks
        {
            get { return _consistent; }
        }

        /// <summary>兼容旧调用方（无自定义标题）。</summary>
        public MigratePreflightForm(IList<PlcBlock> blocks) : this(blocks, null, null)
        {
        }

        /// <summary>
        /// Holds only blocks that passed IsConsistent; it is filled in the constructor and exposed
        /// as ConsistentBlocks after the dialog closes.
        /// </summary>
        private readonly List<PlcBlock> _consistent = new List<PlcBlock>();

        public MigratePreflightForm(IList<PlcBlock> blocks, string title, string headerFormat)
        {
            Text = string.IsNullOrEmpty(title) ? "LAD转SCL" : title;
            ClientSize = new Size(480, 392);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            Font = new Font("Microsoft YaHei", 9f);

            _title = new Label { Left = 12, Top = 12, Width = 456, Height = 32, Font = new Font("Microsoft YaHei", 9f, FontStyle.Bold) };
            Controls.Add(_title);

            _list = new ListView
            {
                Left = 12,
                Top = 48,
                Width = 456,
                Height = 252,
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
            };
            _list.Columns.Add("程序块", 226);
            _list.Columns.Add("类型", 70);
            _list.Columns.Add("一致性", 150);
            Controls.Add(_list);

            int inconsistentCount = 0;
            foreach (PlcBlock block in blocks)
            {
                bool consistent = IsConsistent(block);
                // Inconsistent blocks are listed in gray but left out of the count and of
                // ConsistentBlocks.
                if (consistent) _consistent.Add(block); else inconsistentCount++;

                var item = new ListViewItem(block.Name ?? "");
                item.SubItems.Add(BlockType(block));
                item.SubItems.Add(consistent ? "一致" : "不一致（已跳过）");
                if (!consistent) item.ForeColor = Color.Gray;
                _list.Items.Add(item);
            }

            // A custom headerFormat must use {0} for the consistent-block count; other
            // placeholders make string.Format throw.
            _title.Text = string.Format(string.IsNullOrEmpty(headerFormat) ? "即将转换 {0} 个 LAD 程序块：" : headerFormat, _consistent.Count);
            _note = new Label
            {
                Left = 12,
                Top = 308,
                Width = 456,
                Height = 36,
                ForeColor = Color.FromArgb(90, 90, 90),
                Text = inconsistentCount > 0
                    ? string.Format("灰色程序块未编译通过（不一致），无法导出，已从总数中排除（{0} 个）。", inconsistentCount)
                    : "所有程序块均已编译通过。",
            };
            Controls.Add(_note);

            // Continue stays disabled when no block is consistent, so a caller that gets OK always
            // has at least one block.
            var ok = new Button { Left = 288, Top = 352, Width = 84, Height = 28, Text = "继续", DialogResult = DialogResult.OK, Enabled = _consistent.Count > 0 };
            var cancel = new Button { Left = 384, Top = 352, Width = 84, Height = 28, Text = "取消", DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[] { ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
        }

        private static bool IsConsistent(PlcBlock block)
        {
            // If reading IsConsistent throws, the block is treated as consistent, so a failed
            // query never excludes a block.
            try { return block.IsConsistent; } catch { return true; }
        }

        private static string BlockType(PlcBlock block)
        {
            if (block is OB) return "OB";
            if (block is FB) return "FB";
            if (block is FC) return "FC";
            // Block types other than OB, FB and FC show "?" but are still listed and counted.
            return "?";
        }
    }
}
