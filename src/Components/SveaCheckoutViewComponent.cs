/*
 * Builds the payment-info view for the Svea Checkout payment method and fills a PaymentInfoModel
 * with the warnings that block payment. InvokeAsync loads the per-store settings and resolves the
 * view path. It checks the license first, and an expired license short-circuits everything else.
 * It then gathers credential, currency and billing-country warnings. Only in AfterPayment order
 * mode with no warnings so far does PreparePaymentInfoAsync check the cart and totals and, if
 * still clean, fill in start and widget URLs and terms-of-service data. Both methods share the
 * model's Warnings list as the signal that payment may not start.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Stores;
using Nop.Web.Framework.Components;
using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using MelveVo.Plugin.Payments.SveaCheckout.Helpers;
using MelveVo.Plugin.Payments.SveaCheckout.Models;
using MelveVo.Plugin.Payments.SveaCheckout.Services;
using System.Linq;
using System.Net;

namespace MelveVo.Plugin.Payments.SveaCheckout.Components;
/// <summary>
/// Represents a view component for Svea Checkout payment processor.
/// Handles validation and displays errors/warnings before payment.
/// </summary>
[ViewComponent(Name = "SveaCheckout")]
public class SveaCheckoutViewComponent : NopViewComponent
{
    private readonly ISveaCheckoutManager _sveaCheckoutManager;
    private readonly ICustomerService _customerService;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly ICurrencyService _currencyService;
    private readonly IPriceFormatter _priceFormatter;
    private readonly ILocalizationService _localizationService;
    private readonly Nop.Web.Framework.Mvc.Routing.INopUrlHelper _nopUrlHelper;
    private readonly IWorkContext _workContext;
    private readonly IStoreContext _storeContext;
    private readonly Nop.Services.Helpers.IWebHelper _webHelper;
    private readonly Nop.Services.Logging.ILogger _logger;
    private readonly Nop.Core.Domain.Common.CommonSettings _commonSettings;
    private readonly Nop.Core.Domain.Orders.OrderSettings _orderSettings;
    private readonly SveaCheckoutSettings _sveaCheckoutSettings;
    private readonly TestDataPlugin _testDataPlugin;
    /// <summary>
    /// Declared nullable so DebugLogAsync can skip logging when no logger instance is present.
    /// </summary>
    private readonly ZENDATRALogger? _zendatraLogger;
    /// <summary>
    /// Read once from the injected settings at construction, not from the per-store settings
    /// InvokeAsync loads. Debug output follows the injected value even when the store's own setting
    /// differs.
    /// </summary>
    private readonly bool _showDebugInfo;

    public SveaCheckoutViewComponent(
        ISveaCheckoutManager sveaCheckoutManager,
        ICustomerService customerService,
        IShoppingCartService shoppingCartService,
        IOrderTotalCalculationService orderTotalCalculationService,
        IOrderProcessingService orderProcessingService,
        ICurrencyService currencyService,
        IPriceFormatter priceFormatter,
        ILocalizationService localizationService,
        Nop.Web.Framework.Mvc.Routing.INopUrlHelper nopUrlHelper,
        IWorkContext workContext,
        IStoreContext storeContext,
        Nop.Services.Helpers.IWebHelper webHelper,
        Nop.Services.Logging.ILogger logger,
        Nop.Core.Domain.Common.CommonSettings commonSettings,
        Nop.Core.Domain.Orders.OrderSettings orderSettings,
        SveaCheckoutSettings sveaCheckoutSettings,
        TestDataPlugin testDataPlugin,
        ZENDATRALogger zendatraLogger)
    {
        _sveaCheckoutManager = sveaCheckoutManager;
        _customerService = customerService;
        _shoppingCartService = shoppingCartService;
        _orderTotalCalculationService = orderTotalCalculationService;
        _orderProcessingService = orderProcessingService;
        _currencyService = currencyService;
        _priceFormatter = priceFormatter;
        _localizationService = localizationService;
        _nopUrlHelper = nopUrlHelper;
        _workContext = workContext;
        _storeContext = storeContext;
        _webHelper = webHelper;
        _logger = logger;
        _commonSettings = commonSettings;
        _orderSettings = orderSettings;
        _sveaCheckoutSettings = sveaCheckoutSettings;
        _testDataPlugin = testDataPlugin;
        _showDebugInfo = sveaCheckoutSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    /// <summary>
    /// Invokes the view component.
    /// </summary>
    public async Task<IViewComponentResult> InvokeAsync()
    {
        // Load settings for current store
        var store = await _storeContext.GetCurrentStoreAsync();
        // These store-specific settings, not the injected ones, drive every validation and URL
        // decision below.
        var settings = await _sveaCheckoutManager.LoadSettingsAsync(store.Id);

        // Warnings start empty; each check below only appends, and the view renders whatever the
        // list holds at return.
        var model = new PaymentInfoModel
        {
            RedirectionTip = await GetRedirectionTipAsync(settings, store.Id)
        };

        // Use ResolveViewPathHelper to construct the correct view path for the current checkout plugin
        var viewPath = await ResolveViewPathHelper.GetViewPathAsync("Payments/MelveVo.Payments.SveaCheckout/Views/ViewComponents/Default");

        // Check license status - if expired, demo mode is blocking operations
        LicenseStatus licenseStatus;
        // If reading the license status throws, the error is logged and the status is treated as
        // Registered, so the component carries on with normal validation instead of blocking.
        try
        {
            licenseStatus = await _testDataPlugin.GetLicenseStatusAsync();
        }
        catch (Exception ex)
        {
            // The inner catch swallows a failure of the logger itself, so a logging error cannot
            // escape from the fallback path.
            try { await _logger.ErrorAsync(ex.Message, ex); } catch { }
            licenseStatus = LicenseStatus.Registered;
        }

        // Block operations in demo mode
        var isDemoBlocking = licenseStatus == LicenseStatus.Expired || licenseStatus == LicenseStatus.TrialExpired;
        // Only Expired and TrialExpired block. The view then shows just the license message, and
        // credential, currency, country and cart checks never run.
        if (isDemoBlocking)
        {
            model.Warnings.Add(await _testDataPlugin.GetMessageAboutLicenceAsync());
            return View(viewPath, model);
        }

        // Validate credentials
        if (!_sveaCheckoutManager.HasCredentials(settings))
        {
            // These checks do not return early, so a customer can see several warnings at once,
            // e.g. missing credentials and an unsupported currency together.
            model.Warnings.Add(await _localizationService.GetResourceAsync("Plugins.MelveVo.Payments.SveaCheckout.Warning.MissingCredentials"));
        }

        // Validate currency support
        if ((await _sveaCheckoutManager.GetSveaCurrencyAsync(settings)) == null)
        {
            // A null Svea currency for these settings is taken to mean the working currency cannot
            // be used with Svea.
            model.Warnings.Add(await _localizationService.GetResourceAsync("Plugins.MelveVo.Payments.SveaCheckout.Warning.CurrencyUnsupported"));
        }

        // Validate country
        var customer = await _workContext.GetCurrentCustomerAsync();
        var billingAddress = await _customerService.GetCustomerBillingAddressAsync(customer);

        // A missing billing address is reported as a missing country, since the country check
        // below needs the address.
        if (billingAddress == null)
        {
            model.Warnings.Add(await _localizationService.GetResourceAsync("Plugins.MelveVo.Payments.SveaCheckout.Warning.BillingMissingCountry"));
        }
        else if (!await _sveaCheckoutManager.IsCountryAllowedAsync(billingAddress, settings))
        {
            model.Warnings.Add(await _localizationService.GetResourceAsync("Plugins.MelveVo.Payments.SveaCheckout.Warning.CountryNotAllowed"));
        }

        // Validate shopping cart and prepare payment info
        if (settings.CreateOrderMode == CreateOrderMode.AfterPayment && !model.Warnings.Any())
        {
            // Payment info is prepared only in AfterPayment mode and only if no warning was added
            // above, so the start URL is never built for a configuration that already failed
            // validation.
            try
            {
                await PreparePaymentInfoAsync(model, store, settings);
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync("Svea Checkout: preparing payment info failed. " + ex.Message, ex);
                // Preparation may already have set StartsPaymentHere to true before something
                // later threw, such as URL or topic lookup, so it is reset to keep the view from
                // offering a start button alongside the failure warning.
                model.StartsPaymentHere = false;
                model.Warnings.Add(await _localizationService.GetResourceAsync("Plugins.MelveVo.Payments.SveaCheckout.Warning.PaymentInfoFailed"));
            }
        }

        if (_showDebugInfo)
        {
            // customer?.Id keeps the debug line from throwing even though the customer is normally
            // present.
            await DebugLogAsync($"StoreId: {store.Id}, CustomerId: {customer?.Id}, CreateOrderMode: {settings.CreateOrderMode}, HasCredentials: {_sveaCheckoutManager.HasCredentials(settings)}, Warnings: {model.Warnings.Count}");
        }

        return View(viewPath, model);
    }

    /// <summary>
    /// Adds its own cart and amount warnings to the same list. It sets the payment URLs only when
    /// the list is still empty at the end, so any earlier warning leaves StartsPaymentHere false.
    /// </summary>
    private async Task PreparePaymentInfoAsync(PaymentInfoModel model, Nop.Core.Domain.Stores.Store store, SveaCheckoutSettings settings)
    {
        var customer = await _workContext.GetCurrentCustomerAsync();

        // Validate shopping cart and order totals
        var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);
        // An empty cart returns at once; later checks would have no meaningful total to work with.
        if (!cart.Any())
        {
            model.Warnings.Add(await _localizationService.GetResourceAsync("Plugins.MelveVo.Payments.SveaCheckout.Warning.EmptyCart"));
            return;
        }

        // Recurring (subscription) carts are not supported
        if (await _shoppingCartService.ShoppingCartIsRecurringAsync(cart))
        {
            // Recurring carts stop preparation here, before any totals are computed.
            model.Warnings.Add(await _localizationService.GetResourceAsync("Plugins.MelveVo.Payments.SveaCheckout.Warning.SubscriptionCartSku"));
            return;
        }

        // Validate order totals
        var (orderTotal, _, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart);
        // A null total means the calculation could not finish, e.g. because shipping is not yet
        // chosen, so payment cannot start.
        if (!orderTotal.HasValue)
        {
            model.Warnings.Add(await _localizationService.GetResourceAsync("Plugins.MelveVo.Payments.SveaCheckout.Warning.CannotCalculateOrderTotal"));
            return;
        }

        // Min/Max order validation
        var workingCurrency = await _workContext.GetWorkingCurrencyAsync();
        // The subtotal and total minimums are checked independently, so both warnings can appear.
        // Each limit is stored in the primary store currency and converted to the working
        // currency, so a configured 100 shows in the currency the customer shops in.
        if (!await _orderProcessingService.ValidateMinOrderSubtotalAmountAsync(cart))
        {
            var minOrderSubtotalAmount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(_orderSettings.MinOrderSubtotalAmount, workingCurrency);
            model.Warnings.Add(string.Format(
                await _localizationService.GetResourceAsync("Plugins.MelveVo.Payments.SveaCheckout.Warning.MinOrder"),
                await _priceFormatter.FormatPriceAsync(minOrderSubtotalAmount, true, false)));
        }

        if (!await _orderProcessingService.ValidateMinOrderTotalAmountAsync(cart))
        {
            var minOrderTotalAmount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(_orderSettings.MinOrderTotalAmount, workingCurrency);
            model.Warnings.Add(string.Format(
                await _localizationService.GetResourceAsync("Plugins.MelveVo.Payments.SveaCheckout.Warning.MinOrderTotal"),
                await _priceFormatter.FormatPriceAsync(minOrderTotalAmount, true, false)));
        }

        // If no warnings, prepare payment info
        if (model.Warnings.Any())
            return;

        // Reached only when none of the checks above, here or in InvokeAsync, added a warning.
        model.StartsPaymentHere = true;
        model.StartPaymentUrl = Url.RouteUrl(
            routeName: SveaCheckoutDefaults.StartRoute,
            values: null,
            protocol: _webHelper.GetCurrentRequestProtocol());

        // With ShowCheckoutOnPaymentInfo on, the view embeds the checkout widget from WidgetUrl in
        // addition to the start URL.
        if (settings.ShowCheckoutOnPaymentInfo)
        {
            model.EmbedCheckout = true;
            model.WidgetUrl = Url.RouteUrl(
                routeName: SveaCheckoutDefaults.WidgetRoute,
                values: null,
                protocol: _webHelper.GetCurrentRequestProtocol());
        }

        // The terms topic URLs are set only when the order settings ask for terms on the confirm
        // page; otherwise they stay unset.
        model.TermsOfServiceRequired = _orderSettings.TermsOfServiceOnOrderConfirmPage;
        if (model.TermsOfServiceRequired)
        {
            model.TermsOfServicePopup = _commonSettings.PopupForTermsOfServiceLinks;
            model.TermsOfServiceUrl = await _nopUrlHelper.RouteTopicUrlAsync("Conditionsofuse");
            model.TermsOfServicePopupUrl = Url.RouteUrl("TopicPopup",
                new { SystemName = "Conditionsofuse" });
        }

        // Detect whether the request comes from an external checkout route
        string externalRouteName = "";
        // A missing route key gives null and falls back to an empty string. A non-string value
        // makes the cast throw, which is caught and also yields an empty string, so the comparison
        // below never sees null.
        try
        {
            externalRouteName = (string)RouteData.Values[SveaCheckoutDefaults.ExternalCheckoutRouteNameKey] ?? "";
        }
        catch { externalRouteName = ""; }

        // Matched case-insensitively against one fixed route name; any other or empty value leaves
        // ExternalCheckoutPlugin false.
        model.ExternalCheckoutPlugin = externalRouteName.Equals("MelveVo.Payments.SveaCheckout.Trial.ExternalCheckout", StringComparison.InvariantCultureIgnoreCase);

        if (_showDebugInfo)
        {
            await DebugLogAsync($"ExternalRoute: {externalRouteName}, StartPaymentUrl: {model.StartPaymentUrl}, EmbedCheckout: {model.EmbedCheckout}, OrderTotal: {orderTotal}, TermsOfServiceRequired: {model.TermsOfServiceRequired}");
        }
    }

    /// <summary>
    /// A localized per-store setting is returned as stored. Only the resource fallback is
    /// HTML-encoded and wrapped in em, so a fallback of "A &amp; B" becomes "&lt;em&gt;A &amp;amp;
    /// B&lt;/em&gt;", and a blank fallback gives an empty string.
    /// </summary>
    private async Task<string> GetRedirectionTipAsync(SveaCheckoutSettings settings, int storeId)
    {
        var language = await _workContext.GetWorkingLanguageAsync();
        var localized = await _localizationService
            .GetLocalizedSettingAsync(settings, x => x.RedirectionTip, language.Id, storeId, returnDefaultValue: true);

        if (!string.IsNullOrWhiteSpace(localized))
            return localized;

        var fallback = await _localizationService.GetResourceAsync("Plugins.MelveVo.Payments.SveaCheckout.RedirectionTip");
        return string.IsNullOrWhiteSpace(fallback) ? "" : $"<em>{System.Net.WebUtility.HtmlEncode(fallback)}</em>";
    }

    private async Task DebugLogAsync(string message)
    {
        // Both conditions are checked again here, so callers may invoke this without their own
        // guard.
        if (!_showDebugInfo || _zendatraLogger == null)
            return;

        await _zendatraLogger.LogMessageAsync(message);
    }
}
