namespace MelveVo.Plugin.Payments.SveaCheckout.Domain
{
    /// <summary>
    /// Represents the known payment state of a Svea Checkout order.
    /// </summary>
    public enum SveaPaymentState
    {
        /// <summary>
        /// Order has been created in Svea Checkout.
        /// </summary>
        Created = 0,

        /// <summary>
        /// Customer cancelled the Svea Checkout payment.
        /// </summary>
        CheckoutCancelled = 1,

        /// <summary>
        /// The Svea order has been completed but is not yet registered in Svea Admin API.
        /// </summary>
        FinalUnregistered = 2,

        /// <summary>
        /// Payment has been authorized in Svea Admin API.
        /// </summary>
        Authorized = 3,

        /// <summary>
        /// Order has been delivered in Svea Admin API.
        /// </summary>
        Delivered = 4,

        /// <summary>
        /// Order has been cancelled in Svea Admin API.
        /// </summary>
        Cancelled = 5,

        /// <summary>
        /// Status could not be determined or is awaiting verification.
        /// </summary>
        Pending = 6,

        /// <summary>
        /// The Svea Checkout order ended neither paid nor cancelled.
        /// </summary>
        Failed = 7
    }
}
