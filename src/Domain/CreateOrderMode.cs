namespace MelveVo.Plugin.Payments.SveaCheckout.Domain
{
    /// <summary>
    /// Determines when the nopCommerce order is created: before or after the Svea Checkout payment.
    /// </summary>
    public enum CreateOrderMode
    {
        /// <summary>
        /// Create the nopCommerce order before the customer is redirected to Svea Checkout.
        /// </summary>
        BeforePayment = 0,

        /// <summary>
        /// Create the nopCommerce order after the payment has been completed.
        /// </summary>
        AfterPayment = 2
    }
}
