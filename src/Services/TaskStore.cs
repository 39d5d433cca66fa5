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
    /// Persists conversions submitted to the online backend beyond the dialogs they were submitted
    /// from, so a conversion outlives its dialog and is retrievable later: a JSON file at
    /// <c>%APPDATA%\Galvovo\LAD2SCL\tasks.json</c>.
    /// <para/>
    /// A read-modify-write single-file store. Writes are atomic via a sibling temp file + replace, so
    /// a later reader never sees a half-written file.
    /// </summary>
    public sealed class TaskStore
    {
        /// <summary>
        /// This can be null when neither APPDATA nor the temp directory resolves. Save then does
        /// nothing, and Load returns an empty list.
        /// </summary>
        private readonly string _filePath;

        public TaskStore() : this(DefaultPath())
        {
        }

        /// <summary>Store at the given file path; an empty path falls back to the default location.</summary>
        public TaskStore(string filePath)
        {
            _filePath = string.IsNullOrEmpty(filePath) ? DefaultPath() : filePath;
        }

        /// <summary>Default location: <c>%APPDATA%\Galvovo\LAD2SCL\tasks.json</c>; falls back to the OS temp dir if APPDATA isn't resolvable.</summary>
        public static string DefaultPath()
        {
            try
            {
                var root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(Path.Combine(Path.Combine(root, "Galvovo"), "LAD2SCL"), "tasks.json");
            }
            catch
            {
                // The temp-directory fallback uses a flat file name instead of the nested folders.
                try { return Path.Combine(Path.GetTempPath(), "lad2scl-tasks.json"); }
                catch { return null; }
            }
        }

        /// <summary>
        /// Reads all stored tasks, in file order. A missing file or malformed JSON both yield an empty
        /// list — the store is a best-effort record, never something to block TIA Portal on.
        /// </summary>
        public List<TaskRecord> Load()
        {
            return Load(out _);
        }

        /// <summary><paramref name="unreadable"/> is true when the file exists but could not be read.</summary>
        private List<TaskRecord> Load(out bool unreadable)
        {
            var tasks = new List<TaskRecord>();
            unreadable = false;
            try
            {
                // A missing or blank file gives an empty list without any error.
                if (!File.Exists(_filePath)) return tasks;
                var text = File.ReadAllText(_filePath);
                if (string.IsNullOrWhiteSpace(text)) return tasks;
                var root = Json.Parse(text);
                // A root with no "tasks" array is ignored, and so are array items that are not
                // objects.
                var list = GetObject(root, "tasks") as List<object>;
                if (list != null)
                    foreach (var o in list)
                    {
                        var d = o as Dictionary<string, object>;
                        if (d != null) tasks.Add(FromDict(d));
                    }
            }
            catch
            {
                // Any failure throws away the records read so far, rather than returning a partial
                // list.
                unreadable = true;
                return new List<TaskRecord>();
            }
            return tasks;
        }

        /// <summary>
        /// Writes the list atomically: serialize to a sibling temp file (UTF-8, no BOM) and replace the
        /// real one, so a concurrent reader never sees a half-written file. Best effort — an
        /// unwritable location is swallowed rather than surfaced into TIA Portal.
        /// </summary>
        public void Save(IList<TaskRecord> tasks)
        {
            if (string.IsNullOrEmpty(_filePath)) return;
            try
            {
                var dir = Path.GetDirectoryName(_filePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                var list = new List<object>();
                if (tasks != null)
                    foreach (var t in tasks) list.Add(ToDict(t));
                var json = Json.Stringify(new Dictionary<string, object> { { "tasks", list } });

                // The temp file sits next to the target, so the swap stays on one volume. A .tmp
                // file left over from an earlier failed write is overwritten.
                var tmp = _filePath + ".tmp";
                // BOM-free UTF-8.
                File.WriteAllText(tmp, json, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                // File.Replace needs the destination to exist, so the very first write moves the
                // temp file into place instead.
                if (File.Exists(_filePath))
                    File.Replace(tmp, _filePath, null);
                else
                    File.Move(tmp, _filePath);
            }
            catch
            {
                // Best effort: never let a store-write failure surface into TIA Portal.
            }
        }

        /// <summary>Replace a stored task (matched by <see cref="TaskRecord.Id"/>) or append it if new.</summary>
        public void AddOrUpdate(TaskRecord task)
        {
            if (task == null) throw new ArgumentNullException("task");
            // Each call reloads and rewrites the whole file. A file that could not be read is left
            // as it is, so its records are not overwritten; the next call saves the task again.
            var tasks = Load(out bool unreadable);
            if (unreadable) return;
            // Ids are matched ordinally and the first match is replaced. Two null Ids count as
            // equal.
            var index = tasks.FindIndex(t => string.Equals(t.Id, task.Id, StringComparison.Ordinal));
            if (index >= 0) tasks[index] = task;
            else tasks.Add(task);
            Save(tasks);
        }

        // ---- (de)serialization ------------------------------------------------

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
                    { "resultPath", e.ResultPath },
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
                { "entries", entries },
            };
        }

        private static TaskRecord FromDict(Dictionary<string, object> d)
        {
            var t = new TaskRecord
            {
                Id = GetString(d, "id"),
                Kind = GetString(d, "kind") ?? "batch",
                ProjectName = GetString(d, "projectName"),
                ProjectPath = GetString(d, "projectPath"),
                State = GetString(d, "state") ?? "submitted",
            };
            var created = GetString(d, "createdAt");
            DateTime parsed;
            // RoundtripKind keeps the UTC marker on reload. A missing or unparsable value becomes
            // DateTime.MinValue.
            t.CreatedAt = !string.IsNullOrEmpty(created)
                && DateTime.TryParse(created, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out parsed)
                    ? parsed : DateTime.MinValue;

            var list = GetObject(d, "entries") as List<object>;
            if (list != null)
                foreach (var o in list)
                {
                    var e = o as Dictionary<string, object>;
                    if (e == null) continue;
                    t.Entries.Add(new TaskEntry
                    {
                        JobId = GetString(e, "jobId"),
                        BlockName = GetString(e, "blockName"),
                        Imported = GetBool(e, "imported"),
                        Failed = GetBool(e, "failed"),
                        Error = GetString(e, "error"),
                        ResultPath = GetString(e, "resultPath"),
                    });
                }
            return t;
        }

        private static object GetObject(Dictionary<string, object> d, string key)
        {
            return d != null && d.ContainsKey(key) ? d[key] : null;
        }

        private static string GetString(Dictionary<string, object> d, string key)
        {
            return GetObject(d, key) as string;
        }

        private static bool GetBool(Dictionary<string, object> d, string key)
        {
            var value = GetObject(d, key);
            // Only a JSON boolean true counts. A string such as "true" reads as false.
            return value is bool && (bool)value;
        }
    }
}
