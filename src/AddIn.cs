/*
 * Implements a TIA Portal context-menu add-in whose commands export PLC blocks or project data,
 * send them to a cloud conversion service, and bring the results back as imported blocks or saved
 * document files. Each menu item pairs a visibility callback, which reads the selection once and
 * logs its decision, with a click handler that rereads and validates the selection, submits a job,
 * and handles a payment quote when the first submit attempt returns false. Except for the online
 * viewer, each submitted job is stored as a TaskRecord and watched in a non-modal task center. The
 * task center polls the service, imports or saves results, and persists progress after every poll.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using MigratorAddIn.Forms;
using MigratorAddIn.Model;
using MigratorAddIn.Services;
using MigratorAddIn.Util;
using Siemens.Engineering;
using Siemens.Engineering.AddIn.Menu;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.ExternalSources;

namespace MigratorAddIn;

/// <summary>Siemens TIA Portal ContextMenu AddIn.</summary>
public class AddIn : ContextMenuAddIn
{
    /// <summary>
    /// Kept for looking up open projects: the single-project fallback in FindProjectForMetadata and
    /// the path or name match in FindOpenProject.
    /// </summary>
    private readonly TiaPortal m_TiaPortal;
    /// <summary>
    /// Passed to the base class as the menu root text and shown again as the title in AboutForm.
    /// </summary>
    private const string s_DisplayNameOfAddIn = "博途项目迁移工具";
    /// <summary>
    /// Shown in place of raw engine text whenever an exception or a selection read is recognised as
    /// stale; see CommandErrorText and RequireSelection.
    /// </summary>
    private const string s_StaleSelectionHint =
        "所选对象已失效（博途项目树刚刚刷新），请重新右键选择后再试。";
    /// <summary>
    /// Static busy flag shared by every AddIn instance. The seven long-running commands (LAD
    /// migration, both text commands, docs, simulation, knowledge graph and task center) refuse to
    /// start while it is set, set it on entry and clear it in finally. OnViewBlockOnline and
    /// OnAbout do not consult it.
    /// </summary>
    private static bool s_MigrationRunning;
    /// <summary>
    /// Persistent list of submitted TaskRecords; every submit and every poll writes the updated
    /// record back, so the task center can pick up unfinished work on a later opening.
    /// </summary>
    private readonly TaskStore _taskStore = new();

    /// <summary>Version + environment line shown in the secondary menu verification entry.</summary>
    private static readonly string TiaLine =
        $"v{typeof(TiaPortal).Assembly.GetName().Version.Major}";

    /// <summary>Format version used by the TIA engineering link modules, e.g. "V21".</summary>
    private static readonly string TiaEngineeringVersion =
        $"V{typeof(TiaPortal).Assembly.GetName().Version.Major}";

    /// <summary>
    /// Limits for the knowledge-graph upload checked by ConfirmTiaContextSize; exceeding either one
    /// only asks for confirmation and does not block. The 50L literal keeps the product in long: 50
    /// × 1024 × 1024 = 52,428,800 bytes.
    /// </summary>
    private const int TiaContextMaxFiles = 2000;
    private const long TiaContextMaxBytes = 50L * 1024 * 1024;

    /// <summary>Cloud conversion API base URL; configurable after publishing.</summary>
    private static string CloudBaseUrl
    {
        get
        {
            // Settings are loaded on every access, so a changed URL takes effect without reloading
            // the add-in. An empty setting falls back to the built-in default, and trailing
            // slashes are trimmed so paths such as "/api/v1/lad2scl" can be appended directly.
            string configured = AddInSettings.Load().CloudBaseUrl;
            return (string.IsNullOrEmpty(configured) ? "https://tia.example" : configured)
                .TrimEnd('/');
        }
    }

    /// <summary>Constructor for AddIn.</summary>
    public AddIn(TiaPortal tiaPortal)
        : base(s_DisplayNameOfAddIn)
    {
        // The host's TiaPortal instance is kept only for the project lookups; all other work goes
        // through the selected engineering objects.
        m_TiaPortal = tiaPortal;
        // ServicePointManager is static, so this protocol choice applies to the whole process
        // rather than only to this add-in's connections.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        AddInLog.Write("ADDIN-CREATE");
    }

    /// <summary>Builds context menu items.</summary>
    protected override void BuildContextMenuItems(ContextMenuAddInRoot addInRootSubmenu)
    {
        // Log which build is loaded and under which TIA Portal version.
        AddInLog.Write("MENU-BUILD v" + InstalledVersion() + " tia=" + TiaLine +
                       " cloudBaseUrl=" + CloudBaseUrl);

        // Items appear in the order they are added. Each action item pairs a click handler with a
        // status callback that is evaluated against the current selection; both text commands
        // share OnCanTextToBlock, and the separators are disabled no-op items.
        addInRootSubmenu.Items.AddActionItem<IEngineeringObject>(
            "LAD转SCL",
            OnMigrateToScl,
            OnCanMigrateToScl);

        addInRootSubmenu.Items.AddActionItem<IEngineeringObject>(
            "文本转SCL",
            OnTxt2Scl,
            OnCanTextToBlock);

        addInRootSubmenu.Items.AddActionItem<IEngineeringObject>(
            "文本转梯形图",
            OnTxt2Lad,
            OnCanTextToBlock);

        // Decorative separator — never actionable
        addInRootSubmenu.Items.AddActionItem<IEngineeringObject>(
            "———————",
            _ => { },
            _ => MenuStatus.Disabled);

        // Preview/online block viewing
        addInRootSubmenu.Items.AddActionItem<IEngineeringObject>(
            "在线查看程序块",
            OnViewBlockOnline,
            OnCanViewBlockOnline);

        // Reverse-generate program block documentation
        addInRootSubmenu.Items.AddActionItem<IEngineeringObject>(
            "逆向生成程序块文档",
            OnReverseDocs,
            OnCanGenerateBlockDoc);

        // Program block simulation
        addInRootSubmenu.Items.AddActionItem<IEngineeringObject>(
            "程序块仿真",
            OnBlockSim,
            OnCanBlockSim);

        // Knowledge-graph export of a whole PLC; its visibility accepts any selection inside a
        // project, and the click handler then narrows it to exactly one PLC.
        addInRootSubmenu.Items.AddActionItem<IEngineeringObject>(
            "创建知识图谱",
            OnCreateTiaContext,
            OnCanCreateTiaContext);

        // Decorative separator — never actionable
        addInRootSubmenu.Items.AddActionItem<IEngineeringObject>(
            "———————",
            _ => { },
            _ => MenuStatus.Disabled);

        // Task center
        addInRootSubmenu.Items.AddActionItem<IEngineeringObject>(
            "任务中心",
            OnTaskCenter);

        // Decorative separator — never actionable
        addInRootSubmenu.Items.AddActionItem<IEngineeringObject>(
            "———————",
            _ => { },
            _ => MenuStatus.Disabled);

        // About / version verification
        addInRootSubmenu.Items.AddActionItem<IEngineeringObject>(
            "关于 / 检查更新",
            OnAbout);
    }

    /// <summary>
    /// Shown as soon as a LAD block or any block group is met while scanning; non-LAD blocks are
    /// skipped. An empty or unreadable selection stays shown, and the click handler then reports
    /// the problem. Example: an SCL block plus a LAD block shows the item; only SCL blocks hide it.
    /// </summary>
    private MenuStatus OnCanMigrateToScl(MenuSelectionProvider<IEngineeringObject> menuSelectionProvider)
    {
        // The error check comes before the Count check because a failed read also returns an empty
        // list; checking first makes the log record "unreadable" instead of "none".
        var selection = ReadSelectionOnce(menuSelectionProvider, "lad2scl", out var readError);
        if (readError != null)
            return Decide("lad2scl", true, null, "unreadable"); // broken selection — keep shown, log path fails
        if (selection.Count == 0)
            return Decide("lad2scl", true, selection);

        // Reading ProgrammingLanguage on a disposed object can throw; the catch logs it and keeps
        // the item shown rather than hiding it on a transient failure.
        try
        {
            foreach (var obj in selection)
            {
                if (obj is PlcBlock block)
                {
                    if (block.ProgrammingLanguage != ProgrammingLanguage.LAD)
                        continue;
                    return Decide("lad2scl", true, selection);
                }

                // A block group may contain LAD blocks
                if (obj is PlcBlockGroup)
                    return Decide("lad2scl", true, selection);
            }
        }
        catch (Exception ex)
        {
            AddInLog.Write("SEL-FAIL lad2scl: " + ex.GetType().Name + ": " + ex.Message);
            return Decide("lad2scl", true, selection, "unreadable-selection");
        }

        // Reached only when no LAD block and no block group was found, for example when only
        // devices, tag tables or SCL blocks are selected.
        return Decide("lad2scl", false, selection);
    }

    /// <summary>
    /// Only the first selected object counts: a block group, or a block whose parent is a block
    /// group, shows the item. ResolveTargetGroup gives the same group the click handlers will
    /// import into.
    /// </summary>
    private MenuStatus OnCanTextToBlock(MenuSelectionProvider<IEngineeringObject> menuSelectionProvider)
    {
        var selection = ReadSelectionOnce(menuSelectionProvider, "txt2block", out var readError);
        if (readError != null)
            return Decide("txt2block", true, null, "unreadable"); // broken selection — keep shown, log path fails
        if (selection.Count == 0)
            return Decide("txt2block", true, selection);

        try
        {
            var selected = selection.FirstOrDefault();
            if (ResolveTargetGroup(selected) != null)
                return Decide("txt2block", true, selection);
        }
        catch (Exception ex)
        {
            AddInLog.Write("SEL-FAIL txt2block: " + ex.GetType().Name + ": " + ex.Message);
            return Decide("txt2block", true, selection, "unreadable-selection");
        }

        return Decide("txt2block", false, selection);
    }

    /// <summary>
    /// Only the first selected object is checked, so a multi-selection whose first item is an OB,
    /// FB or FC shows the item; the click handler likewise uses only that first object.
    /// </summary>
    private MenuStatus OnCanViewBlockOnline(MenuSelectionProvider<IEngineeringObject> menuSelectionProvider)
    {
        var selection = ReadSelectionOnce(menuSelectionProvider, "viewer", out var readError);
        if (readError != null)
            return Decide("viewer", true, null, "unreadable"); // broken selection — keep shown, log path fails
        if (selection.Count == 0)
            return Decide("viewer", true, selection);

        try
        {
            var selected = selection.FirstOrDefault();
            if (selected is OB || selected is FB || selected is FC)
                return Decide("viewer", true, selection);
        }
        catch (Exception ex)
        {
            AddInLog.Write("SEL-FAIL viewer: " + ex.GetType().Name + ": " + ex.Message);
            return Decide("viewer", true, selection, "unreadable-selection");
        }

        return Decide("viewer", false, selection);
    }

    /// <summary>
    /// Unlike the viewer, this requires exactly one selected object: two OBs selected together hide
    /// the item even though each alone would show it.
    /// </summary>
    private MenuStatus OnCanGenerateBlockDoc(MenuSelectionProvider<IEngineeringObject> menuSelectionProvider)
    {
        var selection = ReadSelectionOnce(menuSelectionProvider, "reverse-docs", out var readError);
        if (readError != null)
            return Decide("reverse-docs", true, null, "unreadable"); // broken selection — keep shown, log path fails
        if (selection.Count == 0)
            return Decide("reverse-docs", true, selection);

        try
        {
            if (selection.Count == 1)
            {
                var selected = selection[0];
                if (selected is OB || selected is FB || selected is FC)
                    return Decide("reverse-docs", true, selection);
            }
        }
        catch (Exception ex)
        {
            AddInLog.Write("SEL-FAIL reverse-docs: " + ex.GetType().Name + ": " + ex.Message);
            return Decide("reverse-docs", true, selection, "unreadable-selection");
        }

        return Decide("reverse-docs", false, selection);
    }

    /// <summary>
    /// Exactly one FB or FC; OBs are hidden here although the documentation command accepts them.
    /// </summary>
    private MenuStatus OnCanBlockSim(MenuSelectionProvider<IEngineeringObject> menuSelectionProvider)
    {
        var selection = ReadSelectionOnce(menuSelectionProvider, "block-sim", out var readError);
        if (readError != null)
            return Decide("block-sim", true, null, "unreadable"); // broken selection — keep shown, log path fails
        if (selection.Count == 0)
            return Decide("block-sim", true, selection);

        try
        {
            if (selection.Count == 1)
            {
                var selected = selection[0];
                if (selected is FB || selected is FC)
                    return Decide("block-sim", true, selection);
            }
        }
        catch (Exception ex)
        {
            AddInLog.Write("SEL-FAIL block-sim: " + ex.GetType().Name + ": " + ex.Message);
            return Decide("block-sim", true, selection, "unreadable-selection");
        }

        return Decide("block-sim", false, selection);
    }

    /// <summary>
    /// Two stages: first whether the selection resolves to exactly one PLC, then, failing that,
    /// whether any selected object lies inside a project. The second stage shows the item even for
    /// a project with several PLCs, leaving OnCreateTiaContext to ask the user to pick one.
    /// </summary>
    private MenuStatus OnCanCreateTiaContext(MenuSelectionProvider<IEngineeringObject> menuSelectionProvider)
    {
        var selection = ReadSelectionOnce(menuSelectionProvider, "tia-context", out var readError);
        if (readError != null)
            return Decide("tia-context", true, null, "unreadable"); // broken selection — keep shown, log path fails
        if (selection.Count == 0)
            return Decide("tia-context", true, selection);

        try
        {
            // Only the resolved PLC matters here; the click handler calls ResolveContextPlc again
            // and shows its error text.
            string ignored;
            if (ResolveContextPlc(selection, out ignored) != null)
                return Decide("tia-context", true, selection);
        }
        catch (Exception ex)
        {
            AddInLog.Write("SEL-FAIL tia-context: " + ex.GetType().Name + ": " + ex.Message);
            return Decide("tia-context", true, selection, "unreadable-selection");
        }

        try
        {
            // FindProject walks Parent links, which can throw on stale objects, so this loop has
            // its own catch with the same logging.
            foreach (var obj in selection)
            {
                if (FindProject(obj) != null)
                    return Decide("tia-context", true, selection);
            }
        }
        catch (Exception ex)
        {
            AddInLog.Write("SEL-FAIL tia-context: " + ex.GetType().Name + ": " + ex.Message);
            return Decide("tia-context", true, selection, "unreadable-selection");
        }

        return Decide("tia-context", false, selection);
    }

    /// <summary>
    /// Builds the log text for a selection: each object's runtime type name, plus the programming
    /// language in parentheses for blocks, joined by ", ". Null entries appear as "null"; a null or
    /// empty selection gives "none". Example: a LAD block followed by a null yields its type name
    /// with "(LAD)", then "null".
    /// </summary>
    private static string DescribeSelection(IEnumerable<IEngineeringObject?>? selection)
    {
        var parts = new List<string>();
        if (selection != null)
        {
            foreach (var obj in selection)
            {
                if (obj == null)
                {
                    parts.Add("null");
                    continue;
                }
                string lang;
                // Reading the language of a disposed block can throw; the placeholder keeps the
                // logging from breaking the visibility decision.
                try
                {
                    lang = (obj is PlcBlock pb) ? "(" + pb.ProgrammingLanguage + ")" : "";
                }
                catch
                {
                    lang = "(language-unreadable)";
                }
                parts.Add(obj.GetType().Name + lang);
            }
        }
        return parts.Count == 0 ? "none" : string.Join(", ", parts);
    }

    /// <summary>
    /// Record a context-menu visibility decision in the add-in log, then return it.
    /// </summary>
    private static MenuStatus Decide(string menuItem, bool applicable,
                                     IEnumerable<IEngineeringObject?>? selection,
                                     string? selectionText = null)
    {
        // Runs on every visibility evaluation, so each menu opening adds one log line per item; a
        // supplied selectionText replaces the described selection when the selection could not be
        // read at all.
        AddInLog.Write("MENU " + menuItem + "=" + (applicable ? "shown" : "hidden") +
                       " sel=" + (selectionText ?? DescribeSelection(selection)));
        // Hidden, never Disabled
        return applicable ? MenuStatus.Enabled : MenuStatus.Hidden;
    }

    /// <summary>
    /// Reads the current selection exactly ONCE for visibility logic.
    /// A load/save in TIA Portal invalidates the selected EngineeringObjects
    /// ("The object is disposed"), so reading them can throw.
    /// Every menu reads its selection once here and aborts cleanly on failure.
    /// </summary>
    private static List<IEngineeringObject?> ReadSelectionOnce(
        MenuSelectionProvider<IEngineeringObject> menuSelectionProvider,
        string menuItem,
        out string? error)
    {
        // No retry and no pause here, unlike ReadSelection used by the click handlers.
        error = null;
        try
        {
            // ToList materialises the selection at once, so later enumeration never calls back
            // into the provider.
            return menuSelectionProvider.GetSelection<IEngineeringObject>().ToList();
        }
        catch (Exception ex)
        {
            // Report the failure once and let the menu close cleanly.
            error = ex.GetType().Name + ": " + ex.Message;
            AddInLog.Write("SEL-FAIL " + menuItem + ": " + error);
            return new List<IEngineeringObject?>();
        }
    }

    /// <summary>
    /// GetSelection, retried once after a short pause. Logged either way; returns an
    /// empty selection if both reads fail.
    /// </summary>
    private static List<IEngineeringObject?> ReadSelection(
        MenuSelectionProvider<IEngineeringObject> menuSelectionProvider,
        string menuItem,
        out string? error)
    {
        // The loop runs at most twice: attempt 0 logs, sleeps 150 ms and continues; attempt 1
        // gives up. The log prefix separates a recognised stale selection (SEL-STALE) from any
        // other first failure (SEL-RETRY).
        error = null;
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                return menuSelectionProvider.GetSelection<IEngineeringObject>().ToList();
            }
            catch (Exception ex)
            {
                if (attempt == 0)
                {
                    AddInLog.Write((IsStaleSelection(ex) ? "SEL-STALE " : "SEL-RETRY ") + menuItem +
                                   " (retry): " + ex.GetType().Name + ": " + ex.Message);
                    // Sleeps on the calling UI thread, so a failed first read delays the command
                    // by about 150 ms.
                    System.Threading.Thread.Sleep(150);
                    continue;
                }
                // Only the second failure sets error, so callers see an error only when both reads
                // failed.
                error = ex.GetType().Name + ": " + ex.Message;
                AddInLog.Write("SEL-FAIL " + menuItem + ": " + error);
                return new List<IEngineeringObject?>();
            }
        }
    }

    /// <summary>True when the selection objects were invalidated by a project load/save.</summary>
    private static bool IsStaleSelection(Exception ex)
    {
        // Walks the whole InnerException chain, so a disposed-object exception wrapped inside
        // another exception still counts. Example: an InvalidOperationException whose inner
        // exception is an EngineeringObjectDisposedException returns true.
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            // Most common: the wrapped engineering object was deleted (loader restore /
            // project change) — "The given EngineeringObject was deleted."
            if (e is EngineeringObjectDisposedException)
                return true;
            // The message test catches disposed-object failures reported under other exception
            // types; the match ignores case, and a null message is treated as empty.
            var m = e.Message ?? "";
            if (m.IndexOf("disposed object", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        }
        return false;
    }

    // Never surface raw engine exception texts (object names like "ExceptionInCSharpCode",
    // instance ids) in a dialog — log them, show a human hint instead
    private static string CommandErrorText(string prefix, Exception ex)
    {
        // Example: a stale exception yields the stale hint alone; an AggregateException wrapping
        // an IOException yields the prefix followed by the IOException's message, because Unwrap
        // strips the aggregate layers.
        return IsStaleSelection(ex) ? s_StaleSelectionHint : prefix + Unwrap(ex).Message;
    }

    /// <summary>Verify the clicked command actually has a selection: if not, show a
    /// clear hint right away instead of failing deep inside with a raw exception.</summary>
    private static bool RequireSelection(string? error, string caption)
    {
        // A null error means the read succeeded, even if it returned no objects; an empty
        // selection is left to each caller's own checks.
        if (error == null)
            return true;
        // The warning shows the stale hint, a blank line, and then the raw error detail that
        // ReadSelection already logged.
        ShowMessageBox(
            s_StaleSelectionHint + Environment.NewLine + Environment.NewLine +
            "详情（已写入 addin.log）：" + error,
            caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return false;
    }

    /// <summary>
    /// Synchronous flow on the UI thread: export the first selected block's XML, upload it, and
    /// open the returned link in a viewer dialog. It creates no TaskRecord, so nothing from it
    /// appears in the task center.
    /// </summary>
    private void OnViewBlockOnline(MenuSelectionProvider<IEngineeringObject> menuSelectionProvider)
    {
        try
        {
            var selection = ReadSelection(menuSelectionProvider, "viewer", out var selError);
            if (!RequireSelection(selError, "在线查看"))
                return;
            // A selected group or any non-block makes this null, which is reported as a warning
            // instead of throwing later.
            var block = selection.FirstOrDefault() as PlcBlock;
            if (block == null)
            {
                ShowMessageBox("请选择一个程序块（FC/FB/OB）。", "在线查看",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Export block XML from TIA
            string exportedXml = ExportBlockXml(block);

            // Upload to cloud server and get a viewer link
            string link;
            // A false result from TryUpload is handled as a payment request: the quote is then
            // dereferenced, and its order URL, description and amount drive the order creation.
            using (var api = new BlockViewerApi(CloudBaseUrl, null))
            {
                PaymentQuote? quote;
                if (!api.TryUpload(exportedXml, out link, out quote))
                {
                    string? orderId, codeUrl, qrCode;
                    // CreateWxPayOrder posts to the quote's order URL and returns the order id
                    // confirmed by the server; the payment form gets that URL with the escaped
                    // order id appended as a path segment.
                    orderId = CreateWxPayOrder(quote!.CreateOrderUrl, "view",
                                     quote.Description, quote.AmountFen,
                                     out qrCode, out codeUrl);
                    using (var owner = GetForegroundWindow())
                    using (var payment = new WeChatPaymentForm(qrCode!, codeUrl!,
                             quote.CreateOrderUrl + "/" + Uri.EscapeDataString(orderId!),
                             quote.AmountFen))
                    {
                        // Modal; closing it without payment throws OperationCanceledException,
                        // which the catch below shows as a warning rather than an error.
                        payment.ShowDialog(owner);
                        if (!payment.Paid)
                            throw new OperationCanceledException("支付未完成，已取消在线查看。");
                    }
                    // The second upload carries the paid order id and the quote's submit header;
                    // its result becomes the viewer link.
                    link = api.Upload(exportedXml, orderId, quote.SubmitHeader);
                }
            }

            // Show the viewer window with the server link
            using (var owner = GetForegroundWindow())
            using (var viewerForm = new BlockViewerForm(block.Name, link))
                viewerForm.ShowDialog(owner);
        }
        catch (OperationCanceledException ex)
        {
            ShowMessageBox(ex.Message, "在线查看",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            ShowMessageBox(CommandErrorText("在线查看失败：", ex), "在线查看",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Single-job pattern shared with OnBlockSim: busy check, selection read and validation,
    /// preflight, export, submit with payment on demand, record the task, then hand over to the
    /// task center. The finally block clears the busy flag on every path, including the early
    /// returns.
    /// </summary>
    private void OnReverseDocs(MenuSelectionProvider<IEngineeringObject> menuSelectionProvider)
    {
        if (s_MigrationRunning)
        {
            ShowMessageBox("已有任务正在进行中。", "逆向生成程序块文档", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Set immediately before the try so the finally always pairs with it; every early return
        // after this point still releases the flag.
        s_MigrationRunning = true;
        try
        {
            var selection = ReadSelection(menuSelectionProvider, "reverse-docs", out var selError);
            if (!RequireSelection(selError, "逆向生成程序块文档"))
                return;
            var block = selection.FirstOrDefault() as PlcBlock;
            // Rechecked here because the selection is read again at click time and can differ from
            // what the visibility callback saw.
            if (block == null || (!(block is OB) && !(block is FB) && !(block is FC)))
            {
                ShowMessageBox("请选择一个程序块（OB/FB/FC）。", "逆向生成程序块文档",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Pre-flight: only generate for blocks that compile cleanly
            using (var owner = GetForegroundWindow())
            using (var pre = new MigratePreflightForm(new List<PlcBlock> { block },
                       "逆向生成程序块文档", "即将为以下程序块生成技术文档："))
            {
                // Cancel in the preflight dialog ends the command silently; OK with no consistent
                // block ends it with a warning.
                if (pre.ShowDialog(owner) != DialogResult.OK)
                    return;
                if (pre.ConsistentBlocks.Count == 0)
                {
                    ShowMessageBox("所选程序块未编译通过（不一致），无法生成文档。",
                        "逆向生成程序块文档", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // The rest of the command works with the block object returned by the preflight
                // rather than the one from the selection.
                block = pre.ConsistentBlocks[0];
            }

            string xml = ExportBlockXml(block);
            // Culture comes from the project that owns the block's parent group, for example
            // "en-US"; "zh-CN" is used when it cannot be read, including when the parent is not a
            // PlcBlockGroup.
            string lang = TargetCulture(block.Parent as PlcBlockGroup) ?? "zh-CN";
            var payload = new Dictionary<string, object?>
            {
                ["xml"] = xml,
                ["blockName"] = block.Name,
                ["lang"] = lang
            };

            using (var api = new ConversionApi(CloudBaseUrl, "/api/v1/reverse-docs", "逆向生成程序块文档", null))
            {
                string jobId;
                PaymentQuote? quote;
                // Single-job submission: the job id doubles as the task id, and the task gets
                // exactly one entry with that same id.
                if (!api.TrySubmitJob(payload, out jobId, out quote))
                {
                    string? orderId, codeUrl, qrCode;
                    orderId = CreateWxPayOrder(quote!.CreateOrderUrl, "doc",
                                     quote.Description, quote.AmountFen,
                                     out qrCode, out codeUrl);
                    using (var owner = GetForegroundWindow())
                    using (var payment = new WeChatPaymentForm(qrCode!, codeUrl!,
                             quote.CreateOrderUrl + "/" + Uri.EscapeDataString(orderId!),
                             quote.AmountFen))
                    {
                        payment.ShowDialog(owner);
                        if (!payment.Paid)
                            throw new OperationCanceledException("支付未完成，已取消生成程序块文档。");
                    }
                    jobId = api.Submit(payload, orderId, quote.SubmitHeader);
                }

                // A single block is still a "batch" from the user's point of view: it keeps showing
                // up in 任务中心 and re-rendering/importing works the same way.
                var project = FindProject(block);
                // ProjectName and ProjectPath let FindOpenProject locate the project again later;
                // both are null when the block has no Project ancestor.
                var task = new TaskRecord
                {
                    Id = jobId,
                    Kind = "reverse-docs",
                    CreatedAt = DateTime.UtcNow,
                    ProjectName = project?.Name,
                    ProjectPath = project?.Path?.FullName,
                    State = "submitted"
                };
                task.Entries.Add(new TaskEntry { JobId = jobId, BlockName = block.Name });
                _taskStore.AddOrUpdate(task);

                // RunTaskCenter returns false when the dialog was closed before every task
                // finished or when the wait timed out; the notice then explains that the job
                // continues remotely.
                if (!RunTaskCenter(api, task, null, null))
                    ShowCloseNotice("任务仍在云端继续，可通过\"任务中心\"菜单再次生成或查看文档。");
            }
        }
        catch (OperationCanceledException ex)
        {
            ShowMessageBox(ex.Message, "逆向生成程序块文档", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            ShowMessageBox(CommandErrorText("生成程序块文档失败：", ex), "逆向生成程序块文档",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            s_MigrationRunning = false;
        }
    }

    /// <summary>
    /// Same flow as OnReverseDocs with the block-sim endpoint and kind; OBs are rejected, and the
    /// result is stored as a markdown report through the task center.
    /// </summary>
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
            var selection = ReadSelection(menuSelectionProvider, "block-sim", out var selError);
            if (!RequireSelection(selError, "程序块仿真"))
                return;
            var block = selection.FirstOrDefault() as PlcBlock;
            // Rechecked at click time; any block other than FB or FC, or no block at all, gets the
            // warning.
            if (block == null || (!(block is FB) && !(block is FC)))
            {
                ShowMessageBox("请选择一个程序块（FB/FC）。", "程序块仿真",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            using (var owner = GetForegroundWindow())
            using (var pre = new MigratePreflightForm(new List<PlcBlock> { block },
                       "程序块仿真", "即将为以下程序块生成仿真报告："))
            {
                if (pre.ShowDialog(owner) != DialogResult.OK)
                    return;
                if (pre.ConsistentBlocks.Count == 0)
                {
                    ShowMessageBox("所选程序块未编译通过（不一致），无法进行仿真。",
                        "程序块仿真", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                block = pre.ConsistentBlocks[0];
            }

            string xml = ExportBlockXml(block);
            string lang = TargetCulture(block.Parent as PlcBlockGroup) ?? "zh-CN";
            var payload = new Dictionary<string, object?>
            {
                ["xml"] = xml,
                ["blockName"] = block.Name,
                ["lang"] = lang
            };

            using (var api = new ConversionApi(CloudBaseUrl, "/api/v1/block-sim", "程序块仿真", null))
            {
                string jobId;
                PaymentQuote? quote;
                if (!api.TrySubmitJob(payload, out jobId, out quote))
                {
                    string? orderId, codeUrl, qrCode;
                    orderId = CreateWxPayOrder(quote!.CreateOrderUrl, "sim",
                                     quote.Description, quote.AmountFen,
                                     out qrCode, out codeUrl);
                    using (var owner = GetForegroundWindow())
                    using (var payment = new WeChatPaymentForm(qrCode!, codeUrl!,
                             quote.CreateOrderUrl + "/" + Uri.EscapeDataString(orderId!),
                             quote.AmountFen))
                    {
                        payment.ShowDialog(owner);
                        if (!payment.Paid)
                            throw new OperationCanceledException("支付未完成，已取消程序块仿真。");
                    }
                    jobId = api.Submit(payload, orderId, quote.SubmitHeader);
                }

                // Block-sim tasks are polled by PollSingleJobTask and counted as a document kind,
                // so their result is written to a file instead of imported.
                var project = FindProject(block);
                var task = new TaskRecord
                {
                    Id = jobId,
                    Kind = "block-sim",
                    CreatedAt = DateTime.UtcNow,
                    ProjectName = project?.Name,
                    ProjectPath = project?.Path?.FullName,
                    State = "submitted"
                };
                task.Entries.Add(new TaskEntry { JobId = jobId, BlockName = block.Name });
                _taskStore.AddOrUpdate(task);

                if (!RunTaskCenter(api, task, null, null))
                    ShowCloseNotice("任务仍在云端继续，可通过\"任务中心\"菜单再次生成或查看报告。");
            }
        }
        catch (OperationCanceledException ex)
        {
            ShowMessageBox(ex.Message, "程序块仿真", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            ShowMessageBox(CommandErrorText("程序块仿真失败：", ex), "程序块仿真",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            s_MigrationRunning = false;
        }
    }

    /// <summary>
    /// Exports a whole PLC rather than one block: resolve exactly one PLC, confirm, export all
    /// program objects as path/content pairs, check their size, zip them and submit. The single
    /// task entry is labelled with the PLC name, and the JSON result is later saved and shown in
    /// TiaContextResultForm.
    /// </summary>
    private void OnCreateTiaContext(MenuSelectionProvider<IEngineeringObject> menuSelectionProvider)
    {
        if (s_MigrationRunning)
        {
            ShowMessageBox("已有任务正在进行中。", "创建知识图谱", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        s_MigrationRunning = true;
        try
        {
            var selection = ReadSelection(menuSelectionProvider, "tia-context", out var selError);
            if (!RequireSelection(selError, "创建知识图谱"))
                return;
            string selectionError;
            // On failure selectionError holds a user-facing reason: several PLCs selected, several
            // PLCs in the project, or nothing inside a PLC or project.
            PlcSoftware? plc = ResolveContextPlc(selection, out selectionError);
            if (plc == null)
            {
                ShowMessageBox(selectionError, "创建知识图谱",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Used only for the task's project name and path; falls back to the only open project
            // when the PLC has no Project ancestor.
            var project = FindProjectForMetadata(plc);

            DialogResult confirm;
            using (var owner = GetForegroundWindow())
            {
                confirm = MessageBox.Show(owner,
                    "即将导出 PLC『" + plc.Name + "』的全部程序块、PLC 数据类型和变量表来创建知识图谱，可能需要一些时间。是否继续？",
                    "创建知识图谱", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            }
            if (confirm != DialogResult.OK)
                return;

            IList<KeyValuePair<string, string>> files;
            // The wait cursor is restored in finally, so an exception during export does not leave
            // it showing.
            var original = Cursor.Current;
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                files = new TiaContextExporter(AddInLog.Write).Export(plc);
            }
            finally
            {
                Cursor.Current = original;
            }

            // Checked before the size prompt, so an empty export never reaches the server.
            if (files.Count == 0)
            {
                ShowMessageBox("没有可导出的程序对象，无法创建知识图谱。", "创建知识图谱",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (!ConfirmTiaContextSize(files))
                return;

            // Culture is read through the PLC's root block group, from which FindProject walks up
            // to the owning project.
            string targetCulture = TargetCulture(plc.BlockGroup) ?? "zh-CN";
            var payload = new Dictionary<string, object?>
            {
                ["zip"] = ZipBuilder.BuildTreeBase64(files),
                ["lang"] = targetCulture
            };

            using (var api = new ConversionApi(CloudBaseUrl, "/api/v1/tia-context", "创建知识图谱", null))
            {
                string jobId;
                PaymentQuote? quote;
                if (!api.TrySubmitJob(payload, out jobId, out quote))
                {
                    string? orderId, codeUrl, qrCode;
                    orderId = CreateWxPayOrder(quote!.CreateOrderUrl, "ctx",
                                     quote.Description, quote.AmountFen,
                                     out qrCode, out codeUrl);
                    using (var owner = GetForegroundWindow())
                    using (var payment = new WeChatPaymentForm(qrCode!, codeUrl!,
                             quote.CreateOrderUrl + "/" + Uri.EscapeDataString(orderId!),
                             quote.AmountFen))
                    {
                        payment.ShowDialog(owner);
                        if (!payment.Paid)
                            throw new OperationCanceledException("支付未完成，已取消创建知识图谱。");
                    }
                    jobId = api.Submit(payload, orderId, quote.SubmitHeader);
                }

                var task = new TaskRecord
                {
                    Id = jobId,
                    Kind = "tia-context",
                    CreatedAt = DateTime.UtcNow,
                    ProjectName = project?.Name,
                    ProjectPath = project?.Path?.FullName,
                    State = "submitted"
                };
                // Here BlockName holds the PLC name; WriteResultFile and the result form use it as
                // the file-name part and the title.
                task.Entries.Add(new TaskEntry { JobId = jobId, BlockName = plc.Name });
                _taskStore.AddOrUpdate(task);

                if (!RunTaskCenter(api, task, null, null))
                    ShowCloseNotice("任务仍在云端继续，可通过\"任务中心\"菜单再次查看知识图谱。");
            }
        }
        catch (OperationCanceledException ex)
        {
            ShowMessageBox(ex.Message, "创建知识图谱", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            ShowMessageBox(CommandErrorText("创建知识图谱失败：", ex), "创建知识图谱",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            s_MigrationRunning = false;
        }
    }

    /// <summary>
    /// Counts UTF-8 bytes of the raw file contents, not the zip size. Example: 2,500 files, or
    /// 62,914,560 bytes in fewer files, exceed a limit; the prompt then shows the size in whole
    /// megabytes by integer division, here 60 MB. Within both limits it returns true without
    /// asking.
    /// </summary>
    private static bool ConfirmTiaContextSize(IList<KeyValuePair<string, string>> files)
    {
        long bytes = 0;
        foreach (var file in files)
            bytes += Encoding.UTF8.GetByteCount(file.Value ?? "");
        if (files.Count <= TiaContextMaxFiles && bytes <= TiaContextMaxBytes)
            return true;

        DialogResult decision;
        using (var owner = GetForegroundWindow())
        {
            decision = MessageBox.Show(owner,
                "本次导出约 " + files.Count + " 个文件 / " + (bytes / 1024 / 1024) +
                " MB，可能超过服务器默认限制（" + TiaContextMaxFiles + " 个文件 / 50 MB）。是否仍要提交？",
                "创建知识图谱", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
        }
        return decision == DialogResult.OK;
    }

    /// <summary>
    /// Hands the display name, assembly version, TIA major version line and current cloud URL to
    /// the about dialog.
    /// </summary>
    private void OnAbout(MenuSelectionProvider<IEngineeringObject> menuSelectionProvider)
    {
        using (var owner = GetForegroundWindow())
        using (var aboutForm = new AboutForm(s_DisplayNameOfAddIn, InstalledVersion(),
                                             TiaLine, CloudBaseUrl))
            aboutForm.ShowDialog(owner);
    }

    /// <summary>Add-in version from AssemblyInfo.</summary>
    private static Version InstalledVersion()
    {
        try
        {
            // Falls back to version 0.0 when the assembly has no version or reading it throws.
            return typeof(AddIn).Assembly.GetName().Version ?? new Version(0, 0);
        }
        catch
        {
            return new Version(0, 0);
        }
    }

    // ---- 转换菜单 ----

    private void OnMigrateToScl(MenuSelectionProvider<IEngineeringObject> menuSelectionProvider)
    {
        // Batch flow: collect LAD blocks from selected blocks and groups, filter them through the
        // preflight dialog, zip each block's XML keyed by block name, and submit one batch that
        // returns a job id per block. Results come back into the original groups as new "_scl"
        // blocks or generated sources.
        if (s_MigrationRunning)
        {
            ShowMessageBox("已有迁移任务正在进行中。", "迁移", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        s_MigrationRunning = true;
        try
        {
            var selection = ReadSelection(menuSelectionProvider, "lad2scl", out var selError);
            if (!RequireSelection(selError, "迁移"))
                return;
            // Duplicate names are dropped inside ResolveLadBlocks, so each name appears once in
            // the payload and in groupsByBlock.
            var blocks = ResolveLadBlocks(selection);
            if (blocks.Count == 0)
            {
                ShowMessageBox("请选择一个LAD块，或包含LAD块的块组。", "迁移",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Pre-flight: convert whatever compiled cleanly; the dialog reports the rest
            using (var owner = GetForegroundWindow())
            using (var pre = new MigratePreflightForm(blocks))
            {
                if (pre.ShowDialog(owner) != DialogResult.OK)
                    return;
                // Replaces the list, so the payload, the group map and the job mapping all use
                // only the blocks that passed the preflight.
                blocks = pre.ConsistentBlocks;
            }
            if (blocks.Count == 0)
            {
                ShowMessageBox("所选程序块均未编译通过（不一致），无法转换。",
                    "迁移", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Each pair is block name and exported XML; ZipBuilder turns the list into a base64
            // zip for the request.
            var payloadPairs = new List<KeyValuePair<string, string>>();
            // Recorded now, while the selected objects are still valid, so the task center can
            // import next to each original block; a block whose parent is not a PlcBlockGroup maps
            // to null.
            var groupsByBlock = new Dictionary<string, PlcBlockGroup?>(StringComparer.Ordinal);
            foreach (var block in blocks)
            {
                payloadPairs.Add(new KeyValuePair<string, string>(block.Name, ExportBlockXml(block)));
                groupsByBlock[block.Name] = block.Parent as PlcBlockGroup;
            }

            var payload = new Dictionary<string, object?>
            {
                ["zip"] = ZipBuilder.BuildBase64(payloadPairs),
                ["format"] = "scl"
            };

            TaskRecord? task = null;
            bool completed = false;
            using (var api = new ConversionApi(CloudBaseUrl, "/api/v1/lad2scl", "LAD转SCL", null))
            {
                BatchSubmission submission;
                PaymentQuote? quote;
                if (!api.TrySubmitBatch(payload, out submission, out quote))
                {
                    string? orderId, codeUrl, qrCode;
                    orderId = CreateWxPayOrder(quote!.CreateOrderUrl, "mig",
                                     quote.Description, quote.AmountFen,
                                     out qrCode, out codeUrl);
                    using (var owner = GetForegroundWindow())
                    using (var payment = new WeChatPaymentForm(qrCode!, codeUrl!,
                             quote.CreateOrderUrl + "/" + Uri.EscapeDataString(orderId!),
                             quote.AmountFen))
                    {
                        payment.ShowDialog(owner);
                        if (!payment.Paid)
                            throw new OperationCanceledException("支付未完成，迁移已中止。");
                    }
                    submission = api.SubmitBatch(payload, orderId, quote.SubmitHeader);
                }
                // BuildTask pairs job ids with blocks by position, so the counts must match; a
                // mismatch aborts before anything is stored. Example: 5 blocks submitted and 4 job
                // ids returned raises the error showing "4 / 5".
                if (submission.JobIds.Count != blocks.Count)
                    throw new InvalidOperationException(
                        "服务器返回的任务数与提交的块数不一致（" + submission.JobIds.Count + " / " + blocks.Count + "）。");

                task = BuildTask(submission, blocks);
                _taskStore.AddOrUpdate(task);
                // The group map is passed for this active task only; tasks reloaded from storage
                // later fall back to project lookup.
                completed = RunTaskCenter(api, task, groupsByBlock, null);
            }

            if (!completed)
                ShowCloseNotice("任务仍在云端继续，可通过\"任务中心\"菜单再次导入结果。");
        }
        catch (OperationCanceledException ex)
        {
            ShowMessageBox(ex.Message, "迁移", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            ShowMessageBox(CommandErrorText("迁移失败：", ex), "迁移错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            s_MigrationRunning = false;
        }
    }

    // ---- LAD 块解析 ----

    private static IList<PlcBlock> ResolveLadBlocks(IEnumerable<IEngineeringObject?>? selection)
    {
        // Order follows the selection, and inside a group its own blocks come before subgroup
        // blocks. seen holds names with ordinal comparison, so a block selected directly and again
        // through its group is added once. Example: selecting LAD block Motor and its group
        // holding Motor and LAD block Pump yields Motor, Pump.
        var result = new List<PlcBlock>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        if (selection == null)
            return result;

        foreach (IEngineeringObject? obj in selection)
        {
            try
            {
                if (obj is PlcBlock block)
                    AddLadBlock(result, seen, block);
                else if (obj is PlcBlockGroup group)
                    CollectLadBlocks(group, result, seen);
            }
            catch (Exception ex)
            {
                // The selection can hold objects that died after a project load/save; log
                // and skip instead of letting the exception close the menu with no feedback
                AddInLog.Write("SEL-STALE lad2scl: " + ex.GetType().Name + ": " + ex.Message);
            }
        }
        return result;
    }

    /// <summary>
    /// Depth-first over user subgroups; the recursion depth equals the folder nesting of the
    /// program tree.
    /// </summary>
    private static void CollectLadBlocks(
        PlcBlockGroup group,
        IList<PlcBlock> result,
        HashSet<string> seen)
    {
        foreach (PlcBlock block in group.Blocks)
            AddLadBlock(result, seen, block);

        foreach (PlcBlockUserGroup subGroup in group.Groups)
            CollectLadBlocks(subGroup, result, seen);
    }

    private static void AddLadBlock(
        IList<PlcBlock> result,
        HashSet<string> seen,
        PlcBlock block)
    {
        // Non-LAD blocks are skipped silently; if reading the language throws, ResolveLadBlocks
        // catches it for the whole selected object, dropping the rest of that object's blocks.
        if (block == null || block.ProgrammingLanguage != ProgrammingLanguage.LAD)
            return;

        // HashSet.Add returns false for a name already seen, so the first block with a given name
        // wins even when another one lives in a different PLC.
        if (seen.Add(block.Name))
            result.Add(block);
    }

    /// <summary>Map a submitted batch back onto the selected blocks (order preserved).</summary>
    private static TaskRecord BuildTask(BatchSubmission submission, IList<PlcBlock> blocks)
    {
        // Project metadata comes from the first block only; blocks[0] requires a non-empty list,
        // which OnMigrateToScl guarantees before submitting.
        var project = FindProject(blocks[0]);
        // The task id is the batch id, which PollBatchTask later uses to query the batch state;
        // each entry's JobId ties one server job to one block name.
        var task = new TaskRecord
        {
            Id = submission.BatchId,
            Kind = "lad2scl",
            CreatedAt = DateTime.UtcNow,
            ProjectName = project?.Name,
            ProjectPath = project?.Path?.FullName,
            State = "submitted"
        };
        // One job id per block, in submission order
        for (int i = 0; i < blocks.Count && i < submission.JobIds.Count; i++)
            task.Entries.Add(new TaskEntry { JobId = submission.JobIds[i], BlockName = blocks[i].Name });
        return task;
    }

    // ---- 项目上下文 ----

    private static Project? FindProject(IEngineeringObject? obj)
    {
        // Walks Parent links upward from obj; returns null for null input or when no ancestor is a
        // Project.
        for (IEngineeringObject? cur = obj; cur != null; cur = cur.Parent)
        {
            if (cur is Project project)
                return project;
        }
        return null;
    }

    private Project? FindProjectForMetadata(IEngineeringObject? obj)
    {
        var project = FindProject(obj);
        if (project != null)
            return project;
        try
        {
            // Only an unambiguous fallback: with no open project or with two or more, it returns
            // null rather than choosing one. Reading Projects can throw while projects change,
            // which is logged and treated as no fallback.
            if (m_TiaPortal.Projects.Count == 1)
            {
                var fallback = m_TiaPortal.Projects[0];
                AddInLog.Write("PROJECT-FALLBACK " + (fallback == null ? "null" : fallback.Name));
                return fallback;
            }
        }
        catch (Exception ex)
        {
            AddInLog.Write("PROJECT-FALLBACK-FAIL " + ex.GetType().Name + ": " + ex.Message);
        }
        return null;
    }

    // ---- 任务中心 ----

    private void OnTaskCenter(MenuSelectionProvider<IEngineeringObject> menuSelectionProvider)
    {
        // Opens the task center without a new submission; the first selected object that resolves
        // to a block group becomes the fallback import target for entries whose group cannot be
        // found otherwise.
        if (s_MigrationRunning)
        {
            ShowMessageBox("已有转换任务正在进行中。", "任务中心", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        s_MigrationRunning = true;
        try
        {
            PlcBlockGroup? targetGroup = null;
            var selection = ReadSelection(menuSelectionProvider, "task-center", out var selError);
            // A failed read is only logged: the task center also works without any selection, just
            // without a fallback group.
            if (selError != null)
                AddInLog.Write("SEL-STALE task-center: " + selError);
            foreach (IEngineeringObject? o in selection)
            {
                try
                {
                    targetGroup = ResolveTargetGroup(o);
                }
                catch (Exception ex)
                {
                    AddInLog.Write("SEL-STALE task-center: " + ex.GetType().Name + ": " + ex.Message);
                    targetGroup = null;
                }
                // Stops at the first usable group; later selected objects are ignored.
                if (targetGroup != null)
                    break;
            }

            // This one ConversionApi instance serves the polling of every stored task, whatever
            // its kind.
            using (var api = new ConversionApi(CloudBaseUrl, "/api/v1/lad2scl", "LAD转SCL", null))
            {
                // No active task is passed, so every entry's group comes from FindOriginalGroup or
                // from this fallback.
                if (!RunTaskCenter(api, null, null, targetGroup))
                    ShowCloseNotice("任务仍在云端继续，可通过\"任务中心\"菜单再次导入结果。");
            }
        }
        catch (Exception ex)
        {
            ShowMessageBox(CommandErrorText("任务中心失败：", ex), "任务中心",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            s_MigrationRunning = false;
        }
    }

    private static bool HasPending(TaskRecord task)
    {
        // Pending means neither imported nor failed; a task with no entries is never pending.
        return task != null && task.Entries.Any(e => !e.Imported && !e.Failed);
    }

    /// <summary>
    /// Task center flow: shows every stored TaskRecord (newest first, the active task on top)
    /// and polls all tasks that still have pending entries until the user closes the dialog
    /// or 30 minutes elapse. Returns true only when the dialog was closed after every task
    /// had finished.
    /// </summary>
    private bool RunTaskCenter(
        ConversionApi api,
        TaskRecord? activeTask,
        IDictionary<string, PlcBlockGroup?>? groupByName,
        PlcBlockGroup? fallbackGroup)
    {
        // Stored tasks newest first by CreatedAt.
        var tasks = _taskStore.Load()
            .OrderByDescending(t => t.CreatedAt)
            .ToList();
        // The in-memory record replaces any stored copy with the same id and goes on top, even
        // ahead of newer stored tasks.
        if (activeTask != null)
        {
            // Make sure the just-submitted task is visible even if the on-disk record is stale
            tasks.RemoveAll(t => string.Equals(t.Id, activeTask.Id, StringComparison.Ordinal));
            tasks.Insert(0, activeTask);
        }

        var watch = Stopwatch.StartNew();
        // 30 minutes of wall time from opening, checked only while some task is still pending.
        var timeout = TimeSpan.FromSeconds(30 * 60);
        bool completed = false;
        // terminated is the return value; it becomes true only when the user closes the dialog
        // after a pass found nothing pending.
        bool terminated = false;

        using (var owner = GetForegroundWindow())
        using (TaskCenterForm form = new TaskCenterForm())
        {
            form.Populate(tasks);
            // 查看文档: open the saved result, fetching it first when missing
            form.DocumentRequested = (entry, kind) => ShowSavedDocument(api, entry, kind);
            // Shown non-modally so the loop below can keep polling; PumpFor keeps the dialog's
            // messages flowing between passes.
            form.Show(owner);
            try
            {
                if (tasks.Count == 0)
                    form.SetStatus("没有转换任务。");

                // Each pass checks for close, polls every pending task once, recomputes completion
                // and progress, then waits up to 2 s. Once everything is done the loop keeps
                // pumping with no timeout until the user closes the dialog.
                while (true)
                {
                    // Abort the whole wait if the user clicked 关闭; in-flight tasks keep
                    // running on the cloud server and can be polled later via 任务中心.
                    if (form.Cancelled)
                    {
                        // Closing before completion returns false; closing after a pass that found
                        // everything done returns true.
                        terminated = completed;
                        break;
                    }

                    bool cancelled = false;
                    foreach (var task in tasks)
                    {
                        if (form.Cancelled)
                        {
                            cancelled = true;
                            break;
                        }
                        // Finished tasks are skipped, so old stored tasks cost no requests.
                        if (!HasPending(task))
                            continue;
                        // The submit-time group map applies only to the active task; other tasks
                        // resolve groups through their stored project path or name.
                        var resolvedGroups = (activeTask != null && task.Id == activeTask.Id)
                            ? groupByName
                            : null;
                        // The listed kinds have one job per entry, polled one by one; any other
                        // kind, lad2scl included, is queried as a batch by task id.
                        if (string.Equals(task.Kind, "txt2scl", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(task.Kind, "txt2lad", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(task.Kind, "reverse-docs", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(task.Kind, "block-sim", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(task.Kind, "tia-context", StringComparison.OrdinalIgnoreCase))
                        {
                            // An exception thrown by a poll leaves the loop and, after the finally
                            // below closes the form, reaches the calling command's catch.
                            PollSingleJobTask(api, form, task, resolvedGroups, fallbackGroup);
                        }
                        else
                        {
                            PollBatchTask(api, form, task, resolvedGroups, fallbackGroup);
                        }
                    }
                    if (cancelled)
                    {
                        terminated = completed;
                        break;
                    }

                    // Recomputed after every pass; with no tasks at all it is true on the first
                    // pass.
                    completed = !tasks.Any(HasPending);
                    if (completed)
                    {
                        if (tasks.Count > 0)
                            form.SetStatus("全部任务已完成，可关闭窗口。");
                        form.SetProgress(100);
                    }
                    else
                    {
                        // Timeout leaves the loop with terminated false, so the caller shows the
                        // close notice.
                        if (watch.Elapsed > timeout)
                        {
                            form.SetStatus("等待超时，任务仍在云端继续。");
                            terminated = false;
                            break;
                        }

                        // Progress counts entries, not tasks. Example: 8 entries with 3 imported
                        // or failed gives 3 * 100 / 8 = 37 by integer division.
                        int totalEntries = tasks.Sum(t => t.Entries.Count);
                        int completedEntries = tasks.Sum(t => t.Entries.Count(e => e.Imported || e.Failed));
                        form.SetStatus($"正在处理 {tasks.Count} 个任务... " +
                            $"已完成 {completedEntries}/{totalEntries}");
                        form.SetProgress(completedEntries * 100 / Math.Max(1, totalEntries));
                    }

                    // Waits between passes while keeping the dialog responsive; returns sooner
                    // once the dialog is closed.
                    PumpFor(form, 2000);
                }
            }
            finally
            {
                // Runs even when a poll throws, so the dialog is always closed before control
                // leaves this method.
                form.CloseCompleted();
            }
        }
        return terminated;
    }

    /// <summary>One status poll for every still-pending block of a batch task.</summary>
    private void PollBatchTask(
        ConversionApi api,
        TaskCenterForm form,
        TaskRecord task,
        IDictionary<string, PlcBlockGroup?>? groupByName,
        PlcBlockGroup? fallbackGroup)
    {
        // One GetBatchState request covers every job of the batch; jobs that match no entry of
        // this task are ignored.
        var batch = api.GetBatchState(task.Id);
        foreach (BatchJob job in batch.Jobs)
        {
            TaskEntry? entry = FindEntry(task, job.JobId);
            if (entry == null || entry.Imported || entry.Failed)
                continue;

            // Done triggers the import right away; ImportEntry requests the job state again to
            // obtain the result, and the row shows Done or Failed depending on whether the import
            // succeeded.
            if (job.State == JobState.Done)
            {
                ImportEntry(api, task, entry, groupByName, fallbackGroup, job.JobId);
                form.SetState(task.Id, job.JobId, EntryState(entry), entry.Imported
                    ? BlockStatus.Done : BlockStatus.Failed);
            }
            else if (job.State == JobState.Failed)
            {
                entry.Failed = true;
                // The server's error text is kept when present, otherwise a generic message.
                entry.Error = string.IsNullOrEmpty(job.Error) ? "云端转换失败。" : job.Error;
                form.SetState(task.Id, job.JobId, EntryState(entry), BlockStatus.Failed);
            }
            else
            {
                // Any state other than Done, Failed and Running is shown as queued.
                bool running = job.State == JobState.Running;
                form.SetState(task.Id, job.JobId, running ? "转换中" : "排队",
                    running ? BlockStatus.Running : BlockStatus.Queued);
            }
        }
        // Persisted after every poll, so imported and failed entries survive closing the dialog or
        // the add-in.
        UpdateTaskState(task);
        _taskStore.AddOrUpdate(task);
    }

    /// <summary>One status poll for a single-job task.</summary>
    private void PollSingleJobTask(
        ConversionApi api,
        TaskCenterForm form,
        TaskRecord task,
        IDictionary<string, PlcBlockGroup?>? groupByName,
        PlcBlockGroup? fallbackGroup)
    {
        // One GetState request per pending entry; the result returned by this call is not used,
        // because SaveDocsEntry or ImportEntry requests it again.
        foreach (TaskEntry entry in task.Entries)
        {
            if (entry.Imported || entry.Failed)
                continue;

            string? result;
            string? format;
            JobState state = api.GetState(entry.JobId, out result, out format);
            if (state == JobState.Done)
            {
                // Document kinds are written to files; the text-to-block kinds are imported into a
                // block group.
                if (IsDocKind(task.Kind))
                    SaveDocsEntry(api, entry, entry.JobId, task.Kind);
                else
                    ImportEntry(api, task, entry, groupByName, fallbackGroup, entry.JobId);
                form.SetState(task.Id, entry.JobId, EntryState(entry), entry.Imported
                    ? BlockStatus.Done : BlockStatus.Failed);
            }
            else if (state == JobState.Failed)
            {
                entry.Failed = true;
                // No server error text is read on this path, so the failure message is fixed.
                entry.Error = "云端转换失败。";
                form.SetState(task.Id, entry.JobId, EntryState(entry), BlockStatus.Failed);
            }
            else
            {
                bool running = state == JobState.Running;
                form.SetState(task.Id, entry.JobId, running ? "转换中" : "排队",
                    running ? BlockStatus.Running : BlockStatus.Queued);
            }
        }
        UpdateTaskState(task);
        _taskStore.AddOrUpdate(task);
    }

    /// <summary>
    /// Used after a Done or Failed outcome. Example: a 50-character error becomes its first 40
    /// characters plus "…" inside the failure text; an empty error shows a generic word instead.
    /// </summary>
    private static string EntryState(TaskEntry entry)
    {
        if (entry.Imported)
            return "完成";
        string error = string.IsNullOrEmpty(entry.Error) ? "错误" : entry.Error!;
        if (error.Length > 40)
            error = error.Substring(0, 40) + "…";
        return "失败(" + error + ")";
    }

    /// <summary>
    /// Keep the non-blocking task dialog responsive for up to the given time; returns early
    /// when the user closes it.
    /// </summary>
    private static void PumpFor(TaskCenterForm form, int milliseconds)
    {
        // Application.DoEvents runs pending window messages every 100 ms, so a 2000 ms wait is
        // about 20 rounds. Checking Cancelled right after DoEvents lets a close click end the wait
        // within one round.
        DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (DateTime.UtcNow < end)
        {
            Application.DoEvents();
            if (form.Cancelled)
                break;
            System.Threading.Thread.Sleep(100);
        }
    }

    /// <summary>
    /// Never throws: every failure, including a missing target group, marks the entry Failed with
    /// the unwrapped message, while success marks it Imported and clears the error.
    /// </summary>
    private void ImportEntry(
        ConversionApi api,
        TaskRecord task,
        TaskEntry entry,
        IDictionary<string, PlcBlockGroup?>? groupByName,
        PlcBlockGroup? fallbackGroup,
        string jobId)
    {
        try
        {
            // The group is resolved before any request, so an unknown target fails the entry
            // without contacting the server.
            PlcBlockGroup? group = ResolveEntryGroup(task, entry, groupByName, fallbackGroup);
            if (group == null)
                throw new InvalidOperationException(
                    "无法定位块 '" + entry.BlockName + "' 所在的块组，请打开其原项目或在树中选择目标块组。");

            string? format;
            string? resultXml;
            // Fetches the result again; a job that reports Done without a result counts as a
            // failure.
            JobState state = api.GetState(jobId, out resultXml, out format);
            if (state != JobState.Done || resultXml == null)
                throw new InvalidOperationException("云端转换未返回结果。");

            // The result format decides the import. "simaticml" is imported as block XML,
            // "scl" as an external source, and anything else fails the entry.
            if (string.Equals(format, "simaticml", StringComparison.OrdinalIgnoreCase))
            {
                // txt2lad results are complete block XML named by the server, and the imported
                // name is kept; other simaticml results are renamed to the entry name plus "_scl".
                if (string.Equals(task.Kind, "txt2lad", StringComparison.OrdinalIgnoreCase))
                {
                    // The entry takes the name the import actually assigned
                    string? importedName = ImportLadBlock(group, resultXml);
                    if (!string.IsNullOrEmpty(importedName))
                        entry.BlockName = importedName!;
                }
                else
                {
                    ImportBlock(group, entry.BlockName, resultXml);
                }
            }
            else if (string.Equals(format, "scl", StringComparison.OrdinalIgnoreCase))
            {
                // Example: entry Motor with an SCL result generates blocks from an external source
                // named Motor_scl.
                ImportSclSource(group, entry.BlockName, resultXml);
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

    private static bool IsDocKind(string? kind)
    {
        // Kinds whose result is stored as a file instead of imported; PollSingleJobTask branches
        // on it.
        return string.Equals(kind, "reverse-docs", StringComparison.OrdinalIgnoreCase)
            || string.Equals(kind, "block-sim", StringComparison.OrdinalIgnoreCase)
            || string.Equals(kind, "tia-context", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Dialog titles per document kind; any other kind, including null, gets the reverse-docs
    /// title.
    /// </summary>
    private static string DocActionLabel(string? kind)
    {
        if (string.Equals(kind, "block-sim", StringComparison.OrdinalIgnoreCase))
            return "程序块仿真";
        if (string.Equals(kind, "tia-context", StringComparison.OrdinalIgnoreCase))
            return "创建知识图谱";
        return "逆向生成程序块文档";
    }

    /// <summary>
    /// Document names used in titles, messages and file names; any other kind, including null, gets
    /// the technical-document name.
    /// </summary>
    private static string DocLabel(string? kind)
    {
        if (string.Equals(kind, "block-sim", StringComparison.OrdinalIgnoreCase))
            return "仿真报告";
        if (string.Equals(kind, "tia-context", StringComparison.OrdinalIgnoreCase))
            return "知识图谱";
        return "技术文档";
    }

    /// <summary>Download the generated result and persist it immediately.</summary>
    private static void SaveDocsEntry(ConversionApi api, TaskEntry entry, string jobId, string? kind)
    {
        // Sets Imported on success and Failed with a message on any failure, never throwing; for
        // document kinds Imported means the file was written.
        try
        {
            string? format;
            string? result;
            JobState state = api.GetState(jobId, out result, out format);
            if (state != JobState.Done || result == null)
                throw new InvalidOperationException("云端未返回" + DocLabel(kind) + "。");
            // Knowledge-graph results must be JSON and are parsed once before saving, so a
            // malformed result fails the entry instead of leaving an unreadable file; other
            // document kinds must be markdown.
            if (string.Equals(kind, "tia-context", StringComparison.OrdinalIgnoreCase))
            {
                if (!string.Equals(format, "json", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("未知的结果格式：" + format);
                TiaContextResult.Parse(result);
                entry.ResultPath = WriteResultFile(jobId, entry.BlockName, result, DocLabel(kind), "json");
            }
            else
            {
                if (!string.Equals(format, "markdown", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("未知的结果格式：" + format);
                entry.ResultPath = WriteResultFile(jobId, entry.BlockName, result, DocLabel(kind), "md");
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

    private static string WriteResultFile(
        string jobId, string? blockName, string content, string label, string extension)
    {
        // Layout is docs directory, then one folder per job, then a file named by block and label.
        // Example: job id a:b and block Motor/1 with extension md give folder a_b and a file
        // starting Motor_1_, then the label and .md, since ':' and '/' are invalid in file names.
        string docsDir = AddInSettings.DocsDirectory();
        if (string.IsNullOrEmpty(docsDir))
            throw new InvalidOperationException("无法定位文档目录。");
        string safeJobId = SafeFileName(string.IsNullOrEmpty(jobId) ? "job" : jobId);
        string dir = Path.Combine(docsDir, safeJobId);
        // CreateDirectory does nothing when the folder already exists, and WriteAllText overwrites
        // an existing file of the same name.
        Directory.CreateDirectory(dir);
        string safeBlock = SafeFileName(string.IsNullOrEmpty(blockName) ? "result" : blockName);
        string path = Path.Combine(dir, safeBlock + "_" + label + "." + extension);
        // UTF-8 without BOM
        File.WriteAllText(path, content ?? "", new UTF8Encoding(false));
        return path;
    }

    /// <summary>
    /// Open one saved result file from disk, fetching it first when needed. Bound to 任务中心
    /// 「查看文档」 buttons. All failures are reported here — the caller only learns success/failure.
    /// </summary>
    private static bool ShowSavedDocument(ConversionApi api, TaskEntry entry, string? kind)
    {
        string title = DocActionLabel(kind);
        try
        {
            // Knowledge-graph results go to their own viewer, which parses the JSON instead of
            // showing text.
            if (string.Equals(kind, "tia-context", StringComparison.OrdinalIgnoreCase))
                return ShowTiaContextResult(api, entry);

            string path = entry.ResultPath ?? "";
            // A missing or deleted file triggers a fresh download; SaveDocsEntry also updates the
            // entry's ResultPath and its Imported or Failed state.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                SaveDocsEntry(api, entry, entry.JobId, kind);
                path = entry.ResultPath ?? "";
            }
            // Still missing means the download failed or the job has no result yet; the entry's
            // stored error is not shown, only this warning.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                ShowMessageBox(DocLabel(kind) + "尚未生成或已丢失，请稍后重试。",
                    title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            string content = File.ReadAllText(path);
            using (var owner = GetForegroundWindow())
            using (var docsForm = new ReverseDocsForm(entry.BlockName, content, path,
                                                     title, DocLabel(kind)))
                docsForm.ShowDialog(owner);
            return true;
        }
        catch (Exception ex)
        {
            ShowMessageBox("打开文档失败：" + Unwrap(ex).Message, title,
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }

    /// <summary>
    /// Same fetch-on-missing logic as ShowSavedDocument, then parses the saved JSON and opens the
    /// result form; parse or file errors are shown and return false.
    /// </summary>
    private static bool ShowTiaContextResult(ConversionApi api, TaskEntry entry)
    {
        try
        {
            string path = entry.ResultPath ?? "";
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                SaveDocsEntry(api, entry, entry.JobId, "tia-context");
                path = entry.ResultPath ?? "";
            }
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                ShowMessageBox("知识图谱结果尚未生成或已丢失，请稍后重试。", "创建知识图谱",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            TiaContextResult result = TiaContextResult.Parse(File.ReadAllText(path));
            using (var owner = GetForegroundWindow())
            using (var form = new TiaContextResultForm(entry.BlockName, result))
                form.ShowDialog(owner);
            return true;
        }
        catch (Exception ex)
        {
            ShowMessageBox("打开知识图谱失败：" + Unwrap(ex).Message, "创建知识图谱",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }

    /// <summary>Filesystem-safe version of a block name (also used for the job folder).</summary>
    private static string SafeFileName(string? name)
    {
        // Each invalid file-name character becomes '_', then surrounding whitespace is trimmed; a
        // name empty before or after this becomes "block". Example: " A<B " gives "A_B".
        if (string.IsNullOrEmpty(name))
            return "block";
        char[] invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(name!.Length);
        foreach (char c in name!)
            sb.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
        string safe = sb.ToString().Trim();
        return safe.Length == 0 ? "block" : safe;
    }

    /// <summary>Native block group for an entry: prefer the group recorded at submit time,
    /// then look the block up in its open project, and finally the user's current selection
    /// as a last resort.</summary>
    private PlcBlockGroup? ResolveEntryGroup(
        TaskRecord task,
        TaskEntry entry,
        IDictionary<string, PlcBlockGroup?>? groupByName,
        PlcBlockGroup? fallbackGroup)
    {
        // A name present in the map wins even when its value is null, so that entry gets no group
        // and its import fails. Example: with the map from OnMigrateToScl, Motor goes back to the
        // group it was selected in, even if another open project also has a Motor block.
        if (groupByName != null && entry.BlockName != null &&
            groupByName.TryGetValue(entry.BlockName, out PlcBlockGroup? known))
            return known;
        // Text-to-block tasks store no project path or name, so FindOriginalGroup returns null for
        // them and the fallback group is used.
        return FindOriginalGroup(task, entry.BlockName) ?? fallbackGroup;
    }

    /// <summary>Locate the block group of a block that already exists in an open project.</summary>
    private PlcBlockGroup? FindOriginalGroup(TaskRecord? task, string? blockName)
    {
        // No task or no block name gives null directly, so only the fallback group can apply.
        if (task == null || string.IsNullOrEmpty(blockName))
            return null;

        Project? project = FindOpenProject(task.ProjectPath, task.ProjectName);
        if (project == null)
            return null;

        return FindBlockGroupInProject(project, blockName!);
    }

    private Project? FindOpenProject(string? path, string? name)
    {
        try
        {
            // Path match first, so two open projects with the same name are told apart by their
            // file path; the name match is a second pass. Both comparisons ignore case, and any
            // exception ends the search with null.
            foreach (Project project in m_TiaPortal.Projects)
            {
                if (!string.IsNullOrEmpty(path) && project.Path != null &&
                    string.Equals(project.Path.FullName, path, StringComparison.OrdinalIgnoreCase))
                    return project;
            }
            foreach (Project project in m_TiaPortal.Projects)
            {
                if (!string.IsNullOrEmpty(name) &&
                    string.Equals(project.Name, name, StringComparison.OrdinalIgnoreCase))
                    return project;
            }
        }
        catch { /* projects may have been closed */ }
        return null;
    }

    private static PlcBlockGroup? FindBlockGroupInProject(Project project, string blockName)
    {
        // Searches PLCs in device order and returns the first group holding a block of that exact
        // name, so a name used in two PLCs resolves to the first one found.
        foreach (PlcSoftware plcSoftware in EnumeratePlcSoftware(project))
        {
            PlcBlockGroup? found = FindBlockGroup(plcSoftware.BlockGroup, blockName);
            if (found != null)
                return found;
        }
        return null;
    }

    private static IEnumerable<PlcSoftware> EnumeratePlcSoftware(Project project)
    {
        var result = new List<PlcSoftware>();
        // An exception while walking devices ends the walk but keeps the PLCs found so far.
        try
        {
            foreach (Device device in project.Devices)
                CollectPlcSoftware(device.DeviceItems, result);
        }
        catch { /* tolerate projects without devices */ }
        return result;
    }

    private static void CollectPlcSoftware(DeviceItemComposition items, IList<PlcSoftware> result)
    {
        // Recurses into every item's children whether or not the item itself holds software, so
        // PLCs nested below other device items are found too.
        foreach (DeviceItem item in items)
        {
            try
            {
                SoftwareContainer? container = item.GetService<SoftwareContainer>();
                if (container != null && container.Software is PlcSoftware ps)
                    result.Add(ps);
            }
            catch { /* not every item is a controller */ }
            CollectPlcSoftware(item.DeviceItems, result);
        }
    }

    private static PlcBlockGroup? FindBlockGroup(PlcBlockGroup group, string blockName)
    {
        // The group's own blocks are checked before any subgroup, with ordinal, case-sensitive
        // name comparison.
        foreach (PlcBlock block in group.Blocks)
        {
            if (string.Equals(block.Name, blockName, StringComparison.Ordinal))
                return group;
        }
        foreach (PlcBlockUserGroup subGroup in group.Groups)
        {
            PlcBlockGroup? found = FindBlockGroup(subGroup, blockName);
            if (found != null)
                return found;
        }
        return null;
    }

    private static TaskEntry? FindEntry(TaskRecord task, string jobId)
    {
        // Linear search by ordinal job id; null when the server reports a job the task does not
        // know.
        foreach (TaskEntry entry in task.Entries)
        {
            if (string.Equals(entry.JobId, jobId, StringComparison.Ordinal))
                return entry;
        }
        return null;
    }

    private static void UpdateTaskState(TaskRecord task)
    {
        // Order matters: "imported" needs every entry imported, which also holds for no entries;
        // "failed" means nothing pending but not all imported, so 2 imported and 1 failed ends as
        // failed; "partial" means some finished while others are pending; otherwise "submitted".
        if (task.Entries.All(e => e.Imported))
            task.State = "imported";
        else if (!task.Entries.Any(e => !e.Imported && !e.Failed))
            task.State = "failed";
        else if (task.Entries.Any(e => e.Imported || e.Failed))
            task.State = "partial";
        else
            task.State = "submitted";
    }

    // ---- 文本转块 ----

    private void OnTxt2Scl(MenuSelectionProvider<IEngineeringObject> menuSelectionProvider)
    {
        // Generates a block from a free-text requirement: the target group comes from the first
        // selected object, the text and an optional block name from Txt2SclForm, and the task
        // center imports the result into that group.
        if (s_MigrationRunning)
        {
            ShowMessageBox("已有转换任务正在进行中。", "文本转SCL", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        s_MigrationRunning = true;
        try
        {
            var selection = ReadSelection(menuSelectionProvider, "txt2scl", out var selError);
            if (!RequireSelection(selError, "文本转SCL"))
                return;
            // A block selection targets the block's own parent group; other objects give null and
            // the warning.
            PlcBlockGroup? targetGroup = ResolveTargetGroup(selection.FirstOrDefault());
            if (targetGroup == null)
            {
                ShowMessageBox("请在PLC块组或程序块上执行此操作。", "文本转SCL",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string requirementText, blockName;
            using (var owner = GetForegroundWindow())
            using (var form = new Txt2SclForm())
            {
                if (form.ShowDialog(owner) != DialogResult.OK)
                    return;
                requirementText = form.RequirementText;
                blockName = form.BlockName;
            }

            // blockName is sent only when the user entered one.
            var payload = new Dictionary<string, object?> { ["text"] = requirementText };
            if (!string.IsNullOrEmpty(blockName))
                payload["blockName"] = blockName;

            using (var api = new ConversionApi(CloudBaseUrl, "/api/v1/txt2scl", "文本转SCL", null))
            {
                string jobId;
                PaymentQuote? quote;
                if (!api.TrySubmitJob(payload, out jobId, out quote))
                {
                    string? orderId, codeUrl, qrCode;
                    orderId = CreateWxPayOrder(quote!.CreateOrderUrl, "txt",
                                     quote.Description, quote.AmountFen,
                                     out qrCode, out codeUrl);
                    using (var owner = GetForegroundWindow())
                    using (var payment = new WeChatPaymentForm(qrCode!, codeUrl!,
                             quote.CreateOrderUrl + "/" + Uri.EscapeDataString(orderId!),
                             quote.AmountFen))
                    {
                        payment.ShowDialog(owner);
                        if (!payment.Paid)
                            throw new OperationCanceledException("支付未完成，文本转SCL已中止。");
                    }
                    jobId = api.Submit(payload, orderId, quote.SubmitHeader);
                }

                // Label for the task entry when no name was given; for txt2scl imports this label
                // is also the name passed to ImportBlock or ImportSclSource.
                string displayName = string.IsNullOrEmpty(blockName) ? "文本需求" : blockName!;
                // No project name or path is stored, so later imports rely on the fallback group:
                // targetGroup now, or the group selected when the task center is reopened.
                var task = new TaskRecord
                {
                    Id = jobId,
                    Kind = "txt2scl",
                    CreatedAt = DateTime.UtcNow,
                    State = "submitted"
                };
                task.Entries.Add(new TaskEntry { JobId = jobId, BlockName = displayName });
                _taskStore.AddOrUpdate(task);

                if (!RunTaskCenter(api, task, null, targetGroup))
                    ShowCloseNotice("任务仍在云端继续，可通过\"任务中心\"菜单再次导入结果。");
            }
        }
        catch (OperationCanceledException ex)
        {
            ShowMessageBox(ex.Message, "文本转SCL", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            ShowMessageBox(CommandErrorText("文本转SCL失败：", ex), "文本转SCL",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            s_MigrationRunning = false;
        }
    }

    /// <summary>
    /// Same flow as OnTxt2Scl with the txt2lad endpoint, but the requirement text is extended with
    /// project context before submitting, and the entry later takes the name the import actually
    /// assigned.
    /// </summary>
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
            var selection = ReadSelection(menuSelectionProvider, "txt2lad", out var selError);
            if (!RequireSelection(selError, "文本转梯形图"))
                return;
            PlcBlockGroup? targetGroup = ResolveTargetGroup(selection.FirstOrDefault());
            if (targetGroup == null)
            {
                ShowMessageBox("请在PLC块组或程序块上执行此操作。", "文本转梯形图",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string requirementText, blockName;
            using (var owner = GetForegroundWindow())
            using (var form = new Txt2SclForm("文本转梯形图",
                                              "用自然语言描述要生成的梯形图程序块",
                                              "示例：实现一个带启停、故障复位和过载保护的电机控制块，含运行指示。"))
            {
                if (form.ShowDialog(owner) != DialogResult.OK)
                    return;
                requirementText = form.RequirementText;
                blockName = form.BlockName;
            }

            // Project context for generation: TIA version, documentation culture,
            // and the next free FB/FC numbers.
            string? projectContext = BuildTxt2LadContext(targetGroup, blockName, TiaEngineeringVersion);
            // With context, the submitted text is the user's text, a blank line, then the context
            // header and its lines.
            if (!string.IsNullOrEmpty(projectContext))
                requirementText = requirementText + "\r\n\r\n" + projectContext;
            AddInLog.Write("TXT2LAD-CONTEXT " + (projectContext ?? "<none>")
                .Replace("\r\n", " | "));

            var payload = new Dictionary<string, object?> { ["text"] = requirementText };
            if (!string.IsNullOrEmpty(blockName))
                payload["blockName"] = blockName;

            using (var api = new ConversionApi(CloudBaseUrl, "/api/v1/txt2lad", "文本转梯形图", null))
            {
                string jobId;
                PaymentQuote? quote;
                if (!api.TrySubmitJob(payload, out jobId, out quote))
                {
                    string? orderId, codeUrl, qrCode;
                    orderId = CreateWxPayOrder(quote!.CreateOrderUrl, "lad",
                                     quote.Description, quote.AmountFen,
                                     out qrCode, out codeUrl);
                    using (var owner = GetForegroundWindow())
                    using (var payment = new WeChatPaymentForm(qrCode!, codeUrl!,
                             quote.CreateOrderUrl + "/" + Uri.EscapeDataString(orderId!),
                             quote.AmountFen))
                    {
                        payment.ShowDialog(owner);
                        if (!payment.Paid)
                            throw new OperationCanceledException("支付未完成，文本转梯形图已中止。");
                    }
                    jobId = api.Submit(payload, orderId, quote.SubmitHeader);
                }

                string displayName = string.IsNullOrEmpty(blockName) ? "梯形图需求" : blockName!;
                var task = new TaskRecord
                {
                    Id = jobId,
                    Kind = "txt2lad",
                    CreatedAt = DateTime.UtcNow,
                    State = "submitted"
                };
                task.Entries.Add(new TaskEntry { JobId = jobId, BlockName = displayName });
                _taskStore.AddOrUpdate(task);

                if (!RunTaskCenter(api, task, null, targetGroup))
                    ShowCloseNotice("任务仍在云端继续，可通过\"任务中心\"菜单再次导入结果。");
            }
        }
        catch (OperationCanceledException ex)
        {
            ShowMessageBox(ex.Message, "文本转梯形图", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            ShowMessageBox(CommandErrorText("文本转梯形图失败：", ex), "文本转梯形图",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            s_MigrationRunning = false;
        }
    }

    /// <summary>
    /// Build the "project context" block appended to the requirement text so the cloud
    /// generator works the way a specific TIA Portal project expects: TIA version,
    /// the project's documentation language, and free FB/FC numbering.
    /// </summary>
    private static string? BuildTxt2LadContext(PlcBlockGroup? blockGroup, string? blockName,
                                               string tiaVersion)
    {
        // Each line is added only when its value is available; the result is null when no line
        // qualifies or anything unexpected throws. Example: TIA major 21, culture en-US, highest
        // FB 12 and no FC give lines for V21, en-US, FB 13 and FC 1, plus the block name if one
        // was entered.
        try
        {
            var lines = new List<string>();
            if (!string.IsNullOrEmpty(tiaVersion))
                lines.Add("TIA Portal 版本：" + tiaVersion);
            string? culture = TargetCulture(blockGroup);
            if (!string.IsNullOrEmpty(culture))
                lines.Add("博途语言（culture）：" + culture);
            try
            {
                // Numbering needs the PLC above the group; a null group yields no PLC and no
                // numbering lines.
                PlcSoftware? plc = FindPlcSoftware(blockGroup);
                if (plc != null)
                {
                    NextBlockNumbers(plc, out int nextFb, out int nextFc);
                    lines.Add("下一个可用 FB 编号：" + nextFb);
                    lines.Add("下一个可用 FC 编号：" + nextFc);
                }
            }
            catch
            {
                // Numbering is a best-effort hint
            }
            if (!string.IsNullOrEmpty(blockName))
                lines.Add("指定块名称：" + blockName);
            if (lines.Count == 0)
                return null;
            return "--- 当前博途项目信息（生成程序块时请遵守）---\r\n" + string.Join("\r\n", lines);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Project documentation culture (e.g. "zh-CN"), or null when unavailable.</summary>
    private static string? TargetCulture(PlcBlockGroup? blockGroup)
    {
        try
        {
            // Walks up from the group to the project and reads its editing-language culture name;
            // null when there is no group, no project, or any property along the way is null or
            // throws.
            Project? project = FindProject(blockGroup);
            return project?.LanguageSettings?.EditingLanguage?.Culture?.Name;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Next FB and FC block numbers after the highest in use (1 when none).</summary>
    private static void NextBlockNumbers(PlcSoftware plc, out int nextFb, out int nextFc)
    {
        // Starting at 0 means a PLC without FBs or FCs yields 1 for each.
        int maxFb = 0, maxFc = 0;
        CollectBlockNumbers(plc.BlockGroup, ref maxFb, ref maxFc);
        nextFb = maxFb + 1;
        nextFc = maxFc + 1;
    }

    private static void CollectBlockNumbers(PlcBlockGroup? group, ref int maxFb, ref int maxFc)
    {
        if (group == null)
            return;
        // Only FB and FC numbers raise their own maximum, across the group and all user subgroups;
        // other block types are ignored.
        foreach (PlcBlock block in group.Blocks)
        {
            try
            {
                if (block is FB)
                    maxFb = Math.Max(maxFb, block.Number);
                else if (block is FC)
                    maxFc = Math.Max(maxFc, block.Number);
            }
            catch
            {
                // Protected blocks can hide their Number; ignore them
            }
        }
        foreach (PlcBlockUserGroup subGroup in group.Groups)
            CollectBlockNumbers(subGroup, ref maxFb, ref maxFc);
    }

    private static PlcBlockGroup? ResolveTargetGroup(IEngineeringObject? selected)
    {
        // A block maps to its parent group; any other object, including null, gives null. Shared
        // by visibility, both text commands and the task center.
        if (selected is PlcBlockGroup group)
            return group;
        if (selected is PlcBlock block)
            return block.Parent as PlcBlockGroup;
        return null;
    }

    /// <summary>支付码模式：调用商户自家后端下单（appid/API v3 密钥不进插件），
    /// 返回二维码内容与站内可打开的 codeUrl，供弹窗内显示码图、用户扫码支付。</summary>
    private static string CreateWxPayOrder(string orderUrl, string orderPrefix, string description,
                                          int amountFen,
                                          out string? qrCode, out string? codeUrl)
    {
        // Throws before any request is made when the order URL is empty.
        if (string.IsNullOrEmpty(orderUrl))
            throw new ArgumentException("orderUrl required");
        // Local prefix plus a 17-digit local timestamp down to milliseconds; the orderId in the
        // server's response replaces it, and that returned id is what the caller uses.
        string orderId = orderPrefix + DateTime.Now.ToString("yyyyMMddHHmmssfff");
        // Capped at 120 UTF-8 bytes, for example at most 40 characters of three bytes each.
        description = TruncateUtf8(description ?? "", 120);

        using (var http = new HttpClient())
        {
            string body = Json.Stringify(new Dictionary<string, object?>
            {
                ["orderId"] = orderId, ["description"] = description, ["amount"] = amountFen
            });
            using (var req = new HttpRequestMessage(
                    HttpMethod.Post, orderUrl))
            {
                req.Content = new StringContent(body, Encoding.UTF8, "application/json");
                // .Result blocks the UI thread until the response arrives; failures come wrapped
                // in AggregateException, which Unwrap strips when the message is shown.
                using (var resp = http.SendAsync(req).Result)
                {
                    string json = resp.Content.ReadAsStringAsync().Result;
                    // The response body is included in the exception text for non-success status
                    // codes.
                    if (!resp.IsSuccessStatusCode)
                        throw new InvalidOperationException("创建订单失败（HTTP " + (int)resp.StatusCode + "）：" + json);
                    var obj = Json.Parse(json);
                    // All three fields are required; the out values are assigned only after every
                    // check passes, and a missing field throws.
                    if (!obj.ContainsKey("orderId"))
                        throw new InvalidOperationException("创建订单响应缺少 'orderId'。");
                    if (!obj.ContainsKey("codeUrl"))
                        throw new InvalidOperationException("创建订单响应缺少 'codeUrl'。");
                    if (!obj.ContainsKey("qrCode"))
                        throw new InvalidOperationException("创建订单响应缺少 'qrCode'。");
                    orderId = (string)obj["orderId"]!;
                    codeUrl = (string)obj["codeUrl"]!;
                    qrCode = (string)obj["qrCode"]!;
                }
            }
        }
        return orderId;
    }

    /// <summary>Truncate a string so its UTF-8 encoding fits within maxBytes.</summary>
    private static string TruncateUtf8(string s, int maxBytes)
    {
        // Counts bytes character by character and stops at the first one that would exceed the
        // budget, so no character's encoding is split. Example: maxBytes 5 and "ab中文" keep "ab中"
        // (1 + 1 + 3 bytes) and drop the last character.
        int used = 0;
        var sb = new StringBuilder();
        foreach (char ch in s)
        {
            int n = Encoding.UTF8.GetByteCount(ch.ToString());
            if (used + n > maxBytes)
                break;
            used += n;
            sb.Append(ch);
        }
        return sb.ToString();
    }

    // ---- 导出 / 导入辅助 ----

    private string ExportBlockXml(PlcBlock block)
    {
        // The temp file is named after the block and deleted in finally even when the export or
        // the read throws; a failed delete is ignored.
        string tempFile = Path.Combine(Path.GetTempPath(), "ladmigr_" + block.Name + ".xml");
        try
        {
            // Export writes the block's XML file, which is read back as a string for upload.
            block.Export(new FileInfo(tempFile), ExportOptions.WithDefaults);
            return File.ReadAllText(tempFile);
        }
        finally
        {
            try { if (File.Exists(tempFile)) File.Delete(tempFile); } catch { }
        }
    }

    private void ImportBlock(PlcBlockGroup group, string originalBlockName, string sclXml)
    {
        // The temp file is named after the original block and deleted in finally, whatever the
        // import outcome.
        string tempFile = Path.Combine(Path.GetTempPath(), "ladmigr_import_" + originalBlockName + ".xml");
        try
        {
            // The result carries the source block's name, so the block is renamed in the XML before
            // the import; otherwise Override would replace the source block itself.
            var doc = XDocument.Parse(sclXml, LoadOptions.PreserveWhitespace);
            // Targets the first root child whose element name starts with "SW.Blocks." and sets
            // its AttributeList/Name; if any step is missing, the null-conditional chain leaves
            // the XML unchanged.
            doc.Root?.Elements()
                .FirstOrDefault(e => e.Name.LocalName.StartsWith("SW.Blocks.", StringComparison.Ordinal))
                ?.Element("AttributeList")?.Element("Name")?.SetValue(originalBlockName + "_scl");
            // Written without formatting, keeping the whitespace preserved when parsing.
            File.WriteAllText(tempFile, doc.ToString(SaveOptions.DisableFormatting));
            // With Override, an earlier "_scl" block of the same name in the group is replaced.
            IList<PlcBlock> imported = group.Blocks.Import(
                new FileInfo(tempFile),
                ImportOptions.Override,
                SWImportOptions.None);
            // The name is set again on the first imported block, giving name_scl even when the XML
            // rename found nothing to change.
            if (imported.Count > 0)
                imported[0].Name = originalBlockName + "_scl";
        }
        finally
        {
            try { if (File.Exists(tempFile)) File.Delete(tempFile); } catch { }
        }
    }

    /// <summary>Import an LAD block from STEP 7 XML (txt2lad); returns the name the
    /// import actually assigned.</summary>
    private static string? ImportLadBlock(PlcBlockGroup group, string xml)
    {
        // A GUID makes the temp name unique, because the block name is not known before the
        // import.
        string tempFile = Path.Combine(Path.GetTempPath(),
                                       "ladmigr_txt2lad_" + Guid.NewGuid().ToString("N") + ".xml");
        try
        {
            File.WriteAllText(tempFile, xml);
            IList<PlcBlock> imported = group.Blocks.Import(
                new FileInfo(tempFile),
                ImportOptions.Override,
                SWImportOptions.None);
            // Null when the import produced no block; the entry then keeps its display name.
            return imported.Count > 0 ? imported[0].Name : null;
        }
        finally
        {
            try { if (File.Exists(tempFile)) File.Delete(tempFile); } catch { }
        }
    }

    private void ImportSclSource(PlcBlockGroup blockGroup, string blockName, string sclSource)
    {
        // Source and temp file names derive from the block name, e.g. Motor gives source
        // Motor_scl; blockGroup is used only to locate the PLC.
        string sourceName = blockName + "_scl";
        string tempFile = Path.Combine(Path.GetTempPath(), "ladmigr_scl_" + blockName + ".scl");
        try
        {
            // Strips a leading BOM character from the text so that writing with the BOM-emitting
            // encoding below produces exactly one.
            if (!string.IsNullOrEmpty(sclSource) && sclSource[0] == '\uFEFF')
                sclSource = sclSource.Substring(1);
            // BOM keeps TIA Portal decoding the source as UTF-8
            File.WriteAllText(tempFile, sclSource, new UTF8Encoding(true));

            PlcSoftware? plcSoftware = FindPlcSoftware(blockGroup);
            if (plcSoftware == null)
                throw new InvalidOperationException("无法定位块组对应的 PlcSoftware。");

            PlcExternalSourceGroup root = plcSoftware.ExternalSourceGroup;
            // An earlier source with the same name is deleted first so CreateFromFile does not
            // clash with it.
            PlcExternalSource? existing = root.ExternalSources.Find(sourceName);
            if (existing != null)
                existing.Delete();

            PlcExternalSource src = root.ExternalSources.CreateFromFile(
                sourceName,
                tempFile);
            // Blocks are generated into the PLC program and the source is then removed; if
            // generation throws, the source stays and the exception fails the entry in
            // ImportEntry.
            src.GenerateBlocksFromSource();
            src.Delete();
        }
        finally
        {
            try { if (File.Exists(tempFile)) File.Delete(tempFile); } catch { }
        }
    }

    private static PlcSoftware? FindPlcSoftware(PlcBlockGroup blockGroup)
    {
        // Walks Parent links from the group; a null start returns null immediately.
        for (IEngineeringObject? cur = blockGroup; cur != null; cur = cur.Parent)
        {
            if (cur is PlcSoftware ps)
                return ps;
        }
        return null;
    }

    private static PlcSoftware? ResolveContextPlc(
        IEnumerable<IEngineeringObject?>? selection,
        out string error)
    {
        // First pass: every selected object contributes the PLC above it, or the PLCs below a
        // selected device or device item.
        error = null;
        var plcs = new List<PlcSoftware>();
        if (selection != null)
        {
            foreach (var obj in selection)
                CollectContextPlcs(obj, plcs);
        }
        // Duplicates are dropped with List.Contains, that is by the objects' Equals, keeping
        // first-seen order.
        var unique = new List<PlcSoftware>();
        foreach (var plc in plcs)
        {
            if (!unique.Contains(plc))
                unique.Add(plc);
        }
        // Exactly one PLC is returned; two or more is an error even when the user meant one of
        // them.
        if (unique.Count == 1)
            return unique[0];
        if (unique.Count > 1)
        {
            error = "所选内容包含多个 PLC，请只选择一个 PLC 后重试。";
            return null;
        }
        // With no PLC from the selection, the project of the first object that has one decides: a
        // project with exactly one PLC is used, otherwise the error asks for a PLC.
        Project project = null;
        if (selection != null)
        {
            foreach (var obj in selection)
            {
                project = FindProject(obj);
                if (project != null)
                    break;
            }
        }
        var projectPlcs = project == null
            ? new List<PlcSoftware>()
            : new List<PlcSoftware>(EnumeratePlcSoftware(project));
        if (projectPlcs.Count == 1)
            return projectPlcs[0];
        error = project == null
            ? "请在某个 PLC 或其程序块上执行此操作。"
            : "项目包含多个 PLC，请先选择要用于知识图谱的 PLC。";
        return null;
    }

    private static void CollectContextPlcs(
        IEngineeringObject? obj,
        IList<PlcSoftware> result)
    {
        if (obj == null)
            return;
        try
        {
            // An ancestor PLC takes priority, so a block, block group or the PLC itself adds
            // exactly one PLC and stops.
            for (IEngineeringObject? cur = obj; cur != null; cur = cur.Parent)
            {
                var plc = cur as PlcSoftware;
                if (plc != null)
                {
                    result.Add(plc);
                    return;
                }
            }
            // Reached only when no ancestor is a PLC; a device or device item then contributes
            // every PLC found beneath it, possibly several.
            var device = obj as Device;
            if (device != null)
                CollectPlcSoftware(device.DeviceItems, result);
            else
            {
                var item = obj as DeviceItem;
                if (item != null)
                    CollectPlcSoftwareUnderItem(item, result);
            }
        }
        catch (Exception ex)
        {
            AddInLog.Write("SEL-STALE tia-context: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    private static void CollectPlcSoftwareUnderItem(
        DeviceItem item,
        IList<PlcSoftware> result)
    {
        try
        {
            // Unlike CollectPlcSoftware, the given item itself is checked before its children are
            // walked.
            SoftwareContainer? container = item.GetService<SoftwareContainer>();
            if (container != null && container.Software is PlcSoftware ps)
                result.Add(ps);
        }
        catch
        {
            // Non PLC items do not expose a software container service.
        }
        CollectPlcSoftware(item.DeviceItems, result);
    }

    private static Form GetForegroundWindow()
    {
        // Creates an invisible form and briefly makes it topmost so dialogs owned by it appear in
        // front of the TIA Portal window. The caller owns and disposes the form; every call site
        // wraps it in using.
        Form form = new Form { Opacity = 0, ShowIcon = false };
        form.Show();
        form.TopMost = true;
        form.Activate();
        // TopMost is switched off again so the owner does not keep later windows beneath it.
        form.TopMost = false;
        return form;
    }

    private static void ShowMessageBox(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
    {
        // Each message box gets its own temporary owner, disposed when the box closes.
        using (var owner = GetForegroundWindow())
            MessageBox.Show(owner, text, caption, buttons, icon);
    }

    /// <summary>后台运行提示（由设置开关控制）。提示的"不再提示"只抑制本提示，不影响后续功能。</summary>
    private static void ShowCloseNotice(string message)
    {
        // The setting is read fresh each time; once suppressed, the notice stays off until the
        // setting is changed.
        if (AddInSettings.Load().SuppressCloseNotice)
            return;
        using (var owner = GetForegroundWindow())
        using (var notice = new CloseNoticeForm(message))
        {
            notice.ShowDialog(owner);
            if (notice.Suppress)
                AddInSettings.SetSuppressCloseNotice(true);
        }
    }

    private static Exception Unwrap(Exception ex)
    {
        // Peels nested AggregateExceptions, as produced by .Result, down to the first
        // non-aggregate exception; any other exception is returned unchanged.
        while (ex is AggregateException agg && agg.InnerException != null)
            ex = agg.InnerException;
        return ex;
    }
}
