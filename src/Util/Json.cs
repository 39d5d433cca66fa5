/*
 * Converts between JSON text and plain .NET values for the add-in's cloud calls and settings file.
 * Stringify walks a dictionary recursively: WriteValue hands each value to WriteObject, WriteArray
 * or WriteString, and all of them append into one StringBuilder. Parse is a recursive-descent
 * scanner whose helpers share one cursor passed by ref, and each helper leaves that cursor just
 * past the text it consumed. Objects come back as Dictionary<string, object>, arrays as
 * List<object>, and numbers as int, long or double depending on their text. Malformed input
 * surfaces as an exception rather than a partial result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MigratorAddIn.Util
{
    /// <summary>
    /// Minimal, dependency-free JSON encoder/decoder covering exactly the cloud API
    /// surface (objects containing strings and numbers; arrays of such).
    /// </summary>
    public static class Json
    {
        /// <summary>Encodes an object graph: values that are IDictionary&lt;string,object&gt;,
        /// IList&lt;object&gt;, strings, numbers and booleans. All other types are encoded
        /// via Convert.ToString with the invariant culture.</summary>
        public static string Stringify(IDictionary<string, object> value)
        {
            // A null dictionary becomes the JSON literal null rather than an exception.
            if (value == null)
            {
                return "null";
            }

            var sb = new StringBuilder();
            WriteObject(sb, value);
            return sb.ToString();
        }

        /// <summary>
        /// Type tests run in this order, so strings are quoted and bools become true or false. Int
        /// and long values match none of the listed branches, so they reach the invariant
        /// Convert.ToString fallback and print as bare digits, e.g. 42 -&gt; 42.
        /// </summary>
        private static void WriteValue(StringBuilder sb, object v)
        {
            if (v == null)
            {
                sb.Append("null");
            }
            else if (v is string)
            {
                WriteString(sb, (string)v);
            }
            else if (v is bool)
            {
                sb.Append((bool)v ? "true" : "false");
            }
            else if (v is IDictionary<string, object>)
            {
                WriteObject(sb, (IDictionary<string, object>)v);
            }
            else if (v is IList<object>)
            {
                WriteArray(sb, (IList<object>)v);
            }
            else if (v is double)
            {
                var d = (double)v;
                // The round-trip "R" format with the invariant culture always uses a dot as the
                // separator and writes enough digits to parse back to the same double, e.g. 0.1 ->
                // 0.1.
                sb.Append(d.ToString("R", CultureInfo.InvariantCulture));
            }
            else if (v is float)
            {
                var f = (float)v;
                sb.Append(f.ToString("R", CultureInfo.InvariantCulture));
            }
            else if (v is decimal)
            {
                var dd = (decimal)v;
                sb.Append(dd.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Escapes the quote, the backslash and the named control characters. Every other character
        /// from 0x20 up, including non-ASCII text, is copied unchanged, so the caller's text
        /// encoding has to cover it; the settings writer uses UTF-8.
        /// </summary>
        private static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char ch in s)
            {
                switch (ch)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        // Any remaining control character gets a four-digit lowercase hex escape,
                        // e.g. char 0x1B is written as backslash, u, 001b.
                        if (ch < 0x20)
                        {
                            sb.Append("\\u");
                            sb.Append(((int)ch).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            sb.Append(ch);
                        }
                        break;
                }
            }

            sb.Append('"');
        }

        private static void WriteObject(StringBuilder sb, IDictionary<string, object> o)
        {
            sb.Append('{');
            bool first = true;
            // Pairs are written in the dictionary's enumeration order. The first flag places
            // commas only between pairs, so two entries produce exactly one comma and no trailing
            // one.
            foreach (var kv in o)
            {
                if (!first)
                {
                    sb.Append(',');
                }

                first = false;
                // A null key is written as the empty-string key.
                WriteString(sb, kv.Key ?? "");
                sb.Append(':');
                WriteValue(sb, kv.Value);
            }

            sb.Append('}');
        }

        private static void WriteArray(StringBuilder sb, IList<object> arr)
        {
            sb.Append('[');
            // The i > 0 test gives the same comma placement as WriteObject.
            for (int i = 0; i < arr.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }

                WriteValue(sb, arr[i]);
            }

            sb.Append(']');
        }

        /// <summary>Parses a JSON document into nested Dictionary&lt;string,object&gt; /
        /// List&lt;object&gt; / string / number / bool / null values. Minimal parser
        /// (whitespace-tolerant), sufficient for our fixed schema.</summary>
        public static Dictionary<string, object> Parse(string text)
        {
            // Only null is rejected up front. An empty or whitespace-only string fails later in
            // ParseValue with "unexpected end" at the string's length.
            if (text == null)
            {
                throw new FormatException("Json.Parse: null input");
            }

            int i = 0;
            SkipWs(text, ref i);
            var v = ParseValue(text, ref i);
            SkipWs(text, ref i);
            // Only whitespace may follow the value. For "{} x" the cursor stops at 3 of 4
            // characters, so this throws "trailing characters at 3".
            if (i != text.Length)
            {
                throw new FormatException("Json.Parse: trailing characters at " + i);
            }

            // Only an object is accepted at top level, so "[1]" or "5" parse completely and then
            // throw here.
            var dict = v as Dictionary<string, object>;
            if (dict != null)
            {
                return dict;
            }

            throw new FormatException("Json.Parse: top-level value is not an object");
        }

        /// <summary>
        /// Skips exactly the four JSON whitespace characters: space, tab, LF and CR.
        /// </summary>
        private static void SkipWs(string t, ref int i)
        {
            while (i < t.Length && (t[i] == ' ' || t[i] == '\t' || t[i] == '\n' || t[i] == '\r'))
            {
                i++;
            }
        }

        private static object ParseValue(string t, ref int i)
        {
            SkipWs(t, ref i);
            if (i >= t.Length)
            {
                throw new FormatException("Json.Parse: unexpected end at " + i);
            }

            // Dispatch looks only at the first character. Anything unmatched, including a stray
            // ']' or '}', falls through to ParseNumber, whose empty numeric text then fails in
            // Int64.Parse with a FormatException.
            char c = t[i];
            if (c == '{')
            {
                return ParseObject(t, ref i);
            }

            if (c == '[')
            {
                return ParseArray(t, ref i);
            }

            if (c == '"')
            {
                return ParseString(t, ref i);
            }

            if (c == 't' || c == 'f')
            {
                return ParseBool(t, ref i);
            }

            if (c == 'n')
            {
                // A JSON null is stored as a present key with a null value, so ContainsKey stays
                // true. The update check relies on this to tell an explicit null latestVersion
                // from a missing one.
                return ParseNull(t, ref i);
            }

            return ParseNumber(t, ref i);
        }

        private static Dictionary<string, object> ParseObject(string t, ref int i)
        {
            var d = new Dictionary<string, object>();
            i++; // consume '{'
            SkipWs(t, ref i);
            // This is the empty-object path; without it the loop below would demand a key and
            // reject {}.
            if (i < t.Length && t[i] == '}')
            {
                i++;
                return d;
            }

            while (true)
            {
                SkipWs(t, ref i);
                // Keys must be quoted strings. This also rejects a trailing comma: {"a":1,} fails
                // with "expected key" at the closing brace.
                if (i >= t.Length || t[i] != '"')
                {
                    throw new FormatException("Json.Parse: expected key at " + i);
                }

                string key = ParseString(t, ref i);
                SkipWs(t, ref i);
                if (i >= t.Length || t[i] != ':')
                {
                    throw new FormatException("Json.Parse: expected ':' at " + i);
                }

                i++;
                object val = ParseValue(t, ref i);
                // Indexer assignment keeps the last value of a duplicate key instead of throwing,
                // e.g. {"a":1,"a":2} yields a = 2.
                d[key] = val;
                SkipWs(t, ref i);
                if (i >= t.Length)
                {
                    throw new FormatException("Json.Parse: unterminated object");
                }

                if (t[i] == ',')
                {
                    i++;
                    continue;
                }

                if (t[i] == '}')
                {
                    i++;
                    break;
                }

                throw new FormatException("Json.Parse: expected ',' or '}' at " + i);
            }

            return d;
        }

        private static List<object> ParseArray(string t, ref int i)
        {
            var l = new List<object>();
            i++; // consume '['
            SkipWs(t, ref i);
            // This is the empty-array path. A trailing comma such as [1,] instead reaches
            // ParseValue at ']' and fails inside ParseNumber.
            if (i < t.Length && t[i] == ']')
            {
                i++;
                return l;
            }

            while (true)
            {
                object v = ParseValue(t, ref i);
                l.Add(v);
                SkipWs(t, ref i);
                if (i >= t.Length)
                {
                    throw new FormatException("Json.Parse: unterminated array");
                }

                if (t[i] == ',')
                {
                    i++;
                    continue;
                }

                if (t[i] == ']')
                {
                    i++;
                    break;
                }

                throw new FormatException("Json.Parse: expected ',' or ']' at " + i);
            }

            return l;
        }

        /// <summary>
        /// Expects the cursor on the opening quote and returns with it just past the closing quote.
        /// Raw control characters inside the string are accepted unchanged.
        /// </summary>
        private static string ParseString(string t, ref int i)
        {
            i++; // consume opening quote
            var sb = new StringBuilder();
            while (i < t.Length)
            {
                // The post-increment leaves i on the next unread character, which both the escape
                // reading and the reported error positions depend on.
                char c = t[i++];
                if (c == '"')
                {
                    return sb.ToString();
                }

                if (c == '\\')
                {
                    if (i >= t.Length)
                    {
                        throw new FormatException("Json.Parse: bad escape at " + i);
                    }

                    char e = t[i++];
                    switch (e)
                    {
                        case '\\': sb.Append('\\'); break;
                        case '"': sb.Append('"'); break;
                        case '/': sb.Append('/'); break;
                        case 'n': sb.Append('\n'); break;
                        case 't': sb.Append('\t'); break;
                        case 'r': sb.Append('\r'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u':
                            // Needs four characters after the u. They are parsed as hex by
                            // Int32.Parse, so non-hex characters raise a FormatException from
                            // there.
                            if (i + 4 > t.Length)
                            {
                                throw new FormatException("Json.Parse: bad \\u at " + i);
                            }

                            int code = Int32.Parse(
                                t.Substring(i, 4), NumberStyles.HexNumber,
                                CultureInfo.InvariantCulture);
                            // Each escape becomes exactly one UTF-16 char, so a surrogate pair
                            // written as two escapes reassembles into a single code point in the
                            // result.
                            sb.Append((char)code);
                            i += 4;
                            break;
                        default:
                            // i - 1 points back at the escape letter itself, not at the backslash.
                            throw new FormatException(
                                "Json.Parse: unknown escape '\\" + e + "' at " + (i - 1));
                    }
                }
                else
                {
                    sb.Append(c);
                }
            }

            // Reached when the text runs out before a closing quote.
            throw new FormatException("Json.Parse: unterminated string");
        }

        private static object ParseBool(string t, ref int i)
        {
            // The whole literal is matched, but not the character after it. So "truex" returns
            // true here, and the caller then fails on the x as an unexpected separator or trailing
            // character.
            if (t.Length - i >= 4 && t[i] == 't' && t[i + 1] == 'r' && t[i + 2] == 'u' && t[i + 3] == 'e')
            {
                i += 4;
                return true;
            }

            if (t.Length - i >= 5 && t[i] == 'f' && t[i + 1] == 'a' && t[i + 2] == 'l' && t[i + 3] == 's' && t[i + 4] == 'e')
            {
                i += 5;
                return false;
            }

            throw new FormatException("Json.Parse: bad literal at " + i);
        }

        private static object ParseNull(string t, ref int i)
        {
            if (t.Length - i >= 4 && t[i] == 'n' && t[i + 1] == 'u' && t[i + 2] == 'l' && t[i + 3] == 'l')
            {
                i += 4;
                return null;
            }

            throw new FormatException("Json.Parse: bad literal at " + i);
        }

        private static object ParseNumber(string t, ref int i)
        {
            // Scans an optional minus, integer digits, an optional fraction and an optional
            // exponent, then parses the consumed span. Leading zeros pass, so "007" becomes 7,
            // while a lone "-" fails in Int64.Parse.
            int start = i;
            if (t[i] == '-')
            {
                i++;
            }

            while (i < t.Length && Char.IsDigit(t[i]))
            {
                i++;
            }

            bool sawDot = false;
            if (i < t.Length && t[i] == '.')
            {
                sawDot = true;
                i++;
                while (i < t.Length && Char.IsDigit(t[i]))
                {
                    i++;
                }
            }

            if (i < t.Length && (t[i] == 'e' || t[i] == 'E'))
            {
                // An exponent also forces double parsing, so 1e3 becomes the double 1000 even
                // though it has no dot.
                sawDot = true;
                i++;
                if (i < t.Length && (t[i] == '+' || t[i] == '-'))
                {
                    i++;
                }

                while (i < t.Length && Char.IsDigit(t[i]))
                {
                    i++;
                }
            }

            string num = t.Substring(start, i - start);
            if (sawDot)
            {
                return Double.Parse(num, CultureInfo.InvariantCulture);
            }

            // Integers are boxed as int when they fit, e.g. 42 -> int, and otherwise as long, e.g.
            // 3000000000 -> long, so a caller testing the boxed type can see either. Digit runs
            // beyond the long range make Int64.Parse throw an OverflowException.
            long l = Int64.Parse(num, CultureInfo.InvariantCulture);
            if (l >= Int32.MinValue && l <= Int32.MaxValue)
            {
                return (int)l;
            }

            return l;
        }
    }
}
