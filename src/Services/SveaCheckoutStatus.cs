namespace MelveVo.Plugin.Payments.SveaCheckout.Services
{
    /// <summary>
    /// Value of the top-level <c>Status</c> response field (WebPay API v2, Identifier.000026) -- the
    /// lifecycle state of the whole resource (an order or a credit): <c>Created</c>, <c>Final</c>,
    /// <c>Cancelled</c>. See the Order resource definition:
    /// <see href="https://docs.svea.com/webpay/api/resource-definitions/order/"/>
    /// </summary>
    public static class SveaCheckoutStatus
    {
        public const string Created = "Created";
        public const string Final = "Final";
        public const string Cancelled = "Cancelled";

        public static bool Is(string status, string expected) =>
            string.Equals(status?.Trim() ?? "", expected, StringComparison.OrdinalIgnoreCase);
    }
}
