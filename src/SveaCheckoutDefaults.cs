/*
 * Constants for the checkout payment plugin: API base URLs and paths, the route names and patterns
 * read by RouteProvider, keys for customer attributes, order metadata and cache entries, retry and
 * polling limits, field length caps, locale, country and currency defaults, Payment Admin JSON
 * property names and localization resource keys. Every member is an expression-bodied static
 * property, so it is evaluated again on each access. The array properties build a new array each
 * time, and UserAgent re-reads PluginLog.ReleaseVersion.
 */
namespace MelveVo.Plugin.Payments.SveaCheckout;

public static class SveaCheckoutDefaults
{
    /// <summary>
    /// Each API has a stage and a production base URL, all ending in a slash. This lets
    /// CheckoutOrdersPath and AdminOrdersPath, which have no leading slash, be appended directly.
    /// </summary>
    public static string CheckoutApiStageUrl => "https://cic2.test.svea.cloud/";
    public static string CheckoutApiProductionUrl => "https://cic.svea.cloud/";
    public static string AdminApiStageUrl => "https://admin.svea.cloud/";
    public static string AdminApiProductionUrl => "https://auth-adminhasta-prod.azurewebsites.net/";

    public static string CheckoutOrdersPath => "checkout-service/v3/orders";
    public static string AdminOrdersPath => "adminhasta/v3/checkoutorders";

    public static string UserAgent => "MelveVo SveaCheckout " + PluginLog.ReleaseVersion + " (Checkout v3)";
    public static int RequestTimeoutSeconds => 30;

    // Format for the timestamp attribute
    public static string TimestampFormat => "yyyy-MM-ddTHH:mm:ss.fffffffZ";

    public static bool UseUpperCaseHex => false;

    // Routing
    public static string CheckoutRoute => "ZENDATRASveaCheckout.Checkout";
    /// <summary>
    /// Storefront URLs have no leading slash because RouteProvider prefixes them with the language
    /// pattern plus "/". Callback URLs such as PushUrl are mapped without that prefix.
    /// </summary>
    public static string CheckoutUrl => "checkout/svea-checkout/";
    public static string ConfirmationRoute => "ZENDATRASveaCheckout.Confirmation";
    public static string ConfirmationUrl => "checkout/svea-checkout-confirmation/";
    public static string PushRoute => "ZENDATRASveaCheckout.Push";
    public static string PushUrl => "svea-checkout/push";
    public static string ValidationRoute => "ZENDATRASveaCheckout.Validation";
    public static string ValidationUrl => "svea-checkout/validation";
    public static string TermsRoute => "ZENDATRASveaCheckout.Terms";
    public static string TermsUrl => "svea-checkout/terms";
    public static string StartRoute => "ZENDATRASveaCheckout.Start";
    public static string StartUrl => SveaCheckoutProvider.PayButtonUrl;
    public static string WidgetRoute => "ZENDATRASveaCheckout.Widget";
    /// <summary>
    /// Derived from the pay button path: if PayButtonUrl were "pay", this would give "pay-widget".
    /// </summary>
    public static string WidgetUrl => SveaCheckoutProvider.PayButtonUrl + "-widget";
    public static string PushCartRoute => "ZENDATRASveaCheckout.PushCart";
    public static string PushCartUrl => "svea-checkout/push-cart";
    public static string ValidationCartRoute => "ZENDATRASveaCheckout.ValidationCart";
    public static string ValidationCartUrl => "svea-checkout/validation-cart";
    /// <summary>
    /// Code that substitutes this token must match this exact text, braces included.
    /// </summary>
    public static string OrderUriPlaceholder => "{orderId}";
    public static string AdminOrderMetadataSuffix => "/metadata";

    // Customer attributes
    public static string PendingCheckoutAttribute => "SveaCheckoutPendingNew";
    public static string OrderModeAttribute => "SveaCheckoutOrderMode";
    public static string MerchantDataModeBeforePayment => "BeforePayment";
    public static string MerchantDataModeAfterPayment => "AfterPayment";
    /// <summary>
    /// The prefix is 10 characters long, so within a ClientOrderNumberMaxLength of 32 a cart order
    /// number leaves 22 characters for what follows it.
    /// </summary>
    public static string CartClientOrderNumberPrefix => "SVEA-CART-";

    public static int PlaceOrderTokenMaxSeconds => 120;
    public static int PlaceOrderMaxRetries => 5;

    // metadata keys
    public static string MetadataOrderNumberKey => "NopOrderNumber";
    public static string MetadataOrderIdKey => "NopOrderId";
    public static string ClientOrderNumberAttribute => "SveaCheckoutClientOrderNumber";
    public static string AmountMinorAttribute => "SveaCheckoutAmountMinor";
    public static string RateAttribute => "SveaCheckoutRate";
    public static string CurrencyAttribute => "SveaCheckoutCurrency";
    public static string PreviousOrdersAttribute => "SveaCheckoutPreviousOrders";
    public static int PreviousOrdersMax => 5;
    /// <summary>
    /// These are composite format strings: string.Format with a value of 42 gives
    /// "SveaCheckout.RefundInProgress.42", so each refund and capture key is specific to its value.
    /// </summary>
    public static string RefundInProgressCacheKey => "SveaCheckout.RefundInProgress.{0}";
    public static string CaptureInProgressCacheKey => "SveaCheckout.CaptureInProgress.{0}";
    /// <summary>
    /// Each retry count pairs with the delay listed after it; for example, 6 lookups with a 500 ms
    /// wait after each add up to 3000 ms of waiting.
    /// </summary>
    public static int OrderLookupRetries => 6;
    public static int OrderLookupDelayMs => 500;
    public static int AdminLookupRetries => 3;
    public static int AdminLookupDelayMs => 1500;
    public static int ConfirmationStatusRetries => 3;
    public static int ConfirmationStatusDelayMs => 1500;
    /// <summary>
    /// With a 1000 ms interval, the 12-second poll limit allows about 12 polls and the 4-second
    /// auto-deliver limit about 4.
    /// </summary>
    public static int TaskPollIntervalMs => 1000;
    public static int TaskPollMaxSeconds => 12;
    public static int AutoDeliverPollMaxSeconds => 4;
    public static int DeliveryLookupRetries => 3;
    public static int DeliveryLookupDelayMs => 1000;

    /// <summary>
    /// These are maximum lengths, in characters, for values sent with an order; MaxCartRows caps
    /// the number of rows instead.
    /// </summary>
    public static int ClientOrderNumberMaxLength => 32;
    public static int RowNameMaxLength => 40;
    public static int ArticleNumberMaxLength => 256;
    public static int RowMerchantDataMaxLength => 255;
    public static int MerchantDataMaxLength => 6000;
    public static int UnitMaxLength => 4;
    public static int EmailMaxLength => 50;
    public static int MaxCartRows => 1000;

    /// <summary>
    /// The tolerance is given in minor currency units, so 2 means two hundredths of a unit, such as
    /// 2 öre in SEK.
    /// </summary>
    public static int RefundToleranceMinor => 2;

    public static string DefaultLocale => "sv-SE";
    public static string DefaultUnit => "st"; 
    /// <summary>
    /// There are six locales but only five country codes: nl-NL has no matching entry in
    /// SupportedCountryCodes.
    /// </summary>
    public static string[] SupportedLocales => ["sv-SE", "nb-NO", "de-DE", "fi-FI", "da-DK", "nl-NL"];
    public static string[] SupportedCountryCodes => ["SE", "NO", "DE", "FI", "DK"];
    public static string DefaultCountryCode => "SE";

    public static string DefaultCurrency => "SEK";
    public static string TermsTopicSeName => "svea-terms";

    public static string PayByPrefix => "Pay by ";

    public static string PathSeparator => "/";
    public static string PaymentModuleName => "Svea Checkout";
    public static string ClientOrderNumberSeparator => "-";
    public static decimal DefaultCurrencyExchangeRate => decimal.One;
    // Largest rate difference that is not reported (one öre)
    public static decimal MaxUnreportedRateDifference => 0.01m;

    // Routing
    public static string OrderDetailsRoute => "OrderDetails";
    public static string ExternalCheckoutRouteNameKey => "externalCheckoutRouteName";
    public static string JsonContentType => "application/json";

    // Payment Admin API paths, after AdminOrdersPath
    public static string AdminDeliveriesSegment => "/deliveries";
    /// <summary>
    /// AdminCreditSuffix begins with AdminCreditRowsSuffix, and both go after an order's path under
    /// AdminOrdersPath.
    /// </summary>
    public static string AdminCreditSuffix => "/credits/newOrderRow";
    public static string AdminCreditRowsSuffix => "/credits";

    // JSON property names in Payment Admin API answers
    public static string JsonStatus => "Status";
    /// <summary>
    /// These names are spelled in PascalCase, as the answers carry them; a case-sensitive lookup
    /// needs this exact spelling.
    /// </summary>
    public static string JsonTaskResourceUri => "ResourceUri";
    public static string JsonOrderId => "OrderId";
    public static string JsonPaymentStatus => "PaymentCreditStatus";
    public static string JsonCreditedOrderId => "CreditId";

    public static string ErrInvalidCredentials => "Svea Checkout: the Merchant ID or Client Secret was not accepted.";

    // Localization
    public static string LocalizationPrefix => "Plugins.MelveVo.SveaCheckout.";
    /// <summary>
    /// This has the same value as LocalizationPrefix, so keys built from either one are identical.
    /// </summary>
    public static string LocalePrefix => LocalizationPrefix;

    /// <summary>
    /// These are full resource keys; for example, CheckoutError is
    /// "Plugins.MelveVo.SveaCheckout.Checkout.Error".
    /// </summary>
    public static class Locales
    {
        public static string CheckoutError => LocalizationPrefix + "Checkout.Error";
        public static string PaymentResultCodeKnownError => LocalizationPrefix + "Checkout.PaymentError";
        public static string PaymentResultCodeUnknownError => LocalizationPrefix + "Checkout.UnexpectedPaymentError";
    }
}
