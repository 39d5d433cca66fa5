using System;

namespace MigratorAddIn.Model
{
    /// <summary>
    /// 更新检查结果（只读值类），负责与已安装版本比较。
    /// </summary>
    public sealed class UpdateInfo
    {
        /// <summary>
        /// The raw version string; it is parsed only when a comparison is made.
        /// </summary>
        public readonly string LatestVersion;
        public readonly string DownloadUrl;
        public readonly string Notes;

        public UpdateInfo(string latestVersion, string downloadUrl, string notes)
        {
            LatestVersion = latestVersion;
            DownloadUrl = downloadUrl;
            Notes = notes;
        }

        /// <summary>
        /// 是否比 <paramref name="installed"/> 更高；最新版本无法解析时返回 false，
        /// installed 为 null 时按 0.0 处理。缺失的 Build/Revision（-1）按 0 处理，
        /// 否则 1.0 和 1.0.0 会被误判为不同。
        /// </summary>
        public bool IsNewerThan(Version installed)
        {
            Version latest;
            try
            {
                // Version needs at least major.minor, so "2" or "v2.0" is not newer, and neither
                // are null or garbage.
                latest = new Version(LatestVersion);
            }
            catch
            {
                return false;
            }

            if (installed == null) installed = new Version(0, 0);
            return CompareNormalized(latest, installed) > 0;
        }

        private static int CompareNormalized(Version a, Version b)
        {
            var av = new[] { a.Major, a.Minor, a.Build < 0 ? 0 : a.Build, a.Revision < 0 ? 0 : a.Revision };
            var bv = new[] { b.Major, b.Minor, b.Build < 0 ? 0 : b.Build, b.Revision < 0 ? 0 : b.Revision };
            for (var i = 0; i < 4; i++)
            {
                // The first differing component decides, e.g. 1.10 is greater than 1.9.
                if (av[i] != bv[i]) return av[i].CompareTo(bv[i]);
            }
            return 0;
        }
    }
}
