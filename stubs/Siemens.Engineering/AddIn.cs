// Stands in for TIA Portal's Openness API (add-in side): the project-tree provider, context menu
// items and the process facade. The host-side members (ContextMenuAddIns, BuildMenu, GetStatus, Run)
// let a stand-in host build and click the menu as TIA Portal would.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Siemens.Engineering.AddIn.Menu;

namespace Siemens.Engineering.AddIn
{
    public abstract class ProjectTreeAddInProvider : IDisposable
    {
        protected internal abstract IEnumerable<ContextMenuAddIn> GetContextMenuAddIns();

        /// <summary>Host side: the provider's add-ins, read once.</summary>
        public IList<ContextMenuAddIn> ContextMenuAddIns()
        {
            return GetContextMenuAddIns().ToList();
        }

        protected virtual void Dispose(bool disposing) { }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

namespace Siemens.Engineering.AddIn.Menu
{
    public enum MenuStatus
    {
        Enabled,
        Disabled,
        Hidden
    }

    public abstract class ContextMenuAddIn
    {
        protected ContextMenuAddIn(string displayName)
        {
            DisplayName = displayName;
        }

        public string DisplayName { get; }

        protected internal abstract void BuildContextMenuItems(ContextMenuAddInRoot addInRootSubmenu);

        /// <summary>Host side: builds the add-in's submenu.</summary>
        public ContextMenuAddInRoot BuildMenu()
        {
            var root = new ContextMenuAddInRoot();
            BuildContextMenuItems(root);
            return root;
        }
    }

    public sealed class ContextMenuAddInRoot
    {
        internal ContextMenuAddInRoot() { }

        public MenuItemComposition Items { get; } = new MenuItemComposition();
    }

    public sealed class MenuItemComposition : IEnumerable<ActionItem>
    {
        private readonly List<ActionItem> _items = new List<ActionItem>();

        internal MenuItemComposition() { }

        public int Count => _items.Count;

        public ActionItem this[int index] => _items[index];

        /// <summary>Adds an item; without <paramref name="updateStatus"/> it is always enabled.</summary>
        public ActionItem AddActionItem<TSelection>(
            string displayName,
            Action<MenuSelectionProvider<TSelection>> onClick,
            Func<MenuSelectionProvider<TSelection>, MenuStatus> updateStatus = null)
            where TSelection : IEngineeringObject
        {
            var item = new ActionItem(
                displayName,
                selection => onClick(new MenuSelectionProvider<TSelection>(selection)),
                selection => updateStatus == null
                    ? MenuStatus.Enabled
                    : updateStatus(new MenuSelectionProvider<TSelection>(selection)));
            _items.Add(item);
            return item;
        }

        public IEnumerator<ActionItem> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed class ActionItem
    {
        private readonly Action<IEnumerable<IEngineeringObject>> _onClick;
        private readonly Func<IEnumerable<IEngineeringObject>, MenuStatus> _updateStatus;

        internal ActionItem(string displayName, Action<IEnumerable<IEngineeringObject>> onClick,
                            Func<IEnumerable<IEngineeringObject>, MenuStatus> updateStatus)
        {
            DisplayName = displayName;
            _onClick = onClick;
            _updateStatus = updateStatus;
        }

        public string DisplayName { get; }

        /// <summary>Host side: asks the item's status for a selection, as on opening the menu.</summary>
        public MenuStatus GetStatus(IEnumerable<IEngineeringObject> selection)
        {
            return _updateStatus(selection);
        }

        /// <summary>Host side: clicks the item with a selection.</summary>
        public void Run(IEnumerable<IEngineeringObject> selection)
        {
            _onClick(selection);
        }
    }

    public sealed class MenuSelectionProvider<TSelection> where TSelection : IEngineeringObject
    {
        private readonly IEnumerable<IEngineeringObject> _selection;

        internal MenuSelectionProvider(IEnumerable<IEngineeringObject> selection)
        {
            _selection = selection;
        }

        /// <summary>The selected objects of type T, read from the selection as it is enumerated.</summary>
        public IEnumerable<T> GetSelection<T>()
        {
            return _selection.OfType<T>();
        }
    }
}

namespace Siemens.Engineering.AddIn.Utilities
{
    public sealed class ProcessStartInfo
    {
        public string FileName { get; set; }

        public bool UseShellExecute { get; set; }
    }

    /// <summary>Hands the start over to System.Diagnostics.Process.</summary>
    public sealed class Process
    {
        public ProcessStartInfo StartInfo { get; set; } = new ProcessStartInfo();

        public static Process Start(string fileName)
        {
            var process = new Process { StartInfo = new ProcessStartInfo { FileName = fileName, UseShellExecute = true } };
            process.Start();
            return process;
        }

        public bool Start()
        {
            var info = new System.Diagnostics.ProcessStartInfo(StartInfo.FileName) { UseShellExecute = StartInfo.UseShellExecute };
            using (System.Diagnostics.Process started = System.Diagnostics.Process.Start(info))
                return started != null;
        }
    }
}
