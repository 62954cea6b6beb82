namespace MelveVo.Plugin.Payments.SveaCheckout.Controllers;

public static class PluginDefaults
{
    /// <summary>
    /// Prefix of the controller's log messages.
    /// </summary>
    public const string LogPrefix = "Svea Checkout: ";
}
