// Stands in for the add-in maker's cloud service: conversion jobs and the plain results they
// produce, each derived from the submitted request.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Web.Script.Serialization;

namespace CloudServer
{
    /// <summary>One conversion job; each poll moves it one step: pending → running → done/failed.</summary>
    internal sealed class Job
    {
        public readonly string Id = Guid.NewGuid().ToString("N").Substring(0, 16);
        public string BlockName;
        public string Format;
        public string Result;
        public string Error;
        private int _step;

        public string State
        {
            get { return _step == 0 ? "pending" : _step == 1 ? "running" : Error != null ? "failed" : "done"; }
        }

        /// <summary>The work runs at once; its outcome shows when the job reaches its last step.</summary>
        public static Job Create(string blockName, string format, Func<string, string> work)
        {
            var job = new Job { BlockName = blockName, Format = format };
            try
            {
                job.Result = work(job.Id);
            }
            catch (Exception ex)
            {
                job.Error = ex.Message;
            }
            return job;
        }

        public void Advance()
        {
            if (_step < 2) _step++;
        }
    }

    /// <summary>Block facts read from a SimaticML export.</summary>
    internal sealed class BlockInfo
    {
        public string Type;     // OB, FB or FC
        public string Name;
        public string Number;
        public string Language;

        public static BlockInfo Read(string xml)
        {
            XElement block = null;
            try
            {
                XElement root = XDocument.Parse(xml).Root;
                if (root != null && root.Name.LocalName == "Document")
                    block = root.Elements().FirstOrDefault(e => new[] { "SW.Blocks.OB", "SW.Blocks.FB", "SW.Blocks.FC" }
                        .Contains(e.Name.LocalName));
            }
            catch (System.Xml.XmlException)
            {
            }
            XElement attributes = block?.Elements().FirstOrDefault(e => e.Name.LocalName == "AttributeList");
            Func<string, string> attr = n => attributes?.Elements().FirstOrDefault(e => e.Name.LocalName == n)?.Value.Trim();
            if (attributes == null || string.IsNullOrEmpty(attr("Name")))
                throw new InvalidOperationException("不是有效的程序块 XML（需要 Document/SW.Blocks.OB|FB|FC/AttributeList/Name）。");
            return new BlockInfo
            {
                Type = block.Name.LocalName.Substring("SW.Blocks.".Length),
                Name = attr("Name"),
                Number = attr("Number") ?? "?",
                Language = attr("ProgrammingLanguage") ?? "?",
            };
        }
    }

    /// <summary>The plain conversions behind each endpoint.</summary>
    internal static class Converter
    {
        public static string Lad2Scl(string xml)
        {
            BlockInfo block = BlockInfo.Read(xml);
            string keyword = block.Type == "FB" ? "FUNCTION_BLOCK" : block.Type == "FC" ? "FUNCTION" : "ORGANIZATION_BLOCK";
            var scl = new StringBuilder();
            scl.Append(keyword).Append(" \"").Append(block.Name).Append("_SCL\"");
            scl.AppendLine(block.Type == "FC" ? " : Void" : "");
            scl.AppendLine("{ S7_Optimized_Access := 'TRUE' }");
            scl.AppendLine("VERSION : 0.1");
            scl.AppendLine("BEGIN");
            scl.AppendLine("    // 由 " + block.Type + " " + block.Number + " \"" + block.Name + "\"（" + block.Language + "）转换");
            scl.AppendLine("END_" + keyword);
            return scl.ToString();
        }

        public static string NameFromText(string text)
        {
            int sum = 0;
            foreach (char c in text) sum = (sum * 31 + c) % 10000;
            return "TextBlock_" + sum;
        }

        public static string Txt2Scl(string text, string name)
        {
            var scl = new StringBuilder();
            scl.AppendLine("FUNCTION_BLOCK \"" + name + "\"");
            scl.AppendLine("{ S7_Optimized_Access := 'TRUE' }");
            scl.AppendLine("VERSION : 0.1");
            scl.AppendLine("BEGIN");
            foreach (string line in Lines(text))
                scl.AppendLine("    // " + line);
            scl.AppendLine("END_FUNCTION_BLOCK");
            return scl.ToString();
        }

        public static string Txt2Lad(string text, string name)
        {
            const string marker = "下一个可用 FB 编号：";
            string numberLine = Lines(text).FirstOrDefault(l => l.Trim().StartsWith(marker));
            int number;
            if (numberLine == null || !int.TryParse(numberLine.Trim().Substring(marker.Length).Trim(), out number))
                number = 1;
            var doc = new XDocument(new XDeclaration("1.0", "utf-8", null),
                new XElement("Document",
                    new XElement("SW.Blocks.FB", new XAttribute("ID", "0"),
                        new XElement("AttributeList",
                            new XElement("Name", name),
                            new XElement("Number", number),
                            new XElement("ProgrammingLanguage", "LAD")),
                        new XElement("Comment", text))));
            return doc.Declaration + Environment.NewLine + doc;
        }

        public static string BlockDoc(string xml, string lang, bool simulation)
        {
            BlockInfo block = BlockInfo.Read(xml);
            var md = new StringBuilder();
            md.AppendLine("# " + block.Name + (simulation ? " 仿真报告" : " 技术文档"));
            md.AppendLine();
            md.AppendLine("## 基本信息");
            md.AppendLine();
            md.AppendLine("| 项目 | 值 |");
            md.AppendLine("| --- | --- |");
            md.AppendLine("| 名称 | " + block.Name + " |");
            md.AppendLine("| 类型 | " + block.Type + " |");
            md.AppendLine("| 编号 | " + block.Number + " |");
            md.AppendLine("| 编程语言 | " + block.Language + " |");
            md.AppendLine("| 文档语言 | " + lang + " |");
            md.AppendLine();
            md.AppendLine(simulation ? "## 仿真结果" : "## 说明");
            md.AppendLine();
            md.AppendLine(simulation
                ? "已对 " + block.Type + " " + block.Number + " 执行一次扫描周期仿真，导出 XML 共 " + Lines(xml).Count() + " 行。"
                : block.Type + " " + block.Number + " \"" + block.Name + "\" 使用 " + block.Language + " 编写，导出 XML 共 " + Lines(xml).Count() + " 行。");
            return md.ToString();
        }

        public static string TiaContext(string id, string lang, IList<KeyValuePair<string, string>> entries, string baseUrl)
        {
            entries = entries ?? new List<KeyValuePair<string, string>>();
            // Every folder on an entry's path is a node; every node below the root links to its parent.
            var folders = new HashSet<string>();
            foreach (var entry in entries)
            {
                string path = entry.Key;
                for (int slash = path.LastIndexOf('/'); slash > 0; slash = path.LastIndexOf('/'))
                {
                    path = path.Substring(0, slash);
                    folders.Add(path);
                }
            }
            int edges = entries.Count(e => e.Key.Contains('/')) + folders.Count(f => f.Contains('/'));
            string mcpPath = "/mcp/" + id;
            return new JavaScriptSerializer().Serialize(new Dictionary<string, object>
            {
                { "id", id },
                { "lang", lang },
                { "files", entries.Count },
                { "apiKey", "sk-" + Guid.NewGuid().ToString("N") },
                { "mcpPath", mcpPath },
                { "mcpUrl", baseUrl + mcpPath },
                { "index", new Dictionary<string, object> { { "nodes", entries.Count + folders.Count }, { "edges", edges } } },
            });
        }

        private static IEnumerable<string> Lines(string text)
        {
            return (text ?? "").Replace("\r\n", "\n").Split('\n');
        }
    }
}
