/*
 * Runs each context-menu item of the add-in through TestHost as the host would, on a project
 * folder built in the constructor, with a script answering each form that Dialogs hands to it. A
 * script returns true once it has dealt with a form and false to be offered the form again later;
 * this is how tests wait for the task center to finish or for an update check to answer. Most
 * scripts pay the WeChatPaymentForm through TestHost.PayFor, wait for the task center to report
 * all tasks done, then close it. Results are checked in block files, tasks.json, the docs folder
 * and the settings file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MigratorAddIn.Forms;
using MigratorAddIn.Services;
using MigratorAddIn.Util;
using Siemens.Engineering;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Xunit;

namespace MigratorAddIn.Tests
{
    /// <summary>
    /// Each menu job run as the host runs it, against the cloud stand-in, with its dialogs
    /// answered as a person would.
    /// </summary>
    public class JobTests : IDisposable
    {
        private readonly TestHost _host = new TestHost();
        private readonly Project _project;
        private readonly PlcSoftware _plc;
        private readonly string _blocks;

        public JobTests()
        {
            _blocks = Path.Combine(_host.Root, "Proj", "PLC_1", "Program blocks");
            // PLC_1 gets six blocks. Conveyor is an inconsistent LAD FB; Main, Calc and Blink are
            // SCL. Blink sits in the Utilities subgroup as FC 3, which makes 4 the next free FC
            // number although the top level only reaches FC 2.
            _host.Block("Proj", "PLC_1/Program blocks", "OB", "Main", 1, "SCL");
            _host.Block("Proj", "PLC_1/Program blocks", "FB", "Motor", 1, "LAD");
            _host.Block("Proj", "PLC_1/Program blocks", "FB", "Conveyor", 2, "LAD", consistent: false);
            _host.Block("Proj", "PLC_1/Program blocks", "FC", "Valve", 1, "LAD");
            _host.Block("Proj", "PLC_1/Program blocks", "FC", "Calc", 2, "SCL");
            _host.Block("Proj", "PLC_1/Program blocks/Utilities", "FC", "Blink", 3, "SCL");
            // Sets the project's editing language, which TextToLad expects to find as zh-CN in the
            // context sent to the cloud.
            File.WriteAllText(Path.Combine(_host.Root, "Proj", "EditingLanguage.txt"), "zh-CN");
            _project = _host.Open("Proj");
            _plc = TestHost.Plc(_project, "PLC_1");
            Assert.NotNull(TestHost.Cloud);
        }

        public void Dispose()
        {
            _host.Dispose();
        }

        private PlcBlock Block(string name)
        {
            return TestHost.FindBlock(_plc.BlockGroup, name);
        }

        private string TasksJson => File.ReadAllText(Path.Combine(_host.AppFolder, "tasks.json"));

        /// <summary>Runs an item on a selection with the script answering its dialogs.</summary>
        private Dialogs Run(string item, Func<Form, bool> script, params IEngineeringObject[] selection)
        {
            // The watcher is disposed in finally, so it stops even when the item throws; Seen is
            // still read by the tests afterwards.
            var dialogs = new Dialogs(script);
            try
            {
                _host.Item(item).Run(selection);
            }
            finally
            {
                dialogs.Dispose();
            }
            return dialogs;
        }

        /// <summary>Pays, waits in the task center for every task to finish, then runs extra on it.</summary>
        private static Func<Form, bool> PayAndFinish(Func<Form, bool> others, Func<TaskCenterForm, bool> finished = null)
        {
            // The task center is handled only once its text says 全部任务已完成. Until then, and while
            // finished still returns false, false is returned so the center is offered again. Only
            // after that is 关闭 clicked.
            return form =>
            {
                if (form is WeChatPaymentForm payment)
                {
                    TestHost.PayFor(payment);
                    return true;
                }
                if (form is TaskCenterForm center)
                {
                    if (!Dialogs.Text(center).Contains("全部任务已完成"))
                        return false;
                    if (finished != null && !finished(center))
                        return false;
                    Dialogs.Click(center, "关闭");
                    return true;
                }
                return others(form);
            };
        }

        private static bool Close(Form form)
        {
            // Posted with BeginInvoke, so the close runs through the form's UI thread message
            // queue rather than inside the script call.
            form.BeginInvoke(new Action(form.Close));
            return true;
        }

        /// <summary>Fills the requirement form (text, then block name) and clicks 生成.</summary>
        private static bool Generate(Form form, string text, string blockName = "")
        {
            // The first text box takes the requirement and the last one the block name, so the
            // form's order of text boxes matters. Clicking 生成 starts the job.
            var boxes = Dialogs.All(form).OfType<TextBox>().ToList();
            boxes.First().Text = text;
            boxes.Last().Text = blockName;
            Dialogs.Click(form, "生成");
            return true;
        }

        private static bool Continue(Form form)
        {
            // Only the migration preflight is confirmed; any other form is closed.
            if (form is MigratePreflightForm)
            {
                Dialogs.Click(form, "继续");
                return true;
            }
            return Close(form);
        }

        /// <summary>
        /// Selects the first row of the task center and clicks 打开文档; done once the document
        /// window has been shown and closed.
        /// </summary>
        private static Func<TaskCenterForm, bool> OpenDocument()
        {
            // Keeps state across calls. The first call selects row 0 and clicks 打开文档 once. Later
            // calls wait until a document window has been seen open and then gone, so the outer
            // script must close that window for this to finish.
            bool clicked = false, opened = false;
            return center =>
            {
                if (!clicked)
                {
                    Dialogs.All(center).OfType<ListView>().Single().Items[0].Selected = true;
                    Dialogs.Click(center, "打开文档");
                    clicked = true;
                }
                if (Application.OpenForms.Cast<Form>().Any(f => f is ReverseDocsForm || f is TiaContextResultForm))
                    opened = true;
                else if (opened)
                    return true;
                return false;
            };
        }

        private static bool CloseCenter(Form form)
        {
            if (form is TaskCenterForm)
            {
                Dialogs.Click(form, "关闭");
                return true;
            }
            return Close(form);
        }

        [Fact]
        public void LadToSclConvertsTheConsistentBlocksIntoTheirGroup()
        {
            string preflight = null;
            var dialogs = Run("LAD转SCL", PayAndFinish(form =>
            {
                if (form is MigratePreflightForm)
                    preflight = string.Join(";", Dialogs.All(form).OfType<ListView>().Single().Items.Cast<ListViewItem>()
                        .Select(i => string.Join(",", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(c => c.Text))));
                return Continue(form);
            }), Block("Motor"), Block("Conveyor"), _plc.BlockGroup);

            Assert.Equal("Motor,FB,一致;Conveyor,FB,不一致（已跳过）;Valve,FC,一致", preflight);
            Assert.Equal(3, dialogs.Seen.Count);
            Assert.Contains("ProgrammingLanguage>SCL<", File.ReadAllText(Path.Combine(_blocks, "Motor_SCL.xml")));
            Assert.Contains("SW.Blocks.FC", File.ReadAllText(Path.Combine(_blocks, "Valve_SCL.xml")));
            Assert.False(File.Exists(Path.Combine(_blocks, "Conveyor_SCL.xml")));
            string sources = Path.Combine(_host.Root, "Proj", "PLC_1", "External source files");
            // No external source file may be left behind in the PLC after the import.
            Assert.True(!Directory.Exists(sources) || Directory.GetFiles(sources).Length == 0);
            var task = new TaskStore(Path.Combine(_host.AppFolder, "tasks.json")).Load().Single();
            Assert.Equal("lad2scl", task.Kind);
            // Only the two converted blocks are recorded; the skipped Conveyor has no entry.
            Assert.Equal("imported", task.State);
            Assert.Equal(new[] { "Motor", "Valve" }, task.Entries.Select(e => e.BlockName));
        }

        [Fact]
        public void LadToSclImportsABlockXmlResultBesideItsSourceBlock()
        {
            // A result in block XML carries the source block's name, as the export does.
            string xml = File.ReadAllText(Path.Combine(_blocks, "Motor.xml")).Replace(">LAD<", ">SCL<");
            // ImportBlock is private, so it is reached by reflection with the group, the source
            // block's name and XML whose Name is still Motor. The original must stay LAD and the
            // result must go to a separate Motor_scl.xml.
            var addIn = new AddInProvider(_host.Portal).ContextMenuAddIns().Single();
            typeof(AddIn).GetMethod("ImportBlock", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(addIn, new object[] { _plc.BlockGroup, "Motor", xml });

            Assert.Contains(">LAD<", File.ReadAllText(Path.Combine(_blocks, "Motor.xml")));
            Assert.Contains(">SCL<", File.ReadAllText(Path.Combine(_blocks, "Motor_scl.xml")));
        }

        [Fact]
        public void TextToSclRefusesAnEmptyTextThenGeneratesTheBlock()
        {
            int attempts = 0;
            var dialogs = Run("文本转SCL", PayAndFinish(form =>
            {
                if (form is Txt2SclForm)
                {
                    // The first time the form is seen, 生成 is clicked with empty text and false is
                    // returned, so the form is offered again. The warning that follows is recorded
                    // in Seen.
                    if (attempts++ == 0)
                    {
                        Dialogs.Click(form, "生成");
                        return false;
                    }
                    // Waits while any other visible, non-transparent form is open, so the real
                    // request is filled in only after the empty-text warning has gone.
                    if (Application.OpenForms.Cast<Form>().Any(f => f != form && f.Visible && f.Opacity != 0 && !(f is Txt2SclForm)))
                        return false;
                    return Generate(form, "电机启停控制，带故障复位。", "MotorCtrl");
                }
                return Close(form);
            }), _plc.BlockGroup);

            Assert.Contains(dialogs.Seen, s => s.Contains("请输入程序块需求描述"));
            string block = File.ReadAllText(Path.Combine(_blocks, "MotorCtrl.xml"));
            Assert.Contains("SW.Blocks.FB", block);
            Assert.Contains("电机启停控制", block);
        }

        [Fact]
        public void TextToLadSendsTheProjectContextAndTakesTheImportedName()
        {
            Run("文本转梯形图", PayAndFinish(form =>
            {
                if (form is Txt2SclForm)
                    return Generate(form, "传送带顺序启动。");
                return Close(form);
            }), Block("Calc"));

            var task = new TaskStore(Path.Combine(_host.AppFolder, "tasks.json")).Load().Single();
            string name = task.Entries.Single().BlockName;
            // The generated name must not be the default 梯形图需求. The block must carry the project
            // context: V21, next FC number 4 (Blink in the subgroup counts) and the zh-CN editing
            // language.
            Assert.NotEqual("梯形图需求", name);
            string block = File.ReadAllText(Path.Combine(_blocks, name + ".xml"));
            Assert.Contains("<ProgrammingLanguage>LAD</ProgrammingLanguage>", block);
            Assert.Contains("<Number>3</Number>", block);
            Assert.Contains("TIA Portal 版本：V21", block);
            Assert.Contains("下一个可用 FC 编号：4", block);
            Assert.Contains("博途语言（culture）：zh-CN", block);
        }

        [Fact]
        public void TaskCenterFinishesAPendingTaskAndTheNoticeCanBeSuppressed()
        {
            // The first task center is closed at once: the task stays pending and the notice shows.
            var first = Run("文本转SCL", form =>
            {
                if (form is Txt2SclForm)
                    return Generate(form, "水泵轮换。", "PumpSwap");
                if (form is WeChatPaymentForm payment)
                {
                    TestHost.PayFor(payment);
                    return true;
                }
                if (form is CloseNoticeForm)
                {
                    // Ticking the box and clicking 确定 must persist suppressCloseNotice in the
                    // settings file, which is checked right below.
                    Dialogs.All(form).OfType<CheckBox>().Single().Checked = true;
                    Dialogs.Click(form, "确定");
                    return true;
                }
                return CloseCenter(form);
            }, _plc.BlockGroup);
            Assert.Contains(first.Seen, s => s.StartsWith("任务中心") && s.Contains("任务仍在云端继续"));
            Assert.Equal(true, Json.Parse(File.ReadAllText(AddInSettings.SettingsPath()))["suppressCloseNotice"]);
            // Closed early, the task is still submitted in the store, not imported.
            Assert.Contains("\"state\":\"submitted\"", TasksJson);

            // Closed early again: the notice is not shown any more.
            var second = Run("任务中心", CloseCenter, _plc.BlockGroup);
            // Only the task center itself is seen, since the close notice is now suppressed.
            Assert.Single(second.Seen);

            // A later run with the group selected imports it; a second command meanwhile is refused.
            bool refused = false;
            var third = Run("任务中心", PayAndFinish(Close, center =>
            {
                // On the first finished call, a second command is queued on the center's thread
                // and false is returned. The run is then done only when no form titled 逆向生成程序块文档
                // remains open, and the refusal message must have been seen.
                if (!refused)
                {
                    refused = true;
                    center.BeginInvoke(new Action(() => _host.Item("逆向生成程序块文档").Run(new[] { Block("Motor") })));
                    return false;
                }
                return !Application.OpenForms.Cast<Form>().Any(f => f.Text == "逆向生成程序块文档");
            }), Block("Calc"));
            Assert.Contains(third.Seen, s => s.Contains("已有任务正在进行中"));
            Assert.True(File.Exists(Path.Combine(_blocks, "PumpSwap.xml")));
            Assert.Contains("\"state\":\"imported\"", TasksJson);
        }

        [Fact]
        public void ClosingThePaymentUnpaidEndsTheJob()
        {
            var dialogs = Run("文本转SCL", form =>
            {
                if (form is Txt2SclForm)
                    return Generate(form, "报警灯闪烁。");
                if (form is WeChatPaymentForm)
                {
                    // Clicking 关闭 on the payment leaves the order unpaid: the last message must
                    // say 支付未完成 and no task is stored.
                    Dialogs.Click(form, "关闭");
                    return true;
                }
                return Close(form);
            }, _plc.BlockGroup);

            Assert.Contains("支付未完成", dialogs.Seen.Last());
            Assert.False(File.Exists(Path.Combine(_host.AppFolder, "tasks.json")));
        }

        [Fact]
        public void PaymentDialogStaysResponsiveWhileTheOrderServerIsSlow()
        {
            // Port 0 lets the system pick a free loopback port, read back from LocalEndpoint to
            // build the poll URL.
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            int polls = 0;
            var slow = new Thread(() =>
            {
                // The first poll is held for four seconds without an answer, later ones are closed at once.
                try
                {
                    while (true)
                        using (server.AcceptTcpClient())
                            if (Interlocked.Increment(ref polls) == 1)
                                Thread.Sleep(4000);
                }
                catch (Exception)
                {
                    // Stop ends the loop.
                }
            });
            slow.Start();
            var context = SynchronizationContext.Current;
            // The host's UI thread runs with the Windows Forms context, as TIA Portal's does.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            try
            {
                string pollUrl = "http://127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port + "/order";
                using (var payment = new WeChatPaymentForm("", "", pollUrl, 100))
                {
                    payment.Show();
                    var watch = Stopwatch.StartNew();
                    long last = 0, longest = 0;
                    // For nine seconds, messages are pumped every 20 ms and the longest gap
                    // between passes is kept. A gap of a second or more means the UI thread was
                    // blocked, for example by waiting on the held first poll.
                    while (watch.ElapsedMilliseconds < 9000)
                    {
                        Application.DoEvents();
                        longest = Math.Max(longest, watch.ElapsedMilliseconds - last);
                        last = watch.ElapsedMilliseconds;
                        Thread.Sleep(20);
                    }
                    Assert.True(longest < 1000, "the dialog froze for " + longest + " ms");
                    // The held poll must end as a failed check shown in the dialog, and a second
                    // connection proves polling went on afterwards.
                    Assert.Contains("状态检查失败", Dialogs.Text(payment));
                    Assert.True(polls >= 2, "polling did not resume after the slow answer");
                }
            }
            finally
            {
                // Restores the previous context and stops the listener, which makes
                // AcceptTcpClient throw so the thread ends before Join.
                SynchronizationContext.SetSynchronizationContext(context);
                server.Stop();
                slow.Join();
            }
        }

        [Fact]
        public void ViewOnlineShowsALinkThatServesTheBlock()
        {
            string link = null;
            Run("在线查看程序块", form =>
            {
                if (form is WeChatPaymentForm payment)
                {
                    TestHost.PayFor(payment);
                    return true;
                }
                if (form is BlockViewerForm)
                    link = Dialogs.All(form).OfType<TextBox>().Single().Text;
                return Close(form);
            }, Block("Motor"));

            using (var http = new HttpClient())
                Assert.Equal(File.ReadAllText(Path.Combine(_blocks, "Motor.xml")), http.GetStringAsync(link).Result);
        }

        [Fact]
        public void ReverseDocsSavesAndOpensTheDocument()
        {
            string shown = null;
            Run("逆向生成程序块文档", PayAndFinish(form =>
            {
                if (form is ReverseDocsForm)
                {
                    shown = Dialogs.All(form).OfType<TextBox>().Single().Text;
                    return Close(form);
                }
                return Continue(form);
            }, OpenDocument()), Block("Motor"));

            // The document is searched for anywhere below docs. The text shown in the
            // ReverseDocsForm must match the saved file once line endings are normalised.
            string doc = Directory.GetFiles(Path.Combine(_host.AppFolder, "docs"), "Motor_技术文档.md", SearchOption.AllDirectories).Single();
            Assert.Contains("Motor", File.ReadAllText(doc));
            Assert.Contains("FB", File.ReadAllText(doc));
            Assert.Equal(File.ReadAllText(doc).Replace("\r\n", "\n"), shown.Replace("\r\n", "\n"));
        }

        [Fact]
        public void BlockSimulationSavesTheReport()
        {
            // Continue confirms the preflight; the report lands below docs under the block's name.
            Run("程序块仿真", PayAndFinish(Continue), Block("Valve"));

            string report = Directory.GetFiles(Path.Combine(_host.AppFolder, "docs"), "Valve_仿真报告.md", SearchOption.AllDirectories).Single();
            Assert.Contains("Valve", File.ReadAllText(report));
        }

        [Fact]
        public void KnowledgeGraphSavesTheResultAndShowsItsKey()
        {
            string kind = null, shown = null;
            var openDocument = OpenDocument();
            Run("创建知识图谱", PayAndFinish(form =>
            {
                if (form is TiaContextResultForm)
                {
                    shown = string.Join(" ", Dialogs.All(form).OfType<TextBox>().Select(t => t.Text));
                    return Close(form);
                }
                // The confirmation naming PLC_1 is answered with OK; any other plain dialog is
                // closed.
                if (Dialogs.Text(form).Contains("即将导出 PLC『PLC_1』"))
                {
                    Dialogs.Click(form, "OK");
                    return true;
                }
                return Close(form);
            }, center =>
            {
                // Column 1 of the task center's first row holds the task kind; the captured value
                // is checked after the run.
                kind = Dialogs.All(center).OfType<ListView>().Single().Items[0].SubItems[1].Text;
                return openDocument(center);
            }), _plc);

            Assert.Equal("知识图谱", kind);
            string file = Directory.GetFiles(Path.Combine(_host.AppFolder, "docs"), "PLC_1_知识图谱.json", SearchOption.AllDirectories).Single();
            var saved = Json.Parse(File.ReadAllText(file));
            // The MCP URL and API key saved in the JSON result must both appear in the result
            // form's text boxes.
            Assert.Contains((string)saved["mcpUrl"], shown);
            Assert.Contains((string)saved["apiKey"], shown);
        }

        [Fact]
        public void KnowledgeGraphStopsOnAProjectWithTwoPlcs()
        {
            // Builds a second project with two PLCs and an HMI device folder. The HMI device is
            // selected, and the job must stop with a single message about several PLCs.
            _host.Block("Two", "PLC_1/Program blocks", "FB", "Motor", 1, "LAD");
            _host.Block("Two", "PLC_2/Program blocks", "FB", "Pump", 1, "LAD");
            Directory.CreateDirectory(Path.Combine(_host.Root, "Two", "HMI_1"));
            var hmi = _host.Open("Two").Devices.First(d => d.Name == "HMI_1");

            var dialogs = Run("创建知识图谱", Close, hmi);

            Assert.Contains("项目包含多个 PLC", dialogs.Seen.Single());
        }

        [Fact]
        public void AboutShowsTheVersionAndTheUpdateAnswer()
        {
            string upToDate = About();
            Assert.Contains("版本 1.0.0", upToDate);
            Assert.Contains("TIA Portal v21", upToDate);
            Assert.Contains("已是最新版本", upToDate);

            string releases = Path.Combine(_host.Root, "releases.json");
            File.WriteAllText(releases, "{\"v21\":[{\"version\":\"1.2.0\",\"downloadUrl\":\"http://127.0.0.1/d\",\"notes\":\"修复导入问题\"}]}");
            string before = Environment.GetEnvironmentVariable("MIGRATOR_CLOUD_URL");
            using (var cloud = new CloudServer.CloudStandIn(TestHost.FreePort(), releases))
            {
                cloud.Start();
                Environment.SetEnvironmentVariable("MIGRATOR_CLOUD_URL", cloud.BaseUrl);
                try
                {
                    string newer = About();
                    Assert.Contains("发现新版本 1.2.0", newer);
                    Assert.Contains("修复导入问题", newer);
                    Assert.Contains("下载", newer);
                }
                finally
                {
                    Environment.SetEnvironmentVariable("MIGRATOR_CLOUD_URL", before);
                }
            }
        }

        /// <summary>Opens 关于 and returns what it shows once the check has answered.</summary>
        private string About()
        {
            string text = null;
            Run("关于 / 检查更新", form =>
            {
                if (!(form is AboutForm))
                    return Close(form);
                // Joins the text of every visible control. While 正在检查更新 is among them, false is
                // returned so the form is offered again until the check has answered.
                text = string.Join(" | ", Dialogs.All(form).Where(c => c.Visible).Select(c => c.Text));
                if (text.Contains("正在检查更新"))
                    return false;
                return Close(form);
            });
            return text;
        }
    }
}
