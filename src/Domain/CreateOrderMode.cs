namespace MelveVo.Plugin.Payments.SveaCheckout.Domain
{
    /// <summary>
    /// Determines when a Svea Checkout order is created in the Payment Iframe flow.
    /// This option only applies to the Payment Iframe integration.
    /// </summary>
    public enum CreateOrderMode
    {
        /// <summary>
        /// Create the Svea Checkout order immediately before the customer is redirected to Svea Checkout.
        /// </summary>
        BeforePayment = 0,

        /// <summary>
        /// Create the Svea Checkout order after the payment has been completed.
        /// Hosted Checkout only supports this mode.
        /// </summary>
        AfterPayment = 2
    }
}
