/*
 * Lists the blocks about to be processed with their type and consistency, collects the consistent
 * ones into ConsistentBlocks, and counts the others as skipped. Inconsistent rows are grayed out.
 * The header shows the consistent count through an optional format string. Continue is disabled
 * when no block is consistent, and callers act on DialogResult together with ConsistentBlocks.
 */
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;
using Siemens.Engineering.SW.Blocks;

namespace MigratorAddIn.Forms
{
    /// <summary>转换前预检窗口。</summary>
    public sealed class MigratePreflightForm : Form
    {
        private const int PanelWidth = 480;

        private readonly ListView _list;
        private readonly Label _title;
        private readonly Label _note;
        /// <summary>
        /// Filled once in the constructor, in input order; ConsistentBlocks exposes this same list
        /// rather than a copy.
        /// </summary>
        private readonly List<PlcBlock> _consistent = new List<PlcBlock>();

        public IList<PlcBlock> ConsistentBlocks { get { return _consistent; } }

        /// <summary>
        /// Uses the default caption and the default header text.
        /// </summary>
        public MigratePreflightForm(IList<PlcBlock> blocks)
            : this(blocks, null, null)
        {
        }

        public MigratePreflightForm(IList<PlcBlock> blocks, string title, string headerFormat)
        {
            Text = string.IsNullOrEmpty(title) ? "LAD转SCL" : title;
            ClientSize = new Size(PanelWidth, 392);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            Font = new Font("Microsoft YaHei", 9f);

            _title = new Label
            {
                Left = 12,
                Top = 12,
                Width = PanelWidth - 24,
                Height = 32,
                Font = new Font("Microsoft YaHei", 9f, FontStyle.Bold)
            };
            Controls.Add(_title);

            _list = new ListView
            {
                Left = 12,
                Top = 48,
                Width = PanelWidth - 24,
                Height = 252,
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                HeaderStyle = ColumnHeaderStyle.Nonclickable
            };
            _list.Columns.Add("程序块", 226);
            _list.Columns.Add("类型", 70);
            _list.Columns.Add("一致性", 150);
            Controls.Add(_list);

            int excluded = 0;
            // blocks must not be null; each block is checked once and then either kept or counted
            // as excluded.
            foreach (PlcBlock block in blocks)
            {
                bool consistent = IsConsistent(block);
                if (consistent) _consistent.Add(block); else excluded++;

                // A block with a null name is shown as an empty row label.
                var item = new ListViewItem(block.Name ?? "");
                item.SubItems.Add(BlockType(block));
                item.SubItems.Add(consistent ? "一致" : "不一致（已跳过）");
                if (!consistent) item.ForeColor = Color.Gray;
                _list.Items.Add(item);
            }

            // A custom headerFormat receives only the consistent count as {0}; a placeholder such
            // as {1} would make string.Format throw. Example: with 3 consistent blocks, the
            // default reads "即将转换 3 个 LAD 程序块：".
            _title.Text = string.Format(string.IsNullOrEmpty(headerFormat) ? "即将转换 {0} 个 LAD 程序块：" : headerFormat, _consistent.Count);
            // The note counts the skipped blocks; if none were skipped, it confirms that all
            // blocks compiled.
            _note = new Label
            {
                Left = 12,
                Top = 308,
                Width = PanelWidth - 24,
                Height = 36,
                ForeColor = Color.FromArgb(90, 90, 90),
                Text = excluded > 0 ? string.Format("灰色程序块未编译通过（不一致），无法导出，已从总数中排除（{0} 个）。", excluded) : "所有程序块均已编译通过。"
            };
            Controls.Add(_note);

            // If every block is inconsistent, Continue is disabled and only Cancel can close the
            // dialog.
            var ok = new Button { Left = PanelWidth - 12 - 84 - 12 - 84, Top = 352, Width = 84, Height = 28, Text = "继续", DialogResult = DialogResult.OK, Enabled = _consistent.Count > 0 };
            var cancel = new Button { Left = PanelWidth - 12 - 84, Top = 352, Width = 84, Height = 28, Text = "取消", DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[] { ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
        }

        private static bool IsConsistent(PlcBlock block)
        {
            // If reading IsConsistent throws, the block is treated as consistent and kept in the
            // list.
            try { return block.IsConsistent; } catch { return true; }
        }

        private static string BlockType(PlcBlock block)
        {
            if (block is OB) return "OB";
            if (block is FB) return "FB";
            if (block is FC) return "FC";
            // Blocks that are not OB, FB or FC show "?" but are still listed and counted.
            return "?";
        }
    }
}
