/*
 * Wraps one conversion backend behind a single HttpClient. Each POST serializes the payload as
 * JSON to the configured endpoint, and the reply's status decides the outcome. The paid flow sends
 * the same payload twice: first an unpaid POST, whose 402 body becomes a PaymentQuote, then a
 * resubmission that carries the order id in a payment header and yields a job id or a batch
 * submission. The Try methods accept either a 200 result or a 402 quote from the unpaid POST.
 * Progress is then read by polling fixed job and batch GET paths, whose state strings map to
 * JobState. Every call blocks on the async HTTP result, and unexpected replies surface as
 * InvalidOperationException with the status code.
 */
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
    /// One conversion backend's HTTP API: the two-step flow — an unpaid request returns the quote
    /// (<c>402</c> → <see cref="PaymentQuote"/>), then resubmit with <c>X-Payment-Order</c> to get the
    /// jobId (<c>200</c>) — and the <c>/job/{id}</c> and <c>/batch/{id}</c> polling endpoints.
    /// </summary>
    public sealed class ConversionApi : IJobApi, IDisposable
    {
        /// <summary>
        /// Header name used for the order id whenever a caller passes no header name of its own.
        /// </summary>
        public const string DefaultPaymentOrderHeader = "X-Payment-Order";

        /// <summary>
        /// Owned by this instance and released in Dispose; relative request paths resolve against
        /// its BaseAddress.
        /// </summary>
        private readonly HttpClient _client;
        /// <summary>
        /// POST target shared by quotes and submissions; polling ignores it and uses the fixed job
        /// and batch paths instead.
        /// </summary>
        private readonly string _endpoint;
        /// <summary>
        /// Only used to name the backend in error messages.
        /// </summary>
        private readonly string _label;

        public ConversionApi(string baseUrl, string endpoint, string label, HttpMessageHandler handler = null)
        {
            if (string.IsNullOrEmpty(baseUrl)) throw new ArgumentException("baseUrl required");
            if (string.IsNullOrEmpty(endpoint)) throw new ArgumentException("endpoint required");
            // With no injected handler a default HttpClientHandler is created; the HttpClient
            // disposes the handler it is given, so an injected handler is disposed with this
            // instance too.
            _client = new HttpClient(handler ?? new HttpClientHandler())
            {
                BaseAddress = new Uri(baseUrl),
            };
            _endpoint = endpoint;
            // An empty label falls back to the endpoint text, which the check above guarantees is
            // non-empty.
            _label = string.IsNullOrEmpty(label) ? endpoint : label;
        }

        /// <summary>POST the conversion payload without an order id; returns the <see cref="PaymentQuote"/> from the server's 402 reply.</summary>
        public PaymentQuote RequestQuote(IDictionary<string, object> payload)
        {
            // No order id means no payment header, so this request goes out unpaid.
            using (var request = BuildRequest(payload, null, null))
            using (var response = _client.SendAsync(request).Result)
            {
                // The body is read before the status check so that a failure message can carry the
                // server's reply.
                var body = response.Content.ReadAsStringAsync().Result;
                // Only a 402 reply carries a quote; any other status, 200 included, is treated as
                // a failure.
                if (response.StatusCode != HttpStatusCode.PaymentRequired)
                    throw new InvalidOperationException(
                        "获取" + _label + "报价失败（HTTP " + (int)response.StatusCode + "）：" + body);
                return PaymentQuote.Parse(body);
            }
        }

        /// <summary>POST the same conversion payload carrying the paid order id; returns the conversion <c>jobId</c>.</summary>
        public string Submit(IDictionary<string, object> payload, string orderId, string paymentHeader)
        {
            // An empty order id is rejected before any request is sent, because the order id is
            // what separates this call from the unpaid POST.
            if (string.IsNullOrEmpty(orderId)) throw new ArgumentException("orderId required");
            // Callers may name the header the server expects; an empty name falls back to
            // X-Payment-Order.
            var header = string.IsNullOrEmpty(paymentHeader) ? DefaultPaymentOrderHeader : paymentHeader;
            using (var request = BuildRequest(payload, orderId, header))
            using (var response = _client.SendAsync(request).Result)
            {
                var body = response.Content.ReadAsStringAsync().Result;
                // Any 2xx status is accepted here, unlike the Try methods, which require exactly
                // 200.
                if (!response.IsSuccessStatusCode)
                    throw new InvalidOperationException(
                        "提交" + _label + "任务失败（HTTP " + (int)response.StatusCode + "）：" + body);
                return ParseJobId(body);
            }
        }

        /// <summary>
        /// Submit a conversion that may be unpaid: POST without an order id. HTTP 200 → the batch
        /// response (<c>out submission</c>, returns true). HTTP 402 → the server's payment quote
        /// (<c>out quote</c>, returns false). After paying the quote, resubmit the same payload with
        /// <see cref="SubmitBatch(IDictionary{string,object},string,string)"/>.
        /// </summary>
        public bool TrySubmitBatch(IDictionary<string, object> payload,
                                   out BatchSubmission submission, out PaymentQuote quote)
        {
            // Both outs are cleared first, so the one not filled is null on either return path.
            submission = null;
            quote = null;
            int status;
            string body;
            PostUnpaid(payload, out status, out body);
            // Exactly 200 counts as submitted; other 2xx codes fall through to the exception
            // below.
            if (status == 200)
            {
                submission = ParseBatch(body);
                return true;
            }
            // A 402 is the normal unpaid outcome, not an error: the caller pays the quote, then
            // calls SubmitBatch with the order id.
            if (status == 402)
            {
                quote = PaymentQuote.Parse(body);
                return false;
            }
            // Any other status, including other 4xx and 5xx codes, is reported with the raw body.
            throw new InvalidOperationException(
                "提交" + _label + "任务失败（HTTP " + status + "）：" + body);
        }

        /// <summary>
        /// Submit a single conversion that may be unpaid: POST without an order id. HTTP 200 → the
        /// <c>jobId</c> (returned in <c>out jobId</c>). HTTP 402 → the payment quote (returned in
        /// <c>out quote</c>). Same quote-then-pay-then-resubmit protocol as
        /// <see cref="TrySubmitBatch"/>.
        /// </summary>
        public bool TrySubmitJob(IDictionary<string, object> payload,
                                 out string jobId, out PaymentQuote quote)
        {
            jobId = null;
            quote = null;
            int status;
            string body;
            PostUnpaid(payload, out status, out body);
            if (status == 200)
            {
                // A single job expects a non-empty string jobId in the 200 body; ParseJobId throws
                // otherwise.
                jobId = ParseJobId(body);
                return true;
            }
            if (status == 402)
            {
                // After paying, the caller resubmits through Submit with the order id.
                quote = PaymentQuote.Parse(body);
                return false;
            }
            throw new InvalidOperationException(
                "提交" + _label + "任务失败（HTTP " + status + "）：" + body);
        }

        // Common unpaid POST: returns (status, body) verbatim, no success/failure interpretation.
        private void PostUnpaid(IDictionary<string, object> payload, out int status, out string body)
        {
            // Status and body are handed back untouched, so each Try method can apply its own
            // 200/402 rules.
            using (var request = BuildRequest(payload, null, null))
            using (var response = _client.SendAsync(request).Result)
            {
                status = (int)response.StatusCode;
                body = response.Content.ReadAsStringAsync().Result;
            }
        }

        /// <summary>
        /// Accepts only a non-empty string value; a missing key, a non-string value such as a
        /// number, or an empty string all throw.
        /// </summary>
        private static string ParseJobId(string body)
        {
            var json = Json.Parse(body);
            var id = json.ContainsKey("jobId") ? json["jobId"] as string : null;
            if (string.IsNullOrEmpty(id))
                throw new InvalidOperationException("提交响应缺少 'jobId'。");
            return id;
        }

        private static BatchSubmission ParseBatch(string body)
        {
            var json = Json.Parse(body);
            // A missing, non-string or empty batchId throws before any job ids are read.
            var id = json.ContainsKey("batchId") ? json["batchId"] as string : null;
            if (string.IsNullOrEmpty(id))
                throw new InvalidOperationException("提交响应缺少 'batchId'（服务器可能不支持批量转换）。");
            var submission = new BatchSubmission { BatchId = id };
            // jobIds is optional; items that are not non-empty strings are dropped instead of
            // failing the whole reply.
            if (json.ContainsKey("jobIds"))
            {
                var ids = json["jobIds"] as List<object>;
                if (ids != null)
                    foreach (var item in ids)
                    {
                        var s = item as string;
                        if (!string.IsNullOrEmpty(s)) submission.JobIds.Add(s);
                    }
            }
            // Count uses the server's value when it is stored as an int, otherwise the number of
            // ids kept; e.g. jobIds ["a", "", "b"] with no count gives Count 2.
            submission.Count = json.ContainsKey("count") && json["count"] is int ? (int)json["count"] : submission.JobIds.Count;
            return submission;
        }

        /// <summary>
        /// Polls one job; result and format are filled only when the state is done, and stay null
        /// for every other state.
        /// </summary>
        public JobState GetState(string jobId, out string result, out string format)
        {
            result = null;
            format = null;
            // The id is escaped as one path segment, and a null id becomes an empty segment; the
            // leading slash makes the path relative to the host root of the base address.
            using (var response = _client.GetAsync("/api/v1/job/" + Uri.EscapeDataString(jobId ?? "")).Result)
            {
                if (!response.IsSuccessStatusCode)
                    throw new InvalidOperationException("轮询任务失败（HTTP " + (int)response.StatusCode + "）。");
                var json = Json.Parse(response.Content.ReadAsStringAsync().Result);
                // A reply without state throws instead of being treated as pending.
                if (!json.ContainsKey("state"))
                    throw new InvalidOperationException("轮询响应缺少 'state'。");
                var raw = (string)json["state"];
                if (raw == "done")
                {
                    result = json.ContainsKey("result") ? (string)json["result"] : null;
                    format = json.ContainsKey("format") ? (string)json["format"] : null;
                }
                // The raw string is mapped last, so an unrecognized state throws even after result
                // and format were set.
                return ToJobState(raw);
            }
        }

        /// <summary>Submit a multi-block conversion job with the payment-order id, returning the response's batchId + per-block job ids.</summary>
        public BatchSubmission SubmitBatch(IDictionary<string, object> payload, string orderId, string paymentHeader)
        {
            // Same order-id and header rules as Submit; only the response parsing differs.
            if (string.IsNullOrEmpty(orderId)) throw new ArgumentException("orderId required");
            var header = string.IsNullOrEmpty(paymentHeader) ? DefaultPaymentOrderHeader : paymentHeader;
            using (var request = BuildRequest(payload, orderId, header))
            using (var response = _client.SendAsync(request).Result)
            {
                var body = response.Content.ReadAsStringAsync().Result;
                if (!response.IsSuccessStatusCode)
                    throw new InvalidOperationException(
                        "提交" + _label + "任务失败（HTTP " + (int)response.StatusCode + "）：" + body);
                return ParseBatch(body);
            }
        }

        /// <summary>GET /api/v1/batch/{batchId} — counters and the per-block jobs list while the backend works through it.</summary>
        public BatchStatus GetBatchState(string batchId)
        {
            // Same escaping and host-root path rules as GetState.
            using (var response = _client.GetAsync("/api/v1/batch/" + Uri.EscapeDataString(batchId ?? "")).Result)
            {
                if (!response.IsSuccessStatusCode)
                    throw new InvalidOperationException("轮询任务失败（HTTP " + (int)response.StatusCode + "）。");
                var json = Json.Parse(response.Content.ReadAsStringAsync().Result);
                // BatchId is copied from the argument, not read from the reply.
                var status = new BatchStatus { BatchId = batchId };
                // A missing or non-string state reaches ToJobState as null and throws, which fails
                // the whole poll.
                status.State = ToJobState(json.ContainsKey("state") ? json["state"] as string : null);
                // counts is optional; absent counters, and values that cannot be converted, stay 0
                // through GetInt.
                var counts = GetObject(json, "counts");
                if (counts != null)
                {
                    status.Total = GetInt(counts, "total");
                    status.Pending = GetInt(counts, "pending");
                    status.Running = GetInt(counts, "running");
                    status.Done = GetInt(counts, "done");
                    status.Failed = GetInt(counts, "failed");
                }
                if (json.ContainsKey("jobs"))
                {
                    var jobs = json["jobs"] as List<object>;
                    if (jobs != null)
                        foreach (var item in jobs)
                        {
                            // Non-object items are skipped, but an item whose state is missing or
                            // unknown throws through ToJobState and aborts the poll.
                            var d = item as Dictionary<string, object>;
                            if (d != null)
                                status.Jobs.Add(new BatchJob
                                {
                                    JobId = GetString(d, "jobId"),
                                    BlockName = GetString(d, "blockName"),
                                    State = ToJobState(GetString(d, "state")),
                                    Format = GetString(d, "format"),
                                    Error = GetString(d, "error"),
                                });
                        }
                }
                return status;
            }
        }

        /// <summary>
        /// Matching is exact and case-sensitive on four lowercase names; anything else, null
        /// included, throws.
        /// </summary>
        private static JobState ToJobState(string state)
        {
            switch (state)
            {
                case "pending": return JobState.Pending;
                case "running": return JobState.Running;
                case "done": return JobState.Done;
                case "failed": return JobState.Failed;
                default: throw new InvalidOperationException("未知任务状态：" + state);
            }
        }

        private static int GetInt(IDictionary<string, object> d, string key)
        {
            if (d == null || !d.ContainsKey(key)) return 0;
            // Convert accepts boxed numbers of any width and numeric strings, e.g. a long 5 or "5"
            // both give 5; a value that cannot convert, or that overflows Int32, yields 0.
            try { return Convert.ToInt32(d[key], CultureInfo.InvariantCulture); }
            catch { return 0; }
        }

        private HttpRequestMessage BuildRequest(IDictionary<string, object> payload,
                                                string orderId, string paymentHeader)
        {
            // A null payload is serialized as an empty dictionary, so the POST always has a JSON
            // body.
            var body = Json.Stringify(payload ?? new Dictionary<string, object>());
            var request = new HttpRequestMessage(HttpMethod.Post, _endpoint)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            };
            // The payment header is added only when an order id is given, and
            // TryAddWithoutValidation adds the value as given without parsing it.
            if (!string.IsNullOrEmpty(orderId))
                request.Headers.TryAddWithoutValidation(paymentHeader, orderId);
            return request;
        }

        private static Dictionary<string, object> GetObject(IDictionary<string, object> d, string key)
        {
            // Returns null when the key is absent or when its value is not a dictionary.
            return d != null && d.ContainsKey(key) ? d[key] as Dictionary<string, object> : null;
        }

        private static string GetString(IDictionary<string, object> d, string key)
        {
            return d != null && d.ContainsKey(key) ? d[key] as string : null;
        }

        public void Dispose()
        {
            // Disposes the client and, with it, the handler passed to the constructor.
            _client.Dispose();
        }
    }
}
