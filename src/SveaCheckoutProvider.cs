namespace MelveVo.Plugin.Payments.SveaCheckout;

/// <summary>
/// The storefront address of the button that starts a Svea Checkout payment.
/// </summary>
public static class SveaCheckoutProvider
{
    public static string PayButtonUrl => "checkout/svea-checkout-start";
}
