namespace MelveVo.Plugin.Payments.SveaCheckout;

/// <summary>
/// The plug-in's system name, its folder (where its view paths start), its release and the
/// resource keys of the reasons why the payment method cannot be used.
/// </summary>
public static class PluginLog
{
    public static string SystemName => "MelveVo.Plugin.Payments.SveaCheckout";
    public static string Folder => "~/Plugins/" + SystemName;
    public static string ReleaseVersion => "1.0.0";

    // Resource keys
    public static string NoBillingAddress => SveaCheckoutDefaults.LocalizationPrefix + "NoBillingAddress";
    public static string NoRecurringProducts => SveaCheckoutDefaults.LocalizationPrefix + "NoRecurringProducts";
    public static string SveaCredentialsInvalid => SveaCheckoutDefaults.LocalizationPrefix + "SveaCredentialsInvalid";
    public static string UnsupportedCountry => SveaCheckoutDefaults.LocalizationPrefix + "UnsupportedCountry";
    public static string UnsupportedCurrency => SveaCheckoutDefaults.LocalizationPrefix + "UnsupportedCurrency";
}
