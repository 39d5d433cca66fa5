using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using MigratorAddIn.Model;
using MigratorAddIn.Util;

namespace MigratorAddIn.Services
{
    /// <summary>
    /// 转换任务的本机持久化存储。记录默认落在
    /// <c>%APPDATA%\Hubwiz\LAD2SCL\tasks.json</c>。
    /// 文件缺失或损坏时按空列表处理，写入失败不抛异常。
    /// </summary>
    public sealed class TaskStore
    {
        private readonly string _filePath;

        /// <summary>默认路径方式：位于 %APPDATA%\Hubwiz\LAD2SCL\tasks.json。</summary>
        public TaskStore() : this(DefaultPath()) { }

        public TaskStore(string filePath)
        {
            // An empty or null path falls back to the default, which may itself be null when no
            // folder can be resolved.
            _filePath = string.IsNullOrEmpty(filePath) ? DefaultPath() : filePath;
        }

        /// <summary>%APPDATA%\Hubwiz\LAD2SCL\tasks.json；取不到时退回临时目录，再失败返回 null。</summary>
        public static string DefaultPath()
        {
            try
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Galvovo", "LAD2SCL", "tasks.json");
            }
            catch
            {
                // 兜底：采用临时目录
                try { return Path.Combine(Path.GetTempPath(), "lad2scl-tasks.json"); }
                catch { return null; }
            }
        }

        /// <summary>加载并返回任务列表；文件缺失或内容损坏时返回空列表（不抛异常）。</summary>
        public List<TaskRecord> Load()
        {
            var list = new List<TaskRecord>();
            try
            {
                // A missing file is the normal first-run case and yields an empty list rather than
                // an error.
                if (!File.Exists(_filePath)) return list;
                var raw = File.ReadAllText(_filePath);
                if (string.IsNullOrWhiteSpace(raw)) return list;

                var root = Json.Parse(raw);
                // Only a top-level "tasks" array is read; any other shape is treated as no tasks.
                var tasks = GetObject(root, "tasks") as System.Collections.Generic.List<object>;
                if (tasks == null) return list;
                foreach (var item in tasks)
                {
                    var dict = item as Dictionary<string, object>;
                    // Array items that are not objects are skipped silently instead of failing the
                    // whole load.
                    if (dict != null) list.Add(FromDict(dict));
                }
            }
            catch
            {
                // Any read or parse failure discards everything read so far and returns a fresh
                // empty list.
                return new List<TaskRecord>();
            }
            return list;
        }

        /// <summary>用原子方式保存（写临时文件再替换）。</summary>
        public void Save(IList<TaskRecord> tasks)
        {
            // With no usable path, saving is a silent no-op, matching the non-throwing contract.
            if (string.IsNullOrEmpty(_filePath)) return;
            try
            {
                var directory = Path.GetDirectoryName(_filePath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

                var listObj = new List<object>();
                if (tasks != null)
                {
                    foreach (var t in tasks) listObj.Add(ToDict(t));
                }
                var root = new Dictionary<string, object> { { "tasks", listObj } };
                var json = Json.Stringify(root);

                // The JSON is written to a sibling temp file first, so a crash mid-write never
                // truncates the real file.
                var tempPath = _filePath + ".tmp";
                // UTF-8 without BOM keeps the file readable by parsers that reject a leading BOM.
                File.WriteAllText(tempPath, json, new UTF8Encoding(false));
                if (File.Exists(_filePath))
                {
                    // File.Replace swaps in the new file in one step, but it requires the
                    // destination to exist, so the first save moves instead.
                    File.Replace(tempPath, _filePath, null);
                }
                else
                {
                    File.Move(tempPath, _filePath);
                }
            }
            catch
            {
                // 落盘失败属非致命异常，不阻断转换主流程
            }
        }

        /// <summary>添加或更新一条任务记录（按 Id 匹配）。</summary>
        public void AddOrUpdate(TaskRecord task)
        {
            if (task == null) throw new ArgumentNullException("task");
            // This reloads and rewrites the whole file on every call; a concurrent writer between
            // Load and Save would lose its change.
            var all = Load();
            // Ids are matched ordinally, so ids differing only in case are separate records.
            var idx = all.FindIndex(t => string.Equals(t.Id, task.Id, StringComparison.Ordinal));
            if (idx >= 0) all[idx] = task; else all.Add(task);
            Save(all);
        }

        // --- 序列化 / 反序列化 ---

        private static Dictionary<string, object> ToDict(TaskRecord t)
        {
            var entries = new List<object>();
            foreach (var e in t.Entries)
            {
                entries.Add(new Dictionary<string, object>
                {
                    { "jobId", e.JobId ?? "" },
                    { "blockName", e.BlockName ?? "" },
                    { "imported", e.Imported },
                    { "failed", e.Failed },
                    { "error", e.Error },
                    { "resultPath", e.ResultPath }
                });
            }

            return new Dictionary<string, object>
            {
                { "id", t.Id ?? "" },
                { "kind", t.Kind ?? "batch" },
                { "createdAt", t.CreatedAt.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture) },
                { "projectName", t.ProjectName },
                { "projectPath", t.ProjectPath },
                { "state", t.State ?? "submitted" },
                { "entries", entries }
            };
        }

        private static TaskRecord FromDict(Dictionary<string, object> d)
        {
            var record = new TaskRecord
            {
                Id = GetString(d, "id"),
                Kind = GetString(d, "kind") ?? "batch",
                ProjectName = GetString(d, "projectName"),
                ProjectPath = GetString(d, "projectPath"),
                State = GetString(d, "state") ?? "submitted"
            };

            var createdAt = GetString(d, "createdAt");
            DateTime parsed;
            // An absent or unparsable time becomes DateTime.MinValue rather than failing the
            // record.
            record.CreatedAt = (!string.IsNullOrEmpty(createdAt)
                && DateTime.TryParse(createdAt, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out parsed))
                ? parsed : DateTime.MinValue;

            var entries = GetObject(d, "entries") as System.Collections.Generic.List<object>;
            if (entries != null)
            {
                foreach (var item in entries)
                {
                    var ed = item as Dictionary<string, object>;
                    if (ed == null) continue;
                    record.Entries.Add(new TaskEntry
                    {
                        JobId = GetString(ed, "jobId"),
                        BlockName = GetString(ed, "blockName"),
                        Imported = GetBool(ed, "imported"),
                        Failed = GetBool(ed, "failed"),
                        Error = GetString(ed, "error"),
                        ResultPath = GetString(ed, "resultPath")
                    });
                }
            }
            return record;
        }

        private static object GetObject(Dictionary<string, object> d, string key)
            => d != null && d.ContainsKey(key) ? d[key] : null;

        private static string GetString(Dictionary<string, object> d, string key)
            => GetObject(d, key) as string;

        private static bool GetBool(Dictionary<string, object> d, string key)
        {
            var v = GetObject(d, key);
            // Only a real JSON boolean counts as true; strings like "true" or numbers read as
            // false.
            return v is bool && (bool) v;
        }
    }
}
