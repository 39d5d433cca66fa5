/*
 * Shows every entry of a batch of migration tasks as one list row, with a status dot and a state
 * text, plus an overall progress bar and a status line. Populate fills the rows and indexes each
 * one by task id plus job id. After that, SetState, SetProgress and SetStatus update the rows in
 * place, and a 400 ms timer makes the dots of Running rows blink. Selecting a row whose entry has
 * a result path enables document opening, which is handed to the DocumentRequested callback
 * together with the owning task's kind. Closing through CloseCompleted leaves Cancelled false,
 * while any other close sets it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using MigratorAddIn.Model;

namespace MigratorAddIn.Forms
{
    /// <summary>
    /// 任务中心窗口：列出本批所有程序块，并显示它们的迁移进度 / 状态。
    /// </summary>
    public sealed class TaskCenterForm : Form
    {
        /// <summary>
        /// These are indexes into _dots, so they must match the order in which the constructor adds
        /// the five dot images.
        /// </summary>
        private const int ImgRunningBright = 0;
        private const int ImgRunningDim = 1;
        private const int ImgQueued = 2;
        private const int ImgDone = 3;
        private const int ImgFailed = 4;

        private readonly ListView _list;
        private readonly ProgressBar _progress;
        private readonly Label _status;
        private readonly Button _openDocButton;
        /// <summary>
        /// Maps Key(taskId, jobId) to its row, so SetState and ApplyPhase can find a row without
        /// scanning the list.
        /// </summary>
        private readonly Dictionary<string, ListViewItem> _rows = new Dictionary<string, ListViewItem>();
        /// <summary>
        /// Remembers the owning task's kind for each entry object, because the row Tag holds only
        /// the entry and DocumentRequested also needs the kind.
        /// </summary>
        private readonly Dictionary<TaskEntry, string> _entryKind = new Dictionary<TaskEntry, string>();
        private readonly ImageList _dots;
        private readonly System.Windows.Forms.Timer _pulse;
        /// <summary>
        /// Keys of the rows currently in Running state; only these rows are repainted by the blink
        /// timer.
        /// </summary>
        private readonly HashSet<string> _running = new HashSet<string>();
        /// <summary>
        /// Blink phase, toggled between 0 and 1 on each tick: 0 selects the bright running dot and
        /// 1 the dim one.
        /// </summary>
        private int _phase;
        /// <summary>
        /// Set once a close is under way; OnFormClosing uses it to tell a completion close from a
        /// user close.
        /// </summary>
        private bool _closing;

        /// <summary>窗口并非因批次完成而关闭（用户关闭）时设置为 true。</summary>
        public volatile bool Cancelled;

        /// <summary>双击（或点「打开文档」）时由插件接管以创建文档。</summary>
        public Func<TaskEntry, string, bool> DocumentRequested;

        public TaskCenterForm()
        {
            Text = "任务中心";
            ClientSize = new Size(600, 360);
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = true;
            MaximizeBox = false;
            ShowInTaskbar = true;
            this.Font = new Font("Microsoft YaHei", 9f);

            // The five images are added in the index order of the Img constants above.
            _dots = new ImageList { ImageSize = new Size(14, 14), ColorDepth = ColorDepth.Depth32Bit };
            _dots.Images.Add(Dot(Color.FromArgb(0x22, 0xc5, 0x5e)));
            _dots.Images.Add(Dot(Color.FromArgb(0x86, 0xef, 0xac)));
            _dots.Images.Add(Dot(Color.FromArgb(0xea, 0xb3, 0x08)));
            _dots.Images.Add(Dot(Color.FromArgb(0x9c, 0xa3, 0xaf)));
            _dots.Images.Add(Dot(Color.FromArgb(0xef, 0x44, 0x44)));

            _list = new ListView
            {
                Left = 12, Top = 12, Width = 576, Height = 252,
                View = View.Details, FullRowSelect = true, GridLines = true,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
                SmallImageList = _dots
            };
            // Column 0 carries only the dot image; SetState writes the state text into sub-item 4,
            // which is the last column here.
            _list.Columns.Add("", 26);
            _list.Columns.Add("类型", 90);
            _list.Columns.Add("任务", 100);
            _list.Columns.Add("程序块", 220);
            _list.Columns.Add("状态", 130);
            _list.SelectedIndexChanged += (s, e) => UpdateDocButton();
            _list.DoubleClick += (s, e) => OpenSelectedDocument();
            Controls.Add(_list);

            _progress = new ProgressBar
            {
                Left = 12, Top = 272, Width = 576, Height = 18, Maximum = 100
            };
            Controls.Add(_progress);

            _status = new Label { Left = 12, Top = 294, Width = 576, Height = 20, Text = "准备中..." };
            Controls.Add(_status);

            var note = new Label
            {
                Left = 12, Top = 316, Width = 372, Height = 34,
                ForeColor = Color.FromArgb(0x78, 0x78, 0x78),
                Text = "提示：关闭本窗口后，TIA 项目树才会刷新并显示已导入的程序块。"
            };
            Controls.Add(note);

            _openDocButton = new Button { Left = 392, Top = 320, Width = 100, Height = 28, Text = "打开文档", Enabled = false };
            _openDocButton.Click += (s, e) => OpenSelectedDocument();
            Controls.Add(_openDocButton);

            var btnClose = new Button { Left = 504, Top = 320, Width = 84, Height = 28, Text = "关闭" };
            btnClose.Click += (s, e) => Close();
            Controls.Add(btnClose);

            // Ticks every 400 ms, so a running dot completes one bright/dim cycle in 800 ms; a
            // WinForms timer ticks on the UI thread, so ApplyPhase can touch the list directly.
            _pulse = new System.Windows.Forms.Timer { Interval = 400 };
            _pulse.Tick += (s, e) => { _phase ^= 1; ApplyPhase(); };
            _pulse.Start();
        }

        /// <summary>
        /// Draws a 14x14 transparent bitmap with a 10-pixel circle inset 2 pixels on each side, so
        /// the dot sits centred.
        /// </summary>
        private static Image Dot(Color color)
        {
            var bmp = new Bitmap(14, 14);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                using (var b = new SolidBrush(color))
                {
                    g.FillEllipse(b, 2, 2, 10, 10);
                }
            }
            return bmp;
        }

        /// <summary>闪烁中的图标（_phase 0＝亮、1＝暗）。</summary>
        private void ApplyPhase()
        {
            // Keys that have no entry in _rows are skipped.
            foreach (var key in _running)
            {
                ListViewItem item;
                if (_rows.TryGetValue(key, out item))
                    item.ImageIndex = _phase == 0 ? ImgRunningBright : ImgRunningDim;
            }
        }

        /// <summary>用待处理任务预填程序块表。</summary>
        public void Populate(IList<TaskRecord> tasks)
        {
            // BeginUpdate/EndUpdate suppress repainting while all rows are rebuilt, and the
            // finally block makes painting resume even if an entry throws.
            _list.BeginUpdate();
            try
            {
                // All four collections are cleared together, so no stale key, running mark or kind
                // survives from a previous batch.
                _list.Items.Clear();
                _rows.Clear();
                _running.Clear();
                _entryKind.Clear();
                foreach (var task in tasks)
                {
                    foreach (var entry in task.Entries)
                    {
                        var row = new ListViewItem("");
                        row.SubItems.Add(KindText(task.Kind));
                        // A task without a creation time (DateTime.MinValue) shows "-"; otherwise
                        // the time is converted to local time and shown as month-day hour:minute.
                        row.SubItems.Add(task.CreatedAt == DateTime.MinValue ? "-" : task.CreatedAt.ToLocalTime().ToString("MM-dd HH:mm"));
                        row.SubItems.Add(entry.BlockName ?? "");
                        row.SubItems.Add(StateText(entry));
                        // Imported takes precedence over Failed, as in StateText, so an entry with
                        // both flags shows as done.
                        row.ImageIndex = entry.Imported ? ImgDone : entry.Failed ? ImgFailed : ImgQueued;
                        row.Tag = entry;
                        // A repeated task/job pair overwrites the earlier mapping, so later
                        // SetState calls reach only the last such row.
                        _rows[Key(task.Id, entry.JobId)] = row;
                        _entryKind[entry] = task.Kind;
                        _list.Items.Add(row);
                    }
                }
            }
            finally
            {
                _list.EndUpdate();
            }
        }

        /// <summary>更新某一程序块的状态文本与结果图标。</summary>
        public void SetState(string taskId, string jobId, string state, BlockStatus status)
        {
            string key = Key(taskId, jobId);
            ListViewItem row;
            // Updates for an unknown task/job pair are ignored.
            if (!_rows.TryGetValue(key, out row)) return;
            row.SubItems[4].Text = state;
            switch (status)
            {
                case BlockStatus.Running:
                    _running.Add(key);
                    // Sets the icon right away from the current phase instead of waiting up to 400
                    // ms for the next tick.
                    row.ImageIndex = _phase == 0 ? ImgRunningBright : ImgRunningDim;
                    break;
                case BlockStatus.Done:    _running.Remove(key); row.ImageIndex = ImgDone; break;
                case BlockStatus.Failed:  _running.Remove(key); row.ImageIndex = ImgFailed; break;
                // Any other status counts as queued and stops blinking.
                default:                 _running.Remove(key); row.ImageIndex = ImgQueued; break;
            }
            // Refreshed because the state change may concern the selected row.
            UpdateDocButton();
        }

        /// <summary>设置底部状态文本。</summary>
        public void SetStatus(string text)
        {
            if (!IsDisposed) _status.Text = text;
        }

        private TaskEntry SelectedEntry()
        {
            return _list.SelectedItems.Count == 0 ? null : _list.SelectedItems[0].Tag as TaskEntry;
        }

        private void UpdateDocButton()
        {
            var entry = SelectedEntry();
            // The button is enabled only when the selected entry already has a result path.
            _openDocButton.Enabled = entry != null && !string.IsNullOrEmpty(entry.ResultPath);
        }

        private void OpenSelectedDocument()
        {
            var entry = SelectedEntry();
            // Checked again here because a double-click reaches this method without going through
            // the button's enabled state.
            if (entry == null || string.IsNullOrEmpty(entry.ResultPath)) return;
            // Copied into a local so that the null check and the call see the same delegate.
            var open = DocumentRequested;
            if (open == null) return;
            string kind;
            // If the entry is missing from _entryKind, kind stays null and is passed on as null;
            // the callback's bool result is not used.
            _entryKind.TryGetValue(entry, out kind);
            open(entry, kind);
        }

        /// <summary>设置整体进度条百分比（0-100）。</summary>
        public void SetProgress(int percent)
        {
            // Clamps the value into the bar's range: with the default minimum, 130 becomes 100 and
            // -5 becomes 0.
            _progress.Value = Math.Max(_progress.Minimum, Math.Min(_progress.Maximum, percent));
        }

        /// <summary>因批次完成而关闭：不视为取消。</summary>
        public void CloseCompleted()
        {
            // Setting _closing before Close is what keeps OnFormClosing from marking the batch as
            // cancelled.
            _closing = true;
            if (!IsDisposed) Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Any close not started by CloseCompleted, such as the close button or the title bar,
            // counts as cancellation; because Cancelled is volatile, a reader on another thread
            // sees this write.
            if (!_closing) Cancelled = true;
            _closing = true;
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Neither the timer nor the image list is held in a components container, so they
                // are released here; stopping the timer first keeps ticks from touching a disposed
                // list.
                try { _pulse.Stop(); _pulse.Dispose(); } catch { }
                try { _dots.Dispose(); } catch { }
            }
            base.Dispose(disposing);
        }

        private static string Key(string taskId, string jobId) { return taskId + "|" + jobId; }

        /// <summary>
        /// Matching ignores case, and any unrecognized kind, including null, falls back to
        /// "LAD转SCL": "TXT2SCL" maps to "文本转SCL", but "foo" does not.
        /// </summary>
        public static string KindText(string kind)
        {
            if (string.Equals(kind, "txt2scl", StringComparison.OrdinalIgnoreCase)) return "文本转SCL";
            if (string.Equals(kind, "txt2lad", StringComparison.OrdinalIgnoreCase)) return "文本转梯形图";
            if (string.Equals(kind, "reverse-docs", StringComparison.OrdinalIgnoreCase)) return "逆向文档";
            if (string.Equals(kind, "block-sim", StringComparison.OrdinalIgnoreCase)) return "程序块仿真";
            if (string.Equals(kind, "tia-context", StringComparison.OrdinalIgnoreCase)) return "知识图谱";
            return "LAD转SCL";
        }

        public static string StateText(TaskEntry entry)
        {
            if (entry == null) return "";
            if (entry.Imported) return "完成";
            // A failed entry with an empty error text reads "失败(错误)".
            if (entry.Failed) return "失败(" + (string.IsNullOrEmpty(entry.Error) ? "错误" : entry.Error) + ")";
            return "排队";
        }
    }
}
