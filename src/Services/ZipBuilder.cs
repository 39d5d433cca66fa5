/*
 * Builds a ZIP archive in memory with uncompressed (stored) entries and returns it as Base64.
 * BuildBase64 reduces each name to a single cleaned segment, while BuildTreeBase64 keeps the
 * slash-separated folders and cleans each segment; both add .xml and pass the entries to BuildZip.
 * BuildZip writes each local header followed by its data and buffers the matching
 * central-directory record with that header's offset. It then appends all the records and the end
 * record that points to them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MigratorAddIn.Services
{
    /// <summary>
    /// 在内存中构建一个标准的 ZIP 压缩包，并以 Base64 返回（无需第三方依赖）。
    /// 每个块写成 <c>&lt;blockName&gt;.xml</c> 形式的文件，由 .NET `ZipArchive`/Python `ZipFile` 等可解压。
    /// </summary>
    public static class ZipBuilder
    {
        /// <param name="blocks">块名（不含扩展名）→ 源 XML；名称会做安全化处理。</param>
        /// <returns>ZIP 的 Base64 字符串。</returns>
        public static string BuildBase64(IList<KeyValuePair<string, string>> blocks)
        {
            if (blocks == null) throw new ArgumentNullException("blocks");

            // Entries keep the input order, and names are not deduplicated, so two blocks that
            // clean to the same name give two entries with the same path.
            List<KeyValuePair<string, string>> entries = new List<KeyValuePair<string, string>>(blocks.Count);
            int index = 1;
            foreach (KeyValuePair<string, string> block in blocks)
            {
                // The index counts input positions from 1, so an unusable third name becomes
                // "block3.xml".
                string name = Sanitize(block.Key, index++) + ".xml";
                entries.Add(new KeyValuePair<string, string>(name, block.Value));
            }

            return BuildZip(entries);
        }

        /// <summary>
        /// 将整棵程序块树打包为一个 ZIP，保留文件夹的层级结构。
        /// <c>files</c> 中每项的键为相对路径（`/` 分隔，不含扩展名）。
        /// </summary>
        public static string BuildTreeBase64(IList<KeyValuePair<string, string>> files)
        {
            if (files == null) throw new ArgumentNullException("files");

            List<KeyValuePair<string, string>> entries = new List<KeyValuePair<string, string>>(files.Count);
            int index = 1;
            foreach (KeyValuePair<string, string> file in files)
            {
                // Example: "Main\Sub/../FB1" becomes "Main/Sub/FB1.xml", because backslashes
                // become slashes and the ".." segment is dropped.
                entries.Add(new KeyValuePair<string, string>(SanitizePath(file.Key, index++) + ".xml", file.Value));
            }
            return BuildZip(entries);
        }

        private static string BuildZip(IList<KeyValuePair<string, string>> entries)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                List<byte[]> centralRecords = new List<byte[]>();

                foreach (KeyValuePair<string, string> entry in entries)
                {
                    byte[] nameBytes = Encoding.UTF8.GetBytes(entry.Key);
                    // Content is encoded as UTF-8 without a BOM; a null value becomes an empty
                    // entry.
                    byte[] dataBytes = new UTF8Encoding(false).GetBytes(entry.Value ?? "");
                    uint crc = Crc32(dataBytes);
                    // No ZIP64 records are written, so offsets and sizes must fit in 32 bits and
                    // the entry count in 16 bits.
                    uint localOffset = (uint)ms.Position;

                    // local file header
                    WriteUInt32(ms, 0x04034b50);
                    WriteUInt16(ms, 20);          // version needed
                    // Bit 11 of the general-purpose flag marks the file names as UTF-8.
                    WriteUInt16(ms, 0x0800);      // UTF-8 name, no compression
                    // Method 0 stores the data as-is, which is why the compressed and uncompressed
                    // sizes written below are the same.
                    WriteUInt16(ms, 0);           // stored
                    WriteUInt16(ms, 0);           // time
                    WriteUInt16(ms, 0x0021);      // date 1980-01-01
                    // The CRC and sizes are known before the data is written, so the header holds
                    // them directly and no data descriptor follows.
                    WriteUInt32(ms, crc);
                    WriteUInt32(ms, (uint)dataBytes.Length);
                    WriteUInt32(ms, (uint)dataBytes.Length);
                    WriteUInt16(ms, (ushort)nameBytes.Length);
                    WriteUInt16(ms, 0);           // extra len
                    ms.Write(nameBytes, 0, nameBytes.Length);
                    ms.Write(dataBytes, 0, dataBytes.Length);

                    // central directory record (written at the end)
                    using (MemoryStream cs = new MemoryStream())
                    {
                        WriteUInt32(cs, 0x02014b50);
                        WriteUInt16(cs, 20);      // version made by
                        WriteUInt16(cs, 20);      // version needed
                        WriteUInt16(cs, 0x0800);
                        WriteUInt16(cs, 0);
                        WriteUInt16(cs, 0);
                        WriteUInt16(cs, 0x0021);
                        WriteUInt32(cs, crc);
                        WriteUInt32(cs, (uint)dataBytes.Length);
                        WriteUInt32(cs, (uint)dataBytes.Length);
                        WriteUInt16(cs, (ushort)nameBytes.Length);
                        WriteUInt16(cs, 0);       // extra len
                        WriteUInt16(cs, 0);       // comment len
                        WriteUInt16(cs, 0);       // disk start
                        WriteUInt16(cs, 0);       // internal attrs
                        WriteUInt32(cs, 0);       // external attrs
                        // This offset lets a reader jump from the central record back to the
                        // entry's local header.
                        WriteUInt32(cs, localOffset);
                        cs.Write(nameBytes, 0, nameBytes.Length);
                        // The records are buffered because the central directory has to come after
                        // all file data.
                        centralRecords.Add(cs.ToArray());
                    }
                }

                // The end record needs the position where the central directory starts, so it is
                // captured before the records are written.
                uint centralOffset = (uint)ms.Position;
                uint centralSize = 0;
                foreach (byte[] record in centralRecords)
                {
                    ms.Write(record, 0, record.Length);
                    centralSize += (uint)record.Length;
                }

                // end of central directory
                WriteUInt32(ms, 0x06054b50);
                WriteUInt16(ms, 0);
                WriteUInt16(ms, 0);
                // The entry count on this disk and the total entry count are equal, because the
                // archive is a single disk.
                WriteUInt16(ms, (ushort)centralRecords.Count);
                WriteUInt16(ms, (ushort)centralRecords.Count);
                WriteUInt32(ms, centralSize);
                WriteUInt32(ms, centralOffset);
                // The archive comment is empty.
                WriteUInt16(ms, 0);

                return Convert.ToBase64String(ms.ToArray());
            }
        }

        /// <summary>
        /// ZIP fields are little-endian, so the low byte is written first.
        /// </summary>
        private static void WriteUInt16(Stream s, ushort value)
        {
            s.WriteByte((byte)(value & 0xFF));
            s.WriteByte((byte)((value >> 8) & 0xFF));
        }

        private static void WriteUInt32(Stream s, uint value)
        {
            s.WriteByte((byte)(value & 0xFF));
            s.WriteByte((byte)((value >> 8) & 0xFF));
            s.WriteByte((byte)((value >> 16) & 0xFF));
            s.WriteByte((byte)((value >> 24) & 0xFF));
        }

        /// <summary>
        /// Built on the first Crc32 call and reused afterwards; the table is filled in a local
        /// variable before assignment, so the field is either null or holds a complete table.
        /// </summary>
        private static uint[] s_crcTable;

        private static uint Crc32(byte[] data)
        {
            if (s_crcTable == null)
            {
                uint[] table = new uint[256];
                for (uint i = 0; i < 256; i++)
                {
                    uint crc = i;
                    for (int j = 0; j < 8; j++)
                    {
                        // 0xEDB88320 is the reflected CRC-32 polynomial that ZIP uses.
                        crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
                    }
                    table[i] = crc;
                }
                s_crcTable = table;
            }

            // The register starts at all ones and is inverted at the end, following standard
            // CRC-32; empty data gives 0.
            uint result = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                result = s_crcTable[(result ^ b) & 0xFF] ^ (result >> 8);
            }
            return result ^ 0xFFFFFFFF;
        }

        private static string Sanitize(string name, int index)
        {
            string s = SanitizeSegment(name);
            // A name that cleans to nothing, such as ".." or one made only of spaces, becomes
            // "block" plus its index.
            return s.Length == 0 ? "block" + index : s;
        }

        private static string SanitizePath(string path, int index)
        {
            // An empty path, or one whose every segment is dropped, becomes "file" plus its index.
            if (string.IsNullOrEmpty(path)) return "file" + index;
            StringBuilder sb = new StringBuilder(path.Length);
            string[] parts = path.Replace('\\', '/').Split('/');
            foreach (string part in parts)
            {
                string seg = SanitizeSegment(part);
                if (seg.Length == 0) continue;
                if (sb.Length > 0) sb.Append('/');
                sb.Append(seg);
            }
            return sb.Length > 0 ? sb.ToString() : "file" + index;
        }

        private static string SanitizeSegment(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            StringBuilder sb = new StringBuilder(name.Length);
            // 替换常见的非法/危险字符，避免被当作路径处理与相对路径穿越
            foreach (char c in name)
            {
                // Control characters and the characters Windows forbids in file names become
                // underscores; for example, "A:B*C" becomes "A_B_C".
                if (c < 0x20 || c == '/' || c == '\\' || c == ':' || c == '*' || c == '?' || c == '"' || c == '<' || c == '>' || c == '|')
                {
                    sb.Append('_');
                }
                else
                {
                    sb.Append(c);
                }
            }
            string cleaned = sb.ToString().Trim();
            // "." and ".." come back empty, so SanitizePath drops them and Sanitize replaces them,
            // which keeps entries from pointing to parent folders.
            if (cleaned.Length == 0 || cleaned == "." || cleaned == "..") return "";
            // A leading dot gets an underscore in front: ".cfg" becomes "_.cfg" and "..x" becomes
            // "_..x".
            if (cleaned[0] == '.') cleaned = "_" + cleaned;
            return cleaned;
        }
    }
}
