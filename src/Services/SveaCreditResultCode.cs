namespace MelveVo.Plugin.Payments.SveaCheckout.Services
{
    /// <summary>
    /// Value of the <c>Status</c> response field on the credit-order endpoint --
    /// Identifier.000181 in the WebPay API v2, indicating the outcome of the credit transaction. See the
    /// credit-order resource definition:
    /// <see href="https://docs.svea.com/webpay/api/resource-definitions/credit-order/"/>
    /// </summary>
    public static class SveaCreditResultCode
    {
        public const string Success = "Success";
        public const string CreditPending = "CreditPending";
        /// <summary>The delivery was already credited with the requested amount.</summary>
        public const string AmountSame = "AmountSame";

        public static bool Is(string code, string expected) =>
            string.Equals(code?.Trim() ?? "", expected, StringComparison.OrdinalIgnoreCase);
    }

}
