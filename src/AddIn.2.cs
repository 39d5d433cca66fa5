using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using Siemens.Engineering.AddIn.Menu;
using Siemens.Engineering;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.ExternalSources;
using Siemens.Engineering.SW.Blocks;
using MigratorAddIn.Services;
using MigratorAddIn.Forms;
using MigratorAddIn.Model;
using MigratorAddIn.Util;

namespace MigratorAddIn
{
    public class AddIn : ContextMenuAddIn
    {
        private readonly TiaPortal m_TiaPortal;
        private const string s_DisplayNameOfAddIn = "博途项目迁移工具";
        private const string TiaLine = "v19";
        /// <summary>
        /// Shared guard across every instance and every long-running menu action. It is set before
        /// the try and cleared in finally, so only one migration, text, docs, sim or task-center
        /// run happens at a time. It is a plain bool, so it only holds for calls on the UI thread.
        /// </summary>
        private static bool s_MigrationRunning;

        /// <summary>
        /// Read on every access, so a changed setting applies without reloading the add-in. The
        /// trailing slash is trimmed because callers join paths that begin with "/".
        /// </summary>
        private static string CloudBaseUrl
        {
            get
            {
                string configured = AddInSettings.Load().CloudBaseUrl;
                return (string.IsNullOrEmpty(configured) ? "https://cloud.plc-tools.example" : configured).TrimEnd('/');
            }
        }

        private readonly TaskStore _taskStore = new TaskStore();

        public AddIn(TiaPortal tiaPortal) : base(s_DisplayNameOfAddIn)
        {
            m_TiaPortal = tiaPortal;
            // Forces TLS 1.2 for the whole process. On .NET Framework 4.5 the default protocol set
            // does not include it, so HTTPS calls to the cloud and order endpoints depend on this
            // line.
            System.Net.ServicePointManager.SecurityProtocol =
                System.Net.SecurityProtocolType.Tls12;
            AddInLog.Write("ADDIN-CREATE");
        }

        protected override void BuildContextMenuItems(ContextMenuAddInRoot addInRootSubmenu)
        {
            AddInLog.Write("MENU-BUILD cloudBaseUrl=" + CloudBaseUrl);
            addInRootSubmenu.Items.AddActionItem<IEngineeringObject>(
                "LAD转SCL", OnMigrateToScl, OnCanMigrateToScl);
            addInRootSubmenu.Items.AddActionItem<IEngineeringObject>(
                "文本转SCL", OnTxt2Scl, OnCanTextToBlock);
            addInRootSubmenu.Items.AddActionItem<IEngineeringObject>(
                "文本转梯形图", OnTxt2Lad, OnCanTextToBlock);
            addInRootSubmenu.Items.AddActionItem<IEngineeringObject>(
                "———————", (sel) => { }, (sel) => MenuStatus.Disabled);
            addInRootSubmenu.Items.AddActionItem<IEngineeringObject>(
                "在线查看程序块", OnViewBlockOnline, OnCanViewBlockOnline);
            addInRootSubmenu.Items.AddActionItem<IEngineeringObject>(
                "逆向生成程序块文档", OnReverseDocs, OnCanGenerateBlockDoc);
            addInRootSubmenu.Items.AddActionItem<IEngineeringObject>(
                "程序块仿真", OnBlockSim, OnCanBlockSim);
            addInRootSubmenu.Items.AddActionItem<IEngineeringObject>(
                "———————", (sel) => { }, (sel) => MenuStatus.Disabled);
            addInRootSubmenu.Items.AddActionItem<IEngineeringObject>(
                "任务中心", OnTaskCenter, OnAlwaysEnabled);
            addInRootSubmenu.Items.AddActionItem<IEngineeringObject>(
                "———————", (sel) => { }, (sel) => MenuStatus.Disabled);
            addInRootSubmenu.Items.AddActionItem<IEngineeringObject>(
                "关于 / 检查更新", OnAbout, OnAlwaysEnabled);
        }

        private MenuStatus OnCanMigrateToScl(MenuSelectionProvider<IEngineeringObject> menuSelectionProvider)
        {
            try
            {
                // Enabled if any selected item is a LAD block or any block group. A group is
                // enabled without checking its contents; an empty or non-LAD group is caught later
                // by ResolveLadBlocks returning zero blocks.
                foreach (IEngineeringObject eng in menuSelectionProvider.GetSelection<IEngineeringObject>())
                {
                    if (eng is PlcBlock block)
                    {
                        if (block.ProgrammingLanguage == ProgrammingLanguage.LAD)
                            return MenuStatus.Enabled;
                    }
                    else if (eng is PlcBlockGroup)
                    {
                        return MenuStatus.Enabled;
                    }
                }
                return MenuStatus.Hidden;
            }
            catch { return MenuStatus.Hidden; }
        }

        private MenuStatus OnCanTextToBlock(MenuSelectionProvider<IEngineeringObject> menuSelectionProvider)
        {
            try
            {
                // Only the first selected object is considered. A block maps to its parent group,
                // so text-to-block is offered on both blocks and groups.
                IEngineeringObject selected = menuSelectionProvider.GetSelection<IEngineeringObject>().FirstOrDefault();
                return ResolveTargetGroup(selected) != null ? MenuStatus.Enabled : MenuStatus.Hidden;
            }
            catch { return MenuStatus.Hidden; }
        }

        private MenuStatus OnCanViewBlockOnline(MenuSelectionProvider<IEngineeringObject> menuSelectionProvider)
        {
            try
            {
                IEngineeringObject selected = menuSelectionProvider.GetSelection<IEngineeringObject>().FirstOrDefault();
                if (selected is OB || selected is FB || selected is FC) return MenuStatus.Enabled;
                return MenuStatus.Hidden;
            }
            catch { return MenuStatus.Hidden; }
        }

        private MenuStatus OnCanGenerateBlockDoc(MenuSelectionProvider<IEngineeringObject> menuSelectionProvider)
        {
            try
            {
                // Docs and sim require exactly one selected object, while online viewing above
                // uses only the first item of any selection.
                var selection = menuSelectionProvider.GetSelection<IEngineeringObject>().ToList();
                if (selection.Count != 1) return MenuStatus.Hidden;
                IEngineeringObject obj = selection[0];
                if (obj is OB || obj is FB || obj is FC) return MenuStatus.Enabled;
                return MenuStatus.Hidden;
            }
            catch { return MenuStatus.Hidden; }
        }

        private MenuStatus OnCanBlockSim(MenuSelectionProvider<IEngineeringObject> menuSelectionProvider)
        {
            try
            {
                var selection = menuSelectionProvider.GetSelection<IEngineeringObject>().ToList();
                if (selection.Count != 1) return MenuStatus.Hidden;
                IEngineeringObject obj = selection[0];
                if (obj is FB || obj is FC) return MenuStatus.Enabled;
                return MenuStatus.Hidden;
            }
            catch { return MenuStatus.Hidden; }
        }

        private void OnViewBlockOnline(MenuSelectionProvider<IEngineeringObject> menuSelectionProvider)
        {
            try
            {
                IEngineeringObject selected = menuSelectionProvider.GetSelection<IEngineeringObject>().FirstOrDefault();
                if (!(selected is PlcBlock block))
                {
                    ShowMessageBox("请选择一个程序块（FC/FB/OB）。", "在线查看", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                string xml = ExportBlockXml(block);

                string xmlId;
                PaymentQuote downgradeQuote;
                // Viewing first tries an upload without payment. On failure it pays through a QR
                // order and uploads again, passing the order id and the header named by the quote.
                using (var viewerApi = new BlockViewerApi(CloudBaseUrl, null))
                {
                    if (!viewerApi.TryUpload(xml, out xmlId, out downgradeQuote))
                    {
                        string orderId, qr, codeUrl;
                        // The order endpoint can replace the requested id, so the id it returns is
                        // the one used for the status URL and the paid upload.
                        orderId = CreateWxPayOrder(downgradeQuote.CreateOrderUrl, "view",
                            downgradeQuote.Description, downgradeQuote.AmountFen,
                            out qr, out codeUrl);
                        using (var ownerPaidForm = GetForegroundWindow())
                        using (var paymentForm = new WeChatPaymentForm(
                            qr, codeUrl,
                            downgradeQuote.CreateOrderUrl + "/" + Uri.EscapeDataString(orderId),
                            downgradeQuote.AmountFen))
                        {
                            paymentForm.ShowDialog(ownerPaidForm);
                            // If the dialog closes without payment, this throws
                            // OperationCanceledException, which the handler below shows as a
                            // warning rather than an error.
                            if (!paymentForm.Paid)
                                throw new OperationCanceledException("支付未完成，已取消在线查看。");
                        }
                        xmlId = viewerApi.Upload(xml, orderId, downgradeQuote.SubmitHeader);
                    }
                }

                using (var form = GetForegroundWindow())
                using (var viewerForm = new BlockViewerForm(block.Name, xmlId))
                {
                    viewerForm.ShowDialog(form);
                }
            }
            catch (OperationCanceledException oce)
            {
                ShowMessageBox(oce.Message, "在线查看", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                ShowMessageBox("在线查看失败：" + Unwrap(ex).Message, "在线查看", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OnReverseDocs(MenuSelectionProvider<IEngineeringObject> menuSelectionProvider)
        {
            if (s_MigrationRunning)
            {
                ShowMessageBox("已有任务正在进行中。", "逆向生成程序块文档", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            s_MigrationRunning = true;
            try
            {
                IEngineeringObject selected = menuSelectionProvider.GetSelection<IEngineeringObject>().FirstOrDefault();
                if (!(selected is PlcBlock block) || !(block is OB || block is FB || block is FC))
                {
                    ShowMessageBox("请选择一个程序块（OB/FB/FC）。", "逆向生成程序块文档", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                using (var preflightForm = GetForegroundWindow())
                using (var preflight = new MigratePreflightForm(new List<PlcBlock> { block }, "逆向生成程序块文档", "即将为以下程序块生成技术文档："))
                {
                    // Cancelling the preflight dialog returns early, and the finally still clears
                    // the guard. An OK result with no consistent blocks counts as a separate
                    // refusal.
                    if (preflight.ShowDialog(preflightForm) != DialogResult.OK) return;
                    if (preflight.ConsistentBlocks.Count == 0)
                    {
                        ShowMessageBox("所选程序块未编译通过（不一致），无法生成文档。", "逆向生成程序块文档", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    // The preflight form may return a different instance, so later steps use its
                    // block, not the selected one.
                    block = preflight.ConsistentBlocks[0];
                }

                string xml = ExportBlockXml(block);
                // The project's editing language is used when it can be read, otherwise "zh-CN".
                string lang = TargetCulture(block.Parent as PlcBlockGroup) ?? "zh-CN";
                var extra = new Dictionary<string, object> { { "xml", xml }, { "blockName", block.Name }, { "lang", lang } };

                using (var api = new ConversionApi(CloudBaseUrl, "/api/v1/reverse-docs", "逆向生成程序块文档", null))
                {
                    string jobId;
                    PaymentQuote docQuote;
                    if (!api.TrySubmitJob(extra, out jobId, out docQuote))
                    {
                        string qr, codeUrl;
                        string orderId = CreateWxPayOrder(docQuote.CreateOrderUrl, "doc",
                            docQuote.Description, docQuote.AmountFen, out qr, out codeUrl);
                        using (var ownerPaidForm = GetForegroundWindow())
                        using (var paymentForm = new WeChatPaymentForm(
                            qr, codeUrl,
                            docQuote.CreateOrderUrl + "/" + Uri.EscapeDataString(orderId),
                            docQuote.AmountFen))
                        {
                            paymentForm.ShowDialog(ownerPaidForm);
                            if (!paymentForm.Paid)
                                throw new OperationCanceledException("支付未完成，已取消生成程序块文档。");
                        }
                        jobId = api.Submit(extra, orderId, docQuote.SubmitHeader);
                    }
                    // The project path and name are stored so that a later task-center session can
                    // find the same project again when it is reopened.
                    Project docProject = FindProject(block);
                    var docTask = new TaskRecord
                    {
                        Id = jobId, Kind = "reverse-docs", CreatedAt = DateTime.UtcNow,
                        ProjectName = docProject?.Name, ProjectPath = docProject?.Path?.FullName,
                        State = "submitted"
                    };
                    docTask.Entries.Add(new TaskEntry { JobId = jobId, BlockName = block.Name });
                    _taskStore.AddOrUpdate(docTask);
                    // RunTaskCenter returns false when the window is closed or the wait times out
                    // with jobs still pending. In that case the user is told the job continues in
                    // the cloud.
                    if (!RunTaskCenter(api, docTask, null, null))
                        ShowCloseNotice("任务仍在云端继续，可通过\"任务中心\"菜单再次生成或查看文档。");
                }
            }
            catch (OperationCanceledException oce)
            {
                ShowMessageBox(oce.Message, "逆向生成程序块文档", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                ShowMessageBox("生成程序块文档失败：" + Unwrap(ex).Message, "逆向生成程序块文档", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { s_MigrationRunning = false; }
        }

        private void OnBlockSim(MenuSelectionProvider<IEngineeringObject> menuSelectionProvider)
        {
            if (s_MigrationRunning)
            {
                ShowMessageBox("已有任务正在进行中。", "程序块仿真", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            s_MigrationRunning = true;
            try
            {
                IEngineeringObject selected = menuSelectionProvider.GetSelection<IEngineeringObject>().FirstOrDefault();
                if (!(selected is PlcBlock block) || !(block is FB || block is FC))
                {
                    ShowMessageBox("请选择一个程序块（FB/FC）。", "程序块仿真", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                using (var preflightForm = GetForegroundWindow())
                using (var preflight = new MigratePreflightForm(new List<PlcBlock> { block }, "程序块仿真", "即将为以下程序块生成仿真报告："))
                {
                    if (preflight.ShowDialog(preflightForm) != DialogResult.OK) return;
                    if (preflight.ConsistentBlocks.Count == 0)
                    {
                        ShowMessageBox("所选程序块未编译通过（不一致），无法进行仿真。", "程序块仿真", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    block = preflight.ConsistentBlocks[0];
                }

                string xml = ExportBlockXml(block);
                string lang = TargetCulture(block.Parent as PlcBlockGroup) ?? "zh-CN";
                var extra = new Dictionary<string, object> { { "xml", xml }, { "blockName", block.Name }, { "lang", lang } };

                using (var api = new ConversionApi(CloudBaseUrl, "/api/v1/block-sim", "程序块仿真", null))
                {
                    string jobId;
                    PaymentQuote simQuote;
                    if (!api.TrySubmitJob(extra, out jobId, out simQuote))
                    {
                        string qr, codeUrl;
                        string orderId = CreateWxPayOrder(simQuote.CreateOrderUrl, "sim",
                            simQuote.Description, simQuote.AmountFen, out qr, out codeUrl);
                        using (var ownerPaidForm = GetForegroundWindow())
                        using (var paymentForm = new WeChatPaymentForm(
                            qr, codeUrl,
                            simQuote.CreateOrderUrl + "/" + Uri.EscapeDataString(orderId),
                            simQuote.AmountFen))
                        {
                            paymentForm.ShowDialog(ownerPaidForm);
                            if (!paymentForm.Paid)
                                throw new OperationCanceledException("支付未完成，已取消程序块仿真。");
                        }
                        jobId = api.Submit(extra, orderId, simQuote.SubmitHeader);
                    }
                    Project simProject = FindProject(block);
                    var simTask = new TaskRecord
                    {
                        Id = jobId, Kind = "block-sim", CreatedAt = DateTime.UtcNow,
                        ProjectName = simProject?.Name, ProjectPath = simProject?.Path?.FullName,
                        State = "submitted"
                    };
                    simTask.Entries.Add(new TaskEntry { JobId = jobId, BlockName = block.Name });
                    _taskStore.AddOrUpdate(simTask);
                    if (!RunTaskCenter(api, simTask, null, null))
                        ShowCloseNotice("任务仍在云端继续，可通过\"任务中心\"菜单再次生成或查看报告。");
                }
            }
            catch (OperationCanceledException oce)
            {
                ShowMessageBox(oce.Message, "程序块仿真", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                ShowMessageBox("程序块仿真失败：" + Unwrap(ex).Message, "程序块仿真", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { s_MigrationRunning = false; }
        }

        private void OnAbout(MenuSelectionProvider<IEngineeringObject> menuSelectionProvider)
        {
            // 用 form 工厂让关于窗口挂在 TIA 之上且不偷 TopMost
            using (var form = GetForegroundWindow())
            using (var about = new AboutForm(s_DisplayNameOfAddIn, InstalledVersion(), TiaLine, CloudBaseUrl))
            {
                about.ShowDialog(form);
            }
        }

        private static Version InstalledVersion()
        {
            // Falls back to version 0.0 so the About dialog always has a version to show, even
            // when reading the assembly name fails.
            try { return typeof(AddIn).Assembly.GetName().Version ?? new Version(0, 0); }
            catch { return new Version(0, 0); }
        }

        private static MenuStatus OnAlwaysEnabled(MenuSelectionProvider<IEngineeringObject> menuSelectionProvider)
        {
            return MenuStatus.Enabled;
        }

        private void OnMigrateToScl(MenuSelectionProvider<IEngineeringObject> menuSelectionProvider)
        {
            if (s_MigrationRunning)
            {
                ShowMessageBox("已有迁移任务正在进行中。", "迁移", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            s_MigrationRunning = true;
            try
            {
                IList<PlcBlock> selectedBlocks = ResolveLadBlocks(menuSelectionProvider.GetSelection<IEngineeringObject>());
                if (selectedBlocks.Count == 0)
                {
                    ShowMessageBox("请选择一个LAD块，或包含LAD块的块组。", "迁移", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // 编译预检：仅"已编译一致"的块可转换；未编译（不一致）的直接剔除
                using (var preflightForm = GetForegroundWindow())
                using (var preflight = new MigratePreflightForm(selectedBlocks))
                {
                    if (preflight.ShowDialog(preflightForm) != DialogResult.OK)
                        return; // 用户取消 / 关闭
                    selectedBlocks = preflight.ConsistentBlocks;
                }
                if (selectedBlocks.Count == 0)
                {
                    ShowMessageBox("所选程序块均未编译通过（不一致），无法转换。", "迁移", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // 捕获块名 + XML + 原始块组
                var exports = new List<KeyValuePair<string, string>>();
                // Keyed by block name with ordinal comparison. ResolveLadBlocks removes duplicate
                // names, so each name maps to a single original group for import.
                var groupByName = new Dictionary<string, PlcBlockGroup>(StringComparer.Ordinal);
                foreach (PlcBlock block in selectedBlocks)
                {
                    // The order of exports follows selectedBlocks, and BuildTask pairs returned
                    // job ids with blocks by index. That order must be kept for the pairing to
                    // stay correct.
                    exports.Add(new KeyValuePair<string, string>(block.Name, ExportBlockXml(block)));
                    groupByName[block.Name] = block.Parent as PlcBlockGroup;
                }

                var extra = new Dictionary<string, object>
                {
                    { "zip", ZipBuilder.BuildBase64(exports) },
                    { "format", "scl" },
                };

                bool finished = false;

                using (var api = new ConversionApi(CloudBaseUrl, "/api/v1/lad2scl", "LAD转SCL", null))
                {
                    BatchSubmission submission;
                    PaymentQuote ladQuote;
                    if (!api.TrySubmitBatch(extra, out submission, out ladQuote))
                    {
                        string orderId, qr, codeUrl;
                        orderId = CreateWxPayOrder(ladQuote.CreateOrderUrl, "mig",
                            ladQuote.Description, ladQuote.AmountFen,
                            out qr, out codeUrl);
                        using (var ownerPaidForm = GetForegroundWindow())
                        using (var paymentForm = new WeChatPaymentForm(
                            qr, codeUrl,
                            ladQuote.CreateOrderUrl + "/" + Uri.EscapeDataString(orderId),
                            ladQuote.AmountFen))
                        {
                            paymentForm.ShowDialog(ownerPaidForm);
                            if (!paymentForm.Paid)
                                throw new OperationCanceledException("支付未完成，迁移已中止。");
                        }
                        submission = api.SubmitBatch(extra, orderId, ladQuote.SubmitHeader);
                    }
                    // The index pairing in BuildTask needs one job id per block, so a count
                    // mismatch stops the run before any task is stored.
                    if (submission.JobIds.Count != selectedBlocks.Count)
                        throw new InvalidOperationException("服务器返回的任务数与提交的块数不一致（" +
                            submission.JobIds.Count + " / " + selectedBlocks.Count + "）。");

                    TaskRecord task = BuildTask(submission, selectedBlocks);
                    _taskStore.AddOrUpdate(task);
                    // The per-name groups are passed only for this batch, so results import next
                    // to their source blocks.
                    finished = RunTaskCenter(api, task, groupByName, null);
                }
                if (!finished)
                    ShowCloseNotice("任务仍在云端继续，可通过\"任务中心\"菜单再次导入结果。");
            }
            catch (OperationCanceledException oce)
            {
                ShowMessageBox(oce.Message, "迁移", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                ShowMessageBox("迁移失败：" + Unwrap(ex).Message, "迁移错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { s_MigrationRunning = false; }
        }

        /// <summary>从所选对象解析出其中 LAD 语言的块（块组递归包含子组）。</summary>
        private static IList<PlcBlock> ResolveLadBlocks(IEnumerable<IEngineeringObject> selection)
        {
            var result = new List<PlcBlock>();
            // Deduplicates by name only, with ordinal comparison. Blocks with the same name in
            // different groups or PLCs keep just the first one found, in depth-first order: a
            // group's own blocks before its subgroups.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            if (selection == null) return result;
            foreach (IEngineeringObject eng in selection)
            {
                if (eng is PlcBlock)
                {
                    AddLadBlock(result, seen, (PlcBlock)eng);
                }
                else if (eng is PlcBlockGroup)
                {
                    CollectLadBlocks((PlcBlockGroup)eng, result, seen);
                }
            }
            return result;
        }

        private static void CollectLadBlocks(PlcBlockGroup group, IList<PlcBlock> result, HashSet<string> seen)
        {
            foreach (PlcBlock block in group.Blocks)
                AddLadBlock(result, seen, block);
            foreach (PlcBlockUserGroup sub in group.Groups)
                CollectLadBlocks(sub, result, seen);
        }

        private static void AddLadBlock(IList<PlcBlock> result, HashSet<string> seen, PlcBlock block)
        {
            if (block == null || block.ProgrammingLanguage != ProgrammingLanguage.LAD) return;
            if (seen.Add(block.Name)) result.Add(block);
        }

        private static TaskRecord BuildTask(BatchSubmission submission, IList<PlcBlock> blocks)
        {
            // The project is taken from the first block only. blocks is non-empty here because the
            // caller stopped on an empty list.
            Project project = FindProject(blocks[0]);
            var task = new TaskRecord
            {
                Id = submission.BatchId,
                Kind = "lad2scl",
                CreatedAt = DateTime.UtcNow,
                ProjectName = project?.Name,
                ProjectPath = project?.Path?.FullName,
                State = "submitted"
            };
            // Pairs by index and stops at the shorter list. The caller already ensures both counts
            // are equal.
            for (int i = 0; i < blocks.Count && i < submission.JobIds.Count; i++)
            {
                task.Entries.Add(new TaskEntry
                {
                    JobId = submission.JobIds[i],
                    BlockName = blocks[i].Name
                });
            }
            return task;
        }

        private static Project FindProject(IEngineeringObject obj)
        {
            var current = obj;
            while (current != null)
            {
                if (current is Project project)
                    return project;
                // Climbs parents until a Project is reached. It assumes every parent in the chain
                // is an IEngineeringInstance; reaching the root gives null.
                current = ((IEngineeringInstance)current).Parent;
            }
            return null;
        }

        private void OnTaskCenter(MenuSelectionProvider<IEngineeringObject> menuSelectionProvider)
        {
            if (s_MigrationRunning)
            {
                ShowMessageBox("已有转换任务正在进行中。", "任务中心", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            s_MigrationRunning = true;
            try
            {
                PlcBlockGroup blockGroup = null;
                foreach (IEngineeringObject eng in menuSelectionProvider.GetSelection<IEngineeringObject>())
                {
                    // The first selected item that resolves to a group becomes the fallback target
                    // for tasks whose original group cannot be found.
                    blockGroup = ResolveTargetGroup(eng);
                    if (blockGroup != null) break;
                }
                // History is polled through the lad2scl client for every kind of task, since
                // status and result requests use job and batch ids rather than the submit path.
                using (var api = new ConversionApi(CloudBaseUrl, "/api/v1/lad2scl", "LAD转SCL", null))
                {
                    if (!RunTaskCenter(api, null, null, blockGroup))
                        ShowCloseNotice("任务仍在云端继续，可通过\"任务中心\"菜单再次导入结果。");
                }
            }
            catch (Exception ex)
            {
                ShowMessageBox("任务中心失败：" + Unwrap(ex).Message, "任务中心", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { s_MigrationRunning = false; }
        }

        /// <summary>是否有仍在排队/转换中的条目（尚未最终成功或失败）。</summary>
        private static bool HasPending(TaskRecord task)
        {
            // An entry counts as pending until it is marked either imported or failed. A task with
            // no entries is never pending.
            return task != null && task.Entries.Any(e => !e.Imported && !e.Failed);
        }

        /// <summary>
        /// 云端任务中心：展示历史任务和本次提交任务，轮询尚未完成的任务。
        /// activeTask/groupByName 仅用于“本次提交”任务；其它任务按块名在所打开的项目中查找所属组。
        /// </summary>
        private bool RunTaskCenter(ConversionApi api, TaskRecord activeTask,
            IDictionary<string, PlcBlockGroup> groupByName, PlcBlockGroup fallbackGroup)
        {
            // Newest first. The active task replaces its stored copy and goes to the top, so
            // polling updates the in-memory instance the caller holds.
            var tasks = _taskStore.Load().OrderByDescending(t => t.CreatedAt).ToList();
            if (activeTask != null)
            {
                tasks.RemoveAll(t => string.Equals(t.Id, activeTask.Id, StringComparison.Ordinal));
                tasks.Insert(0, activeTask);
            }
            var pollStopwatch = Stopwatch.StartNew();
            // The whole polling session gives up after 30 minutes (1800 s), measured from when the
            // window opens, not per task.
            TimeSpan pollTimeout = TimeSpan.FromSeconds(1800);
            bool finished = false;

            using (var ownerForm = GetForegroundWindow())
            using (var form = new TaskCenterForm())
            {
                form.Populate(tasks);
                form.DocumentRequested = (entry, kind) => ShowSavedDocument(api, entry, kind);
                form.Show(ownerForm);
                try
                {
                    if (tasks.Count == 0)
                        form.SetStatus("没有转换任务。");
                    while (true)
                    {
                        // Cancel is checked before each task poll as well as here, so closing the
                        // window stops the loop within one network call.
                        if (form.Cancelled) return finished;

                        foreach (TaskRecord task in tasks)
                        {
                            if (form.Cancelled) return finished;
                            if (!HasPending(task)) continue;
                            // The cached original groups belong only to the active task. Other
                            // tasks find their group by block name in an open project.
                            IDictionary<string, PlcBlockGroup> entryGroups =
                                activeTask != null && task.Id == activeTask.Id ? groupByName : null;
                            // Single-job kinds are polled per entry by job id; every other kind is
                            // treated as a batch and polled by task id.
                            if (string.Equals(task.Kind, "txt2scl", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(task.Kind, "txt2lad", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(task.Kind, "reverse-docs", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(task.Kind, "block-sim", StringComparison.OrdinalIgnoreCase))
                                PollSingleJobTask(api, form, task, entryGroups, fallbackGroup);
                            else
                                PollBatchTask(api, form, task, entryGroups, fallbackGroup);
                        }

                        bool allDone = !tasks.Any(HasPending);
                        if (allDone)
                        {
                            if (tasks.Count > 0)
                                form.SetStatus("全部任务已完成，可关闭窗口。");
                            form.SetProgress(100);
                            finished = true;
                        }
                        else
                        {
                            if (pollStopwatch.Elapsed > pollTimeout)
                            {
                                form.SetStatus("等待超时，任务仍在云端继续。");
                                return false;
                            }
                            int totalDone = tasks.Sum(t => t.Entries.Count(e => e.Imported || e.Failed));
                            int totalAll = tasks.Sum(t => t.Entries.Count);
                            form.SetStatus(string.Format("正在处理 {0} 个任务... 已完成 {1}/{2}", tasks.Count, totalDone, totalAll));
                            // Progress is a whole percentage. For example, 3 finished out of 8
                            // gives 37. Math.Max keeps zero entries from dividing by zero.
                            form.SetProgress(totalDone * 100 / Math.Max(1, totalAll));
                        }

                        // 等待 2s 但保持界面可点击（取消按钮立即生效）
                        PumpFor(form, 2000);
                    }
                }
                finally
                {
                    // Closes the window on every way out: cancel, timeout, or an exception from
                    // polling.
                    form.CloseCompleted();
                }
            }
            return finished;
            }

        private void PollBatchTask(ConversionApi api, TaskCenterForm form, TaskRecord task,
            IDictionary<string, PlcBlockGroup> groupByName, PlcBlockGroup fallbackGroup)
        {
            BatchStatus status = api.GetBatchState(task.Id);
            foreach (BatchJob job in status.Jobs)
            {
                TaskEntry entry = FindEntry(task, job.JobId);
                // Entries already imported or failed are skipped, so a job is imported once even
                // when later polls still report it as done.
                if (entry == null || entry.Imported || entry.Failed) continue;

                if (job.State == JobState.Done)
                {
                    // ImportEntry fetches the result again by job id, so each completed job costs
                    // one more state request.
                    ImportEntry(api, task, entry, groupByName, fallbackGroup, job.JobId);
                    form.SetState(task.Id, job.JobId, EntryState(entry), entry.Imported ? BlockStatus.Imported : BlockStatus.Failed);
                }
                else if (job.State == JobState.Failed)
                {
                    entry.Failed = true;
                    entry.Error = string.IsNullOrEmpty(job.Error) ? "云端转换失败。" : job.Error;
                    form.SetState(task.Id, job.JobId, EntryState(entry), BlockStatus.Failed);
                }
                else
                {
                    bool running = job.State == JobState.Running;
                    form.SetState(task.Id, job.JobId, running ? "转换中" : "排队", running ? BlockStatus.Converting : BlockStatus.Queued);
                }
            }
            // State is saved after every poll, so progress survives the window being closed or the
            // host shutting down.
            UpdateTaskState(task);
            _taskStore.AddOrUpdate(task);
        }

        private void PollSingleJobTask(ConversionApi api, TaskCenterForm form, TaskRecord task,
            IDictionary<string, PlcBlockGroup> groupByName, PlcBlockGroup fallbackGroup)
        {
            foreach (TaskEntry entry in task.Entries)
            {
                if (entry.Imported || entry.Failed) continue;
                string workflow, format;
                JobState state = api.GetState(entry.JobId, out workflow, out format);

                if (state == JobState.Done)
                {
                    // Docs and sim results are saved as Markdown files instead of being imported
                    // into the project.
                    if (IsDocKind(task.Kind)) SaveDocsEntry(api, entry, entry.JobId, task.Kind);
                    else ImportEntry(api, task, entry, groupByName, fallbackGroup, entry.JobId);
                    form.SetState(task.Id, entry.JobId, EntryState(entry), entry.Imported ? BlockStatus.Imported : BlockStatus.Failed);
                }
                else if (state == JobState.Failed)
                {
                    entry.Failed = true;
                    entry.Error = "云端转换失败。";
                    form.SetState(task.Id, entry.JobId, EntryState(entry), BlockStatus.Failed);
                }
                else
                {
                    bool running = state == JobState.Running;
                    form.SetState(task.Id, entry.JobId, running ? "转换中" : "排队", running ? BlockStatus.Converting : BlockStatus.Queued);
                }
            }
            UpdateTaskState(task);
            _taskStore.AddOrUpdate(task);
        }

        private static string EntryState(TaskEntry entry)
        {
            if (entry.Imported) return "完成";
            string message = string.IsNullOrEmpty(entry.Error) ? "错误" : entry.Error;
            // Long errors are cut to 40 characters plus an ellipsis so the status cell stays
            // short.
            if (message.Length > 40) message = message.Substring(0, 40) + "…";
            return "失败(" + message + ")";
        }

        /// <summary>保持表单可交互地等待指定毫秒（用于两次轮询之间）。</summary>
        private static void PumpFor(TaskCenterForm form, int milliseconds)
        {
            // Waits in 100 ms steps while pumping messages, so the cancel button responds within
            // about 100 ms and not after the full 2 s.
            DateTime limit = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (DateTime.UtcNow < limit)
            {
                Application.DoEvents();
                if (form.Cancelled) return;
                System.Threading.Thread.Sleep(100);
            }
        }

        private void ImportEntry(ConversionApi api, TaskRecord task, TaskEntry entry,
            IDictionary<string, PlcBlockGroup> groupByName, PlcBlockGroup fallbackGroup, string jobId)
        {
            try
            {
                PlcBlockGroup blockGroup = ResolveEntryGroup(task, entry, groupByName, fallbackGroup);
                if (blockGroup == null)
                    throw new InvalidOperationException("无法定位块 '" + entry.BlockName + "' 所在的块组，请打开其原项目或在树中选择目标块组。");

                string content, format;
                JobState state = api.GetState(jobId, out content, out format);
                // Any failure in this method, including a missing group, marks the entry failed
                // instead of stopping the polling loop.
                if (state != JobState.Done || content == null)
                    throw new InvalidOperationException("云端转换未返回结果。");

                if (string.Equals(format, "simaticml", StringComparison.OrdinalIgnoreCase))
                {
                    if (string.Equals(task.Kind, "txt2lad", StringComparison.OrdinalIgnoreCase))
                    {
                        // The generated LAD block keeps whatever name TIA gives it on import. That
                        // name replaces the placeholder entry name, so later lookups by name work.
                        string finalName = ImportLadBlock(blockGroup, content);
                        if (!string.IsNullOrEmpty(finalName))
                            entry.BlockName = finalName; // 记录博途实际导入的块名
                    }
                    else
                    {
                        // Override import replaces a block with the same name in the group. The
                        // block is then renamed with the suffix "_scl".
                        ImportBlock(blockGroup, entry.BlockName, content);
                    }
                }
                else if (string.Equals(format, "scl", StringComparison.OrdinalIgnoreCase))
                {
                    ImportSclSource(blockGroup, entry.BlockName, content);
                }
                else
                {
                    throw new InvalidOperationException("未知的结果格式：" + format);
                }

                entry.Imported = true;
                entry.Error = null;
            }
            catch (Exception ex)
            {
                entry.Failed = true;
                entry.Error = Unwrap(ex).Message;
            }
        }

        private static bool IsDocKind(string kind)
        {
            return string.Equals(kind, "reverse-docs", StringComparison.OrdinalIgnoreCase)
                || string.Equals(kind, "block-sim", StringComparison.OrdinalIgnoreCase);
        }

        private static string DocActionLabel(string kind)
        {
            return string.Equals(kind, "block-sim", StringComparison.OrdinalIgnoreCase) ? "程序块仿真" : "逆向生成程序块文档";
        }

        private static string DocLabel(string kind)
        {
            return string.Equals(kind, "block-sim", StringComparison.OrdinalIgnoreCase) ? "仿真报告" : "技术文档";
        }

        /// <summary>完成后把 Markdown 写入文档目录。</summary>
        private static void SaveDocsEntry(ConversionApi api, TaskEntry entry, string jobId, string kind)
        {
            try
            {
                string content, format;
                JobState state = api.GetState(jobId, out content, out format);
                if (state != JobState.Done || content == null)
                    throw new InvalidOperationException("云端未返回" + DocLabel(kind) + "。");
                if (!string.Equals(format, "markdown", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("未知的结果格式：" + format);

                entry.ResultPath = WriteDocFile(jobId, entry.BlockName, content, DocLabel(kind));
                entry.Imported = true;
                entry.Error = null;
            }
            catch (Exception ex)
            {
                entry.Failed = true;
                entry.Error = Unwrap(ex).Message;
            }
        }

        private static string WriteDocFile(string jobId, string blockName, string markdown, string docLabel)
        {
            string root = AddInSettings.DocsDirectory();
            if (string.IsNullOrEmpty(root))
                throw new InvalidOperationException("无法定位文档目录。");
            // Each job gets its own folder, so reports for the same block from different jobs do
            // not overwrite each other.
            string sub = Path.Combine(root, SafeFileName(string.IsNullOrEmpty(jobId) ? "job" : jobId));
            Directory.CreateDirectory(sub);
            string file = Path.Combine(sub, SafeFileName(string.IsNullOrEmpty(blockName) ? "block" : blockName) + "_" + docLabel + ".md");
            // Written as UTF-8 without a BOM.
            File.WriteAllText(file, markdown ?? "", new System.Text.UTF8Encoding(false));
            return file;
        }

        private static bool ShowSavedDocument(ConversionApi api, TaskEntry entry, string kind)
        {
            string action = DocActionLabel(kind);
            try
            {
                string path = entry.ResultPath;
                // A missing or deleted file is fetched from the cloud again before giving up.
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    SaveDocsEntry(api, entry, entry.JobId, kind);
                    path = entry.ResultPath;
                }
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    ShowMessageBox(DocLabel(kind) + "尚未生成或已丢失，请稍后重试。", action, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                string markdown = File.ReadAllText(path);
                using (var form = GetForegroundWindow())
                using (var viewer = new ReverseDocsForm(entry.BlockName, markdown, path, action, DocLabel(kind)))
                {
                    viewer.ShowDialog(form);
                }
                return true;
            }
            catch (Exception ex)
            {
                ShowMessageBox("打开文档失败：" + Unwrap(ex).Message, action, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        private static string SafeFileName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "block";
            char[] invalid = Path.GetInvalidFileNameChars();
            var sb = new System.Text.StringBuilder(name.Length);
            foreach (char c in name)
                sb.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
            // Invalid file-name characters become '_'. A name that is empty after trimming falls
            // back to "block".
            string cleaned = sb.ToString().Trim();
            return cleaned.Length == 0 ? "block" : cleaned;
        }

        /// <summary>导入生成块需落在原块所在的块组。缓存项优先；其次按项目 Path/名称在打开的项目中重新定位；最后使用 fallbackGroup。</summary>
        private PlcBlockGroup ResolveEntryGroup(TaskRecord task, TaskEntry entry,
            IDictionary<string, PlcBlockGroup> groupByName, PlcBlockGroup fallbackGroup)
        {
            if (groupByName != null && entry.BlockName != null
                && groupByName.TryGetValue(entry.BlockName, out PlcBlockGroup found))
                return found;
            // Lookup order is: the cached group from this run, then the group holding a block of
            // the same name in the reopened project, then the group selected by the user.
            return FindOriginalGroup(task, entry.BlockName) ?? fallbackGroup;
        }

        private PlcBlockGroup FindOriginalGroup(TaskRecord task, string blockName)
        {
            if (task == null || string.IsNullOrEmpty(blockName)) return null;
            Project project = FindOpenProject(task.ProjectPath, task.ProjectName);
            if (project == null) return null;
            return FindBlockGroupInProject(project, blockName);
        }

        private Project FindOpenProject(string path, string name)
        {
            try
            {
                // A path match is tried first, across every open project, before any match by
                // name. Both comparisons ignore case.
                foreach (Project project in m_TiaPortal.Projects)
                    if (!string.IsNullOrEmpty(path) && project.Path != null &&
                        string.Equals(project.Path.FullName, path, StringComparison.OrdinalIgnoreCase)) return project;
                foreach (Project project in m_TiaPortal.Projects)
                    if (!string.IsNullOrEmpty(name) && string.Equals(project.Name, name, StringComparison.OrdinalIgnoreCase)) return project;
            }
            catch { }
            return null;
        }

        private static PlcBlockGroup FindBlockGroupInProject(Project project, string blockName)
        {
            foreach (PlcSoftware software in EnumeratePlcSoftware(project))
            {
                PlcBlockGroup found = FindBlockGroup(software.BlockGroup, blockName);
                if (found != null) return found;
            }
            return null;
        }

        private static IEnumerable<PlcSoftware> EnumeratePlcSoftware(Project project)
        {
            var result = new List<PlcSoftware>();
            try
            {
                foreach (Siemens.Engineering.HW.Device device in project.Devices)
                    CollectPlcSoftware(device.DeviceItems, result);
            }
            catch { }
            return result;
        }

        private static void CollectPlcSoftware(Siemens.Engineering.HW.DeviceItemComposition items, IList<PlcSoftware> result)
        {
            foreach (Siemens.Engineering.HW.DeviceItem item in items)
            {
                // A device item that cannot give software is skipped, but its child items are
                // still searched.
                try
                {
                    var container = item.GetService<Siemens.Engineering.HW.Features.SoftwareContainer>();
                    PlcSoftware software;
                    if (container != null && (software = container.Software as PlcSoftware) != null) result.Add(software);
                }
                catch { }
                CollectPlcSoftware(item.DeviceItems, result);
            }
        }

        private static PlcBlockGroup FindBlockGroup(PlcBlockGroup group, string blockName)
        {
            foreach (PlcBlock block in group.Blocks)
                if (string.Equals(block.Name, blockName, StringComparison.Ordinal)) return group;
            foreach (PlcBlockUserGroup child in group.Groups)
            {
                PlcBlockGroup found = FindBlockGroup(child, blockName);
                if (found != null) return found;
            }
            return null;
        }

        private static TaskEntry FindEntry(TaskRecord task, string jobId)
        {
            foreach (TaskEntry entry in task.Entries)
                if (string.Equals(entry.JobId, jobId, StringComparison.Ordinal)) return entry;
            return null;
        }

        private static void UpdateTaskState(TaskRecord task)
        {
            // An empty entry list counts as "imported", because All returns true on an empty
            // sequence.
            if (task.Entries.All(e => e.Imported)) task.State = "imported";
            else if (!task.Entries.Any(e => !e.Imported && !e.Failed)) task.State = "failed";
            else if (task.Entries.Any(e => e.Imported || e.Failed)) task.State = "partial";
            else task.State = "submitted";
        }

        private void OnTxt2Scl(MenuSelectionProvider<IEngineeringObject> menuSelectionProvider)
        {
            if (s_MigrationRunning)
            {
                ShowMessageBox("已有转换任务正在进行中。", "文本转SCL", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            s_MigrationRunning = true;
            try
            {
                IEngineeringObject selected = menuSelectionProvider.GetSelection<IEngineeringObject>().FirstOrDefault();
                PlcBlockGroup blockGroup = ResolveTargetGroup(selected);
                if (blockGroup == null)
                {
                    ShowMessageBox("请在PLC块组或程序块上执行此操作。", "文本转SCL", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                string requirementText;
                string blockName;
                using (var form = GetForegroundWindow())
                using (var dlg = new Txt2SclForm())
                {
                    if (dlg.ShowDialog(form) != DialogResult.OK) return;
                    requirementText = dlg.RequirementText;
                    blockName = dlg.BlockName;
                }

                var extra = new Dictionary<string, object> { { "text", requirementText } };
                if (!string.IsNullOrEmpty(blockName)) extra["blockName"] = blockName;

                using (var api = new ConversionApi(CloudBaseUrl, "/api/v1/txt2scl", "文本转SCL", null))
                {
                    string jobId;
                    PaymentQuote quote;
                    if (!api.TrySubmitJob(extra, out jobId, out quote))
                    {
                        string qr, codeUrl;
                        string orderId = CreateWxPayOrder(quote.CreateOrderUrl, "txt",
                            quote.Description, quote.AmountFen, out qr, out codeUrl);
                        using (var ownerPaidForm = GetForegroundWindow())
                        using (var paymentForm = new WeChatPaymentForm(
                            qr, codeUrl,
                            quote.CreateOrderUrl + "/" + Uri.EscapeDataString(orderId),
                            quote.AmountFen))
                        {
                            paymentForm.ShowDialog(ownerPaidForm);
                            if (!paymentForm.Paid)
                                throw new OperationCanceledException("支付未完成，文本转SCL已中止。");
                        }
                        jobId = api.Submit(extra, orderId, quote.SubmitHeader);
                    }
                    // Entries without a chosen name get a placeholder label. ResolveEntryGroup
                    // then finds no cached group, so the selected blockGroup is used for import.
                    string entryName = string.IsNullOrEmpty(blockName) ? "文本需求" : blockName;
                    var task = new TaskRecord { Id = jobId, Kind = "txt2scl", CreatedAt = DateTime.UtcNow, State = "submitted" };
                    task.Entries.Add(new TaskEntry { JobId = jobId, BlockName = entryName });
                    _taskStore.AddOrUpdate(task);
                    if (!RunTaskCenter(api, task, null, blockGroup))
                        ShowCloseNotice("任务仍在云端继续，可通过\"任务中心\"菜单再次导入结果。");
                }
            }
            catch (OperationCanceledException oce)
            {
                ShowMessageBox(oce.Message, "文本转SCL", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                ShowMessageBox("文本转SCL失败：" + Unwrap(ex).Message, "文本转SCL", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { s_MigrationRunning = false; }
        }

        private void OnTxt2Lad(MenuSelectionProvider<IEngineeringObject> menuSelectionProvider)
        {
            if (s_MigrationRunning)
            {
                ShowMessageBox("已有转换任务正在进行中。", "文本转梯形图", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            s_MigrationRunning = true;
            try
            {
                IEngineeringObject selected = menuSelectionProvider.GetSelection<IEngineeringObject>().FirstOrDefault();
                PlcBlockGroup blockGroup = ResolveTargetGroup(selected);
                if (blockGroup == null)
                {
                    ShowMessageBox("请在PLC块组或程序块上执行此操作。", "文本转梯形图", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                string requirementText;
                string blockName;
                using (var form = GetForegroundWindow())
                using (var dlg = new Txt2SclForm("文本转梯形图", "用自然语言描述要生成的梯形图程序块", "示例：实现一个带启停、故障复位和过载保护的电机控制块，含运行指示。"))
                {
                    if (dlg.ShowDialog(form) != DialogResult.OK) return;
                    requirementText = dlg.RequirementText;
                    blockName = dlg.BlockName;
                }

                // 把目标 PLC/项目的已知上下文追加进需求文本（不改协议）：语言、下一个可用块号、指定块名
                string ctx = BuildTxt2LadContext(blockGroup, blockName);
                // The project context is added to the requirement text itself, so the request
                // fields do not change.
                if (!string.IsNullOrEmpty(ctx)) requirementText = requirementText + "\r\n\r\n" + ctx;

                var extra = new Dictionary<string, object> { { "text", requirementText } };
                if (!string.IsNullOrEmpty(blockName)) extra["blockName"] = blockName;

                using (var api = new ConversionApi(CloudBaseUrl, "/api/v1/txt2lad", "文本转梯形图", null))
                {
                    string jobId;
                    PaymentQuote quote;
                    if (!api.TrySubmitJob(extra, out jobId, out quote))
                    {
                        string qr, codeUrl;
                        string orderId = CreateWxPayOrder(quote.CreateOrderUrl, "lad",
                            quote.Description, quote.AmountFen, out qr, out codeUrl);
                        using (var ownerPaidForm = GetForegroundWindow())
                        using (var paymentForm = new WeChatPaymentForm(
                            qr, codeUrl,
                            quote.CreateOrderUrl + "/" + Uri.EscapeDataString(orderId),
                            quote.AmountFen))
                        {
                            paymentForm.ShowDialog(ownerPaidForm);
                            if (!paymentForm.Paid)
                                throw new OperationCanceledException("支付未完成，文本转梯形图已中止。");
                        }
                        jobId = api.Submit(extra, orderId, quote.SubmitHeader);
                    }
                    string entryName = string.IsNullOrEmpty(blockName) ? "梯形图需求" : blockName;
                    var task = new TaskRecord { Id = jobId, Kind = "txt2lad", CreatedAt = DateTime.UtcNow, State = "submitted" };
                    task.Entries.Add(new TaskEntry { JobId = jobId, BlockName = entryName });
                    _taskStore.AddOrUpdate(task);
                    if (!RunTaskCenter(api, task, null, blockGroup))
                        ShowCloseNotice("任务仍在云端继续，可通过\"任务中心\"菜单再次导入结果。");
                }
            }
            catch (OperationCanceledException oce)
            {
                ShowMessageBox(oce.Message, "文本转梯形图", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                ShowMessageBox("文本转梯形图失败：" + Unwrap(ex).Message, "文本转梯形图", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { s_MigrationRunning = false; }
        }

        /// <summary>读取目标 PLC/项目的已知上下文（语言、下一个可用块号、指定块名），以追加到文本需求末尾；读取失败返回 null。</summary>
        private static string BuildTxt2LadContext(PlcBlockGroup blockGroup, string blockName)
        {
            try
            {
                var lines = new List<string>();
                string culture = TargetCulture(blockGroup);
                if (!string.IsNullOrEmpty(culture)) lines.Add("博途语言（culture）：" + culture);
                try
                {
                    PlcSoftware plc = FindPlcSoftware(blockGroup);
                    if (plc != null)
                    {
                        int nextFb, nextFc;
                        NextBlockNumbers(plc, out nextFb, out nextFc);
                        lines.Add("下一个可用 FB 编号：" + nextFb);
                        lines.Add("下一个可用 FC 编号：" + nextFc);
                    }
                }
                catch { }
                if (!string.IsNullOrEmpty(blockName)) lines.Add("指定块名称：" + blockName);
                if (lines.Count == 0) return null;
                return "--- 当前博途项目信息（生成程序块时请遵守）---\r\n" + string.Join("\r\n", lines);
            }
            catch { return null; }
        }

        private static string TargetCulture(PlcBlockGroup blockGroup)
        {
            try
            {
                Project project = FindProject(blockGroup);
                LanguageSettings settings = project?.LanguageSettings;
                Language language = settings?.EditingLanguage;
                return language?.Culture?.Name;
            }
            catch { return null; }
        }

        private static void NextBlockNumbers(PlcSoftware plc, out int nextFb, out int nextFc)
        {
            int maxFb = 0;
            int maxFc = 0;
            CollectBlockNumbers(plc.BlockGroup, ref maxFb, ref maxFc);
            // The next number is the highest existing FB or FC number plus one. For example, FBs
            // 1, 5 and 12 give 13; a PLC with no FCs gives 1.
            nextFb = maxFb + 1;
            nextFc = maxFc + 1;
        }

        private static void CollectBlockNumbers(PlcBlockGroup group, ref int maxFb, ref int maxFc)
        {
            if (group == null) return;
            foreach (PlcBlock block in group.Blocks)
            {
                try
                {
                    if (block is FB) maxFb = Math.Max(maxFb, block.Number);
                    else if (block is FC) maxFc = Math.Max(maxFc, block.Number);
                }
                catch { }
            }
            foreach (PlcBlockUserGroup sub in group.Groups)
                CollectBlockNumbers(sub, ref maxFb, ref maxFc);
        }

        private static PlcBlockGroup ResolveTargetGroup(IEngineeringObject selected)
        {
            if (selected is PlcBlockGroup group) return group;
            if (selected is PlcBlock block) return block.Parent as PlcBlockGroup;
            return null;
        }

        /// <summary>
        /// 向下单地址发起微信支付 Native 订单；返回 orderId，并输出二维码与 codeUrl。
        /// </summary>
        private static string CreateWxPayOrder(string orderUrl, string orderPrefix, string description, int amountFen, out string qrCode, out string codeUrl)
        {
            if (string.IsNullOrEmpty(orderUrl))
                throw new ArgumentException("orderUrl required");

            // The local id is the prefix plus local time down to milliseconds, for example
            // "mig20240101120000123". It is unique per click, not across machines.
            string orderId = orderPrefix + DateTime.Now.ToString("yyyyMMddHHmmssfff");
            // Limits the description to 120 UTF-8 bytes without splitting a character. For
            // example, 40 Chinese characters at 3 bytes each fill it exactly.
            description = TruncateUtf8(description ?? "", 120);

            using (var http = new System.Net.Http.HttpClient())
            {
                var payload = Json.Stringify(new Dictionary<string, object>
                {
                    { "orderId", orderId },
                    { "description", description },
                    { "amount", amountFen }
                });
                var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, orderUrl);
                req.Content = new System.Net.Http.StringContent(payload, System.Text.Encoding.UTF8, "application/json");
                using (req)
                using (var resp = http.SendAsync(req).Result)
                {
                    string respBody = resp.Content.ReadAsStringAsync().Result;
                    if (!resp.IsSuccessStatusCode)
                        throw new InvalidOperationException("创建订单失败（HTTP " + (int)resp.StatusCode + "）：" + respBody);

                    var map = Json.Parse(respBody);
                    if (!map.ContainsKey("orderId")) throw new InvalidOperationException("创建订单响应缺少 'orderId'。");
                    if (!map.ContainsKey("codeUrl")) throw new InvalidOperationException("创建订单响应缺少 'codeUrl'。");
                    if (!map.ContainsKey("qrCode")) throw new InvalidOperationException("创建订单响应缺少 'qrCode'。");
                    orderId = (string)map["orderId"];
                    codeUrl = (string)map["codeUrl"];
                    qrCode = (string)map["qrCode"];
                }
            }
            return orderId;
        }

        private static string TruncateUtf8(string s, int maxBytes)
        {
            int bytes = 0;
            var sb = new System.Text.StringBuilder();
            foreach (char c in s)
            {
                // Counting is done per char, so a surrogate pair is counted as 3 + 3 bytes rather
                // than 4. This only makes the result shorter, never too long.
                int len = System.Text.Encoding.UTF8.GetByteCount(c.ToString());
                if (bytes + len > maxBytes) break;
                bytes += len;
                sb.Append(c);
            }
            return sb.ToString();
        }

        private string ExportBlockXml(PlcBlock block)
        {
            // The temp file name depends on the block name, so the same name always reuses the
            // same path. The file is deleted even when export fails.
            string tempXmlFile = Path.Combine(Path.GetTempPath(), "ladmigr_" + block.Name + ".xml");
            try
            {
                block.Export(new FileInfo(tempXmlFile), ExportOptions.WithDefaults);
                return File.ReadAllText(tempXmlFile);
            }
            finally
            {
                try { if (File.Exists(tempXmlFile)) File.Delete(tempXmlFile); }
                catch { }
            }
        }

        private void ImportBlock(PlcBlockGroup blockGroup, string originalBlockName, string sclXml)
        {
            string tempXmlFile = Path.Combine(Path.GetTempPath(), "ladmigr_import_" + originalBlockName + ".xml");
            try
            {
                File.WriteAllText(tempXmlFile, sclXml);
                IList<PlcBlock> importedBlocks = blockGroup.Blocks.Import(new FileInfo(tempXmlFile), ImportOptions.Override, SWImportOptions.None);
                if (importedBlocks.Count > 0)
                {
                    var newBlock = importedBlocks[0];
                    newBlock.Name = originalBlockName + "_scl";
                }
            }
            finally
            {
                try { if (File.Exists(tempXmlFile)) File.Delete(tempXmlFile); }
                catch { }
            }
        }

        private static string ImportLadBlock(PlcBlockGroup blockGroup, string xml)
        {
            // A GUID name is used because the block name is unknown until after import.
            string tempXmlFile = Path.Combine(Path.GetTempPath(), "ladmigr_txt2lad_" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                File.WriteAllText(tempXmlFile, xml);
                IList<PlcBlock> importedBlocks = blockGroup.Blocks.Import(new FileInfo(tempXmlFile), ImportOptions.Override, SWImportOptions.None);
                return importedBlocks.Count > 0 ? importedBlocks[0].Name : null;
            }
            finally
            {
                try { if (File.Exists(tempXmlFile)) File.Delete(tempXmlFile); }
                catch { }
            }
        }

        private void ImportSclSource(PlcBlockGroup blockGroup, string blockName, string sclSource)
        {
            string sclFile = Path.Combine(Path.GetTempPath(), "ladmigr_scl_" + blockName + ".scl");
            try
            {
                // 先去掉云端返回内容的 BOM，再统一写入带 BOM 的 UTF-8
                if (!string.IsNullOrEmpty(sclSource) && sclSource[0] == '\uFEFF')
                    sclSource = sclSource.Substring(1);
                File.WriteAllText(sclFile, sclSource, new System.Text.UTF8Encoding(true));

                PlcSoftware plc = FindPlcSoftware(blockGroup);
                if (plc == null) throw new InvalidOperationException("无法定位块组对应的 PlcSoftware。");

                PlcExternalSourceSystemGroup ext = plc.ExternalSourceGroup;
                string tempName = blockName + "_scl";
                // Any source left over with the same name is deleted first, so CreateFromFile does
                // not fail on a duplicate.
                PlcExternalSource existing = ext.ExternalSources.Find(tempName);
                if (existing != null) existing.Delete();

                PlcExternalSource src = ext.ExternalSources.CreateFromFile(tempName, sclFile);
                src.GenerateBlocksFromSource();
                // The source is removed once blocks are generated, so only the blocks stay in the
                // project. If generation throws, the source is left in place.
                src.Delete();
            }
            finally
            {
                try { if (File.Exists(sclFile)) File.Delete(sclFile); }
                catch { }
            }
        }

        private static PlcSoftware FindPlcSoftware(PlcBlockGroup blockGroup)
        {
            IEngineeringObject current = blockGroup;
            while (current != null)
            {
                if (current is PlcSoftware plc) return plc;
                current = ((IEngineeringInstance)current).Parent;
            }
            return null;
        }

        /// <summary>
        /// Returns a zero-opacity, iconless form used only as a dialog owner. It is shown, briefly
        /// made TopMost and activated so the dialog opens above the host window, then TopMost is
        /// cleared so the dialog does not stay over every other window. Callers own it and must
        /// dispose it.
        /// </summary>
        private static Form GetForegroundWindow()
        {
            Form frm = new Form
            {
                Opacity = 0,
                ShowIcon = false,
            };
            frm.Show();
            // TopMost must be set after Show; setting it true, activating, then setting it false
            // brings the owner to the front without leaving it pinned on top.
            frm.TopMost = true;
            frm.Activate();
            frm.TopMost = false;

            return frm;
        }

        private static void ShowMessageBox(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            using (var form = GetForegroundWindow())
            {
                MessageBox.Show(form, text, caption, buttons, icon);
            }
        }

        private static void ShowCloseNotice(string message)
        {
            if (AddInSettings.Load().SuppressCloseNotice) return;
            using (var form = GetForegroundWindow())
            using (var notice = new CloseNoticeForm(message))
            {
                notice.ShowDialog(form);
                if (notice.Suppress) AddInSettings.SetSuppressCloseNotice(true);
            }
        }

        private static Exception Unwrap(Exception ex)
        {
            // Removes every layer of AggregateException nesting from .Result calls, so the user
            // sees the innermost message.
            while (ex is AggregateException aggregate && aggregate.InnerException != null)
                ex = aggregate.InnerException;
            return ex;
        }
    }
}
