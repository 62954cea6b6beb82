namespace MelveVo.Plugin.Payments.SveaCheckout.Controllers;

/// <summary>
/// Locale resource keys of the controller's messages.
/// </summary>
public static class ResourceKeys
{
    public static class PaymentFlow
    {
        public const string Compensated = "Plugins.MelveVo.SveaCheckout.PaymentFlow.Compensated";
        public const string DifferentCustomer = "Plugins.MelveVo.SveaCheckout.PaymentFlow.DifferentCustomer";
    }
}
