using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using MigratorAddIn.Api;
using MigratorAddIn.Model;
using MigratorAddIn.Util;

namespace MigratorAddIn.Services
{
    /// <summary>
    /// Conversion HTTP API client: submits a single job or a batch with <c>POST {endpoint}</c>; an unpaid
    /// request answers <c>402</c> with a quote, a paid request carries the payment-order header and answers
    /// <c>200</c> with a job id (or batch id). Job state is polled with <c>GET /api/v1/job/{id}</c>, batch
    /// state with <c>GET /api/v1/batch/{id}</c>. Failures surface as <see cref="InvalidOperationException"/>.
    /// The caller is responsible for Dispose.
    /// </summary>
    public sealed class ConversionApi : IJobApi, IDisposable
    {
        private readonly HttpClient _client;
        private readonly string _endpoint;
        private readonly string _label;

        /// <summary>
        /// Payment-order header name used when the caller supplies none; the 402 <c>quote</c>
        /// carries the actual name (<see cref="PaymentQuote.SubmitHeader"/>).
        /// </summary>
        public const string DefaultPaymentOrderHeader = "X-Payment-Order";

        /// <param name="baseUrl">Scheme + host of the conversion service.</param>
        /// <param name="endpoint">Submission path.</param>
        /// <param name="label">Label used in error messages; the endpoint when empty.</param>
        /// <param name="handler">Optional message handler; null for a plain HTTP connection.</param>
        public ConversionApi(string baseUrl, string endpoint, string label,
            HttpMessageHandler handler = null)
        {
            if (string.IsNullOrEmpty(baseUrl)) throw new ArgumentException("baseUrl required");
            if (string.IsNullOrEmpty(endpoint)) throw new ArgumentException("endpoint required");
            // Without a handler a plain HttpClientHandler is used; the client then owns it and
            // disposes it with itself.
            _client = new HttpClient(handler ?? new HttpClientHandler()) { BaseAddress = new Uri(baseUrl) };
            _endpoint = endpoint;
            _label = string.IsNullOrEmpty(label) ? endpoint : label;
        }

        /// <summary>
        /// Unpaid <c>POST {endpoint}</c> expecting a 402 with the quote; any other status throws.
        /// </summary>
        public PaymentQuote RequestQuote(IDictionary<string, object> payload)
        {
            using (var request = BuildRequest(payload, null, null))
            using (var response = _client.SendAsync(request).Result)
            {
                var body = response.Content.ReadAsStringAsync().Result;
                // For a quote request a 402 is the success case, and any other status, including
                // 200, is an error.
                if (response.StatusCode != HttpStatusCode.PaymentRequired)
                {
                    throw new InvalidOperationException(
                        $"获取{_label}报价失败（HTTP {(int) response.StatusCode}）：{body}");
                }

                return PaymentQuote.Parse(body);
            }
        }

        /// <summary>
        /// 已付提交：发送模板字段，并把付款订单 ID 放进付款订单标头；成功时返回 jobId，
        /// 之后可用 <see cref="GetState"/> 查询任务状态。
        /// </summary>
        /// <param name="payload">请求字段键值。</param>
        /// <param name="orderId">付款订单 ID（必填）。</param>
        /// <param name="paymentHeader">付款订单标头名；为空时采用默认名称。</param>
        public string Submit(IDictionary<string, object> payload, string orderId, string paymentHeader)
        {
            if (string.IsNullOrEmpty(orderId)) throw new ArgumentException("orderId required");
            // The header name falls back to the default only when the caller passes none; a quote
            // normally supplies the name.
            var header = string.IsNullOrEmpty(paymentHeader) ? DefaultPaymentOrderHeader : paymentHeader;

            using (var request = BuildRequest(payload, orderId, header))
            using (var response = _client.SendAsync(request).Result)
            {
                var body = response.Content.ReadAsStringAsync().Result;
                if (!response.IsSuccessStatusCode)
                    throw new InvalidOperationException(
                        $"提交{_label}任务失败（HTTP {(int) response.StatusCode}）：{body}");

                return ParseJobId(body);
            }
        }

        /// <summary>
        /// Paid batch submit: sends the payment-order header and returns the parsed batch submission.
        /// </summary>
        public BatchSubmission SubmitBatch(IDictionary<string, object> payload, string orderId, string paymentHeader)
        {
            if (string.IsNullOrEmpty(orderId)) throw new ArgumentException("orderId required");
            var header = string.IsNullOrEmpty(paymentHeader) ? DefaultPaymentOrderHeader : paymentHeader;

            using (var request = BuildRequest(payload, orderId, header))
            using (var response = _client.SendAsync(request).Result)
            {
                var body = response.Content.ReadAsStringAsync().Result;
                if (!response.IsSuccessStatusCode)
                    throw new InvalidOperationException(
                        $"提交{_label}任务失败（HTTP {(int) response.StatusCode}）：{body}");

                return ParseBatch(body);
            }
        }

        /// <summary>
        /// Optimistic submit of a single job without a payment-order header.
        /// A 200 returns true with <paramref name="jobId"/> set; a 402 returns false with
        /// <paramref name="quote"/> holding the quote. Any other status throws.
        /// </summary>
        public bool TrySubmitJob(IDictionary<string, object> payload, out string jobId, out PaymentQuote quote)
        {
            jobId = null;
            quote = null;

            // No payment header is sent, so a free or already covered job can succeed in one round
            // trip without a quote.
            PostUnpaid(payload, out var status, out var body);
            if (status == 200)
            {
                jobId = ParseJobId(body);
                return true;
            }

            if (status == 402)
            {
                quote = PaymentQuote.Parse(body);
                return false;
            }

            throw new InvalidOperationException(
                $"提交{_label}任务失败（HTTP {status}）：{body}");
        }

        /// <summary>
        /// Optimistic submit of a batch without a payment-order header.
        /// A 200 <c>{"batchId", "jobIds", "count"}</c> returns true with <paramref name="submission"/> set;
        /// a 402 returns false with <paramref name="quote"/> holding the quote. Any other status throws.
        /// Progress is polled with <see cref="GetBatchState"/>.
        /// </summary>
        public bool TrySubmitBatch(IDictionary<string, object> payload, out BatchSubmission submission,
            out PaymentQuote quote)
        {
            submission = null;
            quote = null;

            PostUnpaid(payload, out var status, out var body);
            if (status == 200)
            {
                submission = ParseBatch(body);
                return true;
            }

            if (status == 402)
            {
                quote = PaymentQuote.Parse(body);
                return false;
            }

            throw new InvalidOperationException(
                $"提交{_label}任务失败（HTTP {status}）：{body}");
        }

        /// <summary>Poll the aggregate state of a submitted batch (<c>GET /api/v1/batch/{id}</c>).</summary>
        public BatchStatus GetBatchState(string batchId)
        {
            // A null id becomes an empty path segment instead of throwing, and the id is escaped
            // so slashes cannot change the route.
            using (var res = _client.GetAsync($"/api/v1/batch/{Uri.EscapeDataString(batchId ?? "")}").Result)
            {
                if (!res.IsSuccessStatusCode)
                    throw new InvalidOperationException($"轮询任务失败（HTTP {(int) res.StatusCode}）。");

                var todo = Json.Parse(res.Content.ReadAsStringAsync().Result);
                var status = new BatchStatus
                {
                    BatchId = batchId,
                    State = ToJobState(todo.ContainsKey("state") ? todo["state"] as string : null)
                };

                // When "counts" is absent all totals stay 0, which also makes InFlight 0.
                var counts = GetObject(todo, "counts");
                if (counts != null)
                {
                    status.Total = GetInt(counts, "total");
                    status.Pending = GetInt(counts, "pending");
                    status.Running = GetInt(counts, "running");
                    status.Done = GetInt(counts, "done");
                    status.Failed = GetInt(counts, "failed");
                }

                if (todo.ContainsKey("jobs") && todo["jobs"] is System.Collections.Generic.List<object> jobs)
                {
                    foreach (var entry in jobs)
                    {
                        // Job entries that are not objects are skipped.
                        if (!(entry is Dictionary<string, object> j)) continue;
                        status.Jobs.Add(new BatchJob
                        {
                            JobId = GetString(j, "jobId"),
                            BlockName = GetString(j, "blockName"),
                            State = ToJobState(GetString(j, "state")),
                            Format = GetString(j, "format"),
                            Error = GetString(j, "error")
                        });
                    }
                }

                return status;
            }
        }

        // --- enum domain helpers ---

        /// <summary>
        /// Maps the API state string to <see cref="JobState"/> (pending/running/done/failed);
        /// an unknown value throws. Used for single jobs and batches alike.
        /// </summary>
        private static JobState ToJobState(string state)
        {
            switch (state)
            {
                case "pending": return JobState.Pending;
                case "running": return JobState.Running;
                case "done": return JobState.Done;
                case "failed": return JobState.Failed;
                default:
                    // Unlisted states throw rather than mapping to a default, so new server states
                    // surface as errors.
                    throw new InvalidOperationException("未知任务状态：" + state);
            }
        }

        /// <summary>
        /// Reads an integer count; a missing or non-numeric value counts as 0 without throwing.
        /// </summary>
        private static int GetInt(Dictionary<string, object> d, string key)
        {
            if (d == null || !d.ContainsKey(key)) return 0;
            // Convert accepts numbers and numeric strings; anything else, such as an object, is
            // caught and counted as 0.
            try { return Convert.ToInt32(d[key], CultureInfo.InvariantCulture); }
            catch { return 0; }
        }

        /// <summary>Posts the payload without a payment-order header and returns status code and body.</summary>
        private void PostUnpaid(IDictionary<string, object> payload, out int status, out string body)
        {
            using (var request = BuildRequest(payload, null, null))
            using (var response = _client.SendAsync(request).Result)
            {
                status = (int) response.StatusCode;
                body = response.Content.ReadAsStringAsync().Result;
            }
        }

        /// <summary>Build the JSON POST request; adds the payment-order header when an order id is given.</summary>
        private HttpRequestMessage BuildRequest(IDictionary<string, object> payload, string orderId,
            string paymentHeader)
        {
            var json = Json.Stringify(payload ?? new Dictionary<string, object>());
            var request = new HttpRequestMessage(HttpMethod.Post, _endpoint)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };
            if (!string.IsNullOrEmpty(orderId))
                request.Headers.TryAddWithoutValidation(paymentHeader, orderId);
            return request;
        }

        /// <summary>
        /// Parse a batch submission response: <c>batchId</c> is required; <c>jobIds</c> and <c>count</c>
        /// are optional, a missing <c>count</c> falls back to the number of job ids.
        /// </summary>
        private static BatchSubmission ParseBatch(string body)
        {
            var root = Json.Parse(body);
            if (!root.ContainsKey("batchId") || !(root["batchId"] is string batchId) || string.IsNullOrEmpty(batchId))
                throw new InvalidOperationException("提交响应缺少 'batchId'（服务器可能不支持批量转换）。");

            var submission = new BatchSubmission { BatchId = batchId };
            if (root.ContainsKey("jobIds") && root["jobIds"] is List<object> ids)
            {
                foreach (var jobId in ids)
                    if (jobId is string s && !string.IsNullOrEmpty(s)) submission.JobIds.Add(s);
            }
            // "count" is used only when it parses as an int; otherwise it equals the accepted job
            // ids, e.g. 3 ids give a count of 3.
            submission.Count = root.ContainsKey("count") && root["count"] is int c ? c : submission.JobIds.Count;
            return submission;
        }

        /// <summary>
        /// Parse the required top-level <c>jobId</c> of a submission response
        /// (<see cref="Submit"/> / <see cref="TrySubmitJob"/>); a missing, non-string or empty value throws.
        /// </summary>
        private static string ParseJobId(string body)
        {
            var root = Json.Parse(body);
            if (!root.ContainsKey("jobId") || !(root["jobId"] is string jobId) || string.IsNullOrEmpty(jobId))
                throw new InvalidOperationException("提交响应缺少 'jobId'。");
            return jobId;
        }

        /// <summary>Query the state of a single job (<c>GET /api/v1/job/{id}</c>).</summary>
        public JobState GetState(string jobId, out string result, out string format)
        {
            result = null;
            format = null;
            using (var response = _client.GetAsync($"/api/v1/job/{Uri.EscapeDataString(jobId ?? "")}").Result)
            {
                if (!response.IsSuccessStatusCode)
                    throw new InvalidOperationException($"轮询任务失败（HTTP {(int) response.StatusCode}）。");

                var json = response.Content.ReadAsStringAsync().Result;
                var todo = Json.Parse(json);
                if (!todo.ContainsKey("state"))
                    throw new InvalidOperationException("轮询响应缺少 'state'。");
                // A non-string "state" makes this cast throw an InvalidCastException, not the
                // InvalidOperationException used elsewhere.
                var state = (string) todo["state"];

                // Result and format are read only for "done"; for any other state both out values
                // stay null.
                if (state == "done")
                {
                    result = todo.ContainsKey("result") ? (string) todo["result"] : null;
                    format = todo.ContainsKey("format") ? (string) todo["format"] : null;
                }

                return ToJobState(state);
            }
        }

        /// <summary>
        /// Get a nested object field; a missing key or non-object value returns null.
        /// </summary>
        private static Dictionary<string, object> GetObject(Dictionary<string, object> d, string key)
            => d != null && d.ContainsKey(key) && d[key] is Dictionary<string, object> o ? o : null;

        /// <summary>Read a string field; a missing key or non-string value returns null.</summary>
        private static string GetString(Dictionary<string, object> d, string key)
            => d != null && d.ContainsKey(key) ? d[key] as string : null;

        public void Dispose() => _client.Dispose();
    }
}
