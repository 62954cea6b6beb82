/*
 * Implements the nopCommerce payment-method contract for Svea Checkout, mostly by deciding how an
 * order moves between the store and Svea and by passing capture, refund and void to
 * ISveaCheckoutManager. ProcessPaymentAsync first asks SveaPlaceOrderToken for a Svea order id
 * tied to the order GUID; if one is found, the order is accepted as pending with that id. Without
 * one, the store's CreateOrderMode decides: AfterPayment fails the payment, and any other mode
 * leaves it pending so that PostProcessPaymentAsync redirects the buyer to the Svea checkout
 * route. HidePaymentMethodAsync gates the method on cart, credentials, currency and billing
 * country, and install, uninstall and update keep settings, locale resources and the active-method
 * list in step.
 */
using MelveVo.Plugin.Payments.SveaCheckout.Components;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Web.Framework.Mvc.Routing;
using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using MelveVo.Plugin.Payments.SveaCheckout.Helpers;
using MelveVo.Plugin.Payments.SveaCheckout.Services;
using System.Globalization;

namespace MelveVo.Plugin.Payments.SveaCheckout;

public class SveaCheckoutProcessor : BasePlugin, IPaymentMethod
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly INopUrlHelper _nopUrlHelper;
    private readonly ISveaCheckoutManager _sveaManager;
    private readonly ICustomerService _customerService;
    private readonly ILocalizationService _localizationService;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly ISettingService _settingService;
    private readonly IStoreContext _storeContext;
    private readonly IWorkContext _workContext;
    private readonly IWebHelper _webHelper;
    private readonly ILogger _logger;
    private readonly PaymentSettings _paymentSettings;
    private readonly SveaCheckoutSettings _sveaCheckoutSettings;
    /// <summary>
    /// Copied once from the settings in the constructor, so a change to showDebugInfo is not seen
    /// by an instance that already exists.
    /// </summary>
    private readonly bool _showDebugInfo;
    private readonly ZENDATRALogger _zendatraLogger;

    public SveaCheckoutProcessor(IHttpContextAccessor httpContextAccessor,
        INopUrlHelper nopUrlHelper,
        ISveaCheckoutManager sveaCheckoutManager,
        ICustomerService customerService,
        ILocalizationService localizationService,
        IOrderTotalCalculationService orderTotalCalculationService,
        IShoppingCartService shoppingCartService,
        ISettingService settingService,
        IStoreContext storeContext,
        IWorkContext workContext,
        IWebHelper webHelper,
        ILogger logger,
        PaymentSettings paymentSettings,
        SveaCheckoutSettings sveaCheckoutSettings,
        ZENDATRALogger zendatraLogger)
    {
        _httpContextAccessor = httpContextAccessor;
        _nopUrlHelper = nopUrlHelper;
        _sveaManager = sveaCheckoutManager;
        _customerService = customerService;
        _localizationService = localizationService;
        _orderTotalCalculationService = orderTotalCalculationService;
        _shoppingCartService = shoppingCartService;
        _settingService = settingService;
        _storeContext = storeContext;
        _workContext = workContext;
        _webHelper = webHelper;
        _logger = logger;
        _paymentSettings = paymentSettings;
        _sveaCheckoutSettings = sveaCheckoutSettings;
        _showDebugInfo = sveaCheckoutSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    /// <summary>
    /// Does nothing unless debug output is enabled and a ZENDATRALogger was supplied, so callers
    /// can call it without checking first.
    /// </summary>
    private async Task DebugLogAsync(string message)
    {
        if (_showDebugInfo && _zendatraLogger != null) await _zendatraLogger.LogMessageAsync(message);
    }

    public async Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest)
    {
        // When the lookup for this order GUID gives a Svea order id, the order is accepted as
        // Pending. The id is written with the invariant culture, for example 12345 and never "12
        // 345", so that later capture, refund or void calls can read it back from
        // AuthorizationTransactionId.
        if (SveaPlaceOrderToken.TryConsume(processPaymentRequest.OrderGuid, out var sveaOrderIdFromCallback))
        {
            if (_showDebugInfo)
            {
                await DebugLogAsync($"Svea Place Order confirmed for Nop order GUID {processPaymentRequest.OrderGuid}. Svea order id {sveaOrderIdFromCallback}.");
            }

            return new ProcessPaymentResult
            {
                NewPaymentStatus = PaymentStatus.Pending,
                AuthorizationTransactionId = sveaOrderIdFromCallback.ToString(CultureInfo.InvariantCulture),
                AuthorizationTransactionResult = ""
            };
        }

        // Loads the settings for the request's store through the manager, not the injected
        // _sveaCheckoutSettings, so each store's own CreateOrderMode applies.
        var settings = await _sveaManager.LoadSettingsAsync(processPaymentRequest.StoreId);

        // In AfterPayment mode, reaching this point without a Svea order id always ends in a
        // failed payment. In any other mode the order is left Pending and the buyer pays in
        // PostProcessPaymentAsync.
        if (settings.CreateOrderMode == CreateOrderMode.AfterPayment)
        {
            return await ProcessPaymentAfterOrderAsync(processPaymentRequest);
        }

        return new ProcessPaymentResult
        {
            NewPaymentStatus = PaymentStatus.Pending
        };
    }

    /// <summary>
    /// Never succeeds. It exists to refuse payment requests that arrive in AfterPayment mode
    /// without a Svea order id, and to log enough detail to trace them.
    /// </summary>
    private async Task<ProcessPaymentResult> ProcessPaymentAfterOrderAsync(ProcessPaymentRequest processPaymentRequest)
    {
        var result = new ProcessPaymentResult();

        try
        {
            // The error is added before any logging, so the payment is still refused if writing
            // the log throws.
            result.AddError(await _localizationService.GetResourceAsync("Plugins.MelveVo.SveaCheckout.UnexpectedPaymentError"));

            // The total is formatted with the invariant culture so the log reads the same on every
            // server, for example 1234.50 rather than 1234,50.
            var message = $"Svea payment was requested without a confirmed Svea order.\r\n" +
                          $"Nop order GUID: {processPaymentRequest.OrderGuid}.\r\n" +
                          $"Customer id: {processPaymentRequest.CustomerId}.\r\n" +
                          $"Order total: {processPaymentRequest.OrderTotal.ToString(CultureInfo.InvariantCulture)}.";

            await _logger.ErrorAsync(message, null, null);
            await DebugLogAsync(message);
        }
        catch (Exception exception)
        {
            // Adds a fallback error only when the localized one was never added, for example when
            // the resource lookup threw. This keeps the result failed without adding a second
            // error.
            if (!result.Errors.Any())
            {
                result.AddError("SveaCheckout payment processing failed");
            }

            var errorMessage = $"Processing of the payment failed!\r\n" +
                                       $"Nop order GUID: {processPaymentRequest.OrderGuid}";

            await _logger.ErrorAsync(errorMessage, exception, null);
        }

        return result;
    }

    public async Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest)
    {
        // A null request or a request with a null order ends here quietly, with no redirect.
        if (postProcessPaymentRequest?.Order is not { } order)
        {
            return;
        }

        // Orders the manager treats as after-payment orders were settled before the order was
        // created, so they are not sent back to the checkout page.
        if (await _sveaManager.IsAfterPaymentOrderAsync(order))
        {
            return;
        }

        var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);
        if (customer is null)
        {
            return;
        }

        // The route carries both GUIDs so the checkout page can find the customer and the order.
        // The protocol of the current request is reused so an https request stays on https.
        var redirectUrl = _nopUrlHelper.RouteUrl(SveaCheckoutDefaults.CheckoutRoute,
            new { customerGuid = customer.CustomerGuid, orderGuid = order.OrderGuid },
            _webHelper.GetCurrentRequestProtocol());

        if (_showDebugInfo)
        {
            await DebugLogAsync($"Svea Post Order {order.Id} was called. Redirecting back to Place Order page: {redirectUrl}");
        }

        // The call must run inside an HTTP request, because the response redirect is set directly
        // on HttpContext.
        _httpContextAccessor.HttpContext!.Response.Redirect(redirectUrl);
    }

    /// <summary>
    /// Returns true to hide the method. The checks run from cheapest to dearest: a recurring cart,
    /// then missing credentials, an unsupported currency and finally a disallowed billing country.
    /// Any exception is logged and returns false, so the method stays visible when the checks
    /// themselves fail.
    /// </summary>
    public async Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart)
    {
        try
        {
            // At this point the variable only means the cart has items. A null or empty cart skips
            // the recurring check and moves on to the store checks.
            var hasRecurring = cart != null && cart.Any();
            if (hasRecurring)
            {
                hasRecurring = await _shoppingCartService.ShoppingCartIsRecurringAsync(cart);
                if (hasRecurring)
                {
                    return true;
                }
            }

            var store = await _storeContext.GetCurrentStoreAsync();
            var settings = await _sveaManager.LoadSettingsAsync(store.Id);

            if (!_sveaManager.HasCredentials(settings))
            {
                return true;
            }

            if (await _sveaManager.GetSveaCurrencyAsync(settings) is null)
            {
                return true;
            }

            var customer = await _workContext.GetCurrentCustomerAsync();
            // The billing address is passed on unchanged, even if the customer has none, and
            // IsCountryAllowedAsync decides what that means.
            var customerAddress = await _customerService.GetCustomerBillingAddressAsync(customer);
            if (!await _sveaManager.IsCountryAllowedAsync(customerAddress, settings))
            {
                return true;
            }

            return false;
        }
        catch (Exception exception)
        {
            await _logger.ErrorAsync("SveaCheckout: " + exception.Message, exception, null);
            return false;
        }
    }

    /// <summary>
    /// Uses the injected settings, not store-specific ones. AdditionalFeePercentage decides whether
    /// AdditionalFee is applied as a fixed amount or as a percentage of the cart.
    /// </summary>
    public async Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart)
    {
        return await _orderTotalCalculationService.CalculatePaymentAdditionalFeeAsync(cart,
                _sveaCheckoutSettings.AdditionalFee, _sveaCheckoutSettings.AdditionalFeePercentage);
    }

    public async Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest)
    {
        return await _sveaManager.CaptureAsync(capturePaymentRequest);
    }

    public async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
    {
        return await _sveaManager.RefundAsync(refundPaymentRequest);
    }

    /// <summary>
    /// These flags tell nopCommerce to offer capture, partial and full refund, and void in admin.
    /// Each of those actions reaches the matching manager call above.
    /// </summary>
    public bool SupportCapture => true;

    public bool SupportPartiallyRefund => true;

    public bool SupportRefund => true;

    public bool SupportVoid => true;

    public RecurringPaymentType RecurringPaymentType => RecurringPaymentType.NotSupported;

    /// <summary>
    /// Reported as Standard only when orders are created after payment and the platform skips the
    /// payment-info step for redirection methods. For example, AfterPayment with the skip option on
    /// gives Standard, while BeforePayment always gives Redirection and the post-process redirect.
    /// </summary>
    public PaymentMethodType PaymentMethodType => _sveaCheckoutSettings.CreateOrderMode == CreateOrderMode.AfterPayment && _paymentSettings.SkipPaymentInfoStepForRedirectionPaymentMethods
        ? PaymentMethodType.Standard
        : PaymentMethodType.Redirection;

    public async Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest)
    {
        return await _sveaManager.VoidAsync(voidPaymentRequest);
    }

    /// <summary>
    /// A request with no InitialOrder is the first order of a subscription and goes through normal
    /// processing. Every later cycle is refused with an error.
    /// </summary>
    public async Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest)
    {
        if (processPaymentRequest.InitialOrder is null)
        {
            return await ProcessPaymentAsync(processPaymentRequest);
        }

        var result = new ProcessPaymentResult();

        result.AddError("SveaCheckout - Recurring payment not supported. Only the first order can be a subscription");

        return result;
    }

    /// <summary>
    /// Returns a result with no errors, so cancelling a subscription never fails at this step.
    /// </summary>
    public Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest) =>
        Task.FromResult(new CancelRecurringPaymentResult());

    /// <summary>
    /// Only orders that are not after-payment orders can be post-processed again, which lets the
    /// buyer be redirected to Svea once more. A null order throws ArgumentNullException.
    /// </summary>
    public async Task<bool> CanRePostProcessPaymentAsync(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);

        return !await _sveaManager.IsAfterPaymentOrderAsync(order);
    }

    /// <summary>
    /// No form fields are collected, so validation always passes with an empty list.
    /// </summary>
    public Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form) => Task.FromResult<IList<string>>(new List<string>());

    public Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form) => Task.FromResult(new ProcessPaymentRequest());

    public override string GetConfigurationPageUrl() =>
        _webHelper.GetStoreLocation() + "Admin/SveaCheckoutSettings/Configure";

    public Type GetPublicViewComponent() => typeof(SveaCheckoutViewComponent);

    public async Task<string> GetPaymentMethodDescriptionAsync() =>
        await _localizationService.GetResourceAsync("Plugins.MelveVo.SveaCheckout.PaymentMethodDescription");

    /// <summary>
    /// Skipping payment info needs both the AfterPayment mode and the plugin's own SkipPaymentInfo
    /// flag.
    /// </summary>
    public bool SkipPaymentInfo => _sveaCheckoutSettings.CreateOrderMode == CreateOrderMode.AfterPayment && _sveaCheckoutSettings.SkipPaymentInfo;

    /// <summary>
    /// Installs locale resources first, then saves the defaults: sandbox on, AfterPayment mode,
    /// authorize and capture, and blank credentials to be filled in on the configuration page.
    /// After that the method is added to the active list.
    /// </summary>
    public override async Task InstallAsync()
    {
        await InstallLocaleResources.InstallAsync();

        var setting = new SveaCheckoutSettings
        {
            UseSandbox = true,
            MerchantId = "",
            CheckoutSecret = "",
            CountryCode = SveaCheckoutDefaults.DefaultCountryCode,
            Currency = SveaCheckoutDefaults.DefaultCurrency,
            UseBillingCountry = true,
            AllowedCountryCodes = "",
            CreateOrderMode = CreateOrderMode.AfterPayment,
            RefundWhenOrderFails = false,
            TransactMode = TransactMode.AuthorizeAndCapture,
            RequireElectronicIdAuthentication = false,
            SendPresetValues = true,
            PresetValuesReadOnly = false,
            PartnerKey = "",
            TermsUrl = "",
            SkipPaymentInfo = true,
            ShowCheckoutOnPaymentInfo = true,
            RedirectionTip = "",
            AdditionalFee = 0,
            AdditionalFeePercentage = false,
            showDebugInfo = false,
            SerialNumber = ""
        };

        await _settingService.SaveSettingAsync(setting);

        // PaymentSettings is resolved fresh from the engine here, not from the injected field,
        // before the list is changed and saved.
        var paymentSettings = EngineContext.Current.Resolve<PaymentSettings>();
        // The Contains check stops a reinstall from adding the system name a second time.
        if (!paymentSettings.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
        {
            paymentSettings.ActivePaymentMethodSystemNames.Add(PluginDescriptor.SystemName);
            await _settingService.SaveSettingAsync(paymentSettings);
        }

        await base.InstallAsync();
    }

    public override async Task UninstallAsync()
    {
        await InstallLocaleResources.UnInstallAsync(SveaCheckoutDefaults.LocalizationPrefix);

        await _settingService.DeleteSettingAsync<SveaCheckoutSettings>();

        var paymentSettings = EngineContext.Current.Resolve<PaymentSettings>();
        // Removes the name only when it is present, so uninstalling more than once leaves the list
        // unchanged.
        if (paymentSettings.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
        {
            paymentSettings.ActivePaymentMethodSystemNames.Remove(PluginDescriptor.SystemName);
            await _settingService.SaveSettingAsync(paymentSettings);
        }

        await base.UninstallAsync();
    }

    /// <summary>
    /// Only fills in settings that were never saved, so values an administrator has already set are
    /// kept. A missing CreateOrderMode becomes BeforePayment here, whereas a fresh install uses
    /// AfterPayment.
    /// </summary>
    public override async Task UpdateAsync(string currentVersion, string targetVersion)
    {
        await InstallLocaleResources.UpdateAsync();

        // Loaded with no store id, so the checks and saves below apply to the shared settings and
        // not to one store's overrides.
        var settings = await _settingService.LoadSettingAsync<SveaCheckoutSettings>();

        if (!await _settingService.SettingExistsAsync(settings, x => x.CreateOrderMode))
        {
            settings.CreateOrderMode = CreateOrderMode.BeforePayment;
            await _settingService.SaveSettingAsync(settings, x => x.CreateOrderMode);
        }

        if (!await _settingService.SettingExistsAsync(settings, x => x.RefundWhenOrderFails))
        {
            settings.RefundWhenOrderFails = false;
            await _settingService.SaveSettingAsync(settings, x => x.RefundWhenOrderFails);
        }

        if (!await _settingService.SettingExistsAsync(settings, x => x.ShowCheckoutOnPaymentInfo))
        {
            settings.ShowCheckoutOnPaymentInfo = false;
            await _settingService.SaveSettingAsync(settings, x => x.ShowCheckoutOnPaymentInfo);
        }
    }
}
