/*
 * Holds the plugin's configuration values; implementing nopCommerce's ISettings lets its public
 * properties be stored and loaded as store settings.
 */
using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using Nop.Core.Configuration;

namespace MelveVo.Plugin.Payments.SveaCheckout;

public class SveaCheckoutSettings : ISettings
{
    /// <summary>
    /// Defaults to false, so the sandbox is used only when explicitly enabled.
    /// </summary>
    public bool UseSandbox { get; set; } = false;
    /// <summary>
    /// Like the other string properties marked null!, this starts as null until a value is assigned
    /// or loaded, despite its non-nullable type.
    /// </summary>
    public string MerchantId { get; set; } = null!;
    public string CheckoutSecret { get; set; } = null!;

    public string CountryCode { get; set; } = null!;
    public string Currency { get; set; } = null!;
    public bool UseBillingCountry { get; set; } = false;
    public string AllowedCountryCodes { get; set; } = null!;
    public CreateOrderMode CreateOrderMode { get; set; }
    public bool RefundWhenOrderFails { get; set; } = false;
    public TransactMode TransactMode { get; set; }
    public bool RequireElectronicIdAuthentication { get; set; } = false;
    public bool SendPresetValues { get; set; } = false;
    public bool PresetValuesReadOnly { get; set; } = false;
    public string PartnerKey { get; set; } = null!;
    public string TermsUrl { get; set; } = null!;
    public bool SkipPaymentInfo { get; set; } = false;
    public bool ShowCheckoutOnPaymentInfo { get; set; } = false;
    public string RedirectionTip { get; set; } = null!;

    /// <summary>
    /// Defaults to zero; how it is applied together with AdditionalFeePercentage is decided by the
    /// code that reads these settings.
    /// </summary>
    public decimal AdditionalFee { get; set; } = 0;
    public bool AdditionalFeePercentage { get; set; } = false;
    public bool showDebugInfo { get; set; }
    public string SerialNumber { get; set; } = null!;
}
