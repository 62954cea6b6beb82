/*
 * Holds the exact string values exchanged with the Svea APIs for payment types, permitted actions,
 * preset field types and task status. Actions come at three levels: per order row, per delivery
 * and per whole order.
 */
namespace MelveVo.Plugin.Payments.SveaCheckout.Services
{
    /// <summary>
    /// These are plain strings, so comparing with == or string.Equals is case-sensitive by default.
    /// </summary>
    public static class SveaAdminPaymentType
    {
        public const string Invoice = "Invoice";
        public const string PaymentPlan = "PaymentPlan";
        public const string AccountCredit = "AccountCredit";
        public const string Card = "Card";
        public const string DirectBank = "DirectBank";
        public const string Swish = "Swish";
        public const string Vipps = "Vipps";
        public const string MobilePay = "MobilePay";
        public const string ApplePay = "ApplePay";
        public const string GooglePay = "GooglePay";
        public const string Leasing = "Leasing";
        public const string ZeroSum = "ZeroSum";
    }

    /// <summary>
    /// Actions on a single order row, as opposed to the delivery-level and order-level sets below.
    /// </summary>
    public static class SveaRowAction
    {
        public const string CanDeliverRow = "CanDeliverRow";
        public const string CanCancelRow = "CanCancelRow";
        public const string CanUpdateRow = "CanUpdateRow";
        public const string CanCreditRow = "CanCreditRow";
    }

    /// <summary>
    /// Credit actions on a delivery; the credit calls take a delivery id from an earlier deliver
    /// call, so these apply only after delivery.
    /// </summary>
    public static class SveaDeliveryAction
    {
        public const string CanCreditAmount = "CanCreditAmount";
        public const string CanCreditNewRow = "CanCreditNewRow";
        public const string CanCreditOrderRows = "CanCreditOrderRows";
    }

    /// <summary>
    /// Actions on the whole order, including partial delivery and cancelling an amount instead of
    /// the full order.
    /// </summary>
    public static class SveaOrderAction
    {
        public const string CanDeliverOrder = "CanDeliverOrder";
        public const string CanDeliverPartially = "CanDeliverPartially";
        public const string CanCancelOrder = "CanCancelOrder";
        public const string CanCancelAmount = "CanCancelAmount";
        public const string CanCancelOrderRow = "CanCancelOrderRow";
        public const string CanAddOrderRow = "CanAddOrderRow";
        public const string CanUpdateOrderRow = "CanUpdateOrderRow";
    }

    /// <summary>
    /// Field types for values prefilled into the checkout form.
    /// </summary>
    public static class SveaPresetType
    {
        public const string EmailAddress = "EmailAddress";
        public const string PhoneNumber = "PhoneNumber";
        public const string PostalCode = "PostalCode";
        public const string IsCompany = "IsCompany";
        public const string NationalId = "NationalId";
        public const string CompanyName = "CompanyName";
        public const string FirstName = "FirstName";
        public const string LastName = "LastName";
        public const string City = "City";
        public const string StreetAddress = "StreetAddress";
        public const string CoAddress = "CoAddress";
        public const string PeppolId = "PeppolId";
    }

    /// <summary>
    /// Only the in-progress value is named, so code can tell a running task from any other status.
    /// </summary>
    public static class SveaTaskStatus
    {
        public const string InProgress = "InProgress";
    }
}
