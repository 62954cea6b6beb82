/*
 * Supporting logic for a Svea Checkout payment plugin on nopCommerce. It covers credential and API
 * base URL selection, callback URLs and a check that they are publicly reachable, conversion of
 * primary-currency amounts into Svea amounts, country and locale resolution, and client order
 * numbers. Most public members take nullable settings and fall back to the store settings injected
 * at construction. The amount overloads all funnel into one core method that picks the exchange
 * rate and reports suspicious rate differences. Host reachability results are kept in a static
 * cache shared by every instance, so repeated URL checks skip DNS for ten minutes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.SveaCheckout.Helpers;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Payments.SveaCheckout.Services;

public partial class SveaCheckoutManager : ISveaCheckoutManager
{
    private readonly ISveaApiClient apiClient;
    private readonly IAddressService addressService;
    private readonly ICustomerService customerService;
    private readonly IGenericAttributeService genericAttributeService;
    private readonly ICountryService countryService;
    private readonly IOrderService orderService;
    private readonly IProductService productService;
    private readonly IGiftCardService giftCardService;
    private readonly IRewardPointService rewardPointService;
    private readonly ICurrencyService currencyService;
    private readonly IOrderProcessingService orderProcessingService;
    private readonly IShoppingCartService shoppingCartService;
    private readonly IOrderTotalCalculationService orderTotalCalculationService;
    private readonly ITaxService taxService;
    private readonly IPaymentService paymentService;
    private readonly IStoreMappingService storeMappingService;
    private readonly ISettingService settingService;
    private readonly ILocalizationService localizationService;
    private readonly ILanguageService languageService;
    private readonly IStaticCacheManager staticCacheManager;
    private readonly IWorkContext workContext;
    private readonly IWebHelper webHelper;
    private readonly ILogger logger;
    private readonly CurrencySettings currencySettings;
    private readonly ShippingSettings shippingSettings;
    private readonly SveaCheckoutSettings baseSettings;
    /// <summary>
    /// Copied once from the settings in the constructor, so a later change to the debug setting
    /// does not affect an existing instance.
    /// </summary>
    private readonly bool showDebugInfo;
    private readonly ZENDATRALogger zendatraLogger;

    private const string DeliveredStatus = "Delivered";
    private const string SuffixAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>
    /// Keyed by DNS host; each entry stores whether the host resolved to a public address and when
    /// that was determined. Being static, it is shared across requests and instances.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (bool Public, DateTime AtUtc)> hostCache = new();

    public SveaCheckoutManager(
        ISveaApiClient apiClient,
        IAddressService addressService,
        ICustomerService customerService,
        IGenericAttributeService genericAttributeService,
        ICountryService countryService,
        IOrderService orderService,
        IProductService productService,
        IGiftCardService giftCardService,
        IRewardPointService rewardPointService,
        ICurrencyService currencyService,
        IOrderProcessingService orderProcessingService,
        IShoppingCartService shoppingCartService,
        IOrderTotalCalculationService orderTotalCalculationService,
        ITaxService taxService,
        IPaymentService paymentService,
        IStoreMappingService storeMappingService,
        ISettingService settingService,
        ILocalizationService localizationService,
        ILanguageService languageService,
        IStaticCacheManager staticCacheManager,
        IWorkContext workContext,
        IWebHelper webHelper,
        ILogger logger,
        CurrencySettings currencySettings,
        ShippingSettings shippingSettings,
        SveaCheckoutSettings sveaCheckoutSettings,
        ZENDATRALogger zendatraLogger)
    {
        this.apiClient = apiClient;
        this.addressService = addressService;
        this.customerService = customerService;
        this.genericAttributeService = genericAttributeService;
        this.countryService = countryService;
        this.orderService = orderService;
        this.productService = productService;
        this.giftCardService = giftCardService;
        this.rewardPointService = rewardPointService;
        this.currencyService = currencyService;
        this.orderProcessingService = orderProcessingService;
        this.shoppingCartService = shoppingCartService;
        this.orderTotalCalculationService = orderTotalCalculationService;
        this.taxService = taxService;
        this.paymentService = paymentService;
        this.storeMappingService = storeMappingService;
        this.settingService = settingService;
        this.localizationService = localizationService;
        this.languageService = languageService;
        this.staticCacheManager = staticCacheManager;
        this.workContext = workContext;
        this.webHelper = webHelper;
        this.logger = logger;
        this.currencySettings = currencySettings;
        this.shippingSettings = shippingSettings;
        this.baseSettings = sveaCheckoutSettings;
        this.showDebugInfo = sveaCheckoutSettings.showDebugInfo;
        this.zendatraLogger = zendatraLogger;
    }

    /// <summary>
    /// Writes an information log entry with a plugin prefix, but only when debug info was enabled
    /// at construction; otherwise it completes without doing anything.
    /// </summary>
    private async Task Log(string message)
    {
        if (!showDebugInfo)
            return;

        await logger.InsertLogAsync(LogLevel.Information, $"Svea Checkout plugin: {message}");
    }

    #region Checkout link creation / reconnection helpers

    /// <summary>
    /// NumberStyles.None rejects signs, inner whitespace and thousands separators after the outer
    /// trim, so "+5", "-5", "1,000" and "0" all fail, and values beyond long's range fail instead
    /// of throwing.
    /// </summary>
    private static bool TryParsePositiveLong(string value, out long result)
    {
        result = 0;
        return !string.IsNullOrWhiteSpace(value) &&
               long.TryParse(value.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out result) &&
               result > 0;
    }

    /// <summary>
    /// Matches only a positive id against a transaction id that parses to exactly that number. For
    /// example, " 42 " matches 42, but "042x" does not.
    /// </summary>
    private static bool IsTransactionIdOf(string transactionId, long id) =>
        id > 0 && TryParsePositiveLong(transactionId, out var parsedId) && parsedId == id;

    private static string FormatOrderId(long id) => id.ToString(CultureInfo.InvariantCulture);

    private static bool IsSveaOrder(Order? order) =>
        order != null && string.Equals(order.PaymentMethodSystemName, PluginLog.SystemName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null or empty input is returned unchanged. Trimming happens before the length check, so "
    /// abcd  " with max 3 gives "abc", and whitespace-only input shrinks to nothing.
    /// </summary>
    private static string Truncate(string value, int maxLength)
    {
        if (string.IsNullOrEmpty(value))
            return value;

        value = value.Trim();

        return value.Length > maxLength ? value[..maxLength] : value;
    }

    /// <summary>
    /// Null, empty or whitespace names are replaced by the fallback before being cut to the row
    /// name limit.
    /// </summary>
    private static string TruncateRowName(string? value, string fallback)
    {
        value = string.IsNullOrWhiteSpace(value) ? fallback : value;
        return Truncate(value, SveaCheckoutDefaults.RowNameMaxLength);
    }

    private static string FormatDecimal(decimal value) =>
        value.ToString("", CultureInfo.InvariantCulture);

    private static string FormatUtcDate(DateTime? value)
    {
        if (!value.HasValue)
            return "";

        return value.Value.ToString("", CultureInfo.InvariantCulture) + "";
    }

    /// <summary>
    /// Comparison ignores case and surrounding whitespace, so " sek" equals "SEK", and two nulls
    /// count as the same currency.
    /// </summary>
    private static bool IsSameCurrency(string? first, string? second) =>
        string.Equals(first?.Trim(), second?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A configured currency is trimmed and upper-cased, for example " eur " becomes "EUR"; a
    /// missing or blank setting yields the plugin default.
    /// </summary>
    private static string GetSveaCurrencyCode(SveaCheckoutSettings? settings)
    {
        if (!string.IsNullOrWhiteSpace(settings?.Currency))
            return settings.Currency.Trim().ToUpperInvariant();

        return SveaCheckoutDefaults.DefaultCurrency;
    }

    private static string DescribeSveaStatus(SveaCheckoutOrder? checkoutOrder, SveaAdminOrder? adminOrder)
    {
        var status = (checkoutOrder?.Status ?? "").Trim();

        if (adminOrder != null)
            status = status + "" + (adminOrder.OrderStatus ?? "").Trim() + "" + (adminOrder.SystemStatus ?? "").Trim();

        return status;
    }

    /// <summary>
    /// Only the part of the stored status before the first '/' is kept, and it is then described
    /// together with the admin order.
    /// </summary>
    private static string DescribeStoredSveaStatus(string? storedStatus, SveaAdminOrder? adminOrder)
    {
        var status = (storedStatus ?? "").Split('/')[0].Trim();

        if (string.IsNullOrWhiteSpace(status))
            status = "";

        return DescribeSveaStatus(new SveaCheckoutOrder { Status = status }, adminOrder);
    }

    /// <summary>
    /// Precedence is the admin order's payment type, then the checkout payment method type, then
    /// the checkout payment type. The first non-blank value wins, trimmed, and null is returned
    /// when all three are blank.
    /// </summary>
    private static string? GetSveaPaymentType(SveaCheckoutOrder? checkoutOrder, SveaAdminOrder? adminOrder)
    {
        if (!string.IsNullOrWhiteSpace(adminOrder?.PaymentType))
            return adminOrder.PaymentType.Trim();

        if (!string.IsNullOrWhiteSpace(checkoutOrder?.Payment?.PaymentMethodType))
            return checkoutOrder.Payment.PaymentMethodType.Trim();

        if (!string.IsNullOrWhiteSpace(checkoutOrder?.PaymentType))
            return checkoutOrder.PaymentType.Trim();

        return null;
    }

    private static bool IsLinkedToOrder(SveaCheckoutOrder? checkoutOrder, Order? order) =>
        order != null && IsLinkedToOrderGuid(checkoutOrder, order.OrderGuid);

    /// <summary>
    /// The link is established through the order GUID embedded in the checkout's merchant data. An
    /// empty GUID, a missing checkout or unparsable merchant data never counts as linked.
    /// </summary>
    private static bool IsLinkedToOrderGuid(SveaCheckoutOrder? checkoutOrder, Guid orderGuid)
    {
        if (checkoutOrder == null || orderGuid == Guid.Empty)
            return false;

        var merchantData = SveaMerchantData.Parse(checkoutOrder.MerchantData);

        return merchantData != null && merchantData.OrderGuid == orderGuid;
    }

    /// <summary>
    /// NumberStyles.Number with the invariant culture accepts "1,234.50" as 1234.50. Zero, negative
    /// and unparsable values give null.
    /// </summary>
    private static decimal? ParsePositiveDecimal(string? value)
    {
        if (!string.IsNullOrWhiteSpace(value) &&
            decimal.TryParse(value.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var result) &&
            result > decimal.Zero)
            return result;

        return null;
    }

    #endregion

    #region Capture

    private static bool IsPaidOrRefunded(PaymentStatus status) =>
        status is PaymentStatus.Paid or PaymentStatus.PartiallyRefunded or PaymentStatus.Refunded;

    /// <summary>
    /// Keyed by order id; a one-minute cache lifetime limits how long an entry marks a capture as
    /// running for that order.
    /// </summary>
    private CacheKey CaptureInProgressCacheKey(Order order) => new(string.Format(SveaCheckoutDefaults.CaptureInProgressCacheKey, order.Id))
    {
        CacheTime = 1 // minute
    };

    /// <summary>
    /// Same scheme as the capture key but with a five-minute lifetime, tracking a refund in
    /// progress per order.
    /// </summary>
    private CacheKey RefundInProgressCacheKey(Order order) => new(string.Format(SveaCheckoutDefaults.RefundInProgressCacheKey, order.Id))
    {
        CacheTime = 5 // minutes
    };

    #endregion

    #region Settings / credentials

    /// <summary>
    /// Loads the store-scoped plugin settings; callers pass the result to the members below in
    /// place of the injected defaults.
    /// </summary>
    public virtual async Task<SveaCheckoutSettings> LoadSettingsAsync(int storeId)
    {
        return await settingService.LoadSettingAsync<SveaCheckoutSettings>(storeId);
    }

    /// <summary>
    /// Credentials are present only when both the merchant id and the checkout secret are
    /// non-blank.
    /// </summary>
    public virtual bool HasCredentials(SveaCheckoutSettings? settings)
    {
        settings ??= baseSettings;

        return !string.IsNullOrWhiteSpace(settings.MerchantId) &&
               !string.IsNullOrWhiteSpace(settings.CheckoutSecret);
    }

    public virtual string GetCheckoutBaseUrl(SveaCheckoutSettings? settings)
    {
        settings ??= baseSettings;

        // The sandbox flag picks the stage endpoint. Trailing '/' is removed, so appending a path
        // that starts with '/' leaves a single separator.
        return (settings.UseSandbox ? SveaCheckoutDefaults.CheckoutApiStageUrl : SveaCheckoutDefaults.CheckoutApiProductionUrl)
            .TrimEnd('/');
    }

    public virtual string GetAdminBaseUrl(SveaCheckoutSettings? settings)
    {
        settings ??= baseSettings;

        return (settings.UseSandbox ? SveaCheckoutDefaults.AdminApiStageUrl : SveaCheckoutDefaults.AdminApiProductionUrl)
            .TrimEnd('/');
    }

    #endregion

    #region Callback URLs

    /// <summary>
    /// Guarantees the store location ends with the path separator, so the relative callback paths
    /// below can be appended directly.
    /// </summary>
    private string BaseStoreUrl()
    {
        var baseUrl = webHelper.GetStoreLocation();

        return baseUrl.EndsWith(SveaCheckoutDefaults.PathSeparator) ? baseUrl : baseUrl + SveaCheckoutDefaults.PathSeparator;
    }

    /// <summary>
    /// Fills the {guid} route token and repeats the GUID in the query string. The Svea order id is
    /// left as the literal placeholder, which IsPublicUrl strips before parsing.
    /// </summary>
    public virtual string GetPushUrl(Guid orderGuid)
    {
        return BaseStoreUrl() + SveaCheckoutDefaults.PushUrl
            .Replace("{guid}", orderGuid.ToString())
            + "?orderGuid=" + orderGuid + "&sveaOrderId=" + SveaCheckoutDefaults.OrderUriPlaceholder;
    }

    public virtual string GetValidationUrl(Guid orderGuid)
    {
        return BaseStoreUrl() + SveaCheckoutDefaults.ValidationUrl
            .Replace("{guid}", orderGuid.ToString())
            + "?orderGuid=" + orderGuid + "&sveaOrderId=" + SveaCheckoutDefaults.OrderUriPlaceholder;
    }

    /// <summary>
    /// The cart variants carry both the customer and the order GUID, each in the route tokens and
    /// in the query string.
    /// </summary>
    public virtual string GetPushCartUrl(Guid customerGuid, Guid orderGuid)
    {
        return BaseStoreUrl() + SveaCheckoutDefaults.PushCartUrl
            .Replace("{customerGuid}", customerGuid.ToString())
            .Replace("{orderGuid}", orderGuid.ToString())
            + "?customerGuid=" + customerGuid + "&orderGuid=" + orderGuid + "&sveaOrderId=" + SveaCheckoutDefaults.OrderUriPlaceholder;
    }

    public virtual string GetValidationCartUrl(Guid customerGuid, Guid orderGuid)
    {
        return BaseStoreUrl() + SveaCheckoutDefaults.ValidationCartUrl
            .Replace("{customerGuid}", customerGuid.ToString())
            .Replace("{orderGuid}", orderGuid.ToString())
            + "?customerGuid=" + customerGuid + "&orderGuid=" + orderGuid + "&sveaOrderId=" + SveaCheckoutDefaults.OrderUriPlaceholder;
    }

    /// <summary>
    /// A URL can only pass if it is absolute https and not loopback, and its host must resolve to
    /// at least one public address.
    /// </summary>
    public virtual bool IsPublicUrl(string? url)
    {
        // The placeholder is not a valid URI part, so it is removed before Uri.TryCreate.
        url = url?.Replace(SveaCheckoutDefaults.OrderUriPlaceholder, "");

        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return false;

        if (uri.Scheme != Uri.UriSchemeHttps || uri.IsLoopback || uri.Host.Contains("", StringComparison.OrdinalIgnoreCase))
            return false;

        return TargetsExternalHost(uri.DnsSafeHost);
    }

    private static bool TargetsExternalHost(string host)
    {
        // A cached verdict is reused only while it is younger than ten minutes; stale entries are
        // overwritten by the fresh lookup below.
        if (hostCache.TryGetValue(host, out var cached) && cached.AtUtc > DateTime.UtcNow.AddMinutes(-10))
            return cached.Public;

        bool result;

        try
        {
            // An IP literal is checked directly without DNS. A name is resolved synchronously, and
            // one public address among the results is enough, so an empty result counts as not
            // public.
            result = (IPAddress.TryParse(host, out var literal)
                ? new[] { literal }
                : Dns.GetHostAddresses(host)).Any(IsPublicAddress);
        }
        catch (SocketException)
        {
            result = false;
        }

        hostCache[host] = (result, DateTime.UtcNow);

        return result;
    }

    private static bool IsPublicAddress(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();

        if (IPAddress.IsLoopback(address)
            || address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || address.IsIPv6UniqueLocal)
            return false;

        // Any non-IPv4 address that survived the loopback and local-scope checks is treated as
        // public.
        if (address.AddressFamily != AddressFamily.InterNetwork)
            return true;

        var bytes = address.GetAddressBytes();

        return bytes[0] != 0                                   // "this" network
            && bytes[0] != 10                                  // 10.0.0.0/8
            && bytes[0] != 127                                 // 127.0.0.0/8
            && !(bytes[0] == 172 && bytes[1] is >= 16 and <= 31) // 172.16.0.0/12
            && !(bytes[0] == 192 && bytes[1] == 168)           // 192.168.0.0/16
            && !(bytes[0] == 169 && bytes[1] == 254);          // 169.254.0.0/16 link-local
    }

    #endregion

    #region Currency / amounts

    /// <summary>
    /// The primary store currency is preferred when its code matches the Svea currency code.
    /// Otherwise the currency is looked up by code, which may give null.
    /// </summary>
    public virtual async Task<Currency?> GetSveaCurrencyAsync(SveaCheckoutSettings? settings)
    {
        settings ??= baseSettings;

        var code = GetSveaCurrencyCode(settings);

        var primaryCurrency = await currencyService.GetCurrencyByIdAsync(currencySettings.PrimaryStoreCurrencyId);

        if (primaryCurrency is not null && IsSameCurrency(primaryCurrency.CurrencyCode, code))
            return primaryCurrency;

        return await currencyService.GetCurrencyByCodeAsync(code);
    }

    /// <summary>
    /// Calls the order overload with notes disabled, so rate differences are only logged and never
    /// written to the order.
    /// </summary>
    public virtual async Task<(long Amount, decimal Rate)> GetSveaAmountFromOrderAsync(
        decimal amountInPrimaryCurrency, Order? order, SveaCheckoutSettings? settings, decimal? knownRate = null)
    {
        return await GetSveaAmountAsync(amountInPrimaryCurrency, order, settings, knownRate, addNote: false);
    }

    /// <summary>
    /// Snapshot variant of <see cref="GetSveaAmountFromOrderAsync"/> for the unfinalized
    /// checkout, where no order exists yet but the cart has already been priced.
    /// </summary>
    public virtual async Task<(long Amount, decimal Rate)> GetSveaAmountFromSnapshotAsync(
        decimal amountInPrimaryCurrency, SveaCartSnapshot? snapshot, SveaCheckoutSettings? settings,
        decimal? knownRate = null)
    {
        // Uses the snapshot's customer currency rate, or 0 when there is no snapshot, which the
        // core method then replaces with the default rate.
        return await GetSveaAmountAsync(amountInPrimaryCurrency, snapshot?.CustomerCurrencyCode,
            snapshot?.CustomerCurrencyRate ?? 0, settings, knownRate, noteWriter: null, caller: "snapshot");
    }

    private async Task<(long Amount, decimal Rate)> GetSveaAmountAsync(decimal amountInPrimaryCurrency,
        Order? order, SveaCheckoutSettings? settings, decimal? knownRate, bool addNote)
    {
        // An order note writer is built only when notes are requested and an order exists;
        // otherwise differences are only logged.
        var noteWriter = addNote && order is not null
            ? (Func<string, Task>)(text => SaveOrderNoteAsync(order, text))
            : null;

        return await GetSveaAmountAsync(amountInPrimaryCurrency, order?.CustomerCurrencyCode,
            order?.CurrencyRate ?? 0, settings, knownRate, noteWriter, addNote ? "rate update note" : "order");
    }

    private async Task<(long Amount, decimal Rate)> GetSveaAmountAsync(decimal amountInPrimaryCurrency,
        string? customerCurrencyCode, decimal customerCurrencyRate, SveaCheckoutSettings? settings,
        decimal? knownRate, Func<string, Task>? noteWriter, string caller)
    {
        settings ??= baseSettings;

        // Rate precedence: a positive known rate, then the customer currency rate, then the
        // default exchange rate when the result is zero or negative.
        var rate = knownRate is > 0 ? knownRate.Value : customerCurrencyRate;

        if (rate <= 0)
            rate = SveaCheckoutDefaults.DefaultCurrencyExchangeRate;

        // The difference is reported only for rates above one. With a customer rate of 10.0 and a
        // known rate of 10.8, the note is written if 0.8 exceeds MaxUnreportedRateDifference;
        // without a known rate, the difference is zero.
        if (rate > decimal.One && Math.Abs(customerCurrencyRate - rate) > SveaCheckoutDefaults.MaxUnreportedRateDifference)
        {
            var note = $"The order currency rate {customerCurrencyRate.ToString(CultureInfo.InvariantCulture)} " +
                       $"differs from the Svea currency rate {rate.ToString(CultureInfo.InvariantCulture)}.";

            if (noteWriter is not null)
                await noteWriter(note);

            await Log(note + $" Customer currency {customerCurrencyCode}; {caller}.");
        }

        // For example, 100.00 at rate 10.5 passes 1050.00 to SveaAmount.ToMinor, and the rate
        // actually used is returned alongside it.
        return (SveaAmount.ToMinor(amountInPrimaryCurrency * rate), rate);
    }

    /// <summary>
    /// Precedence: the payment attempt's stored rate, then the order's currency rate, then the
    /// inverse of the primary currency's rate, and finally the default rate.
    /// </summary>
    private async Task<decimal> GetSveaCurrencyRateAsync(Order? order, SveaPaymentAttempt? attempt,
        SveaCheckoutSettings? settings)
    {
        settings ??= baseSettings;

        var attemptRate = attempt?.Rate ?? 0;
        if (attemptRate > decimal.Zero)
            return attemptRate;

        var orderRate = order?.CurrencyRate ?? 0;
        if (orderRate > decimal.Zero)
            return orderRate;

        decimal primaryCurrencyRate = 0;

        var currency = await GetPrimaryCurrencyAsync();

        if (currency is not null)
        {
            primaryCurrencyRate = currency.Rate;
        }

        if (primaryCurrencyRate <= 0)
        {
            return SveaCheckoutDefaults.DefaultCurrencyExchangeRate;
        }

        // Inverts the primary currency rate; for example, a primary rate of 0.1 gives 10. The
        // positive check covers results that round to zero.
        var rate = decimal.One / primaryCurrencyRate;
        return rate > 0 ? rate : SveaCheckoutDefaults.DefaultCurrencyExchangeRate;
    }

    #endregion

    #region Country / locale

    /// <summary>
    /// Accepts comma, semicolon or space as separators, so "SE, FI;NO" gives three entries. Codes
    /// that NormalizeCountry rejects are dropped and duplicates are removed.
    /// </summary>
    private static IList<string> ParseAllowedCountries(string? value)
    {
        return (value ?? "")
            .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(SveaLocaleHelper.NormalizeCountry)
            .Where(code => code != null)
            .Distinct()
            .ToList();
    }

    public virtual async Task<bool> IsCountryAllowedAsync(Address? billingAddress, SveaCheckoutSettings? settings)
    {
        settings ??= baseSettings;

        var allowedCountries = ParseAllowedCountries(settings.AllowedCountryCodes);

        // An empty allowed-country list means every country is accepted, even without a billing
        // address.
        if (!allowedCountries.Any())
            return true;

        // With a restriction configured, a billing address without a positive country id is
        // refused.
        if (billingAddress?.CountryId is null or <= 0)
            return false;

        var country = await countryService.GetCountryByIdAsync(billingAddress.CountryId.Value);
        var countryCode = SveaLocaleHelper.NormalizeCountry(country?.TwoLetterIsoCode);

        return countryCode != null && allowedCountries.Contains(countryCode);
    }

    public virtual async Task<string> GetCountryCodeAsync(Order? order, SveaCheckoutSettings? settings)
    {
        settings ??= baseSettings;
        // The billing address is loaded only when the billing country setting is on, which saves
        // the lookup otherwise.
        var billingAddress = settings.UseBillingCountry && order is not null ? await addressService.GetAddressByIdAsync(order.BillingAddressId) : null;
        return await GetCountryCodeAsync(billingAddress, settings);
    }

    public virtual async Task<string> GetCountryCodeAsync(Address? billingAddress, SveaCheckoutSettings? settings)
    {
        settings ??= baseSettings;

        // Fallback chain: the normalized billing country when enabled and resolvable, then the
        // normalized configured country, then the plugin default.
        if (settings.UseBillingCountry && billingAddress?.CountryId is > 0)
        {
            var country = await countryService.GetCountryByIdAsync(billingAddress.CountryId.Value);
            var billingCountry = SveaLocaleHelper.NormalizeCountry(country?.TwoLetterIsoCode);

            if (billingCountry is not null)
                return billingCountry;
        }

        return SveaLocaleHelper.NormalizeCountry(settings.CountryCode) ?? SveaCheckoutDefaults.DefaultCountryCode;
    }

    public virtual async Task<string> GetLocaleAsync(int languageId)
    {
        var language = await languageService.GetLanguageByIdAsync(languageId);
        var uniqueSeoCode = language?.UniqueSeoCode;

        // The language code is matched against the supported locales without regard to case, and
        // the language's own spelling is returned; anything unsupported falls back to the default
        // locale.
        return !string.IsNullOrEmpty(uniqueSeoCode) && SveaCheckoutDefaults.SupportedLocales.Contains(uniqueSeoCode, StringComparer.OrdinalIgnoreCase)
            ? uniqueSeoCode
            : SveaCheckoutDefaults.DefaultLocale;
    }

    public virtual Task<string> BuildClientOrderNumberAsync(Order order, int attemptNumber)
    {
        // Limited to ASCII letters and digits plus '-' and '_', so non-ASCII letters are removed
        // as well.
        static bool IsAllowedChar(char c) => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_';

        if (order is null)
            throw new ArgumentNullException(nameof(order));

        // Letters, digits and '-'/'_' are kept; everything else is filtered out.
        var primaryOrderNumber = new string((order.CustomOrderNumber ?? "").Where(IsAllowedChar).ToArray());
        // If filtering leaves nothing, for example a custom number of "#/ ", the numeric order id
        // is used.
        if (string.IsNullOrEmpty(primaryOrderNumber))
            primaryOrderNumber = FormatOrderId(order.Id);

        // The first attempt, and any attempt number of one or below, returns the base number cut
        // to the client order number limit, with no suffix.
        if (attemptNumber <= 1)
            return Task.FromResult(Truncate(primaryOrderNumber, SveaCheckoutDefaults.ClientOrderNumberMaxLength));

        // Each retry draws six characters from a cryptographic RNG, so repeated attempts for the
        // same order almost always send different numbers.
        var suffix = new string(Enumerable.Range(0, 6)
            .Select(_ => SuffixAlphabet[RandomNumberGenerator.GetInt32(SuffixAlphabet.Length)])
            .ToArray());

        // The base number is cut to 25 characters before the separator and the suffix are
        // appended; for example, "AB123" on attempt 2 becomes "AB123", the separator, then six
        // random characters.
        return Task.FromResult(primaryOrderNumber[..Math.Min(primaryOrderNumber.Length, 25)]
            + SveaCheckoutDefaults.ClientOrderNumberSeparator + suffix);
    }

    #endregion
}
