/*
 * Shows a payment QR code decoded from a base64 PNG data URL and, when a poll URL is given, polls
 * that URL on a two-second WinForms timer until the server reports "paid", five minutes pass or
 * the dialog closes. The constructor lays out the controls, draws the code and starts the timer
 * and stopwatch. Each tick pauses the timer around an awaited request and restarts it afterwards.
 * OnFormClosing disposes the timer and nulls it, which is why the tick handler reaches it through
 * null checks after its await. Paid is set to true only when the status is "paid".
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Windows.Forms;
using System.Diagnostics;
using System.Globalization;
using MigratorAddIn.Util;

namespace MigratorAddIn.Forms
{
    /// <summary>
    /// Displays a WeChat payment QR code and polls the server for payment status.
    /// Returns <see cref="Paid"/> = true when payment is confirmed.
    /// </summary>
    public class WeChatPaymentForm : Form
    {
        private System.ComponentModel.IContainer components = null;

        private Label _titleLabel;
        private PictureBox _qrCodeBox;
        private Label _urlLabel;
        private Label _amountLabel;
        private Button _closeButton;

        /// <summary>
        /// These three are never null: null arguments become "", and "" means the value was not
        /// provided.
        /// </summary>
        private readonly string _qrCodeDataUrl;
        private readonly string _codeUrl;
        private readonly string _pollUrl;

        /// <summary>
        /// With requests taking no time, the five-minute limit over the two-second interval allows
        /// at most 300 s / 2 s = 150 polls; the timer pauses during each request, so slow responses
        /// mean fewer.
        /// </summary>
        private static readonly TimeSpan s_PaymentTimeout = TimeSpan.FromMinutes(5);
        private const int PollIntervalMs = 2000;

        /// <summary>
        /// Stays null when no poll URL was given and is set back to null when the form closes.
        /// </summary>
        private Timer _pollTimer;
        private Stopwatch _pollWatch;

        /// <summary>True when payment was detected as paid.</summary>
        public bool Paid { get; private set; }

        /// <summary>Initialise without QR code, payment URL or polling.</summary>
        public WeChatPaymentForm()
        {
            InitializeComponent();
            _qrCodeDataUrl = "";
            _codeUrl = "";
            _pollUrl = "";
        }

        /// <summary>Initialise with QR code image and payment URL. No polling.</summary>
        public WeChatPaymentForm(string qrCodeDataUrl, string codeUrl)
            : this(qrCodeDataUrl, codeUrl, null, 0) { }

        /// <summary>Initialise with QR code image, payment URL, poll URL, and amount for status polling.</summary>
        public WeChatPaymentForm(string qrCodeDataUrl, string codeUrl, string pollUrl, int amountFen)
        {
            InitializeComponent();
            _qrCodeDataUrl = qrCodeDataUrl ?? "";
            _codeUrl = codeUrl ?? "";
            _pollUrl = pollUrl ?? "";

            // A zero or negative amount keeps the default label text; for example 1999 fen becomes
            // "19.99", and the invariant culture keeps the dot as the decimal separator.
            if (amountFen > 0)
            {
                _amountLabel.Text = "金额：¥" + ((decimal)amountFen / 100).ToString("0.00", CultureInfo.InvariantCulture);
            }

            // This must run after InitializeComponent because it writes to the labels and the
            // picture box.
            ShowQrCode();

            // Start polling only if poll URL is provided
            if (!string.IsNullOrEmpty(_pollUrl))
            {
                _pollWatch = Stopwatch.StartNew();
                _pollTimer = new Timer() { Interval = PollIntervalMs };
                _pollTimer.Tick += OnPollTick;
                _pollTimer.Start();
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Nulling the field stops a tick handler that is still awaiting its request from
            // restarting the timer in its finally block.
            if (_pollTimer != null)
            {
                _pollTimer.Stop();
                _pollTimer.Dispose();
                _pollTimer = null;
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Decodes the base64 PNG from the QR code data URL and displays it in the PictureBox.
        /// </summary>
        private void ShowQrCode()
        {
            try
            {
                if (string.IsNullOrEmpty(_qrCodeDataUrl))
                {
                    _urlLabel.Text = "未提供二维码。";
                    return;
                }

                // Strip "data:image/png;base64," prefix if present
                string base64Data = _qrCodeDataUrl;
                const string prefix = "data:image/png;base64,";
                // Only a PNG prefix is stripped; any other data URL prefix reaches
                // FromBase64String and fails into the catch below.
                if (base64Data.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    base64Data = base64Data.Substring(prefix.Length);
                }

                byte[] imageBytes = Convert.FromBase64String(base64Data);
                using (var ms = new MemoryStream(imageBytes))
                using (var image = Image.FromStream(ms))
                {
                    // The image is copied into a new Bitmap so the displayed picture does not
                    // depend on the stream and image that the using blocks dispose.
                    var bmp = new Bitmap(image);
                    // Dispose previous image if any
                    _qrCodeBox.Image?.Dispose();
                    _qrCodeBox.Image = bmp;
                }

                _urlLabel.Text = _codeUrl;
            }
            catch (Exception ex)
            {
                // On a decode failure the payment URL is still shown as text, and the exception
                // message replaces the title.
                _urlLabel.Text = _codeUrl;
                _titleLabel.Text = "二维码图片加载失败：" + ex.Message;
            }
        }

        private async void OnPollTick(object sender, EventArgs e)
        {
            // The timeout is checked before any request, so Paid stays false when the dialog
            // closes this way.
            if (_pollWatch.Elapsed > s_PaymentTimeout)
            {
                _pollTimer.Stop();
                _titleLabel.Text = "支付超时";
                Close();
                return;
            }

            string status;
            // The request is awaited, so a slow server does not freeze the dialog. The timer pauses
            // meanwhile and resumes afterwards unless the dialog has closed.
            _pollTimer.Stop();
            try
            {
                using (var http = new HttpClient())
                using (var response = await http.GetAsync(_pollUrl))
                {
                    var json = await response.Content.ReadAsStringAsync();

                    // The body is read before the status check so the error message can include
                    // it.
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new InvalidOperationException(
                            "轮询失败（HTTP " + (int)response.StatusCode + "）：" + json);
                    }

                    var parsed = Json.Parse(json);

                    if (!parsed.ContainsKey("status"))
                    {
                        throw new InvalidOperationException("轮询响应缺少 'status'。");
                    }

                    status = (string)parsed["status"];
                }
            }
            catch (Exception ex)
            {
                // Failures are only reported; the finally block still restarts the timer, so
                // polling goes on until the timeout.
                _urlLabel.Text = "状态检查失败：" + ex.Message + "（重试中）";
                return;
            }
            finally
            {
                _pollTimer?.Start();
            }

            // The match ignores case, and any other status keeps the dialog waiting.
            if (string.Equals(status, "paid", StringComparison.OrdinalIgnoreCase))
            {
                Paid = true;
                _pollTimer?.Stop();
                _titleLabel.Text = "支付成功，正在开始迁移...";
                _closeButton.Text = "继续";
                Close();
            }
            else
            {
                _urlLabel.Text = "等待支付...";
            }
        }

        /// <summary>Clean up resources.</summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
                // Disposes the last bitmap ShowQrCode placed in the picture box.
                if (_qrCodeBox?.Image != null)
                {
                    _qrCodeBox.Image.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>Build the form layout programmatically.</summary>
        private void InitializeComponent()
        {
            this._titleLabel = new System.Windows.Forms.Label();
            this._qrCodeBox = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this._qrCodeBox)).BeginInit();
            this._urlLabel = new System.Windows.Forms.Label();
            this._amountLabel = new System.Windows.Forms.Label();
            this._closeButton = new System.Windows.Forms.Button();
            this.SuspendLayout();

            this._titleLabel.Dock = System.Windows.Forms.DockStyle.Top;
            this._titleLabel.Font = new System.Drawing.Font("Microsoft YaHei", 14F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this._titleLabel.Location = new System.Drawing.Point(0, 0);
            this._titleLabel.Name = "_titleLabel";
            this._titleLabel.Size = new System.Drawing.Size(400, 50);
            this._titleLabel.TabIndex = 0;
            this._titleLabel.Text = "请扫描二维码支付";
            this._titleLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;

            this._qrCodeBox.BackColor = System.Drawing.Color.White;
            this._qrCodeBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this._qrCodeBox.Location = new System.Drawing.Point(0, 50);
            this._qrCodeBox.Name = "_qrCodeBox";
            this._qrCodeBox.Size = new System.Drawing.Size(400, 390);
            this._qrCodeBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this._qrCodeBox.TabIndex = 1;

            this._urlLabel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this._urlLabel.Font = new System.Drawing.Font("Consolas", 8F);
            this._urlLabel.ForeColor = System.Drawing.Color.Gray;
            this._urlLabel.Location = new System.Drawing.Point(0, 440);
            this._urlLabel.Name = "_urlLabel";
            this._urlLabel.Size = new System.Drawing.Size(400, 30);
            this._urlLabel.TabIndex = 2;
            this._urlLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;

            this._amountLabel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this._amountLabel.Font = new System.Drawing.Font("Microsoft YaHei", 12F);
            this._amountLabel.Location = new System.Drawing.Point(0, 470);
            this._amountLabel.Name = "_amountLabel";
            this._amountLabel.Size = new System.Drawing.Size(400, 40);
            this._amountLabel.TabIndex = 3;
            this._amountLabel.Text = "金额：¥0.01";
            this._amountLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;

            this._closeButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this._closeButton.Dock = System.Windows.Forms.DockStyle.Bottom;
            this._closeButton.Location = new System.Drawing.Point(0, 510);
            this._closeButton.Name = "_closeButton";
            this._closeButton.Size = new System.Drawing.Size(400, 40);
            this._closeButton.TabIndex = 4;
            this._closeButton.Text = "关闭";
            this._closeButton.UseVisualStyleBackColor = true;

            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this._qrCodeBox);
            this.Controls.Add(this._titleLabel);
            this.Controls.Add(this._urlLabel);
            this.Controls.Add(this._amountLabel);
            this.Controls.Add(this._closeButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "WeChatPaymentForm";
            this.Size = new System.Drawing.Size(400, 550);
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "微信支付";
            this.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this._qrCodeBox)).EndInit();
        }
    }
}
