/*
 * Walks a PLC's block, data type and tag table folders depth first and turns each exported object
 * into a pair of entry name and XML text. Each of the three group walkers recurses into user
 * sub-groups, building a slash-separated path under its fixed root name, and hands every object to
 * ExportOne. ExportOne exports the object through a temporary file, reads the text back and
 * deletes the file. Enumeration and export failures are logged through the supplied callback and
 * skipped, so Export returns whatever succeeded. Entry names are kept unique within one Export
 * call by the case-insensitive _used set, which Export clears first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Siemens.Engineering;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.Types;

namespace MigratorAddIn.Services
{
    /// <summary>
    /// Exports the project's own PLC blocks, data types, and tag tables to XML for tia-context.
    /// Best effort: one object failing to export is logged and skipped — the conversion itself must
    /// not fail just because context export did not fully succeed.
    /// Each object is exported to a temp file and its text is added to the entry list.
    /// </summary>
    public sealed class TiaContextExporter
    {
        /// <summary>
        /// Root names that start the entry paths of the three object kinds; sub-group names are
        /// appended below them.
        /// </summary>
        private const string BlockRoot = "程序块";
        private const string TypeRoot = "PLC 数据类型";
        private const string TagRoot = "PLC 变量";

        private readonly Action<string> _log;
        /// <summary>
        /// Names already handed out in the current Export call, compared ignoring case, so names
        /// that differ only in case still get distinct entries.
        /// </summary>
        private readonly HashSet<string> _used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public TiaContextExporter(Action<string> log)
        {
            // A null logger becomes a no-op, so logging calls need no null checks.
            _log = log ?? delegate { };
        }

        public IList<KeyValuePair<string, string>> Export(PlcSoftware plc)
        {
            var entries = new List<KeyValuePair<string, string>>();
            if (plc == null) return entries;
            // Cleared on each call, so names from a previous export do not force suffixes on this
            // one.
            _used.Clear();
            // Blocks come first, then types, then tag tables, so entries are returned in that
            // order, each kind depth first.
            ExportBlockGroup(plc.BlockGroup, BlockRoot, entries);
            ExportTypeGroup(plc.TypeGroup, TypeRoot, entries);
            ExportTagTableGroup(plc.TagTableGroup, TagRoot, entries);
            return entries;
        }

        private void ExportBlockGroup(PlcBlockGroup group, string path, IList<KeyValuePair<string, string>> entries)
        {
            if (group == null) return;
            // Objects and sub-groups are read in separate try blocks, so a failure to enumerate a
            // group's blocks still lets its sub-groups be visited.
            try
            {
                foreach (PlcBlock block in group.Blocks)
                    ExportOne(block, block.Name, path, entries);
            }
            catch (Exception e)
            {
                _log("tia-context: cannot read block group '" + path + "': " + e.Message);
            }
            try
            {
                foreach (PlcBlockUserGroup sub in group.Groups)
                    ExportBlockGroup(sub, ChildPath(path, sub.Name), entries);
            }
            catch (Exception e)
            {
                _log("tia-context: cannot read sub-groups of '" + path + "': " + e.Message);
            }
        }

        private void ExportTypeGroup(PlcTypeGroup group, string path, IList<KeyValuePair<string, string>> entries)
        {
            if (group == null) return;
            try
            {
                foreach (PlcType type in group.Types)
                    ExportOne(type, type.Name, path, entries);
            }
            catch (Exception e)
            {
                _log("tia-context: cannot read type group '" + path + "': " + e.Message);
            }
            try
            {
                foreach (PlcTypeUserGroup sub in group.Groups)
                    ExportTypeGroup(sub, ChildPath(path, sub.Name), entries);
            }
            catch (Exception e)
            {
                _log("tia-context: cannot read sub-groups of '" + path + "': " + e.Message);
            }
        }

        private void ExportTagTableGroup(PlcTagTableGroup group, string path, IList<KeyValuePair<string, string>> entries)
        {
            if (group == null) return;
            try
            {
                foreach (PlcTagTable table in group.TagTables)
                    ExportOne(table, table.Name, path, entries);
            }
            catch (Exception e)
            {
                _log("tia-context: cannot read tag table group '" + path + "': " + e.Message);
            }
            try
            {
                foreach (PlcTagTableUserGroup sub in group.Groups)
                    ExportTagTableGroup(sub, ChildPath(path, sub.Name), entries);
            }
            catch (Exception e)
            {
                _log("tia-context: cannot read sub-groups of '" + path + "': " + e.Message);
            }
        }

        /// <summary>Export one object to a temp XML file and add its text under a unique entry name; a failure is logged and skipped, never propagated.</summary>
        private void ExportOne(object obj, string name, string directory, IList<KeyValuePair<string, string>> entries)
        {
            if (obj == null) return;
            // The name is reserved before exporting, so a failed export still uses it up, and a
            // later object with the same path gets a suffix.
            var entryName = UniqueName(ChildPath(directory, name));
            // A fresh GUID file name per object keeps repeated or concurrent exports from sharing
            // a temp file.
            var temp = Path.Combine(Path.GetTempPath(), "tiactx_" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                ExportObject(obj, temp);
                // The entry is added only after the export and the read both succeed, so a failure
                // adds nothing.
                entries.Add(new KeyValuePair<string, string>(entryName, File.ReadAllText(temp)));
            }
            catch (Exception e)
            {
                _log("tia-context: skipped '" + entryName + "': " + e.Message);
            }
            finally
            {
                // The temp file is removed on success and failure alike; a failed delete is
                // ignored.
                try { if (File.Exists(temp)) File.Delete(temp); }
                catch { }
            }
        }

        /// <summary>
        /// Dispatches on the runtime type to the matching Export call; any other object throws,
        /// which ExportOne turns into a logged skip.
        /// </summary>
        private static void ExportObject(object obj, string path)
        {
            var file = new FileInfo(path);
            var block = obj as PlcBlock;
            if (block != null) { block.Export(file, ExportOptions.WithDefaults); return; }
            var type = obj as PlcType;
            if (type != null) { type.Export(file, ExportOptions.WithDefaults); return; }
            var table = obj as PlcTagTable;
            if (table != null) { table.Export(file, ExportOptions.WithDefaults); return; }
            throw new InvalidOperationException("unsupported export object: " + obj.GetType().Name);
        }

        /// <summary>First use of a name passes through; a later duplicate gets a _2, _3, ... suffix.</summary>
        private string UniqueName(string entryName)
        {
            // E.g. with "A/B" taken, the next "A/B" becomes "A/B_2" and a third becomes "A/B_3"; a
            // suffixed name that is already taken is passed over.
            if (_used.Add(entryName)) return entryName;
            for (var n = 2; ; n++)
            {
                var candidate = entryName + "_" + n;
                if (_used.Add(candidate)) return candidate;
            }
        }

        private static string ChildPath(string parent, string name)
        {
            // An empty name adds no segment, so the object takes the parent path: ("A", "") gives
            // "A", while ("A", "B") gives "A/B".
            return string.IsNullOrEmpty(name) ? parent : parent + "/" + name;
        }
    }
}
