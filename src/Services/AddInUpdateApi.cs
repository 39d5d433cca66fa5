using System;
using System.Collections.Generic;
using System.Net.Http;
using MigratorAddIn.Model;
using MigratorAddIn.Util;

namespace MigratorAddIn.Services
{
    /// <summary>
    /// Checks the cloud for a newer Add-in version
    /// (<c>GET /api/v1/addin/upgrade-check?tia=&lt;line&gt;</c>).
    /// </summary>
    public sealed class AddInUpdateApi : IDisposable
    {
        private readonly HttpClient _client;

        /// <param name="baseUrl">Cloud base URL, no trailing slash.</param>
        /// <param name="handler">Test seam: inject a mocked
        /// <see cref="HttpMessageHandler"/>.</param>
        public AddInUpdateApi(string baseUrl, HttpMessageHandler handler = null)
        {
            if (string.IsNullOrEmpty(baseUrl))
            {
                throw new ArgumentException("baseUrl required");
            }

            // The 15-second timeout surfaces through .Result as an AggregateException, not as a
            // null result.
            _client = new HttpClient(handler ?? new HttpClientHandler())
            {
                BaseAddress = new Uri(baseUrl),
                Timeout = TimeSpan.FromSeconds(15)
            };
        }

        /// <summary>
        /// Asks whether a newer Add-in exists for the TIA version (displayed line name,
        /// e.g. <c>"V21"</c>).
        /// - 200 with latestVersion → UpdateInfo (downloadUrl/notes may be null)
        /// - 200 with latestVersion null → null (no newer version offered)
        /// - non-success status or malformed body → exception; a malformed 200 must fail
        ///   loudly, never become a silent "no update".
        /// </summary>
        public UpdateInfo CheckForUpdate(string tiaLine)
        {
            // The query value is percent-encoded, e.g. "V21 SP1" becomes V21%20SP1. A null line is
            // sent as an empty tia= value.
            string url = "/api/v1/addin/upgrade-check?tia=" + Uri.EscapeDataString(tiaLine ?? "");
            using (HttpResponseMessage resp = _client.GetAsync(url).Result)
            {
                // The body is read before the status check so that error responses carry the
                // server's text in the exception.
                string body = resp.Content.ReadAsStringAsync().Result;
                if (!resp.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException(
                        "检查更新失败（HTTP " + (int)resp.StatusCode + "）：" + body);
                }

                Dictionary<string, object> d = Json.Parse(body);
                if (!d.ContainsKey("latestVersion"))
                {
                    throw new InvalidOperationException("检查更新响应缺少 'latestVersion'。");
                }

                object lv = d["latestVersion"];
                if (lv == null)
                {
                    return null; // no newer version
                }

                // A latestVersion that is a number, boolean or blank string counts as malformed
                // and throws. It is not treated as "no update".
                string latest = lv as string;
                if (latest == null || latest.Trim().Length == 0)
                {
                    throw new InvalidOperationException("检查更新响应的 'latestVersion' 无效。");
                }

                string downloadUrl = null;
                // A missing, non-string or empty downloadUrl is reported as null, not as an error.
                if (d.ContainsKey("downloadUrl"))
                {
                    string u = d["downloadUrl"] as string;
                    if (u != null && !string.IsNullOrEmpty(u))
                    {
                        downloadUrl = u;
                    }
                }

                string notes = null;
                if (d.ContainsKey("notes"))
                {
                    string n = d["notes"] as string;
                    if (n != null && !string.IsNullOrEmpty(n))
                    {
                        notes = n;
                    }
                }

                return new UpdateInfo(latest.Trim(), downloadUrl, notes);
            }
        }

        /// <summary>Releases the HTTP connection pool.</summary>
        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
