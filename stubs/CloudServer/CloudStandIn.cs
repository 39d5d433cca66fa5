// Stands in for the add-in maker's cloud service: HTTP front end (payment gate, WeChat Pay orders,
// conversion submit/poll, block viewer and the add-in update check) on System.Net.HttpListener.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using QRCoder;

namespace CloudServer
{
    public sealed class CloudStandIn : IDisposable
    {
        private const string PaymentHeader = "X-Payment-Order";

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _releasesPath;
        private readonly object _gate = new object();
        private readonly Dictionary<string, Order> _orders = new Dictionary<string, Order>();
        private readonly Dictionary<string, Job> _jobs = new Dictionary<string, Job>();
        private readonly Dictionary<string, List<Job>> _batches = new Dictionary<string, List<Job>>();
        private readonly Dictionary<string, string> _views = new Dictionary<string, string>();
        private Thread _acceptThread;

        public CloudStandIn(int port, string releasesPath = null)
        {
            BaseUrl = "http://127.0.0.1:" + port;
            _releasesPath = releasesPath ?? Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory, "releases.json");
            _listener.Prefixes.Add(BaseUrl + "/");
        }

        public string BaseUrl { get; }

        public void Start()
        {
            _listener.Start();
            _acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "CloudStandIn" };
            _acceptThread.Start();
        }

        public void Dispose()
        {
            try { _listener.Close(); } catch (ObjectDisposedException) { }
        }

        private void AcceptLoop()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = _listener.GetContext();
                }
                catch (Exception)
                {
                    return; // listener stopped
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            try
            {
                string[] seg = ctx.Request.Url.AbsolutePath.Trim('/').Split('/')
                    .Select(Uri.UnescapeDataString).ToArray();
                string route = string.Join("/", seg.Take(Math.Min(seg.Length, 3)));
                bool post = ctx.Request.HttpMethod == "POST";
                if (post && seg.Length == 3 && route.StartsWith("api/v1/") && Quotes.ContainsKey(seg[2]))
                    Submit(ctx, seg[2]);
                else if (route == "api/v1/pay" && seg.Length >= 4 && seg[3] == "orders")
                    HandleOrders(ctx, seg, post);
                else if (!post && route == "api/v1/job" && seg.Length == 4)
                    PollJob(ctx, seg[3]);
                else if (!post && route == "api/v1/batch" && seg.Length == 4)
                    PollBatch(ctx, seg[3]);
                else if (!post && route == "api/v1/addin" && seg.Length == 4 && seg[3] == "upgrade-check")
                    SendJson(ctx, 200, LatestRelease(ctx.Request.QueryString["tia"] ?? ""));
                else if (!post && seg.Length == 2 && seg[0] == "view")
                    ServeView(ctx, seg[1]);
                else
                    SendError(ctx, 404, "未找到：" + ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath);
            }
            catch (Exception ex)
            {
                try { SendError(ctx, 400, "请求无效：" + ex.Message); } catch { }
            }
        }

        // ---- paid endpoints -------------------------------------------------------------------

        // Endpoint → (amount in fen, description). lad2scl and tia-context are priced per file.
        private static readonly Dictionary<string, KeyValuePair<int, string>> Quotes =
            new Dictionary<string, KeyValuePair<int, string>>
            {
                { "lad2scl", new KeyValuePair<int, string>(500, "LAD 转 SCL") },
                { "txt2scl", new KeyValuePair<int, string>(800, "文本转 SCL") },
                { "txt2lad", new KeyValuePair<int, string>(800, "文本转梯形图") },
                { "reverse-docs", new KeyValuePair<int, string>(300, "逆向生成程序块文档") },
                { "block-sim", new KeyValuePair<int, string>(600, "程序块仿真") },
                { "tia-context", new KeyValuePair<int, string>(10, "创建知识图谱") },
                { "view", new KeyValuePair<int, string>(100, "在线查看程序块") },
            };

        private void Submit(HttpListenerContext ctx, string kind)
        {
            Dictionary<string, object> body = ReadJson(ctx);
            List<KeyValuePair<string, string>> entries = body.ContainsKey("zip")
                ? ReadZip(Str(body, "zip")) : null;

            string orderId = ctx.Request.Headers[PaymentHeader];
            bool paid;
            lock (_gate)
            {
                Order order;
                paid = !string.IsNullOrEmpty(orderId) && _orders.TryGetValue(orderId, out order) && order.Paid;
            }
            if (!paid)
            {
                SendJson(ctx, 402, Quote(kind, body, entries));
                return;
            }

            if (kind == "view")
            {
                string viewId = NewId();
                lock (_gate) _views[viewId] = Str(body, "xml") ?? "";
                SendJson(ctx, 201, new Dictionary<string, object> { { "url", BaseUrl + "/view/" + viewId } });
                return;
            }
            if (kind == "lad2scl")
            {
                var jobs = entries.Select(e => Job.Create(Path.GetFileNameWithoutExtension(e.Key), "scl",
                    _ => Converter.Lad2Scl(e.Value))).ToList();
                string batchId = NewId();
                lock (_gate)
                {
                    foreach (Job job in jobs) _jobs[job.Id] = job;
                    _batches[batchId] = jobs;
                }
                SendJson(ctx, 200, new Dictionary<string, object>
                {
                    { "batchId", batchId },
                    { "jobIds", jobs.Select(j => j.Id).ToArray() },
                    { "count", jobs.Count },
                });
                return;
            }

            string text = Str(body, "text") ?? "", xml = Str(body, "xml") ?? "", lang = Str(body, "lang") ?? "zh-CN";
            string name = Str(body, "blockName");
            if (string.IsNullOrEmpty(name) && kind.StartsWith("txt2")) name = Converter.NameFromText(text);
            Job single;
            switch (kind)
            {
                case "txt2scl":
                    single = Job.Create(name, "scl", _ => Converter.Txt2Scl(text, name));
                    break;
                case "txt2lad":
                    single = Job.Create(name, "simaticml", _ => Converter.Txt2Lad(text, name));
                    break;
                case "tia-context":
                    single = Job.Create(null, "json", id => Converter.TiaContext(id, lang, entries, BaseUrl));
                    break;
                default: // reverse-docs, block-sim
                    single = Job.Create(name, "markdown", _ => Converter.BlockDoc(xml, lang, kind == "block-sim"));
                    break;
            }
            lock (_gate) _jobs[single.Id] = single;
            SendJson(ctx, 200, new Dictionary<string, object> { { "jobId", single.Id } });
        }

        private Dictionary<string, object> Quote(string kind, Dictionary<string, object> body,
                                                 List<KeyValuePair<string, string>> entries)
        {
            KeyValuePair<int, string> price = Quotes[kind];
            int amount = price.Key;
            string description = price.Value;
            if (entries != null)
            {
                amount *= Math.Max(1, entries.Count);
                description += "（" + entries.Count + " 个文件）";
            }
            else if (Str(body, "blockName") != null)
            {
                description += "：" + Str(body, "blockName");
            }
            return new Dictionary<string, object>
            {
                { "required", new Dictionary<string, object> { { "amount", amount }, { "currency", "CNY" } } },
                { "quote", new Dictionary<string, object>
                    {
                        { "description", description },
                        { "createOrder", new Dictionary<string, object> { { "url", BaseUrl + "/api/v1/pay/orders" } } },
                        { "submitHeader", PaymentHeader },
                    }
                },
            };
        }

        // ---- WeChat Pay orders ----------------------------------------------------------------

        private sealed class Order
        {
            public int Amount;
            public bool Paid;
        }

        private void HandleOrders(HttpListenerContext ctx, string[] seg, bool post)
        {
            if (post && seg.Length == 4)
            {
                Dictionary<string, object> body = ReadJson(ctx);
                string orderId = Str(body, "orderId");
                lock (_gate)
                {
                    if (string.IsNullOrEmpty(orderId) || _orders.ContainsKey(orderId))
                        orderId = "wx" + NewId();
                    _orders[orderId] = new Order
                    {
                        Amount = body.ContainsKey("amount") ? Convert.ToInt32(body["amount"]) : 0,
                    };
                }
                // Tells a tester which order waits; it stays unpaid until marked through test-mark-paid.
                Console.WriteLine("order " + orderId + " created, unpaid");
                string codeUrl = "weixin://wxpay/bizpayurl?pr=" + Uri.EscapeDataString(orderId);
                SendJson(ctx, 200, new Dictionary<string, object>
                {
                    { "orderId", orderId },
                    { "codeUrl", codeUrl },
                    { "qrCode", "data:image/png;base64," + Convert.ToBase64String(QrPng(codeUrl)) },
                });
                return;
            }

            Order order;
            lock (_gate) _orders.TryGetValue(seg.Length > 4 ? seg[4] : "", out order);
            if (order == null)
            {
                SendError(ctx, 404, "订单不存在。");
                return;
            }
            bool markPaid = post && seg.Length == 6 && seg[5] == "test-mark-paid";
            if (!markPaid && (post || seg.Length != 5))
            {
                SendError(ctx, 404, "未找到。");
                return;
            }
            bool paid;
            lock (_gate)
            {
                // test-mark-paid is for tests only: the one way an order becomes paid.
                if (markPaid) order.Paid = true;
                paid = order.Paid;
            }
            SendJson(ctx, 200, new Dictionary<string, object>
            {
                { "orderId", seg[4] }, { "status", paid ? "paid" : "unpaid" }, { "amount", order.Amount },
            });
        }

        private static byte[] QrPng(string text)
        {
            using (var generator = new QRCodeGenerator())
            using (QRCodeData data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M))
            using (var png = new PngByteQRCode(data))
                return png.GetGraphic(8);
        }

        // ---- jobs -----------------------------------------------------------------------------

        private void PollJob(HttpListenerContext ctx, string id)
        {
            Dictionary<string, object> reply;
            lock (_gate)
            {
                Job job;
                if (!_jobs.TryGetValue(id, out job))
                {
                    SendError(ctx, 404, "任务不存在。");
                    return;
                }
                reply = new Dictionary<string, object> { { "state", job.State } };
                if (job.State == "done")
                {
                    reply["result"] = job.Result;
                    reply["format"] = job.Format;
                }
                else if (job.State == "failed")
                {
                    reply["result"] = job.Error;
                    reply["error"] = job.Error;
                }
                job.Advance();
            }
            SendJson(ctx, 200, reply);
        }

        private void PollBatch(HttpListenerContext ctx, string id)
        {
            Dictionary<string, object> reply;
            lock (_gate)
            {
                List<Job> jobs;
                if (!_batches.TryGetValue(id, out jobs))
                {
                    SendError(ctx, 404, "批次不存在。");
                    return;
                }
                var states = jobs.Select(j => j.State).ToList();
                Func<string, int> count = s => states.Count(x => x == s);
                int failed = count("failed");
                reply = new Dictionary<string, object>
                {
                    { "state", count("pending") + count("running") > 0 ? "running"
                               : failed == jobs.Count && failed > 0 ? "failed" : "done" },
                    { "counts", new Dictionary<string, object>
                        {
                            { "total", jobs.Count }, { "pending", count("pending") }, { "running", count("running") },
                            { "done", count("done") }, { "failed", failed },
                        }
                    },
                    { "jobs", jobs.Select(j => new Dictionary<string, object>
                        {
                            { "jobId", j.Id }, { "blockName", j.BlockName }, { "state", j.State },
                            { "format", j.State == "done" ? j.Format : null },
                            { "error", j.State == "failed" ? j.Error : null },
                        }).ToArray()
                    },
                };
                foreach (Job job in jobs) job.Advance();
            }
            SendJson(ctx, 200, reply);
        }

        // ---- viewer and update check ----------------------------------------------------------

        private void ServeView(HttpListenerContext ctx, string id)
        {
            string xml;
            lock (_gate) _views.TryGetValue(id, out xml);
            if (xml == null)
            {
                SendError(ctx, 404, "查看链接不存在。");
                return;
            }
            Send(ctx, 200, "application/xml; charset=utf-8", xml);
        }

        private Dictionary<string, object> LatestRelease(string tiaLine)
        {
            var table = (Dictionary<string, object>)NewSerializer().DeserializeObject(
                File.ReadAllText(_releasesPath, Encoding.UTF8));
            Dictionary<string, object> best = null;
            Version bestVersion = null;
            foreach (var line in table.Where(l => string.Equals(l.Key, tiaLine.Trim(), StringComparison.OrdinalIgnoreCase)))
                foreach (var release in ((object[])line.Value).OfType<Dictionary<string, object>>())
                {
                    Version v;
                    if (Version.TryParse(Str(release, "version") ?? "", out v) && (bestVersion == null || v > bestVersion))
                    {
                        best = release;
                        bestVersion = v;
                    }
                }
            return new Dictionary<string, object>
            {
                { "latestVersion", best == null ? null : Str(best, "version") },
                { "downloadUrl", best == null ? null : Str(best, "downloadUrl") },
                { "notes", best == null ? null : Str(best, "notes") },
            };
        }

        // ---- helpers --------------------------------------------------------------------------

        private static string NewId()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 16);
        }

        private static List<KeyValuePair<string, string>> ReadZip(string base64)
        {
            var entries = new List<KeyValuePair<string, string>>();
            using (var archive = new ZipArchive(new MemoryStream(Convert.FromBase64String(base64 ?? "")), ZipArchiveMode.Read))
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    if (entry.FullName.EndsWith("/")) continue; // folder entry
                    using (var reader = new StreamReader(entry.Open(), Encoding.UTF8))
                        entries.Add(new KeyValuePair<string, string>(entry.FullName, reader.ReadToEnd()));
                }
            return entries;
        }

        private static JavaScriptSerializer NewSerializer()
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }

        private static Dictionary<string, object> ReadJson(HttpListenerContext ctx)
        {
            using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
            {
                string text = reader.ReadToEnd();
                return text.Trim().Length == 0
                    ? new Dictionary<string, object>()
                    : (Dictionary<string, object>)NewSerializer().DeserializeObject(text);
            }
        }

        private static string Str(Dictionary<string, object> d, string key)
        {
            object value;
            return d.TryGetValue(key, out value) ? value as string : null;
        }

        private static void SendError(HttpListenerContext ctx, int status, string message)
        {
            SendJson(ctx, status, new Dictionary<string, object> { { "error", message } });
        }

        private static void SendJson(HttpListenerContext ctx, int status, object value)
        {
            Send(ctx, status, "application/json; charset=utf-8", NewSerializer().Serialize(value));
        }

        private static void Send(HttpListenerContext ctx, int status, string contentType, string text)
        {
            byte[] bytes = new UTF8Encoding(false).GetBytes(text);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }
}
