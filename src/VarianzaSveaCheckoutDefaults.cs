namespace MelveVo.Plugin.Payments.SveaCheckout;

public static class VarianzaSveaCheckoutDefaults
{
    /// <summary>Text for a Svea order or delivery that offers no actions.</summary>
    public static string AdminActions => "none";
}
