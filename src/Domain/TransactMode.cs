namespace MelveVo.Plugin.Payments.SveaCheckout.Domain
{
    /// <summary>
    /// Determines how an order is finalized after successful payment.
    /// </summary>
    public enum TransactMode
    {
        /// <summary>
        /// Payment is authorized but not captured.
        /// Order remains pending until manually captured.
        /// </summary>
        Authorize = 0,

        /// <summary>
        /// Payment is both authorized and captured immediately.
        /// </summary>
        AuthorizeAndCapture = 2
    }
}
