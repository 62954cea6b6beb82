/*
 * View model for the checkout page, carrying the order identifiers, the embedded checkout snippet,
 * links and labels for navigation, and warning messages.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.SveaCheckout.Models
{
    public record CheckoutPageModel : BaseNopModel
    {
        public int OrderId { get; set; }
        public string CustomOrderNumber { get; set; }
        public long SveaOrderId { get; set; }
        public string Snippet { get; set; }
        public string OrderDetailsUrl { get; set; }
        public string BackUrl { get; set; }
        public string BackText { get; set; }
        public IList<string> Warnings { get; set; }

        public CheckoutPageModel()
        {
            // Starts as an empty list, never null, so warnings can be added right away.
            Warnings = new List<string>();
        }
    }
}
