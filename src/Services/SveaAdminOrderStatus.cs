namespace MelveVo.Plugin.Payments.SveaCheckout.Services
{
    /// <summary>
    /// Value of the <c>Status</c> response field on the admin order (<c>/api/v2/orders/{id}/</c>) --
    /// the order's administrative state, Identifier.000028 in the WebPay API v2 (distinct from
    /// Identifier.000026, see <see cref="SveaCheckoutStatus"/>): <c>Open</c>, <c>Delivered</c>,
    /// <c>Cancelled</c>, <c>Failed</c>, <c>Processing</c>, <c>Expired</c>. See the Order resource
    /// definition: <see href="https://docs.svea.com/webpay/api/resource-definitions/order/"/>
    /// </summary>
    public static class SveaAdminOrderStatus
    {
        public const string Open = "Open";
        public const string Delivered = "Delivered";
        public const string Cancelled = "Cancelled";
        public const string Failed = "Failed";
        public const string Processing = "Processing";
        public const string Expired = "Expired";
        /// <summary>Part of the order is delivered; the order is not closed yet.</summary>
        public const string PartiallyDelivered = "PartiallyDelivered";

        /// <summary>An order in any of these states is finished -- it can never become active again.</summary>
        public static bool IsClosed(string status) =>
            Is(status, Delivered) || Is(status, Cancelled) || Is(status, Failed) || Is(status, Expired);

        public static bool Is(string status, string expected) =>
            string.Equals(status?.Trim() ?? "", expected, StringComparison.OrdinalIgnoreCase);
    }
}
