// Does TIA Portal's part, since TIA Portal itself cannot run here: opens the project folders given on
// the command line in the Siemens.Engineering stand-in, creates the add-in's AddInProvider as TIA
// Portal does, shows the project tree and offers each add-in's submenu on right-click. The
// selection is the checked nodes' objects, or the right-clicked node's object when none is checked.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Siemens.Engineering;
using Siemens.Engineering.AddIn.Menu;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.Types;

namespace TiaHost
{
    /// <summary>
    /// Main returns 0 only after the form has closed. With no argument it prints the usage line and
    /// returns 1 without opening any window.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: TiaHost.exe <project folder> [<project folder> ...]");
                return 1;
            }
            Application.EnableVisualStyles();
            // The using blocks nest, so the provider is disposed first and the TiaPortal after it,
            // and both happen only when Application.Run returns.
            using (var tiaPortal = new TiaPortal())
            {
                // All folders are opened before the AddInProvider is created and before the form's
                // first LoadTree, which reads _tiaPortal.Projects.
                foreach (string path in args)
                    tiaPortal.Projects.Open(new DirectoryInfo(path));
                // ContextMenuAddIns is called once, and that list serves every right-click. Each
                // add-in's items are rebuilt per click in ShowMenu.
                using (var provider = new MigratorAddIn.AddInProvider(tiaPortal))
                    Application.Run(new HostForm(tiaPortal, provider.ContextMenuAddIns()));
            }
            return 0;
        }
    }

    /// <summary>The project tree window with the add-ins' context menu.</summary>
    internal sealed class HostForm : Form
    {
        private readonly TiaPortal _tiaPortal;
        private readonly IList<ContextMenuAddIn> _addIns;
        private readonly TreeView _tree;
        /// <summary>
        /// One ContextMenuStrip is reused for every right-click, and ShowMenu clears its items
        /// before refilling them.
        /// </summary>
        private readonly ContextMenuStrip _menu = new ContextMenuStrip();

        public HostForm(TiaPortal tiaPortal, IList<ContextMenuAddIn> addIns)
        {
            _tiaPortal = tiaPortal;
            _addIns = addIns;
            Text = "TIA Portal（示例宿主）";
            Font = new Font("Microsoft YaHei", 9f);
            Size = new Size(560, 760);
            StartPosition = FormStartPosition.CenterScreen;

            // CheckBoxes lets several objects be marked for one selection. HideSelection = false
            // keeps the right-clicked node highlighted while the menu has focus.
            _tree = new TreeView { Dock = DockStyle.Fill, CheckBoxes = true, HideSelection = false };
            _tree.NodeMouseClick += (s, e) =>
            {
                if (e.Button != MouseButtons.Right)
                    return;
                // A right-click does not move the TreeView selection by itself, so the node is
                // selected here to show which node the menu belongs to.
                _tree.SelectedNode = e.Node;
                ShowMenu(e.Node, e.Location);
            };
            var hint = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 28,
                TextAlign = ContentAlignment.MiddleLeft,
                Text = "右键单击项目树中的对象打开插件菜单；勾选多个对象即一并选中。"
            };
            // The Fill tree is added before the Bottom label. WinForms docks the last-added
            // control first, so the label takes the bottom strip and the tree fills the rest.
            Controls.Add(_tree);
            Controls.Add(hint);
            LoadTree();
        }

        /// <summary>Builds every add-in's submenu afresh for the current selection and shows it.</summary>
        private void ShowMenu(TreeNode clicked, Point location)
        {
            // Checked nodes always win. If A and C are checked and the user right-clicks an
            // unchecked B, the selection is [A, C], without B.
            var selection = new List<IEngineeringObject>();
            CollectChecked(_tree.Nodes, selection);
            // When nothing is checked and the clicked node's Tag is not an IEngineeringObject, the
            // empty list still goes to every item's GetStatus.
            if (selection.Count == 0 && clicked.Tag is IEngineeringObject obj)
                selection.Add(obj);

            _menu.Items.Clear();
            foreach (ContextMenuAddIn addIn in _addIns)
            {
                var submenu = new ToolStripMenuItem(addIn.DisplayName);
                // BuildMenu is called afresh on each right-click, so every item's status is asked
                // against this selection.
                foreach (ActionItem item in addIn.BuildMenu().Items)
                {
                    MenuStatus status = item.GetStatus(selection);
                    if (status == MenuStatus.Hidden)
                        continue;
                    // Any status other than Hidden and Enabled still shows the entry, greyed out.
                    var entry = new ToolStripMenuItem(item.DisplayName) { Enabled = status == MenuStatus.Enabled };
                    ActionItem action = item;
                    entry.Click += (s, e) =>
                    {
                        action.Run(selection);
                        LoadTree(); // imported blocks show once the tree is read again
                    };
                    submenu.DropDownItems.Add(entry);
                }
                _menu.Items.Add(submenu);
            }
            // e.Location is in the tree's client coordinates, which is what Show(_tree, location)
            // expects.
            _menu.Show(_tree, location);
        }

        /// <summary>
        /// The walk is depth-first with parents before children, so the selection follows the
        /// tree's top-to-bottom order. A checked node under an unchecked parent still counts.
        /// </summary>
        private static void CollectChecked(TreeNodeCollection nodes, List<IEngineeringObject> selection)
        {
            foreach (TreeNode node in nodes)
            {
                if (node.Checked && node.Tag is IEngineeringObject obj)
                    selection.Add(obj);
                CollectChecked(node.Nodes, selection);
            }
        }

        /// <summary>Reads the whole tree again from the project objects.</summary>
        private void LoadTree()
        {
            // BeginUpdate and EndUpdate stop the control repainting for every added node.
            _tree.BeginUpdate();
            // Clearing drops every check mark, so after an action runs the next selection starts
            // empty.
            _tree.Nodes.Clear();
            foreach (Project project in _tiaPortal.Projects)
            {
                TreeNode projectNode = Add(_tree.Nodes, project.Name, project);
                foreach (Device device in project.Devices)
                    AddPlcs(Add(projectNode.Nodes, device.Name, device), device.DeviceItems);
            }
            _tree.ExpandAll();
            _tree.EndUpdate();
        }

        /// <summary>
        /// Device items get no nodes of their own. Every PLC found at any depth is placed directly
        /// under its device's node.
        /// </summary>
        private static void AddPlcs(TreeNode deviceNode, DeviceItemComposition items)
        {
            foreach (DeviceItem item in items)
            {
                // The ?. turns an item without a SoftwareContainer into null, so the pattern fails
                // and the item is skipped. Only PlcSoftware gets a node.
                if (item.GetService<SoftwareContainer>()?.Software is PlcSoftware plc)
                {
                    TreeNode plcNode = Add(deviceNode.Nodes, plc.Name, plc);
                    AddBlockGroup(plcNode.Nodes, plc.BlockGroup);
                    AddTypeGroup(plcNode.Nodes, plc.TypeGroup);
                    AddTagTableGroup(plcNode.Nodes, plc.TagTableGroup);
                }
                // The recursion continues below a PLC's item too, so nested items are searched as
                // well.
                AddPlcs(deviceNode, item.DeviceItems);
            }
        }

        private static void AddBlockGroup(TreeNodeCollection nodes, PlcBlockGroup group)
        {
            TreeNode node = Add(nodes, group.Name, group);
            // At each level, subgroups are added before blocks, so folders are listed above
            // blocks.
            foreach (PlcBlockUserGroup sub in group.Groups)
                AddBlockGroup(node.Nodes, sub);
            foreach (PlcBlock block in group.Blocks)
            {
                // Any block that is not an OB, FB or FC is labelled DB. An FB named Motor with
                // number 3 written in SCL shows as "Motor [FB3, SCL]".
                string kind = block is OB ? "OB" : block is FB ? "FB" : block is FC ? "FC" : "DB";
                Add(node.Nodes, block.Name + " [" + kind + block.Number + ", " + block.ProgrammingLanguage + "]", block);
            }
        }

        private static void AddTypeGroup(TreeNodeCollection nodes, PlcTypeGroup group)
        {
            TreeNode node = Add(nodes, group.Name, group);
            foreach (PlcTypeUserGroup sub in group.Groups)
                AddTypeGroup(node.Nodes, sub);
            foreach (PlcType type in group.Types)
                Add(node.Nodes, type.Name, type);
        }

        private static void AddTagTableGroup(TreeNodeCollection nodes, PlcTagTableGroup group)
        {
            TreeNode node = Add(nodes, group.Name, group);
            foreach (PlcTagTableUserGroup sub in group.Groups)
                AddTagTableGroup(node.Nodes, sub);
            foreach (PlcTagTable table in group.TagTables)
                Add(node.Nodes, table.Name, table);
        }

        /// <summary>
        /// The Tag carries the engineering object, so CollectChecked and the right-click handler
        /// read the selection straight from the nodes. The text is for display only.
        /// </summary>
        private static TreeNode Add(TreeNodeCollection nodes, string text, object engineeringObject)
        {
            TreeNode node = nodes.Add(text);
            node.Tag = engineeringObject;
            return node;
        }
    }
}
