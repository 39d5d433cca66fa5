/*
 * Checks which menu status the add-in reports for different selections, using a project that
 * TestHost builds on disk. The project holds four blocks under PLC_1, one of them in a Utilities
 * subgroup, and an HMI_1 device folder with no blocks. Each fact asks a registered item for its
 * status through GetStatus, the same call the host makes, and compares the result with Enabled or
 * Hidden. The constructor writes all the files before it opens the project, and xUnit builds a new
 * instance for every fact, so each test starts from the same fixture and Dispose releases it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Siemens.Engineering;
using Siemens.Engineering.AddIn.Menu;
using Siemens.Engineering.SW;
using Xunit;

namespace MigratorAddIn.Tests
{
    /// <summary>Which items the add-in shows for a selection, asked as the host asks.</summary>
    public class MenuTests : IDisposable
    {
        private readonly TestHost _host = new TestHost();
        private readonly Project _project;
        private readonly PlcSoftware _plc;

        public MenuTests()
        {
            _host.Block("Proj", "PLC_1/Program blocks", "OB", "Main", 1, "LAD");
            _host.Block("Proj", "PLC_1/Program blocks", "FB", "Motor", 1, "LAD");
            _host.Block("Proj", "PLC_1/Program blocks", "FC", "Calc", 2, "SCL");
            _host.Block("Proj", "PLC_1/Program blocks/Utilities", "FC", "Blink", 3, "LAD");
            // The empty HMI_1 folder gives the project a device that has no PLC, which the
            // knowledge-graph fact selects.
            Directory.CreateDirectory(Path.Combine(_host.Root, "Proj", "HMI_1"));
            _project = _host.Open("Proj");
            _plc = TestHost.Plc(_project, "PLC_1");
        }

        public void Dispose()
        {
            _host.Dispose();
        }

        private MenuStatus Status(string item, params IEngineeringObject[] selection)
        {
            return _host.Item(item).GetStatus(selection);
        }

        private IEngineeringObject Block(string name)
        {
            return TestHost.FindBlock(_plc.BlockGroup, name);
        }

        /// <summary>
        /// Single() depends on the fixture having exactly one subgroup, Utilities, so adding
        /// another group folder above makes this throw.
        /// </summary>
        private IEngineeringObject Group => _plc.BlockGroup.Groups.Single();

        [Fact]
        public void LadToSclIsShownForLadBlocksAndGroupsOnly()
        {
            // Motor is LAD and Calc is SCL, so only the LAD block shows the item, while a group
            // shows it whatever its blocks contain.
            Assert.Equal(MenuStatus.Enabled, Status("LAD转SCL", Block("Motor")));
            Assert.Equal(MenuStatus.Hidden, Status("LAD转SCL", Block("Calc")));
            Assert.Equal(MenuStatus.Enabled, Status("LAD转SCL", Group));
        }

        [Fact]
        public void TextItemsAreShownForABlockOrAGroup()
        {
            foreach (var item in new[] { "文本转SCL", "文本转梯形图" })
            {
                Assert.Equal(MenuStatus.Enabled, Status(item, Block("Calc")));
                Assert.Equal(MenuStatus.Enabled, Status(item, Group));
                // A device is neither a block nor a group, so both text items hide for it.
                Assert.Equal(MenuStatus.Hidden, Status(item, _project.Devices.First()));
            }
        }

        [Fact]
        public void BlockItemsFollowTypeAndCount()
        {
            // The block items follow the block type and how many blocks are selected: "逆向生成程序块文档"
            // hides as soon as two blocks are selected, and "程序块仿真" is enabled for the FC but
            // hidden for the OB.
            Assert.Equal(MenuStatus.Enabled, Status("在线查看程序块", Block("Main")));
            Assert.Equal(MenuStatus.Hidden, Status("在线查看程序块", Group));
            Assert.Equal(MenuStatus.Enabled, Status("逆向生成程序块文档", Block("Motor")));
            Assert.Equal(MenuStatus.Hidden, Status("逆向生成程序块文档", Block("Motor"), Block("Calc")));
            Assert.Equal(MenuStatus.Enabled, Status("程序块仿真", Block("Calc")));
            Assert.Equal(MenuStatus.Hidden, Status("程序块仿真", Block("Main")));
        }

        [Fact]
        public void ItemStaysShownWhenTheSelectionCannotBeRead()
        {
            // The selection throws when it is enumerated, as a disposed host object would, and the
            // item must still answer Enabled instead of passing the exception on.
            Assert.Equal(MenuStatus.Enabled, _host.Item("程序块仿真").GetStatus(Broken()));
        }

        private static IEnumerable<IEngineeringObject> Broken()
        {
            throw new InvalidOperationException("The object is disposed.");
#pragma warning disable CS0162
            yield break;
#pragma warning restore CS0162
        }

        [Fact]
        public void KnowledgeGraphIsShownForADeviceWithoutPlcInsideAProject()
        {
            var hmi = _project.Devices.First(d => d.Name == "HMI_1");
            Assert.Equal(MenuStatus.Enabled, Status("创建知识图谱", hmi));
        }
    }
}
