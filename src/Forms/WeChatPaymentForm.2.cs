using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Net.Http;
using System.Windows.Forms;
using MigratorAddIn.Util;

namespace MigratorAddIn.Forms
{
    /// <summary>
    /// 微信扫码支付窗口：展示 base64 二维码，并轮询订单状态。
    /// 窗口一直处于打开状态，直到订单变为 paid 或 5 分钟后超时。
    /// </summary>
    public class WeChatPaymentForm : Form
    {
        private const int PollIntervalMs = 2000;  // 每 2 秒检查一次支付状态
        private static readonly TimeSpan s_PaymentTimeout = TimeSpan.FromMinutes(5);  // 最长等待 5 分钟

        private readonly string _qrCodeDataUrl;
        private readonly string _codeUrl;
        private readonly string _pollUrl;
        private System.Windows.Forms.Timer _pollTimer;
        private Stopwatch _pollWatch;

        private System.Windows.Forms.Label _titleLabel;
        private System.Windows.Forms.PictureBox _qrCodeBox;
        private System.Windows.Forms.Label _urlLabel;
        private System.Windows.Forms.Label _amountLabel;
        private System.Windows.Forms.Button _closeButton;

        /// <summary>订单被轮询判定为已支付（paid）时置为 true；
        /// 用户点「关闭」或超时关闭为 false。</summary>
        public bool Paid { get; private set; }

        private System.ComponentModel.IContainer components = null;

        /// <summary>仅供 WinForms 设计器使用。</summary>
        public WeChatPaymentForm()
        {
            InitializeComponent();
            _qrCodeDataUrl = "";
            _codeUrl = "";
            _pollUrl = "";
        }

        /// <summary>
        /// 旧构造函数。不带 poll URL —— 仅展示二维码，不轮询。
        /// </summary>
        public WeChatPaymentForm(string qrCodeDataUrl, string codeUrl)
            : this(qrCodeDataUrl, codeUrl, null, 0)
        {
        }

        /// <summary>
        /// 新构造函数。提供 poll URL 时定时读取订单状态，直到支付或超时。
        /// </summary>
        public WeChatPaymentForm(string qrCodeDataUrl, string codeUrl, string pollUrl, int amountFen)
        {
            InitializeComponent();
            _qrCodeDataUrl = qrCodeDataUrl ?? "";
            _codeUrl = codeUrl ?? "";
            _pollUrl = pollUrl ?? "";
            if (amountFen > 0)
            {
                _amountLabel.Text = "金额：¥" + (amountFen / 100M).ToString("0.00", CultureInfo.InvariantCulture);
            }
            ShowQrCode();
            if (!string.IsNullOrEmpty(_pollUrl))
            {
                _pollWatch = Stopwatch.StartNew();
                _pollTimer = new System.Windows.Forms.Timer();
                _pollTimer.Interval = PollIntervalMs;
                _pollTimer.Tick += OnPollTick;
                _pollTimer.Start();
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (_pollTimer != null)
            {
                _pollTimer.Stop();
                _pollTimer.Dispose();
                _pollTimer = null;
            }
            base.OnFormClosing(e);
        }

        /// <summary>将 base64 二维码解码为图片，并设置 PictureBox + URL 标签。</summary>
        private void ShowQrCode()
        {
            try
            {
                if (string.IsNullOrEmpty(_qrCodeDataUrl))
                {
                    _urlLabel.Text = "未提供二维码。";
                    return;
                }

                // 去掉 "data:image/png;base64," 前缀
                var base64 = _qrCodeDataUrl;
                if (base64.StartsWith("data:image/png;base64,", StringComparison.OrdinalIgnoreCase))
                    base64 = base64.Substring("data:image/png;base64,".Length);

                var bytes = Convert.FromBase64String(base64);
                using (var stream = new System.IO.MemoryStream(bytes))
                using (var image = Image.FromStream(stream))
                {
                    var bitmap = new Bitmap(image);
                    _qrCodeBox.Image?.Dispose();
                    _qrCodeBox.Image = bitmap;
                }
                _urlLabel.Text = _codeUrl;
            }
            catch (Exception ex)
            {
                // 二维码图片加载失败——仍展示 URL 让支付流程可恢复
                _urlLabel.Text = _codeUrl;
                _titleLabel.Text = "二维码图片加载失败：" + ex.Message;
            }
        }

        /// <summary>每隔 PollIntervalMs 通过 HTTP 读取一次状态文件。</summary>
        private void OnPollTick(object sender, EventArgs e)
        {
            if (_pollWatch.Elapsed > s_PaymentTimeout)
            {
                _pollTimer.Stop();
                _titleLabel.Text = "支付超时";
                Close();
            }
            else
            {
                string status;
                try
                {
                    // 直接 GET 状态文件 URL
                    using (var client = new System.Net.Http.HttpClient())
                    using (var response = client.GetAsync(_pollUrl).Result)
                    {
                        var body = response.Content.ReadAsStringAsync().Result;
                        if (!response.IsSuccessStatusCode)
                            throw new InvalidOperationException("轮询失败（HTTP " + (int)response.StatusCode + "）：" + body);
                        var obj = Json.Parse(body);
                        if (!obj.ContainsKey("status"))
                            throw new InvalidOperationException("轮询响应缺少 'status'。");
                        status = (string)obj["status"];
                    }
                }
                catch (Exception ex)
                {
                    // 网络抖动会触发这条分支——继续轮询直到超时，让瞬时错误自然恢复
                    _urlLabel.Text = "状态检查失败：" + ex.Message + "（重试中）";
                    return;
                }

                if (string.Equals(status, "paid", StringComparison.OrdinalIgnoreCase))
                {
                    Paid = true;
                    _pollTimer.Stop();
                    _titleLabel.Text = "支付成功，正在开始迁移...";
                    _closeButton.Text = "继续";
                    Close();
                }
                else
                {
                    _urlLabel.Text = "等待支付...";
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null) { components.Dispose(); }
                if (_qrCodeBox?.Image != null) { _qrCodeBox.Image.Dispose(); }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            _titleLabel = new System.Windows.Forms.Label();
            _qrCodeBox = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(_qrCodeBox)).BeginInit();
            _urlLabel = new System.Windows.Forms.Label();
            _amountLabel = new System.Windows.Forms.Label();
            _closeButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            //
            // _titleLabel
            //
            _titleLabel.Dock = System.Windows.Forms.DockStyle.Top;
            _titleLabel.Font = new System.Drawing.Font("Microsoft YaHei", 14F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            _titleLabel.Location = new System.Drawing.Point(0, 0);
            _titleLabel.Name = "_titleLabel";
            _titleLabel.Size = new System.Drawing.Size(400, 50);
            _titleLabel.TabIndex = 0;
            _titleLabel.Text = "请扫描二维码支付";
            _titleLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            //
            // _qrCodeBox
            //
            _qrCodeBox.BackColor = System.Drawing.Color.White;
            _qrCodeBox.Dock = System.Windows.Forms.DockStyle.Fill;
            _qrCodeBox.Location = new System.Drawing.Point(0, 50);
            _qrCodeBox.Name = "_qrCodeBox";
            _qrCodeBox.Size = new System.Drawing.Size(400, 390);
            _qrCodeBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            _qrCodeBox.TabIndex = 1;
            //
            // _urlLabel
            //
            _urlLabel.Dock = System.Windows.Forms.DockStyle.Bottom;
            _urlLabel.Font = new System.Drawing.Font("Consolas", 8F);
            _urlLabel.ForeColor = System.Drawing.Color.Gray;
            _urlLabel.Location = new System.Drawing.Point(0, 440);
            _urlLabel.Name = "_urlLabel";
            _urlLabel.Size = new System.Drawing.Size(400, 30);
            _urlLabel.TabIndex = 2;
            _urlLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            //
            // _amountLabel
            //
            _amountLabel.Dock = System.Windows.Forms.DockStyle.Bottom;
            _amountLabel.Font = new System.Drawing.Font("Microsoft YaHei", 12F);
            _amountLabel.Location = new System.Drawing.Point(0, 470);
            _amountLabel.Name = "_amountLabel";
            _amountLabel.Size = new System.Drawing.Size(400, 40);
            _amountLabel.TabIndex = 3;
            _amountLabel.Text = "金额：¥0.01";
            _amountLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            //
            // _closeButton
            //
            _closeButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            _closeButton.Dock = System.Windows.Forms.DockStyle.Bottom;
            _closeButton.Location = new System.Drawing.Point(0, 510);
            _closeButton.Name = "_closeButton";
            _closeButton.Size = new System.Drawing.Size(400, 40);
            _closeButton.TabIndex = 4;
            _closeButton.Text = "关闭";
            _closeButton.UseVisualStyleBackColor = true;
            //
            // WeChatPaymentForm
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(_qrCodeBox);
            this.Controls.Add(_titleLabel);
            this.Controls.Add(_urlLabel);
            this.Controls.Add(_amountLabel);
            this.Controls.Add(_closeButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "WeChatPaymentForm";
            this.Size = new System.Drawing.Size(400, 550);
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "微信支付";
            this.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(_qrCodeBox)).EndInit();
        }

        #endregion
    }
}
