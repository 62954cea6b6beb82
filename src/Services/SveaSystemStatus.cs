namespace MelveVo.Plugin.Payments.SveaCheckout.Services
{
    /// <summary>
    /// Overall processing state the WebPay API returns in the response body's
    /// <c>Status</c> field (separate from the HTTP status code). See the
    /// WebPay API documentation's "Status Codes in the Response Body" for
    /// the full meaning of each value.
    /// </summary>
    public static class SveaSystemStatus
    {
        public const string Pending = "PENDING";
        public const string Success = "SUCCESS";
        public const string Failed = "FAILED";
        public const string Error = "ERROR";
        public const string Cancelled = "CANCELLED";
        public const string Annulled = "ANNULLED";
        /// <summary>Payment authorized and waiting for capture or cancellation.</summary>
        public const string Authorized = "AUTHORIZED";
        public const string Confirmed = "CONFIRMED";
        public const string CaptPending = "CAPTPENDING";
        public const string CaptFailed = "CAPTFAILED";
        public const string CustomerChanged = "CUSTOMERCHANGED";

        public static bool Is(string status, string expected) =>
            string.Equals(status?.Trim() ?? "", expected, StringComparison.OrdinalIgnoreCase);
    }
}
