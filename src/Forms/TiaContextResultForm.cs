/*
 * Shows the result of creating a knowledge graph for one PLC: a bold heading naming the PLC, one
 * caption and read-only text box per result field, then a close button. The constructor lays out
 * the rows top to bottom by advancing _top. _top is set to 44 below the heading before the first
 * AddField, and the button is placed only after the last row.
 */
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using MigratorAddIn.Model;

namespace MigratorAddIn.Forms
{
    /// <summary>
    /// 知识图谱结果窗口：显示 MCP 地址、API Key 与统计数字，各字段均可选中复制。
    /// </summary>
    public sealed class TiaContextResultForm : Form
    {
        /// <summary>
        /// _top is the y position of the next row, and each AddField moves it down 30 pixels.
        /// </summary>
        private int _top;

        public TiaContextResultForm(string plcName, TiaContextResult result)
        {
            Text = "创建知识图谱";
            Width = 520;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            Font = new Font("Microsoft YaHei", 9f);

            var intro = new Label
            {
                Left = 12,
                Top = 12,
                Width = 480,
                Height = 24,
                Text = "PLC '" + plcName + "' 的知识图谱已创建：",
                Font = new Font("Microsoft YaHei", 9f, FontStyle.Bold)
            };
            Controls.Add(intro);
            _top = 44;

            AddField("MCP 地址", result.McpUrl);
            AddField("API Key", result.ApiKey);
            AddField("MCP 路径", result.McpPath);
            AddField("语言", result.Lang);
            // The counts use the invariant culture, so their text does not depend on the machine's
            // regional settings.
            AddField("文件数", result.Files.ToString(CultureInfo.InvariantCulture));
            AddField("节点数", result.Nodes.ToString(CultureInfo.InvariantCulture));
            AddField("边数", result.Edges.ToString(CultureInfo.InvariantCulture));

            // After seven rows _top is 44 + 7 × 30 = 254, so the button sits at 262 and the client
            // height becomes 262 + 30 + 12 = 304.
            var close = new Button { Left = 408, Top = _top + 8, Width = 84, Height = 30, Text = "关闭", DialogResult = DialogResult.OK };
            Controls.Add(close);
            // The same button is both Accept and Cancel, so Enter and Esc both close the dialog
            // with DialogResult.OK.
            AcceptButton = close;
            CancelButton = close;
            ClientSize = new Size(504, close.Bottom + 12);
        }

        /// <summary>One caption and a read-only box whose text can be selected and copied.</summary>
        private void AddField(string caption, string value)
        {
            Controls.Add(new Label { Left = 12, Top = _top + 3, Width = 80, Height = 20, Text = caption + "：" });
            // A null value shows as empty text.
            Controls.Add(new TextBox
            {
                Left = 96,
                Top = _top,
                Width = 396,
                Text = value ?? "",
                ReadOnly = true,
                Font = new Font("Consolas", 9f)
            });
            _top += 30;
        }
    }
}
