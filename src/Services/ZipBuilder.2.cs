using System;
using System.Collections.Generic;
using System.IO;

namespace MigratorAddIn.Services
{
    /// <summary>
    /// 手写 zip 打包：把「名 → XML 文本」逐块存为 name.xml（不压缩，STORE），
    /// 文件名与内容均按 UTF-8 编码，按传入顺序写入，返回整个 zip 的 Base64 字符串。
    /// </summary>
    public static class ZipBuilder
    {
        // --- 手写 zip（无压缩 / STORE）构建 ---
        // 每条记录写 local file header，central directory 记录随后统一写出。

        private static uint[] s_crcTable;

        /// <summary>
        /// 将若干块构建成 Base64 zip；块名经清理后作为文件名，块内容按 UTF-8 写入（STORE）。
        /// <paramref name="blocks"/> 顺序保留。
        /// </summary>
        public static string BuildBase64(IList<KeyValuePair<string, string>> blocks)
        {
            if (blocks == null) throw new ArgumentNullException("blocks");

            using (var zipping = new MemoryStream())
            {
                var localRecords = new List<byte[]>();
                var index = 1;

                foreach (var block in blocks)
                {
                    // The index increments for every block, so a fallback name such as "block3"
                    // matches the block's position starting at 1.
                    var nameBytes = System.Text.Encoding.UTF8.GetBytes(Sanitize(block.Key, index++) + ".xml");
                    var data = new System.Text.UTF8Encoding(false).GetBytes(block.Value ?? "");
                    var crc = Crc32(data);

                    // Offsets and sizes are 32-bit with no ZIP64 support, so the archive must stay
                    // under 4 GiB and at most 65535 entries.
                    var localStart = (uint) zipping.Position;
                    // local file header
                    WriteUInt32(zipping, 0x04034b50);
                    WriteUInt16(zipping, 20);        // version needed
                    // Bit 11 marks the file names as UTF-8 so non-ASCII block names survive.
                    WriteUInt16(zipping, 0x0800);    // flags: UTF-8 文件名
                    WriteUInt16(zipping, 0);         // method = STORE（无压缩）
                    WriteUInt16(zipping, 0);         // time
                    WriteUInt16(zipping, 33);        // date
                    WriteUInt32(zipping, crc);
                    // With STORE the compressed and uncompressed sizes are both the raw byte
                    // length.
                    WriteUInt32(zipping, (uint) data.Length);
                    WriteUInt32(zipping, (uint) data.Length);
                    WriteUInt16(zipping, (ushort) nameBytes.Length);
                    WriteUInt16(zipping, 0);
                    zipping.Write(nameBytes, 0, nameBytes.Length);
                    zipping.Write(data, 0, data.Length);

                    // Central directory entries are buffered per file and written after all local
                    // data, because their offsets are known only then.
                    using (var directory = new MemoryStream())
                    {
                        WriteUInt32(directory, 0x02014b50);
                        WriteUInt16(directory, 20);  // version made by
                        WriteUInt16(directory, 20);  // version needed
                        WriteUInt16(directory, 0x0800);
                        WriteUInt16(directory, 0);   // method = STORE
                        WriteUInt16(directory, 0);   // time
                        WriteUInt16(directory, 33);  // date
                        WriteUInt32(directory, crc);
                        WriteUInt32(directory, (uint) data.Length);
                        WriteUInt32(directory, (uint) data.Length);
                        WriteUInt16(directory, (ushort) nameBytes.Length);
                        WriteUInt16(directory, 0);
                        WriteUInt16(directory, 0);
                        WriteUInt16(directory, 0);
                        WriteUInt16(directory, 0);
                        WriteUInt32(directory, 0);
                        // This offset points back at this entry's local header and must match the
                        // position recorded before it was written.
                        WriteUInt32(directory, localStart);
                        directory.Write(nameBytes, 0, nameBytes.Length);
                        localRecords.Add(directory.ToArray());
                    }
                }

                // The end record needs the central directory's start and total size, so both are
                // tracked while it is written.
                var centralStart = (uint) zipping.Position;
                var centralSize = 0u;
                foreach (var record in localRecords)
                {
                    zipping.Write(record, 0, record.Length);
                    centralSize += (uint) record.Length;
                }

                // end of central directory
                WriteUInt32(zipping, 0x06054b50);
                WriteUInt16(zipping, 0);
                WriteUInt16(zipping, 0);
                // The disk and total entry counts are equal because the archive is one disk.
                WriteUInt16(zipping, (ushort) localRecords.Count);
                WriteUInt16(zipping, (ushort) localRecords.Count);
                WriteUInt32(zipping, centralSize);
                WriteUInt32(zipping, centralStart);
                WriteUInt16(zipping, 0);

                return Convert.ToBase64String(zipping.ToArray());
            }
        }

        /// <summary>
        /// ZIP fields are little-endian, so the low byte is written first.
        /// </summary>
        private static void WriteUInt16(Stream s, ushort value)
        {
            s.WriteByte((byte) (value & 0xFF));
            s.WriteByte((byte) ((value >> 8) & 0xFF));
        }

        private static void WriteUInt32(Stream s, uint value)
        {
            s.WriteByte((byte) (value & 0xFF));
            s.WriteByte((byte) ((value >> 8) & 0xFF));
            s.WriteByte((byte) ((value >> 16) & 0xFF));
            s.WriteByte((byte) ((value >> 24) & 0xFF));
        }

        private static uint Crc32(byte[] data)
        {
            // The table is built lazily; two threads racing here each build an identical table, so
            // the final result is the same.
            if (s_crcTable == null)
            {
                var table = new uint[256];
                for (uint i = 0; i < 256; i++)
                {
                    uint x = i;
                    for (var j = 0; j < 8; j++)
                        x = (x & 1) != 0 ? 0xEDB88320u ^ (x >> 1) : (x >> 1);
                    table[i] = x;
                }
                s_crcTable = table;
            }

            // Standard CRC-32 starts at all ones and inverts the result at the end.
            uint crc = 0xFFFFFFFF;
            foreach (var b in data)
                crc = s_crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFF;
        }

        /// <summary>将不允许的字符改为 _；名为空时用 block+序号，清理后为空或以点开头时加 block+序号 前缀。</summary>
        private static string Sanitize(string name, int index)
        {
            if (string.IsNullOrEmpty(name)) return "block" + index;

            var sb = new System.Text.StringBuilder(name.Length);
            foreach (var c in name)
            {
                // Control characters and characters that are invalid in Windows file names or that
                // act as path separators become "_", so a name cannot create folders.
                if (c < 0x20 || c == '/' || c == '\\' || c == ':' || c == '*' || c == '?' || c == '"' || c == '<'
                    || c == '>' || c == '|')
                {
                    sb.Append('_');
                }
                else
                {
                    sb.Append(c);
                }
            }

            var safe = sb.ToString().Trim();
            // A leading dot would make a hidden file or a relative "..", so it gets a prefix, e.g.
            // "..x" at index 2 becomes "block2_..x".
            if (safe.Length == 0 || safe[0] == '.') safe = "block" + index + "_" + safe;
            return safe;
        }
    }
}
