using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using CloudServer;
using MigratorAddIn.Model;
using MigratorAddIn.Services;
using MigratorAddIn.Util;
using Xunit;

namespace MigratorAddIn.Tests
{
    /// <summary>
    /// The add-in's own cloud clients against the cloud stand-in, started in-process on a free
    /// loopback port with a release table written by the test.
    /// </summary>
    public class CloudServerTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "cloudtests_" + Guid.NewGuid().ToString("N"));
        private readonly CloudStandIn _cloud;
        private readonly HttpClient _http = new HttpClient();

        public CloudServerTests()
        {
            Directory.CreateDirectory(_dir);
            string releases = Path.Combine(_dir, "releases.json");
            // Three v21 releases are listed in the order 1.0.0, 1.2.0, 1.1.5.
            // AddInUpdateApiReportsNewestReleaseOfLine expects 1.2.0, which is neither the first
            // nor the last entry, so the highest version must be picked.
            File.WriteAllText(releases,
                "{\"v21\":[{\"version\":\"1.0.0\",\"downloadUrl\":\"https://dl.test/1.0.0\",\"notes\":\"旧版\"}," +
                "{\"version\":\"1.2.0\",\"downloadUrl\":\"https://dl.test/1.2.0\",\"notes\":\"新增批量转换\"}," +
                "{\"version\":\"1.1.5\",\"downloadUrl\":\"https://dl.test/1.1.5\",\"notes\":\"修复\"}]}");
            _cloud = new CloudStandIn(TestHost.FreePort(), releases);
            _cloud.Start();
        }

        public void Dispose()
        {
            _http.Dispose();
            _cloud.Dispose();
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void UnpaidOrderIsRefused()
        {
            using (var api = new ConversionApi(_cloud.BaseUrl, "/api/v1/txt2scl", "文本转SCL"))
            {
                var payload = new Dictionary<string, object> { ["text"] = "启动电机", ["blockName"] = "MotorCtl" };
                PaymentQuote quote = api.RequestQuote(payload);
                // The order is created but never paid, so the submit must fail with 402 in its
                // message and the order must still read unpaid afterwards.
                string orderId = CreateOrder(quote, false);
                var ex = Assert.Throws<InvalidOperationException>(() => api.Submit(payload, orderId, quote.SubmitHeader));
                Assert.Contains("402", ex.Message);
                Assert.Equal("unpaid", Json.Parse(_http.GetStringAsync(quote.CreateOrderUrl + "/" + orderId).Result)["status"]);
            }
        }

        [Fact]
        public void ConversionApiRunsPaidJobsToDone()
        {
            string motor = BlockXml("FB", "Motor", 3);
            string calc = BlockXml("FC", "Calc", 4);
            var payload = new Dictionary<string, object>
            {
                ["zip"] = ZipBuilder.BuildBase64(new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("Motor", motor),
                    new KeyValuePair<string, string>("Calc", calc),
                }),
                ["format"] = "scl",
            };
            using (var api = new ConversionApi(_cloud.BaseUrl, "/api/v1/lad2scl", "LAD转SCL"))
            {
                BatchSubmission submission;
                PaymentQuote quote;
                // Without an order the first try only yields a quote: it returns false, and the
                // price comes back in fen with currency CNY.
                Assert.False(api.TrySubmitBatch(payload, out submission, out quote));
                Assert.True(quote.AmountFen > 0);
                Assert.Equal("CNY", quote.Currency);
                string orderId = CreateOrder(quote, true);

                submission = api.SubmitBatch(payload, orderId, quote.SubmitHeader);
                Assert.Equal(2, submission.Count);
                BatchStatus batch = null;
                // Polls at most five times and stops as soon as the batch reports Done. The job
                // list keeps the zip's order, so Motor comes first and JobIds[1] is Calc.
                for (int i = 0; i < 5 && (batch == null || batch.State != JobState.Done); i++)
                    batch = api.GetBatchState(submission.BatchId);
                Assert.Equal(JobState.Done, batch.State);
                Assert.Equal(2, batch.Done);
                Assert.Equal("Motor", batch.Jobs[0].BlockName);

                string result, format;
                Assert.Equal(JobState.Done, api.GetState(submission.JobIds[1], out result, out format));
                Assert.Equal("scl", format);
                Assert.Contains("FUNCTION \"Calc_SCL\" : Void", result);
            }
            using (var api = new ConversionApi(_cloud.BaseUrl, "/api/v1/reverse-docs", "逆向生成程序块文档"))
            {
                var docPayload = new Dictionary<string, object> { ["xml"] = motor, ["blockName"] = "Motor", ["lang"] = "zh-CN" };
                PaymentQuote quote = api.RequestQuote(docPayload);
                string jobId = api.Submit(docPayload, CreateOrder(quote, true), quote.SubmitHeader);
                string result = null, format;
                var states = new List<JobState>();
                // Three polls must walk the job through Pending, Running and Done, one state per
                // poll. The document must then carry block number 3, taken from the Motor XML.
                for (int i = 0; i < 3; i++)
                    states.Add(api.GetState(jobId, out result, out format));
                Assert.Equal(new List<JobState> { JobState.Pending, JobState.Running, JobState.Done }, states);
                Assert.Contains("# Motor 技术文档", result);
                Assert.Contains("| 编号 | 3 |", result);
            }
        }

        [Fact]
        public void BlockViewerApiServesUploadedXmlAfterPayment()
        {
            string xml = BlockXml("OB", "Main", 1);
            using (var api = new BlockViewerApi(_cloud.BaseUrl))
            {
                string url;
                PaymentQuote quote;
                // As with the batch, the first upload only returns a quote. After payment, the URL
                // under /view/ must serve exactly the uploaded XML.
                Assert.False(api.TryUpload(xml, out url, out quote));
                url = api.Upload(xml, CreateOrder(quote, true), quote.SubmitHeader);
                Assert.StartsWith(_cloud.BaseUrl + "/view/", url);
                Assert.Equal(xml, _http.GetStringAsync(url).Result);
            }
        }

        [Fact]
        public void AddInUpdateApiReportsNewestReleaseOfLine()
        {
            using (var api = new AddInUpdateApi(_cloud.BaseUrl))
            {
                // The line is asked for as V21 while the table key is v21, so the lookup must not
                // depend on case. A line with no releases, V19, gives null.
                UpdateInfo info = api.CheckForUpdate("V21");
                Assert.Equal("1.2.0", info.LatestVersion);
                Assert.Equal("https://dl.test/1.2.0", info.DownloadUrl);
                Assert.True(info.IsNewerThan(new Version(1, 0, 0)));
                Assert.Null(api.CheckForUpdate("V19"));
            }
        }

        /// <summary>Creates an order at the quote's order URL, paying it through the test endpoint when asked.</summary>
        private string CreateOrder(PaymentQuote quote, bool pay)
        {
            string body = Json.Stringify(new Dictionary<string, object>
            {
                ["orderId"] = "test" + Guid.NewGuid().ToString("N"),
                ["description"] = quote.Description,
                ["amount"] = quote.AmountFen,
            });
            using (var response = _http.PostAsync(quote.CreateOrderUrl, new StringContent(body, Encoding.UTF8, "application/json")).Result)
            {
                // The orderId from the reply, not the random one sent in the body, is used for
                // paying and is returned. The QR code must come back as a PNG data URL.
                var order = Json.Parse(response.Content.ReadAsStringAsync().Result);
                Assert.StartsWith("data:image/png;base64,", (string)order["qrCode"]);
                string orderId = (string)order["orderId"];
                if (pay)
                    _http.PostAsync(quote.CreateOrderUrl + "/" + orderId + "/test-mark-paid", new StringContent("")).Result.Dispose();
                return orderId;
            }
        }

        private static string BlockXml(string type, string name, int number)
        {
            // Builds a minimal block document in the shape the stub's PlcBlock reads: the element
            // under Document names the kind, and AttributeList holds Name, Number and LAD as the
            // language.
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><Document><SW.Blocks." + type + " ID=\"0\"><AttributeList>" +
                   "<Name>" + name + "</Name><Number>" + number + "</Number><ProgrammingLanguage>LAD</ProgrammingLanguage>" +
                   "</AttributeList></SW.Blocks." + type + "></Document>";
        }
    }
}
