/*
 * Turns the JSON body of a 402 response into an immutable quote: amount in fen, currency,
 * description, the order-creation URL and the header that carries the order id. Parse throws
 * InvalidOperationException when required.amount, quote or quote.createOrder.url is missing.
 * Currency may remain null, the description defaults to empty, and the header defaults to
 * X-Payment-Order.
 */
using System;
using System.Collections.Generic;
using MigratorAddIn.Util;

namespace MigratorAddIn.Model
{
    /// <summary>
    /// 转换接口返回 <c>402 Payment Required</c> 时的报价。
    /// </summary>
    public sealed class PaymentQuote
    {
        /// <summary>服务端未指定时，订单标识所用的默认请求头。</summary>
        public const string DefaultSubmitHeader = "X-Payment-Order";

        /// <summary>金额（人民币分）。</summary>
        public readonly int AmountFen;
        /// <summary>
        /// Not validated; it is null when the field is absent or is not a string.
        /// </summary>
        public readonly string Currency;
        /// <summary>买方看到的商品描述。</summary>
        public readonly string Description;
        /// <summary>创建订单请求的 URL（<c>quote.createOrder.url</c>）。</summary>
        public readonly string CreateOrderUrl;
        /// <summary>订单标识应放入的请求头。</summary>
        public readonly string SubmitHeader;

        public PaymentQuote(int amountFen, string currency, string description, string createOrderUrl, string submitHeader)
        {
            AmountFen = amountFen;
            Currency = currency;
            Description = description;
            CreateOrderUrl = createOrderUrl;
            SubmitHeader = submitHeader;
        }

        /// <summary>
        /// 解析 402 响应体。需要以下结构：
        /// <code>
        /// { "required": { "amount": 500000, "currency": "cny" },
        ///   "quote": { "description": "...",
        ///              "createOrder": { "url": "..." },
        ///              "submitHeader": "X-Payment-Order" } }
        /// </code>
        /// </summary>
        public static PaymentQuote Parse(string body)
        {
            // Any exception raised by Json.Parse reaches the caller unchanged, because it is not
            // caught here.
            var root = Json.Parse(body);

            var required = GetObject(root, "required");
            if (required == null || !required.ContainsKey("amount"))
            {
                throw new InvalidOperationException("报价响应缺少 'required.amount'。");
            }
            // Convert.ToInt32 accepts numbers or numeric strings. A fractional value is rounded, a
            // value outside int range throws OverflowException, and a JSON null gives 0. Example:
            // 500000 fen is 5000 yuan.
            int amountFen = Convert.ToInt32(required["amount"], System.Globalization.CultureInfo.InvariantCulture);

            var quote = GetObject(root, "quote");
            if (quote == null)
            {
                throw new InvalidOperationException("报价响应缺少 'quote'。");
            }

            var createOrder = GetObject(quote, "createOrder");
            // A url field that is present but not a string reads as null and fails the check
            // below.
            string createOrderUrl = createOrder == null ? null : GetString(createOrder, "url");
            if (string.IsNullOrEmpty(createOrderUrl))
            {
                throw new InvalidOperationException("报价响应缺少 'quote.createOrder.url'。");
            }

            string description = GetString(quote, "description") ?? "";
            string currency = GetString(required, "currency");
            string submitHeader = GetString(quote, "submitHeader");

            // A missing or empty submitHeader falls back to DefaultSubmitHeader.
            return new PaymentQuote(amountFen,
                                    currency,
                                    description,
                                    createOrderUrl,
                                    string.IsNullOrEmpty(submitHeader) ? DefaultSubmitHeader : submitHeader);
        }

        private static Dictionary<string, object> GetObject(Dictionary<string, object> obj, string key)
        {
            // Returns null for a null object, a missing key or a value that is not an object, so a
            // field of the wrong type looks the same as a missing one.
            return obj != null && obj.ContainsKey(key) ? obj[key] as Dictionary<string, object> : null;
        }

        private static string GetString(Dictionary<string, object> obj, string key)
        {
            return obj != null && obj.ContainsKey(key) ? obj[key] as string : null;
        }
    }
}
