using System;
using System.Collections.Generic;
using System.Globalization;
using MigratorAddIn.Util;

namespace MigratorAddIn.Model
{
    /// <summary>
    /// 支付报价：未付款提交时服务返回的 402 响应体。解析字段子集：
    /// <c>required.amount</c>（分，必填）、<c>required.currency</c>（可选）、
    /// <c>quote.createOrder.url</c>（必填）、<c>quote.description</c>（可选）以及
    /// <c>quote.submitHeader</c>（缺失时采用 <see cref="DefaultSubmitHeader"/>）。
    /// </summary>
    public sealed class PaymentQuote
    {
        /// <summary>
        /// 报价未给出标头名时使用的默认付款订单标头名。
        /// </summary>
        public const string DefaultSubmitHeader = "X-Payment-Order";

        /// <summary>应付金额（分）。</summary>
        public readonly int AmountFen;
        /// <summary>币种代码（可为 null）。</summary>
        public readonly string Currency;
        /// <summary>报价描述。</summary>
        public readonly string Description;
        /// <summary>创建付款订单的 URL。</summary>
        public readonly string CreateOrderUrl;
        /// <summary>提交付款订单时携带的标头名。</summary>
        public readonly string SubmitHeader;

        /// <summary>
        /// The values are stored as given and not validated.
        /// </summary>
        public PaymentQuote(int amountFen, string currency, string description, string createOrderUrl,
            string submitHeader)
        {
            AmountFen = amountFen;
            Currency = currency;
            Description = description;
            CreateOrderUrl = createOrderUrl;
            SubmitHeader = submitHeader;
        }

        /// <summary>
        /// 解析 402 响应体；必填字段缺失时抛 <see cref="InvalidOperationException"/>。
        /// </summary>
        public static PaymentQuote Parse(string body)
        {
            var root = Json.Parse(body);
            var required = GetObject(root, "required");
            if (required == null || !required.ContainsKey("amount"))
                throw new InvalidOperationException("报价响应缺少 'required.amount'。");
            // Amounts are integers in fen, e.g. 1250 is 12.50; a non-numeric or oversized amount
            // throws from Convert.
            var amount = Convert.ToInt32(required["amount"], CultureInfo.InvariantCulture);

            var quote = GetObject(root, "quote");
            if (quote == null) throw new InvalidOperationException("报价响应缺少 'quote'。");
            var createOrder = GetObject(quote, "createOrder");
            var createUrl = createOrder == null ? null : GetString(createOrder, "url");
            if (string.IsNullOrEmpty(createUrl))
                throw new InvalidOperationException("报价响应缺少 'quote.createOrder.url'。");
            // A missing description becomes an empty string, so callers never see null for it.
            var description = GetString(quote, "description") ?? "";
            // Currency is optional and may be null.
            var currency = GetString(required, "currency");

            // Header name for the payment order; falls back to the default when missing.
            var submitHeader = GetString(quote, "submitHeader");
            return new PaymentQuote(amount, currency, description, createUrl,
                string.IsNullOrEmpty(submitHeader) ? DefaultSubmitHeader : submitHeader);
        }

        /// <summary>字段缺失或不是对象时返回 null。</summary>
        private static Dictionary<string, object> GetObject(Dictionary<string, object> d, string key)
            => d != null && d.ContainsKey(key) && d[key] is Dictionary<string, object> o ? o : null;

        /// <summary>字段缺失或不是字符串时返回 null。</summary>
        private static string GetString(Dictionary<string, object> d, string key)
            => d != null && d.ContainsKey(key) ? d[key] as string : null;
    }
}
