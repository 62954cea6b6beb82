using MelveVo.Plugin.Payments.SveaCheckout.Services;

namespace MelveVo.Plugin.Payments.SveaCheckout.PublicInfo
{
    /// <summary>
    /// Admin order status values, as the payment flow names them.
    /// </summary>
    public static class SveaOrderStatusCode
    {
        /// <summary>The order is delivered: the payment is confirmed.</summary>
        public const string PaymentConfirmed = SveaAdminOrderStatus.Delivered;
    }
}
