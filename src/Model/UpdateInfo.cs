/*
 * Holds the server's update answer (latest version, optional download link and notes) and decides
 * whether that version is newer than the installed one.
 */
using System;

namespace MigratorAddIn.Model
{
    /// <summary>「检查更新」结果。</summary>
    public sealed class UpdateInfo
    {
        /// <param name="latestVersion">服务端报告的最新发布版本，例如「<c>1.1.0</c>」。</param>
        /// <param name="downloadUrl">下载链接；可为空。</param>
        /// <param name="notes">更新说明；可为 <c>null</c>。</param>
        public UpdateInfo(string latestVersion, string downloadUrl, string notes)
        {
            LatestVersion = latestVersion;
            DownloadUrl = downloadUrl;
            Notes = notes;
        }

        public readonly string LatestVersion;
        public readonly string DownloadUrl;
        public readonly string Notes;

        public bool IsNewerThan(System.Version installed)
        {
            System.Version latest;
            // Any version text that does not parse, such as null, an empty string or "v1.2", is
            // reported as not newer.
            try { latest = new System.Version(LatestVersion); } catch { return false; } // 无法解析则「无更新」
            // A null installed version counts as 0.0.
            if (installed == null) installed = new System.Version(0, 0);
            return CompareNormalized(latest, installed) > 0;
        }

        /// <summary>按「主.次.构建.修订」补齐缺省位，比较两个版本的先后。</summary>
        private static int CompareNormalized(System.Version a, System.Version b)
        {
            int[] x = { a.Major, a.Minor, a.Build < 0 ? 0 : a.Build, a.Revision < 0 ? 0 : a.Revision };
            int[] y = { b.Major, b.Minor, b.Build < 0 ? 0 : b.Build, b.Revision < 0 ? 0 : b.Revision };
            for (int i = 0; i < 4; i++)
            {
                // The first differing component decides; for example, 1.2.0 against 1.10 compares
                // 2 with 10, so it is older.
                if (x[i] != y[i]) return x[i].CompareTo(y[i]);
            }
            return 0;
        }
    }
}
