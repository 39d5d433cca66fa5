// Stands in for TIA Portal's Openness API (PLC software): blocks, PLC data types and tag tables are
// XML files in group folders of the device folder, external sources are plain files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Siemens.Engineering.HW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.ExternalSources;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.Types;

namespace Siemens.Engineering.HW.Features
{
    public abstract class Software : EngineeringObject
    {
        internal Software(IEngineeringObject parent, string fullPath) : base(parent, fullPath) { }
    }
}

namespace Siemens.Engineering.SW
{
    /// <summary>The PLC of a device folder, named after the device.</summary>
    public sealed class PlcSoftware : HW.Features.Software
    {
        internal PlcSoftware(DeviceItem parent) : base(parent, parent.FullPath) { }

        public string Name => LeafName;

        public PlcBlockSystemGroup BlockGroup => new PlcBlockSystemGroup(this, Path.Combine(FullPath, "Program blocks"));

        public PlcTypeSystemGroup TypeGroup => new PlcTypeSystemGroup(this, Path.Combine(FullPath, "PLC data types"));

        public PlcTagTableSystemGroup TagTableGroup => new PlcTagTableSystemGroup(this, Path.Combine(FullPath, "PLC tags"));

        public PlcExternalSourceSystemGroup ExternalSourceGroup =>
            new PlcExternalSourceSystemGroup(this, Path.Combine(FullPath, "External source files"));
    }

    /// <summary>XML helpers shared by blocks, types and tag tables.</summary>
    internal static class XmlFile
    {
        /// <summary>Loads the object's file, or throws EngineeringObjectDisposedException when it is gone.</summary>
        public static XDocument Load(EngineeringObject obj)
        {
            obj.CheckExists();
            return XDocument.Load(obj.FullPath, LoadOptions.PreserveWhitespace);
        }

        /// <summary>Document/*/AttributeList of a document, or null.</summary>
        public static XElement Attributes(XDocument doc)
        {
            return doc.Root?.Elements().FirstOrDefault()?.Element("AttributeList");
        }

        /// <summary>AttributeList/Name when given, else the file name without .xml.</summary>
        public static string Name(EngineeringObject obj)
        {
            return (string)Attributes(Load(obj))?.Element("Name") ?? Path.GetFileNameWithoutExtension(obj.FullPath);
        }

        public static void Export(EngineeringObject obj, FileInfo path)
        {
            obj.CheckExists();
            // Copies the stored file as is, overwrites an existing target and ignores the export
            // options. Openness writes the XML itself according to the options, such as
            // ExportOptions.WithDefaults, and refuses to export onto a file that already exists.
            File.Copy(obj.FullPath, path.FullName, true);
        }
    }
}

namespace Siemens.Engineering.SW.Blocks
{
    /// <summary>
    /// This enum has fewer values than the Openness one, which also has DB, for example. A file
    /// naming a language that is missing here makes ProgrammingLanguage throw in Enum.Parse.
    /// </summary>
    public enum ProgrammingLanguage { LAD, FBD, STL, SCL, GRAPH }

    /// <summary>
    /// Only None exists here, while the Openness enum also has flags such as
    /// IgnoreStructuralChanges. Import ignores whatever value it is given.
    /// </summary>
    public enum SWImportOptions { None }

    public abstract class PlcBlockGroup : EngineeringObject
    {
        internal PlcBlockGroup(IEngineeringObject parent, string folder) : base(parent, folder) { }

        public string Name => LeafName;

        public PlcBlockComposition Blocks => new PlcBlockComposition(this);

        public PlcBlockUserGroupComposition Groups => new PlcBlockUserGroupComposition(
            () => Disk.Folders(FullPath).Select(d => new PlcBlockUserGroup(this, d)));
    }

    public sealed class PlcBlockSystemGroup : PlcBlockGroup
    {
        internal PlcBlockSystemGroup(PlcSoftware parent, string folder) : base(parent, folder) { }
    }

    public sealed class PlcBlockUserGroup : PlcBlockGroup
    {
        internal PlcBlockUserGroup(PlcBlockGroup parent, string folder) : base(parent, folder) { }
    }

    public sealed class PlcBlockUserGroupComposition : EngineeringComposition<PlcBlockUserGroup>
    {
        internal PlcBlockUserGroupComposition(Func<IEnumerable<PlcBlockUserGroup>> read) : base(read) { }
    }

    /// <summary>The blocks of one group folder: every *.xml whose element under Document is SW.Blocks.OB/FB/FC.</summary>
    public sealed class PlcBlockComposition : EngineeringComposition<PlcBlock>
    {
        private readonly PlcBlockGroup _group;

        internal PlcBlockComposition(PlcBlockGroup group)
            : base(() => Disk.Files(group.FullPath, "*.xml").Select(f => PlcBlock.Create(group, f)).Where(b => b != null))
        {
            _group = group;
        }

        /// <summary>Copies a block XML into the group as &lt;Name&gt;.xml, replacing a block of that name.</summary>
        public IList<PlcBlock> Import(FileInfo path, ImportOptions importOptions, SWImportOptions swImportOptions)
        {
            var doc = XDocument.Load(path.FullName);
            if (PlcBlock.Kind(doc) == null)
                throw new InvalidOperationException("Not a block document: " + path.FullName);
            string name = (string)XmlFile.Attributes(doc).Element("Name");
            string target = Place(name, importOptions == ImportOptions.Override);
            File.Copy(path.FullName, target, true);
            return new List<PlcBlock> { PlcBlock.Create(_group, target) };
        }

        /// <summary>Removes the group's blocks named <paramref name="name"/> (when allowed) and returns the file for the new one.</summary>
        internal string Place(string name, bool replace)
        {
            foreach (PlcBlock block in this.Where(b => b.Name == name).ToList())
            {
                if (!replace)
                    throw new InvalidOperationException("A block named '" + name + "' already exists.");
                File.Delete(block.FullPath);
            }
            Directory.CreateDirectory(_group.FullPath);
            return Path.Combine(_group.FullPath, name + ".xml");
        }
    }

    /// <summary>A block file. Its properties are read from the file on every access.</summary>
    public abstract class PlcBlock : EngineeringObject
    {
        internal PlcBlock(PlcBlockGroup parent, string file) : base(parent, file) { }

        public string Name
        {
            get { return XmlFile.Name(this); }
            set { Rename(value); }
        }

        public int Number => (int)Attributes().Element("Number");

        public ProgrammingLanguage ProgrammingLanguage =>
            (ProgrammingLanguage)Enum.Parse(typeof(ProgrammingLanguage), (string)Attributes().Element("ProgrammingLanguage"), true);

        /// <summary>Absent means consistent.</summary>
        public bool IsConsistent => (bool?)Attributes().Element("IsConsistent") ?? true;

        public void Export(FileInfo path, ExportOptions exportOptions)
        {
            if (!IsConsistent)
                throw new InvalidOperationException("The block '" + Name + "' is inconsistent and cannot be exported.");
            XmlFile.Export(this, path);
        }

        private XElement Attributes()
        {
            return XmlFile.Attributes(XmlFile.Load(this));
        }

        /// <summary>Rewrites AttributeList/Name and moves the file to &lt;name&gt;.xml.</summary>
        private void Rename(string name)
        {
            var doc = XmlFile.Load(this);
            string target = Path.Combine(Path.GetDirectoryName(FullPath), name + ".xml");
            if (target != FullPath && File.Exists(target))
                throw new InvalidOperationException("A block named '" + name + "' already exists.");
            XmlFile.Attributes(doc).SetElementValue("Name", name);
            doc.Save(target, SaveOptions.DisableFormatting);
            if (target != FullPath)
                File.Delete(FullPath);
            FullPath = target;
        }

        /// <summary>"OB", "FB" or "FC" from the element under Document, else null.</summary>
        internal static string Kind(XDocument doc)
        {
            string element = doc.Root?.Elements().FirstOrDefault()?.Name.LocalName;
            return element == "SW.Blocks.OB" || element == "SW.Blocks.FB" || element == "SW.Blocks.FC" ? element.Substring(10) : null;
        }

        /// <summary>The block of a file, or null when the file is not a block.</summary>
        internal static PlcBlock Create(PlcBlockGroup parent, string file)
        {
            string kind;
            try
            {
                kind = Kind(XDocument.Load(file));
            }
            catch (XmlException)
            {
                return null;
            }
            switch (kind)
            {
                case "OB": return new OB(parent, file);
                case "FB": return new FB(parent, file);
                case "FC": return new FC(parent, file);
                default: return null;
            }
        }
    }

    public sealed class OB : PlcBlock
    {
        internal OB(PlcBlockGroup parent, string file) : base(parent, file) { }
    }

    public sealed class FB : PlcBlock
    {
        internal FB(PlcBlockGroup parent, string file) : base(parent, file) { }
    }

    public sealed class FC : PlcBlock
    {
        internal FC(PlcBlockGroup parent, string file) : base(parent, file) { }
    }
}

namespace Siemens.Engineering.SW.Types
{
    public abstract class PlcTypeGroup : EngineeringObject
    {
        internal PlcTypeGroup(IEngineeringObject parent, string folder) : base(parent, folder) { }

        public string Name => LeafName;

        public EngineeringComposition<PlcType> Types => new EngineeringComposition<PlcType>(
            () => Disk.Files(FullPath, "*.xml").Select(f => new PlcType(this, f)));

        public EngineeringComposition<PlcTypeUserGroup> Groups => new EngineeringComposition<PlcTypeUserGroup>(
            () => Disk.Folders(FullPath).Select(d => new PlcTypeUserGroup(this, d)));
    }

    public sealed class PlcTypeSystemGroup : PlcTypeGroup
    {
        internal PlcTypeSystemGroup(PlcSoftware parent, string folder) : base(parent, folder) { }
    }

    public sealed class PlcTypeUserGroup : PlcTypeGroup
    {
        internal PlcTypeUserGroup(PlcTypeGroup parent, string folder) : base(parent, folder) { }
    }

    public sealed class PlcType : EngineeringObject
    {
        internal PlcType(PlcTypeGroup parent, string file) : base(parent, file) { }

        public string Name => XmlFile.Name(this);

        public void Export(FileInfo path, ExportOptions exportOptions)
        {
            XmlFile.Export(this, path);
        }
    }
}

namespace Siemens.Engineering.SW.Tags
{
    public abstract class PlcTagTableGroup : EngineeringObject
    {
        internal PlcTagTableGroup(IEngineeringObject parent, string folder) : base(parent, folder) { }

        public string Name => LeafName;

        public EngineeringComposition<PlcTagTable> TagTables => new EngineeringComposition<PlcTagTable>(
            () => Disk.Files(FullPath, "*.xml").Select(f => new PlcTagTable(this, f)));

        public EngineeringComposition<PlcTagTableUserGroup> Groups => new EngineeringComposition<PlcTagTableUserGroup>(
            () => Disk.Folders(FullPath).Select(d => new PlcTagTableUserGroup(this, d)));
    }

    public sealed class PlcTagTableSystemGroup : PlcTagTableGroup
    {
        internal PlcTagTableSystemGroup(PlcSoftware parent, string folder) : base(parent, folder) { }
    }

    public sealed class PlcTagTableUserGroup : PlcTagTableGroup
    {
        internal PlcTagTableUserGroup(PlcTagTableGroup parent, string folder) : base(parent, folder) { }
    }

    public sealed class PlcTagTable : EngineeringObject
    {
        internal PlcTagTable(PlcTagTableGroup parent, string file) : base(parent, file) { }

        public string Name => XmlFile.Name(this);

        public void Export(FileInfo path, ExportOptions exportOptions)
        {
            XmlFile.Export(this, path);
        }
    }
}

namespace Siemens.Engineering.SW.ExternalSources
{
    public abstract class PlcExternalSourceGroup : EngineeringObject
    {
        internal PlcExternalSourceGroup(IEngineeringObject parent, string folder) : base(parent, folder) { }

        public PlcExternalSourceComposition ExternalSources => new PlcExternalSourceComposition(this);
    }

    public sealed class PlcExternalSourceSystemGroup : PlcExternalSourceGroup
    {
        internal PlcExternalSourceSystemGroup(PlcSoftware parent, string folder) : base(parent, folder) { }
    }

    public sealed class PlcExternalSourceComposition : EngineeringComposition<PlcExternalSource>
    {
        private readonly PlcExternalSourceGroup _group;

        internal PlcExternalSourceComposition(PlcExternalSourceGroup group)
            : base(() => Disk.Files(group.FullPath, "*").Select(f => new PlcExternalSource(group, f)))
        {
            _group = group;
        }

        public PlcExternalSource Find(string name)
        {
            string file = Path.Combine(_group.FullPath, name);
            return File.Exists(file) ? new PlcExternalSource(_group, file) : null;
        }

        /// <summary>Copies the file into the group folder under <paramref name="name"/>.</summary>
        public PlcExternalSource CreateFromFile(string name, string path)
        {
            string file = Path.Combine(_group.FullPath, name);
            if (File.Exists(file))
                throw new InvalidOperationException("An external source named '" + name + "' already exists.");
            Directory.CreateDirectory(_group.FullPath);
            File.Copy(path, file);
            return new PlcExternalSource(_group, file);
        }
    }

    public sealed class PlcExternalSource : EngineeringObject
    {
        /// <summary>A block header at the start of a line: keyword, then a quoted or plain name.</summary>
        private static readonly Regex s_blockStart = new Regex(
            "^[ \\t]*(FUNCTION_BLOCK|FUNCTION|ORGANIZATION_BLOCK)[ \\t]+(?:\"([^\"\\r\\n]+)\"|([A-Za-z_]\\w*))",
            RegexOptions.Multiline | RegexOptions.IgnoreCase);

        internal PlcExternalSource(PlcExternalSourceGroup parent, string file) : base(parent, file) { }

        public string Name => LeafName;

        public void Delete()
        {
            CheckExists();
            File.Delete(FullPath);
        }

        /// <summary>
        /// Writes one SCL block per FUNCTION_BLOCK / FUNCTION / ORGANIZATION_BLOCK into the PLC's
        /// "Program blocks", numbered after the highest number of its kind; the block keeps its
        /// source text in a Source element.
        /// </summary>
        public void GenerateBlocksFromSource()
        {
            CheckExists();
            string text = File.ReadAllText(FullPath);
            PlcBlockSystemGroup root = ((PlcSoftware)Parent.Parent).BlockGroup;
            // Nothing is compiled. The text is cut at block headers and each piece is stored
            // unchecked as a Source element, so a source with syntax errors still yields blocks.
            // TIA Portal instead compiles the source and throws when it has errors.
            MatchCollection matches = s_blockStart.Matches(text);
            for (int i = 0; i < matches.Count; i++)
            {
                Match m = matches[i];
                string keyword = m.Groups[1].Value.ToUpperInvariant();
                string kind = keyword == "FUNCTION_BLOCK" ? "FB" : keyword == "FUNCTION" ? "FC" : "OB";
                string name = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
                int end = i + 1 < matches.Count ? matches[i + 1].Index : text.Length;
                int number = MaxNumber(root, kind) + 1;
                string target = root.Blocks.Place(name, true);
                new XDocument(
                    new XDeclaration("1.0", "utf-8", null),
                    new XElement("Document",
                        new XElement("SW.Blocks." + kind,
                            new XAttribute("ID", "0"),
                            new XElement("AttributeList",
                                new XElement("Name", name),
                                new XElement("Number", number),
                                new XElement("ProgrammingLanguage", "SCL")),
                            new XElement("Source", text.Substring(m.Index, end - m.Index).Trim()))))
                    .Save(target);
            }
        }

        private static int MaxNumber(PlcBlockGroup group, string kind)
        {
            int max = group.Blocks.Where(b => b.GetType().Name == kind).Select(b => b.Number).DefaultIfEmpty(0).Max();
            return group.Groups.Select(g => MaxNumber(g, kind)).Aggregate(max, Math.Max);
        }
    }
}
