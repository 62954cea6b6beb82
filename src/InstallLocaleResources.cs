/*
 * Keeps the plugin's English locale resources in one dictionary and writes or removes them through
 * nopCommerce's localization service. Install and update both add or update every key in the
 * dictionary. Changing a text here and running an update therefore overwrites the stored text.
 * Uninstall deletes by a prefix given by the caller, then deletes each key that does not start
 * with that prefix, because the keys use several unrelated roots. The localization service is
 * resolved from the engine container at each use, which lets this static class work without
 * injection.
 */
using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Payments.SveaCheckout;

/// <summary>
/// Installs, updates and removes the plug-in's locale resources (English texts).
/// </summary>
public static class InstallLocaleResources
{
    /// <summary>
    /// Key roots shared by groups of resources. Several other roots are written out in full below,
    /// which is why uninstall cannot rely on a single prefix.
    /// </summary>
    private const string Admin = "Admin.MelveVo.Plugin.Payments.SveaCheckout.";
    private const string Settings = "Plugins.MelveVo.Payments.SveaCheckout.";
    private const string Payment = "Plugins.Payment.SveaCheckout.";
    private const string Snippet = "Checkout.Snippet.";

    /// <summary>
    /// Builds "Enums." plus the enum's full type name plus the value name, the key shape
    /// nopCommerce uses for localized enum values. For example, TransactMode.Authorize becomes
    /// "Enums.", then TransactMode's namespace-qualified name, then ".Authorize".
    /// </summary>
    private static string EnumKey<TEnum>(TEnum value) where TEnum : struct, Enum => $"Enums.{typeof(TEnum)}.{value}";

    /// <summary>
    /// A property, so every access builds a new dictionary. The entries are indexer assignments, so
    /// a key listed twice keeps its last text instead of throwing.
    /// </summary>
    private static Dictionary<string, string> Resources => new()
    {
        // Configuration page
        [Admin + "UseSandbox"] = "Use sandbox",
        [Admin + "MerchantId"] = "Merchant ID",
        [Admin + "CheckoutSecret"] = "Secret key",
        [Admin + "CreateOrderMode"] = "Create the order",
        [Admin + "ShowCheckoutOnPaymentInfo"] = "Show the checkout in the payment info step",
        [Admin + "TransactMode"] = "Transaction mode",
        [Admin + "CountryCode"] = "Country",
        [Admin + "Currency"] = "Currency",
        [Admin + "RedirectionTip"] = "Redirection tip",
        [Admin + "AdditionalFee"] = "Additional fee",
        [Admin + "AdditionalFeePercentage"] = "Additional fee in percent",
        [Admin + "showDebugInfo"] = "Write a debug log",
        [Admin + "StoreUrl"] = "Store URL",
        [Admin + "SerialNumber"] = "Serial number",
        [Admin + "LicenseStatus"] = "Licence status",
        [Admin + "TrialPeriodEnd"] = "Trial period ends",
        [Admin + "ExtendTrial"] = "Extend the trial",
        [Admin + "OverrideForStore"] = "Override for store",
        [Admin + "CheckoutSecretStored"] = "Stored: {0} (leave blank to keep it)",
        [Admin + "Language"] = "Language {0}",
        [Admin + "Save"] = "Save",
        [Admin + "TestConnection"] = "Test connection",
        [Admin + "ClearLogFile"] = "Clear log file",
        [Admin + "DownloadLogFile"] = "Download log file",
        [EnumKey(TransactMode.Authorize)] = "Authorize only",
        [EnumKey(TransactMode.AuthorizeAndCapture)] = "Authorize and capture",
        [EnumKey(CreateOrderMode.BeforePayment)] = "Before payment",
        [EnumKey(CreateOrderMode.AfterPayment)] = "After payment",

        [Settings + "TestMode"] = "Test mode (sandbox)",
        [Settings + "ProductionMode"] = "Production mode",
        [Settings + "NonPublicStore"] = "The store address is not public: Svea cannot reach the push and validation addresses.",
        [Settings + "NonPublicStoreAfterpayment"] = "The store address is not public: Svea cannot reach the cart push address, so no order is created after payment.",
        ["Plugins.Payments.SveaCheckout.Warning"] = "Enter the Merchant ID and the Secret key to use Svea Checkout.",
        [Settings + "InvalidCurrency"] = "Svea Checkout does not support the currency {0}.",
        [Settings + "InvalidCountry"] = "Choose a country that Svea Checkout supports.",
        [Settings + "MerchantIdInvalid"] = "The Merchant ID must contain digits only. The stored one was kept.",
        [Settings + "Country.Required"] = "Choose a country that Svea Checkout supports. The stored one was kept.",
        [Settings + "CaptureWarning"] = "Payments are now captured as soon as they are authorized.",
        [Settings + "Saved"] = "The settings are saved.",
        [Settings + "ConnectionSucceeded"] = "The connection test succeeded: {0}",
        [Settings + "ConnectionFailed"] = "The connection test failed: {0}",
        [Settings + "TestConnection.Missing"] = "Enter the Merchant ID and the Secret key before testing the connection.",
        [Settings + "LogFileCleared"] = "The log file is cleared.",

        // Payment method
        ["Plugins.MelveVo.SveaCheckout.PaymentMethodDescription"] = "Pay with Svea Checkout.",
        ["Plugins.MelveVo.SveaCheckout.UnexpectedPaymentError"] = "The payment is not confirmed by Svea. Please try again.",
        [Settings + "RedirectionTip"] = "You will be redirected to Svea Checkout to complete the payment.",
        [Settings + "AcceptTerms"] = "I agree with the <a href=\"{0}\" target=\"_blank\">terms of service</a>",
        [Settings + "Back"] = "Back",
        [Settings + "Warning.MissingCredentials"] = "Svea Checkout is not configured.",
        [Settings + "Warning.CurrencyUnsupported"] = "Svea Checkout does not support this currency.",
        [Settings + "Warning.BillingMissingCountry"] = "Enter a billing address with a country.",
        [Settings + "Warning.CountryNotAllowed"] = "Svea Checkout is not available for your billing country.",
        [Settings + "Warning.PaymentInfoFailed"] = "The payment could not be prepared. Please try again.",
        [Settings + "Warning.EmptyCart"] = "Your cart is empty.",
        [Settings + "Warning.SubscriptionCartSku"] = "Recurring products cannot be paid with Svea Checkout.",
        [Settings + "Warning.CannotCalculateOrderTotal"] = "The order total could not be calculated.",
        [Settings + "Warning.MinOrder"] = "The order subtotal must be at least {0}.",
        [Settings + "Warning.MinOrderTotal"] = "The order total must be at least {0}.",
        [PluginLog.NoRecurringProducts] = "Recurring products cannot be paid with Svea Checkout.",
        [PluginLog.NoBillingAddress] = "Enter a billing address.",
        [PluginLog.SveaCredentialsInvalid] = "Svea Checkout is not configured.",
        [PluginLog.UnsupportedCurrency] = "Svea Checkout does not support this currency.",
        [PluginLog.UnsupportedCountry] = "Svea Checkout is not available for your billing country.",
        ["MelveVo.Plugin.Payments.SveaCheckout.MinOrderSubtotalAmount"] = "The order subtotal must be at least {0}.",
        ["MelveVo.Plugin.Payments.SveaCheckout.MinOrderTotalAmount"] = "The order total must be at least {0}.",
        ["AnonymousCheckoutNotAllowed"] = "Please log in or register to check out.",

        // Checkout page
        [SveaCheckoutDefaults.LocalizationPrefix + "StartPayment"] = "Start the payment",
        [SveaCheckoutDefaults.LocalizationPrefix + "Checkout.FraudScreeningCheckFailed"] = "Svea order {0} did not pass the fraud check.",
        [SveaCheckoutDefaults.LocalizationPrefix + "Checkout.FraudScreeningCheckFailedCustomer"] = "Svea order {0} did not pass the fraud check ({1}). Customer {2}, email {3}.",
        [SveaCheckoutDefaults.LocalizationPrefix + "Checkout.ReturnToCartError"] = "You could not be returned to your cart: {0}",
        [SveaCheckoutDefaults.Locales.CheckoutError] = "The payment for this order was not found.",
        [SveaCheckoutDefaults.Locales.PaymentResultCodeKnownError] = "The payment failed: {0}",
        [SveaCheckoutDefaults.Locales.PaymentResultCodeUnknownError] = "The payment failed with an unexpected error: {0}",
        ["Plugins.MelveVo.SveaCheckout.Errors.PendingSessionInvalid"] = "Your checkout does not match your cart. Please start again.",
        ["Plugins.MelveVo.SveaCheckout.Errors.CheckoutSessionExpired"] = "Your checkout has expired. Please start again.",
        ["Plugins.MelveVo.SveaCheckout.Errors.ServerError"] = "Svea Checkout could not be loaded: {0}",
        ["Plugins.MelveVo.SveaCheckout.Errors.UnexpectedError"] = "An unexpected error occurred: {0}",
        ["MelveVo.Plugin.Payments.SveaCheckout.Data.ErrorRouteName"] = "Checkout",
        ["MelveVo.Plugin.Payments.SveaCheckout.Data.ErrorRouteText"] = "Back to the checkout",
        ["PaymentSveaCheckout.Error"] = "Svea Checkout could not be started: {0}",
        ["PaymentSveaCheckout.ErrorGeneral"] = "An error occurred while starting Svea Checkout: {0}",
        [Snippet + "CustomerNotFound"] = "Customer {0} was not found.",
        [Snippet + "OrderNotFound"] = "Order {0} was not found.",
        [Snippet + "StartNewCheckout"] = "Start a new checkout",
        [Snippet + "OrderNotPending"] = "Order {0} cannot be paid now (status: {1}).",
        [Snippet + "CheckoutUnavailable"] = "The checkout is not available now ({0}).",
        [Snippet + "UnexpectedError"] = "An unexpected error occurred: {0}",
        [Payment + "CustomerNotFound"] = "Customer {0} was not found.",
        [Payment + "OrderNotFound"] = "Order {0} was not found.",
        [Payment + "Authorize.Rejected"] = "The order cannot be paid now.",
        ["MelveVo.Plugin.Payments.SveaCheckout.General.BackToHistory"] = "Back to the order history",
        ["MelveVo.SveaCheckout.CartValidation.Rejected"] = "The payment cannot be accepted. Please check your cart.",
        ["MelveVo.SveaCheckout.CartValidation.CartChanged"] = "Your cart has changed. Please check it and pay again.",
        ["Payment.Svea.Checkout.Cancelled"] = "The payment was cancelled.",
        ["Payment.Svea.Cancelled"] = "The payment was not completed.",
        [SveaCheckoutDefaults.LocalizationPrefix + "Checkout.Sveacheckout.Order.Failed.Order"] = "The order for Svea order {0} could not be created.",
        [Controllers.ResourceKeys.PaymentFlow.Compensated] = "The payment (Svea order {0}) was cancelled.",
        [Controllers.ResourceKeys.PaymentFlow.DifferentCustomer] = "Order {0} belongs to another customer.",

        // Order creation after payment
        [SveaCheckoutDefaults.LocalePrefix + "GeneralError"] = "Your payment (Svea order {0}) was received, but the order could not be created. Please contact the store.",
        [SveaCheckoutDefaults.LocalePrefix + "InvalidCheckoutState"] = "The payment does not belong to this checkout.",
        [SveaCheckoutDefaults.LocalePrefix + "MissingOrderAtSvea"] = "The payment is closed at Svea and no order could be created. Please contact the store.",
        [SveaCheckoutDefaults.LocalePrefix + "EmptyCart"] = "Your cart is empty.",
        [SveaCheckoutDefaults.LocalePrefix + "OrderReversed"] = "The order could not be created, and the payment (Svea order {0}) was reversed.",
        ["Plugins.MelveVo.SveaCheckout.AdminOrderCreation.Error.Generic"] = "The order could not be created.",
        ["Plugins.MelveVo.SveaCheckout.AdminOrderCreation.Error.Api"] = "The order could not be created: {0}",
        ["Plugins.MelveVo.SveaCheckout.AdminOrderCreation.Error.Unexpected"] = "An unexpected error occurred while creating the order: {0}",
        ["MelveVo.SveaCheckout.Configuration.InvalidCurrency"] = "The Svea Checkout currency is not set up in the store.",
        ["MelveVo.SveaCheckout.PayByKey"] = "Payment",
    };

    /// <summary>
    /// Resolved from EngineContext on each access, so the engine must be initialized before any of
    /// these methods run.
    /// </summary>
    private static ILocalizationService LocalizationService => EngineContext.Current.Resolve<ILocalizationService>();

    public static async Task InstallAsync()
    {
        // Writes every entry, adding missing keys and updating the texts of existing ones.
        await LocalizationService.AddOrUpdateLocaleResourceAsync(Resources);
    }

    /// <summary>
    /// Does the same as install, so an update refreshes all texts from the dictionary.
    /// </summary>
    public static async Task UpdateAsync()
    {
        await LocalizationService.AddOrUpdateLocaleResourceAsync(Resources);
    }

    /// <summary>
    /// The prefix comes from the caller and decides which resources the first delete call removes.
    /// </summary>
    public static async Task UnInstallAsync(string prefix)
    {
        var localizationService = LocalizationService;

        // Removes every resource whose name starts with the prefix. The loop then passes each
        // remaining key as a prefix too, so any resource whose name begins with one of those keys
        // is removed along with it.
        await localizationService.DeleteLocaleResourcesAsync(prefix);

        // The keys outside that prefix
        foreach (var key in Resources.Keys.Where(key => !key.StartsWith(prefix, StringComparison.Ordinal)))
            await localizationService.DeleteLocaleResourcesAsync(key);
    }
}
