using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using MigratorAddIn.Model;
using MigratorAddIn.Util;

namespace MigratorAddIn.Services
{
    /// <summary>
    /// HttpClient transport for the cloud viewer web-service: <c>POST /api/v1/view</c>.
    /// - <see cref="TryUpload"/>: probe without a payment header. Success = 201
    ///   <c>{ url }</c>; payment required = 402 → <see cref="PaymentQuote"/>.
    ///   Returns false, never throws, for the expected 402.
    /// - <see cref="Upload"/>: sends the paid order id in a payment header
    ///   (<c>X-Payment-Order</c> unless the caller names another one).
    /// </summary>
    public sealed class BlockViewerApi : IDisposable
    {
        private readonly HttpClient _client;

        /// <param name="baseUrl">Cloud base URL, no trailing slash.</param>
        /// <param name="handler">Test seam: inject a mocked
        /// <see cref="HttpMessageHandler"/>.</param>
        public BlockViewerApi(string baseUrl, HttpMessageHandler handler = null)
        {
            if (string.IsNullOrEmpty(baseUrl))
            {
                throw new ArgumentException("baseUrl required");
            }

            // No timeout is set, so HttpClient's default of 100 seconds applies to uploads.
            _client = new HttpClient(handler ?? new HttpClientHandler())
            {
                BaseAddress = new Uri(baseUrl)
            };
        }

        /// <summary>
        /// Probe without a payment header. 201 returns the report url; 402 returns false
        /// with <paramref name="quote"/> populated.
        /// </summary>
        public bool TryUpload(string xml, out string url, out PaymentQuote quote)
        {
            url = null;
            quote = null;
            int status;
            string body;
            // The probe sends no order id, so Post adds no payment header.
            Post(xml, null, null, out status, out body);
            if (status == 201)
            {
                url = ParseUrl(body);
                return true;
            }

            if (status == 402)
            {
                quote = PaymentQuote.Parse(body);
                return false;
            }

            // Any status other than 201 or 402 throws, including other 2xx codes. Callers only see
            // true or false for those two.
            throw new InvalidOperationException("查看服务返回 HTTP " + status + "：" + body);
        }

        /// <summary>
        /// Paid upload: the order id travels in <paramref name="paymentHeader"/>
        /// (default <c>X-Payment-Order</c>). Returns the report url; any status other
        /// than 201 throws <see cref="InvalidOperationException"/>.
        /// </summary>
        public string Upload(string xml, string orderId, string paymentHeader)
        {
            // The order id is checked before the xml, so a call with both missing reports the
            // order id.
            if (string.IsNullOrEmpty(orderId))
            {
                throw new ArgumentException("orderId required");
            }

            string header = string.IsNullOrEmpty(paymentHeader) ? "X-Payment-Order" : paymentHeader;
            int status;
            string body;
            Post(xml, orderId, header, out status, out body);
            if (status != 201)
            {
                throw new InvalidOperationException("查看服务返回 HTTP " + status + "：" + body);
            }

            return ParseUrl(body);
        }

        private void Post(string xml, string orderId, string header, out int status, out string body)
        {
            // Empty xml is rejected here, before any network traffic happens.
            if (string.IsNullOrEmpty(xml))
            {
                throw new ArgumentException("xml required");
            }

            // The XML goes out as one JSON string field, so quotes and newlines in it are escaped
            // by Json.Stringify.
            string requestJson =
                Json.Stringify(new Dictionary<string, object> { { "xml", xml } });
            using (var req = new HttpRequestMessage(HttpMethod.Post, "/api/v1/view"))
            {
                req.Content = new StringContent(requestJson, Encoding.UTF8, "application/json");
                if (!string.IsNullOrEmpty(orderId))
                {
                    // TryAddWithoutValidation puts the caller-chosen header name and the order id
                    // on the request without HttpClient's format checks.
                    req.Headers.TryAddWithoutValidation(header, orderId);
                }

                using (HttpResponseMessage resp = _client.SendAsync(req).Result)
                {
                    status = (int)resp.StatusCode;
                    // The body is read for every status, because the 402 quote and the error
                    // messages both need it.
                    body = resp.Content.ReadAsStringAsync().Result;
                }
            }
        }

        private static string ParseUrl(string body)
        {
            // A 201 body that is not a JSON object, or that lacks a non-empty string url, throws
            // rather than returning null.
            Dictionary<string, object> d = Json.Parse(body);
            string url;
            if (d.ContainsKey("url"))
            {
                url = d["url"] as string;
                if (url != null && !string.IsNullOrEmpty(url))
                {
                    return url;
                }
            }

            throw new InvalidOperationException("查看服务响应缺少 'url'。");
        }

        /// <summary>Releases the HTTP connection pool.</summary>
        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
