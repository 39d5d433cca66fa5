// Stands in for TIA Portal's Openness API (portal, project, hardware): a project is a folder on disk,
// each sub-folder a device. Objects read the disk whenever they are asked.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.SW;

namespace Siemens.Engineering
{
    public interface IEngineeringObject
    {
        IEngineeringObject Parent { get; }
    }

    /// <summary>
    /// Base of the stand-in's objects: each is a file or folder. Two objects of the same type on the
    /// same path are equal, however they were reached.
    /// </summary>
    public abstract class EngineeringObject : IEngineeringObject
    {
        internal EngineeringObject(IEngineeringObject parent, string fullPath)
        {
            Parent = parent;
            FullPath = System.IO.Path.GetFullPath(fullPath).TrimEnd(System.IO.Path.DirectorySeparatorChar);
        }

        public IEngineeringObject Parent { get; }

        internal string FullPath { get; set; }

        internal string LeafName => System.IO.Path.GetFileName(FullPath);

        public override bool Equals(object obj)
        {
            return obj != null && obj.GetType() == GetType() && ((EngineeringObject)obj).FullPath == FullPath;
        }

        public override int GetHashCode()
        {
            return GetType().GetHashCode() ^ FullPath.GetHashCode();
        }

        /// <summary>Throws when the object's file or folder is gone.</summary>
        internal void CheckExists()
        {
            if (!File.Exists(FullPath) && !Directory.Exists(FullPath))
                throw new EngineeringObjectDisposedException("The engineering object was deleted: " + FullPath);
        }
    }

    /// <summary>A collection that lists the disk again on every enumeration.</summary>
    public class EngineeringComposition<T> : IEnumerable<T>
    {
        private readonly Func<IEnumerable<T>> _read;

        internal EngineeringComposition(Func<IEnumerable<T>> read)
        {
            _read = read;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _read().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>Sub-folders and files of a folder in ordinal order; none when the folder is missing.</summary>
    internal static class Disk
    {
        public static IEnumerable<string> Folders(string dir)
        {
            return Directory.Exists(dir) ? Directory.GetDirectories(dir).OrderBy(d => d, StringComparer.Ordinal) : Enumerable.Empty<string>();
        }

        public static IEnumerable<string> Files(string dir, string pattern)
        {
            return Directory.Exists(dir) ? Directory.GetFiles(dir, pattern).OrderBy(f => f, StringComparer.Ordinal) : Enumerable.Empty<string>();
        }
    }

    public class EngineeringObjectDisposedException : Exception
    {
        public EngineeringObjectDisposedException(string message) : base(message) { }
    }

    public enum ExportOptions { None, WithDefaults }

    public enum ImportOptions { None, Override }

    public sealed class TiaPortal : IDisposable
    {
        public ProjectComposition Projects { get; } = new ProjectComposition();

        public void Dispose()
        {
            Projects.Close();
        }
    }

    public sealed class ProjectComposition : IEnumerable<Project>
    {
        private readonly List<Project> _projects = new List<Project>();

        internal ProjectComposition() { }

        public int Count => _projects.Count;

        public Project this[int index] => _projects[index];

        /// <summary>Host side: opens a project folder and adds it to the open projects.</summary>
        public Project Open(DirectoryInfo projectFolder)
        {
            if (!projectFolder.Exists)
                throw new DirectoryNotFoundException("Project folder not found: " + projectFolder.FullName);
            var project = new Project(projectFolder.FullName);
            _projects.Add(project);
            return project;
        }

        internal void Close()
        {
            _projects.Clear();
        }

        public IEnumerator<Project> GetEnumerator()
        {
            return _projects.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed class Project : EngineeringObject
    {
        internal Project(string folder) : base(null, folder) { }

        public string Name => LeafName;

        public DirectoryInfo Path => new DirectoryInfo(FullPath);

        public DeviceComposition Devices => new DeviceComposition(
            () => Disk.Folders(FullPath).Select(d => new Device(this, d)));

        /// <summary>The editing culture comes from EditingLanguage.txt in the project folder.</summary>
        public LanguageSettings LanguageSettings
        {
            get
            {
                string file = System.IO.Path.Combine(FullPath, "EditingLanguage.txt");
                string name = File.Exists(file) ? File.ReadAllText(file).Trim() : "";
                return new LanguageSettings(name.Length == 0 ? null : new Language(new CultureInfo(name)));
            }
        }
    }

    public sealed class LanguageSettings
    {
        internal LanguageSettings(Language editingLanguage)
        {
            EditingLanguage = editingLanguage;
        }

        public Language EditingLanguage { get; }
    }

    public sealed class Language
    {
        internal Language(CultureInfo culture)
        {
            Culture = culture;
        }

        public CultureInfo Culture { get; }
    }
}

namespace Siemens.Engineering.HW
{
    public sealed class DeviceComposition : EngineeringComposition<Device>
    {
        internal DeviceComposition(Func<IEnumerable<Device>> read) : base(read) { }
    }

    public sealed class DeviceItemComposition : EngineeringComposition<DeviceItem>
    {
        internal DeviceItemComposition(Func<IEnumerable<DeviceItem>> read) : base(read) { }
    }

    public sealed class Device : EngineeringObject
    {
        internal Device(Project parent, string folder) : base(parent, folder) { }

        public string Name => LeafName;

        /// <summary>Every device has a single item named like the device.</summary>
        public DeviceItemComposition DeviceItems => new DeviceItemComposition(
            () => new[] { new DeviceItem(this, FullPath) });
    }

    public sealed class DeviceItem : EngineeringObject
    {
        internal DeviceItem(Device parent, string folder) : base(parent, folder) { }

        public string Name => LeafName;

        public DeviceItemComposition DeviceItems => new DeviceItemComposition(Enumerable.Empty<DeviceItem>);

        /// <summary>A device whose folder holds "Program blocks" is a PLC: it offers a SoftwareContainer.</summary>
        public T GetService<T>() where T : class
        {
            if (typeof(T) == typeof(SoftwareContainer) && Directory.Exists(Path.Combine(FullPath, "Program blocks")))
                return new SoftwareContainer(this) as T;
            return null;
        }
    }
}

namespace Siemens.Engineering.HW.Features
{
    public sealed class SoftwareContainer : EngineeringObject
    {
        internal SoftwareContainer(DeviceItem parent)
            : base(parent, parent.FullPath)
        {
            Software = new PlcSoftware(parent);
        }

        public Software Software { get; }
    }
}
