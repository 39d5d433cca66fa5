/*
 * Tests the add-in's local rules that need no server: entry naming in ZipBuilder, how TaskStore
 * keeps records, JSON parsing of payment quotes and knowledge-graph results, version comparison in
 * UpdateInfo, the order of precedence in settings, and how TiaContextExporter names exported
 * objects. Each instance owns a TestHost whose Root and AppFolder hold the files that a test
 * writes, and Dispose releases them. Zip output is decoded again through Unzip so that entry names
 * and contents can be compared exactly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using MigratorAddIn.Model;
using MigratorAddIn.Services;
using MigratorAddIn.Util;
using Xunit;

namespace MigratorAddIn.Tests
{
    /// <summary>The rules the jobs rest on that need no server.</summary>
    public class RulesTests : IDisposable
    {
        private readonly TestHost _host = new TestHost();

        public void Dispose()
        {
            _host.Dispose();
        }

        /// <summary>
        /// Maps each archive entry's full path to its text, and if two entries share a name,
        /// ToDictionary throws, which makes that case fail the test.
        /// </summary>
        private static Dictionary<string, string> Unzip(string base64)
        {
            using (var zip = new ZipArchive(new MemoryStream(Convert.FromBase64String(base64))))
                return zip.Entries.ToDictionary(e => e.FullName, e => new StreamReader(e.Open()).ReadToEnd());
        }

        [Fact]
        public void ZipBuilderWritesFlatNamesAndTreePaths()
        {
            var flat = Unzip(ZipBuilder.BuildBase64(new[]
            {
                new KeyValuePair<string, string>("电机/Motor", "<a/>"),
                new KeyValuePair<string, string>("", "<b/>"),
            }));
            // Flat mode turns the slash into an underscore and appends .xml, and an empty name
            // falls back to "block" plus its one-based position, here 2.
            Assert.Equal("<a/>", flat["电机_Motor.xml"]);
            Assert.Equal("<b/>", flat["block2.xml"]);

            var tree = Unzip(ZipBuilder.BuildTreeBase64(new[]
            {
                new KeyValuePair<string, string>("程序块/Utilities/Blink", "<c/>"),
                new KeyValuePair<string, string>("a\\..//b", "<d/>"),
            }));
            // Tree mode keeps folder paths, and in "a\..//b" the backslash is treated as a
            // separator while the ".." and empty segments are dropped rather than resolved, giving
            // "a/b.xml".
            Assert.Equal("<c/>", tree["程序块/Utilities/Blink.xml"]);
            Assert.Equal("<d/>", tree["a/b.xml"]);
        }

        [Fact]
        public void TaskStoreReplacesByIdAndLoadsABrokenFileEmpty()
        {
            string path = Path.Combine(_host.Root, "tasks.json");
            var store = new TaskStore(path);
            store.AddOrUpdate(new TaskRecord { Id = "a", Kind = "txt2scl" });
            store.AddOrUpdate(new TaskRecord { Id = "b" });
            var replaced = new TaskRecord { Id = "a", Kind = "txt2lad", State = "imported" };
            replaced.Entries.Add(new TaskEntry { JobId = "j1", BlockName = "Motor", Imported = true });
            // A record with an existing Id replaces the old one in place, so the order stays a, b
            // while Kind and Entries come from the replacement.
            store.AddOrUpdate(replaced);

            var tasks = store.Load();
            Assert.Equal(new[] { "a", "b" }, tasks.Select(t => t.Id));
            Assert.Equal("txt2lad", tasks[0].Kind);
            Assert.True(tasks[0].Entries.Single().Imported);

            // After the file is cut to invalid JSON, Load returns an empty list, and AddOrUpdate
            // then leaves the broken file as it is instead of writing a store that holds only "c".
            File.WriteAllText(path, "{\"tasks\": [ {\"id\": ");
            Assert.Empty(store.Load());
            store.AddOrUpdate(new TaskRecord { Id = "c" });
            Assert.Equal("{\"tasks\": [ {\"id\": ", File.ReadAllText(path));
        }

        [Fact]
        public void QuoteAndKnowledgeGraphParsingRequireTheirFields()
        {
            var quote = PaymentQuote.Parse(
                "{\"required\":{\"amount\":1250},\"quote\":{\"createOrder\":{\"url\":\"http://127.0.0.1/o\"}}}");
            // The amount is read as fen, and a missing submit header or description takes its
            // default, while a missing createOrder.url throws with that path named in the message.
            Assert.Equal(1250, quote.AmountFen);
            Assert.Equal(PaymentQuote.DefaultSubmitHeader, quote.SubmitHeader);
            Assert.Equal("", quote.Description);
            var noUrl = Assert.Throws<InvalidOperationException>(() => PaymentQuote.Parse(
                "{\"required\":{\"amount\":1},\"quote\":{\"createOrder\":{}}}"));
            Assert.Contains("quote.createOrder.url", noUrl.Message);

            var graph = TiaContextResult.Parse("{\"mcpUrl\":\"http://127.0.0.1/mcp\",\"apiKey\":\"k\",\"files\":3}");
            Assert.Equal(3, graph.Files);
            // A missing node count reads as 0, but a document that has only mcpUrl is rejected.
            Assert.Equal(0, graph.Nodes);
            Assert.Throws<InvalidOperationException>(() => TiaContextResult.Parse("{\"mcpUrl\":\"http://127.0.0.1/mcp\"}"));
        }

        [Fact]
        public void UpdateInfoComparesMissingPartsAsZero()
        {
            // Missing version parts compare as zero, so 1.1 equals 1.1.0 and is not newer, while
            // 1.1.1 is newer, and the string "v2" is reported as not newer than 1.0.
            Assert.False(new UpdateInfo("1.1", null, null).IsNewerThan(new Version(1, 1, 0)));
            Assert.True(new UpdateInfo("1.1.1", null, null).IsNewerThan(new Version(1, 1, 0)));
            Assert.False(new UpdateInfo("v2", null, null).IsNewerThan(new Version(1, 0)));
        }

        [Fact]
        public void SettingsTakeTheEnvironmentFirstAndKeepOtherKeys()
        {
            // Environment variables are process-wide, so the previous value is saved here and
            // restored in finally.
            string before = Environment.GetEnvironmentVariable("MIGRATOR_CLOUD_URL");
            try
            {
                Directory.CreateDirectory(_host.AppFolder);
                File.WriteAllText(AddInSettings.SettingsPath(),
                    "{\"cloudBaseUrl\":\"http://127.0.0.1:9/file\",\"other\":\"keep\"}");
                // The environment value is trimmed and overrides the file, and clearing it falls
                // back to the cloudBaseUrl in the file.
                Environment.SetEnvironmentVariable("MIGRATOR_CLOUD_URL", " http://127.0.0.1:9/env ");
                Assert.Equal("http://127.0.0.1:9/env", AddInSettings.Load().CloudBaseUrl);
                Environment.SetEnvironmentVariable("MIGRATOR_CLOUD_URL", null);
                Assert.Equal("http://127.0.0.1:9/file", AddInSettings.Load().CloudBaseUrl);

                // Saving one setting rewrites the file but keeps keys it does not know, such as
                // "other".
                AddInSettings.SetSuppressCloseNotice(true);
                Assert.True(AddInSettings.Load().SuppressCloseNotice);
                Assert.Equal("keep", Json.Parse(File.ReadAllText(AddInSettings.SettingsPath()))["other"]);
            }
            finally
            {
                Environment.SetEnvironmentVariable("MIGRATOR_CLOUD_URL", before);
            }
        }

        [Fact]
        public void ContextExportNumbersDuplicatesAndSkipsFailingObjects()
        {
            _host.Block("Proj", "PLC_1/Program blocks", "FB", "Motor", 1, "LAD");
            // Conveyor is written as inconsistent, and the export skips it and logs its name
            // instead of failing as a whole.
            _host.Block("Proj", "PLC_1/Program blocks", "FB", "Conveyor", 2, "LAD", consistent: false);
            _host.Block("Proj", "PLC_1/Program blocks/Utilities", "FC", "Blink", 3, "LAD");
            string types = Path.Combine(_host.Root, "Proj", "PLC_1", "PLC data types");
            Directory.CreateDirectory(types);
            // Both type files carry the same Name, so the exporter keeps the first as MotorData
            // and numbers the second MotorData_2.
            foreach (var file in new[] { "a.xml", "b.xml" })
                File.WriteAllText(Path.Combine(types, file),
                    "<Document><SW.Types.PlcStruct ID=\"0\"><AttributeList><Name>MotorData</Name></AttributeList></SW.Types.PlcStruct></Document>");
            var log = new List<string>();

            var files = new TiaContextExporter(log.Add).Export(TestHost.Plc(_host.Open("Proj"), "PLC_1"));

            // The keys are sorted ordinally because the exporter's order is not part of the rule,
            // and blocks keep their subgroup path under their folder prefix.
            Assert.Equal(
                new[] { "PLC 数据类型/MotorData", "PLC 数据类型/MotorData_2", "程序块/Motor", "程序块/Utilities/Blink" },
                files.Select(f => f.Key).OrderBy(k => k, StringComparer.Ordinal));
            Assert.Contains("<Name>Blink</Name>", files.Single(f => f.Key.EndsWith("Blink")).Value);
            Assert.Contains(log, l => l.Contains("Conveyor"));
        }
    }
}
