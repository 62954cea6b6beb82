/*
 * Fixed English labels and words used to write the order note with the Svea order details. They
 * are nested by class and method name, so each one is reached as
 * DormeFen.SveaCheckout.SaveOrderNoteAsync plus its name.
 */
namespace MelveVo.Plugin.Payments.SveaCheckout;

/// <summary>
/// Labels of the order note with the Svea order details (SveaCheckoutManager.SaveOrderNoteAsync).
/// </summary>
public static class DormeFen
{
    /// <summary>
    /// Nested static classes serve only as a path to the constants. They hold no state.
    /// </summary>
    public static class SveaCheckout
    {
        public static class SaveOrderNoteAsync
        {
            /// <summary>
            /// Labels are plain text, and the note writer supplies any separators or values that
            /// follow them.
            /// </summary>
            public const string checkoutOrderLabel = "Svea Checkout order";
            public const string nopPaymentStatus = "Payment status";
            public const string sveaOrderId = "Svea order id";
            public const string clientReferenceBr = "Client order number";
            public const string statusLabel = "Checkout status";
            public const string cartTotalLabel = "Cart total";
            public const string paymentTypeLabel = "Payment type";
            public const string paymentMethodLabel = "Payment method";
            public const string campaignCodeLabel = "Campaign code";
            public const string sveaCreditingLabel = "Svea will buy the order";
            public const string businessLabel = "Company";
            /// <summary>
            /// Words used for yes/no values in the note.
            /// </summary>
            public const string yesWord = "yes";
            public const string noWord = "no";
            public const string emailLabelBr = "Email";
            public const string countryLabel = "Country";
            public const string localeLabel = "Locale";
            public const string orderStatusLabel = "Order status";
            /// <summary>
            /// Used where a status has no value to show.
            /// </summary>
            public const string unknownStatus = "unknown";
            /// <summary>
            /// Appended after the system status message.
            /// </summary>
            public const string systemStatusMessageSuffix = ".";
            public const string adminPaymentLabel = "Admin payment type";
            public const string creditStatusLabel = "Credit status";
            public const string sveaOrderTotalLabel = "Svea order total";
            public const string cancelledLabel = "Cancelled amount";
            public const string sveaCreditsCustomerLabel = "Svea credits the customer";
            public const string expiresLabel = "Expires";
            public const string allowedActionsLabel = "Allowed actions";
            public const string deliveryLabelBr = "Delivery";
            /// <summary>An order link without a value (a JSON null).</summary>
            public const string nullOrderLink = "null";
            /// <summary>
            /// Label for the link to the order in the Svea admin console.
            /// </summary>
            public const string adminConsoleLink = "Svea admin link";
        }
    }
}
