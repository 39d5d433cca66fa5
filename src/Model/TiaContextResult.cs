/*
 * Parses the knowledge-graph JSON into plain fields and reads the optional node and edge counts
 * from a nested index object. Invalid JSON is rethrown as InvalidOperationException carrying the
 * parser's message. A missing mcpUrl or apiKey also throws after all fields have been read; every
 * other field falls back to null or 0.
 */
using System;
using System.Collections.Generic;
using MigratorAddIn.Util;

namespace MigratorAddIn.Model
{
    /// <summary>
    /// 知识图谱响应的解析结果；<c>mcpPath</c>/<c>nodes</c>/<c>edges</c> 可能未返回，对应字段留空。
    /// </summary>
    public sealed class TiaContextResult
    {
        public string Id;
        public string Lang;
        public int Files;
        public string ApiKey;
        public string McpPath;
        public string McpUrl;
        public int Nodes;
        public int Edges;

        /// <exception cref="InvalidOperationException">响应体不是合法 JSON 或缺少必要字段。</exception>
        public static TiaContextResult Parse(string json)
        {
            Dictionary<string, object> o;
            try
            {
                o = Json.Parse(json);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("知识图谱响应不是有效的 JSON：" + ex.Message);
            }

            var r = new TiaContextResult
            {
                Id = GetString(o, "id"),
                Lang = GetString(o, "lang"),
                Files = GetInt(o, "files"),
                ApiKey = GetString(o, "apiKey"),
                McpPath = GetString(o, "mcpPath"),
                McpUrl = GetString(o, "mcpUrl")
            };
            // Nodes and Edges stay 0 when index is absent or is not an object.
            Dictionary<string, object> index = GetObject(o, "index");
            if (index != null)
            {
                r.Nodes = GetInt(index, "nodes");
                r.Edges = GetInt(index, "edges");
            }

            // Only these two fields are required; all others may be empty.
            if (string.IsNullOrEmpty(r.McpUrl) || string.IsNullOrEmpty(r.ApiKey))
            {
                throw new InvalidOperationException("知识图谱响应缺少 'mcpUrl' 或 'apiKey'。");
            }

            return r;
        }

        private static string GetString(Dictionary<string, object> obj, string key)
        {
            return obj != null && obj.ContainsKey(key) ? obj[key] as string : null;
        }

        private static int GetInt(Dictionary<string, object> obj, string key)
        {
            // Missing or null values give 0. Example: "12" gives 12, 3.7 rounds to 4, and "abc" or
            // an out-of-range number also gives 0 through the catch.
            if (obj == null || !obj.ContainsKey(key) || obj[key] == null) return 0;
            try
            {
                return Convert.ToInt32(obj[key], System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                return 0;
            }
        }

        private static Dictionary<string, object> GetObject(Dictionary<string, object> obj, string key)
        {
            // Returns null when the value is missing or is not an object.
            return obj != null && obj.ContainsKey(key) ? obj[key] as Dictionary<string, object> : null;
        }
    }
}
