using MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Payments.SveaCheckout.Services
{
    public class SveaCreateOrderResult
    {
        public Order Order { get; set; }
        public bool Created { get; set; }
        /// <summary>
        /// True when creation failed only because a fresh Svea Checkout Order could not
        /// be fetched right now (network timeout, temporary service error). That situation
        /// is worth retrying on the same request, unlike every other failure which is a
        /// permanent condition of the request itself (see
        /// <see cref="SveaCheckoutManager.CreateOrderFromSveaOrderAsync"/>).
        /// </summary>
        public bool Transient { get; set; }
        /// <summary>
        /// Raw admin order returned by the lightweight pending order created from the
        /// client callback payload. The customer return page uses its order number to
        /// load the completed order without refetching /api/orders/{id}.
        /// </summary>
        public SveaAdminOrder AdminOrder { get; set; }
        /// <summary>
        /// True when the Svea order was reversed because the nopCommerce order could not be
        /// persisted even though Svea reported it as paid. Payment cannot be held without a
        /// matching nop order, so this is always a rollback, never a normal outcome; lookup
        /// code checks it before falling back to another order's outcome, and the customer
        /// is told the order could not be completed rather than that payment was received.
        /// </summary>
        public bool SveaOrderReversed { get; set; }
        /// <summary>
        /// The create order mode of the checkout; the controller runs its after-payment checks only for AfterPayment.
        /// </summary>
        public Domain.CreateOrderMode CreateOrderMode { get; set; }
        public IList<string> Warnings { get; set; } = new List<string>();
    }
}
