/*
 * Drives the storefront side of the Svea after-payment checkout on nopCommerce. Start checks that
 * the plugin is active, that the store runs in after-payment mode and that guests may check out.
 * It then gets or creates a pending checkout and sends the browser, or an AJAX caller as JSON, to
 * the checkout page, another redirect or a warning. Once Svea has an order, the finishing helpers
 * take the order produced by CreateOrderFromPendingWithFallbackAsync and run order and
 * fraud-control checks, cancelling the Svea order when a step fails. They then write internal
 * order notes about email changes and shipping, and redirect to the confirmation route built from
 * the order's merchant data.
 */
using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.SveaCheckout.Helpers;
using MelveVo.Plugin.Payments.SveaCheckout.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Framework.Controllers;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.SveaCheckout.Controllers;

public partial class SveaCheckoutController : BasePaymentController
{
    #region Fields

    private readonly ISveaCheckoutManager _sveaCheckoutManager;
    private readonly IPaymentPluginManager _paymentPluginManager;
    private readonly IOrderService _orderService;
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly IProductService _productService;
    private readonly ICustomerService _customerService;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly ICurrencyService _currencyService;
    private readonly IPriceFormatter _priceFormatter;
    private readonly ILocalizationService _localizationService;
    private readonly IWorkContext _workContext;
    private readonly IStoreContext _storeContext;
    private readonly IWebHelper _webHelper;
    private readonly ILogger _logger;
    private readonly OrderSettings _orderSettings;
    private readonly SveaCheckoutSettings _sveaCheckoutSettings;
    /// <summary>
    /// Read once in the constructor from the injected settings' showDebugInfo, so Start's debug
    /// logging follows that value and not the per-store settings Start loads itself.
    /// </summary>
    private readonly bool _debugLoggingEnabled;
    private readonly ZENDATRALogger _zendatraLogger;

    #endregion

    #region Ctor

    public SveaCheckoutController(ISveaCheckoutManager sveaCheckoutManager,
        IPaymentPluginManager paymentPluginManager,
        IOrderService orderService,
        IOrderProcessingService orderProcessingService,
        IShoppingCartService shoppingCartService,
        IProductService productService,
        ICustomerService customerService,
        IGenericAttributeService genericAttributeService,
        ICurrencyService currencyService,
        IPriceFormatter priceFormatter,
        ILocalizationService localizationService,
        IWorkContext workContext,
        IStoreContext storeContext,
        IWebHelper webHelper,
        ILogger logger,
        OrderSettings orderSettings,
        SveaCheckoutSettings sveaCheckoutSettings,
        ZENDATRALogger zendatraLogger)
    {
        _sveaCheckoutManager = sveaCheckoutManager;
        _paymentPluginManager = paymentPluginManager;
        _orderService = orderService;
        _orderProcessingService = orderProcessingService;
        _shoppingCartService = shoppingCartService;
        _productService = productService;
        _customerService = customerService;
        _genericAttributeService = genericAttributeService;
        _currencyService = currencyService;
        _priceFormatter = priceFormatter;
        _localizationService = localizationService;
        _workContext = workContext;
        _storeContext = storeContext;
        _webHelper = webHelper;
        _logger = logger;
        _orderSettings = orderSettings;
        _sveaCheckoutSettings = sveaCheckoutSettings;
        _debugLoggingEnabled = sveaCheckoutSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    #endregion

    #region Helpers

    private async Task DebugAsync(string message)
    {
        await _zendatraLogger.DebugAsync(message);
    }

    /// <summary>
    /// Loads the payment plugin by its system name and reports whether it is active; Start throws a
    /// NopException when this is false.
    /// </summary>
    private async Task<bool> EnsureActiveAsync()
    {
        return _paymentPluginManager.IsPluginActive(await _paymentPluginManager.LoadPluginBySystemNameAsync(PluginLog.SystemName));
    }

    /// <summary>
    /// Compares the order's payment method with the plugin system name, ignoring case, so "SVEA..."
    /// and "svea..." both match; a null order compares null with the name.
    /// </summary>
    private static bool IsCurrentOrder(Order order)
    {
        return string.Equals(order?.PaymentMethodSystemName, PluginLog.SystemName, StringComparison.OrdinalIgnoreCase);
    }

    private async Task<IActionResult> RenderWarningAsync(string warning, string returnUrl = null, string returnText = null)
    {
        ViewBag.Warning = warning;
        ViewBag.ReturnUrl = returnUrl;
        ViewBag.ReturnText = returnText;

        // With no return URL the back link always points to the Start action with the localized
        // "StartPayment" text, replacing any returnText the caller passed.
        if (string.IsNullOrWhiteSpace(returnUrl))
        {
            returnText = await _localizationService.GetResourceAsync(SveaCheckoutDefaults.LocalizationPrefix + "StartPayment");
            ViewBag.ReturnUrl = Url.Action(nameof(Start));
            ViewBag.ReturnText = returnText;
        }

        return View($"{PluginLog.Folder}/Views/Checkout/Warning.cshtml");
    }

    private string GetRequestProtocol()
    {
        return _webHelper.GetCurrentRequestProtocol();
    }

    /// <summary>
    /// True only when the checkout order carries a validation callback URL and the manager does not
    /// treat it as public; a null order, null merchant settings or blank URL give false.
    /// </summary>
    private bool NeedsRelativeValidationUrl(SveaCheckoutOrder checkoutOrder)
    {
        var validationUrl = checkoutOrder?.MerchantSettings?.CheckoutValidationCallBackUri;

        return !string.IsNullOrWhiteSpace(validationUrl)
            && !_sveaCheckoutManager.IsPublicUrl(validationUrl);
    }

    /// <summary>
    /// Passing the current request protocol makes RouteUrl build an absolute URL, unlike the order
    /// details URL below, which stays relative.
    /// </summary>
    private string GetCheckoutUrl(Guid customerGuid, Guid orderGuid)
    {
        return Url.RouteUrl(SveaCheckoutDefaults.CheckoutRoute, new { customerGuid, orderGuid }, GetRequestProtocol());
    }

    private string GetConfirmationUrl(Guid customerGuid, Guid orderGuid)
    {
        return Url.RouteUrl(SveaCheckoutDefaults.ConfirmationRoute, new { customerGuid, orderGuid }, GetRequestProtocol());
    }

    private string GetOrderDetailsUrl(int orderId)
    {
        return Url.RouteUrl(SveaCheckoutDefaults.OrderDetailsRoute, new { orderId });
    }

    private async Task<string> GetOrderDetailsButtonTextAsync()
    {
        return await _localizationService.GetResourceAsync("PageTitle.OrderDetails");
    }

    /// <summary>
    /// Gets the first non-empty value of the named properties (JSON names, case-insensitive).
    /// </summary>
    private static string GetPropertyCaseInsensitive(object source, params string[] names)
    {
        if (source == null)
            return null;

        var json = source as JObject ?? JObject.FromObject(source);
        return names.Select(name => json.GetValue(name, StringComparison.OrdinalIgnoreCase)?.ToString())
            .FirstOrDefault(value => !string.IsNullOrEmpty(value));
    }

    private async Task<string> BuildStartActionUrlAsync()
    {
        // Falls back from the named route to the Start action and finally to an empty string, so
        // callers never get null.
        return Url.RouteUrl(SveaCheckoutDefaults.StartRoute)
            ?? Url.Action(nameof(Start))
            ?? string.Empty;
    }

    private string BuildAjaxStartActionUrl()
    {
        // Unlike the builder above there is no fallback, so this is null when the route is not
        // registered.
        return Url.RouteUrl(SveaCheckoutDefaults.StartRoute);
    }

    private async Task<string> BuildAjaxReinitializeCheckoutActionUrlAsync()
    {
        return Url.RouteUrl("SveaCheckout.ReinitializeCheckout")
            ?? Url.Action("ReinitializeCheckout", "SveaCheckout")
            ?? string.Empty;
    }

    private string BuildOnePageCheckoutUrl()
    {
        return Url.RouteUrl("OpcCheckout");
    }

    private async Task<string> BuildRemoveCouponActionUrlAsync()
    {
        return Url.RouteUrl("ShoppingCart.RemoveDiscountCoupon")
            ?? Url.Action("RemoveDiscountCoupon", "ShoppingCart")
            ?? string.Empty;
    }

    /// <summary>
    /// Tells browsers and proxies not to cache the response, so going back re-requests the checkout
    /// page instead of showing stale checkout state.
    /// </summary>
    private void DisableCheckoutPageCache()
    {
        Response.Headers.CacheControl = "no-cache, no-store, max-age=0, must-revalidate";
        Response.Headers.Pragma = "no-cache";
    }

    /// <summary>
    /// This (bool, string) overload wins over the base Json(object) for a bool argument, while
    /// Start's anonymous objects still go to the base one. The body is serialized with Newtonsoft;
    /// status is 200 when valid and 400 otherwise.
    /// </summary>
    private IActionResult Json(bool valid, string message = null)
    {
        var payload = JsonConvert.SerializeObject(new SveaValidationResponse
        {
            Valid = valid,
            Message = message
        });

        return new ContentResult
        {
            StatusCode = valid ? StatusCodes.Status200OK : StatusCodes.Status400BadRequest,
            Content = payload,
            ContentType = SveaCheckoutDefaults.JsonContentType
        };
    }

    /// <summary>
    /// Strips HTML, collapses whitespace and caps length.
    /// </summary>
    private IActionResult JsonCleanedUpUserMessage(string userMessage)
    {
        // Tags become spaces, ends are trimmed, then runs of whitespace collapse to one space.
        // Example: "<b>Out</b>\n of stock" becomes " Out \n of stock", then "Out \n of stock",
        // then "Out of stock". Null becomes empty, and the reply is always the invalid (400) form.
        userMessage = System.Text.RegularExpressions.Regex.Replace(userMessage ?? "", "<[^>]*>", " ").Trim();
        userMessage = System.Text.RegularExpressions.Regex.Replace(userMessage, @"\s+", " ");
        if (userMessage.Length > 200)
        {
            // Messages longer than 200 characters are cut at character 200, which may leave a
            // trailing space.
            userMessage = userMessage.Substring(0, 200);
        }

        return Json(false, userMessage);
    }

    /// <summary>
    /// Products that cannot be found are skipped, so the list can be shorter than the cart; each
    /// entry reads like "Shirt (2)".
    /// </summary>
    private async Task<IList<string>> GetProductNamesAsync(IList<ShoppingCartItem> cart)
    {
        var productNames = new List<string>();

        foreach (var item in cart)
        {
            var product = await _productService.GetProductByIdAsync(item.ProductId);
            if (product != null)
                productNames.Add($"{product.Name} ({item.Quantity})");
        }

        return productNames;
    }

    private async Task<IActionResult> FinishCheckoutCauseOfPushResultAsync(Order order, SveaCheckoutOrder checkoutOrder, Guid customerGuid)
    {
        // Re-reads the Svea checkout order and its admin order; a null checkout order makes the
        // admin lookup use id 0, and the confirmation then falls back to the order passed in.
        var webOrder = await _sveaCheckoutManager.GetCheckoutOrderAsync(checkoutOrder.OrderId, order.StoreId);
        var adminOrder = await _sveaCheckoutManager.GetAdminOrderAsync(webOrder?.OrderId ?? 0, order.StoreId, true);
        var confirmationOrder = webOrder ?? checkoutOrder;
        // The email comes from the cart's top-level "c_email" or "customerEmail" and is compared
        // with the admin order email, ignoring case; any difference produces an order note later.
        var differentCustomer = !string.Equals(
            GetPropertyCaseInsensitive(checkoutOrder.Cart, "c_email", "customerEmail"),
            adminOrder.EmailAddress,
            StringComparison.OrdinalIgnoreCase);

        return await FinishSuccessfulCheckoutCreateOrderAsync(order, confirmationOrder, adminOrder, differentCustomer);
    }

    private async Task<IActionResult> FinishSuccessfulCheckoutAsync(SveaCreateOrderResult result, SveaCheckoutOrder checkoutOrder, bool differentCustomer)
    {
        // The customer is found through the cart's "clientReference"; text that is not a GUID
        // yields Guid.Empty.
        var customerGuid = Guid.TryParse(GetPropertyCaseInsensitive(checkoutOrder.Cart, "clientReference"), out var clientReference)
            ? clientReference
            : Guid.Empty;

        // Both the nop order and the Svea admin order are required before any status change or
        // note is written; otherwise the caller gets an exception naming the Svea order id.
        if (result?.Order == null || result.AdminOrder == null)
            throw new Exception($"Svea checkout order {checkoutOrder.OrderId} did not become an active nopCommerce order.");

        // Only after-payment orders still Pending are authorized here. When UseCleanUpUnpaidOrders
        // returns false the status is forced to Processing and saved; otherwise the status left by
        // MarkAsAuthorizedAsync is kept.
        if (result.CreateOrderMode == CreateOrderMode.AfterPayment && result.Order.OrderStatus == OrderStatus.Pending)
        {
            await _orderProcessingService.MarkAsAuthorizedAsync(result.Order);

            if (!SveaConnection.UseCleanUpUnpaidOrders(_sveaCheckoutSettings))
            {
                result.Order.OrderStatus = OrderStatus.Processing;
                await _orderService.UpdateOrderAsync(result.Order);
            }
        }

        // Saves null as the pending checkout for this customer and store once the order exists.
        await _sveaCheckoutManager.SavePendingCheckoutAsync(await _customerService.GetCustomerByGuidAsync(customerGuid), result.Order.StoreId, null);

        return await FinishSuccessfulCheckoutCreateOrderAsync(
            result.Order,
            checkoutOrder,
            result.AdminOrder,
            differentCustomer);
    }

    private async Task<IActionResult> FinishSuccessfulCheckoutCreateOrderAsync(
        Order order,
        SveaCheckoutOrder checkoutOrder,
        SveaAdminOrder adminOrder,
        bool differentCustomer)
    {
        // The note, hidden from the customer, records the nop customer's email beside the email on
        // the Svea admin order.
        if (differentCustomer)
        {
            await _orderService.InsertOrderNoteAsync(new OrderNote
            {
                OrderId = order.Id,
                Note = $"Customer update successfully found. (Svea)<br/>Order email <b>{(await _customerService.GetCustomerByIdAsync(order.CustomerId))?.Email}</b> was updated to the correct email <b>{adminOrder.EmailAddress}</b>.",
                DisplayToCustomer = false,
                CreatedOnUtc = DateTime.UtcNow
            });
        }

        // Up to three parts are joined with ", ": a pick-up point name (first of four spellings),
        // the admin shipping method description and the cart's "selectedShipping". Example:
        // "Shipping Method: Pick Up Location: Store A, Home delivery". No note is written when all
        // three are empty.
        var shippingMethodNotes = new List<string>();
        var collectionPoint = GetPropertyCaseInsensitive(
            adminOrder.ShippingAddress,
            "collect_point_name",
            "CollectPointName",
            "pickupPointName",
            "PickUpPointName");

        if (!string.IsNullOrEmpty(collectionPoint))
            shippingMethodNotes.Add($"Pick Up Location: {collectionPoint}");

        var shippingMethod = GetPropertyCaseInsensitive(
            adminOrder.ShippingInformation,
            "shipping_method_description",
            "ShippingMethodDescription");

        if (!string.IsNullOrEmpty(shippingMethod))
            shippingMethodNotes.Add(shippingMethod);

        var checkoutShippingMethod = GetPropertyCaseInsensitive(checkoutOrder.Cart, "selectedShipping");
        if (!string.IsNullOrEmpty(checkoutShippingMethod))
            shippingMethodNotes.Add(checkoutShippingMethod);

        if (shippingMethodNotes.Any())
        {
            await _orderService.InsertOrderNoteAsync(new OrderNote
            {
                OrderId = order.Id,
                Note = "Shipping Method: " + string.Join(", ", shippingMethodNotes),
                DisplayToCustomer = false,
                CreatedOnUtc = DateTime.UtcNow
            });
        }

        // Both route values come from the parsed merchant data; if parsing returns null, both are
        // null.
        return RedirectToRoute(
            SveaCheckoutDefaults.ConfirmationRoute,
            new
            {
                customerGuid = SveaMerchantData.Parse(checkoutOrder.MerchantData)?.CustomerGuid,
                orderGuid = SveaMerchantData.Parse(checkoutOrder.MerchantData)?.OrderGuid
            });
    }

    /// <summary>
    /// Only after-payment mode is handled; any other mode returns without doing anything.
    /// throwOnCheckError is true on the callback path and turns some "not ready" outcomes into
    /// exceptions instead of quiet returns.
    /// </summary>
    private async Task FinishCheckoutAsync(SveaCreateOrderResult result, SveaCheckoutOrder checkoutOrder, Store store, bool throwOnCheckError)
    {
        switch (result.CreateOrderMode)
        {
            case CreateOrderMode.AfterPayment:
            {
                var paymentState = GetPropertyCaseInsensitive(
                    checkoutOrder,
                    "PaymentState",
                    "paymentState").ToSveaPaymentState();

                // Any payment state other than Pending cancels the Svea order and returns without
                // an exception.
                if (paymentState != SveaPaymentState.Pending)
                {
                    await _sveaCheckoutManager.TryCancelSveaOrderAsync(store.Id, checkoutOrder.OrderId, "Svea checkout attempt failed.");
                    break;
                }

                // The fraud check below runs only when the fraud-control state is Blocked. Any
                // other state throws a plain Exception on the callback path; that throw is outside
                // the try, so it cancels nothing here.
                if (GetPropertyCaseInsensitive(checkoutOrder, "FraudControlState", "fraudControlState").ToSveaFcState() != SveaFraudControlState.Blocked)
                {
                    if (throwOnCheckError) //callback
                        throw new Exception($"Svea checkout order {checkoutOrder.OrderId} does not have an lifecycle event yet, can ctrl check agreement.");
                    break;
                }

                try
                {
                    var fcCheckResult = await _sveaCheckoutManager.CheckSveaFcAsync(
                        checkoutOrder.OrderId,
                        false,
                        checkoutOrder,
                        store.Id);

                    // "OK" ends the method with no cancellation.
                    if (fcCheckResult == "OK")
                        return;

                    // "Continue" throws only on the callback path; that throw is an
                    // InvalidOperationException, so the catch below also cancels the Svea order
                    // for it.
                    if (fcCheckResult == "Continue")
                    {
                        if (throwOnCheckError) //callback
                            throw new InvalidOperationException("Mormor");
                        break;
                    }

                    // Any other result is treated as failure text, and only the part before the
                    // first '|' is kept. Example: "Rejected|score 90" becomes "Rejected".
                    fcCheckResult = fcCheckResult.Split('|')?.FirstOrDefault();

                    // The customer data is read as a nested JObject under the CustomerData key; if
                    // it is missing or not a JObject the email argument is null.
                    var customerData = checkoutOrder.Cart[SveaOption.CustomerData.ToString()] as JObject;
                    var customerEmail = GetPropertyCaseInsensitive(customerData, "c_email", "customerEmail");

                    // The admin text gets {0} = Svea order id. The customer text gets {0} = order
                    // id, {1} = trimmed check result, {2} = customer GUID from merchant data and
                    // {3} = customer email.
                    var errorMessage = string.Format(
                        await _localizationService.GetResourceAsync(SveaCheckoutDefaults.LocalizationPrefix + "Checkout.FraudScreeningCheckFailed"),
                        checkoutOrder.OrderId);

                    var errorMessageCustomer = string.Format(
                        await _localizationService.GetResourceAsync(SveaCheckoutDefaults.LocalizationPrefix + "Checkout.FraudScreeningCheckFailedCustomer"),
                        checkoutOrder.OrderId,
                        fcCheckResult,
                        SveaMerchantData.Parse(checkoutOrder.MerchantData)?.CustomerGuid,
                        customerEmail);

                    // The customer-facing text is the exception message and the admin text is the
                    // inner exception, so callers can show one and log the other.
                    throw new InvalidOperationException(errorMessageCustomer, new Exception(errorMessage));
                }
                catch (InvalidOperationException)
                {
                    // Every InvalidOperationException from the check, including the failures
                    // raised above, cancels the Svea order before it is rethrown.
                    await _sveaCheckoutManager.TryCancelSveaOrderAsync(store.Id, checkoutOrder.OrderId, "Svea checkout attempt failed.");
                    throw;
                }
            }
        }
    }

    private async Task<SveaCreateOrderResult> ApproveAfterPaymentCheckoutAsync(Customer customer, Store store, SveaPendingCheckout pending, SveaPendingAttempt attempt, SveaCheckoutOrder checkoutOrder)
    {
        // Order creation runs before the try, so a failure there reaches the caller without the
        // cancellation below.
        var result = await CreateOrderFromPendingWithFallbackAsync(
            customer,
            store,
            pending,
            attempt,
            checkoutOrder);

        try
        {
            await _sveaCheckoutManager.CheckOrderAsync(result.Order, checkoutOrder, result.AdminOrder);
            await FinishCheckoutAsync(result, checkoutOrder, store, true);

            return result;
        }
        catch
        {
            // Any failure in the checks or finishing cancels the Svea order, even when
            // FinishCheckoutAsync already tried; if that cancellation is not successful, an order
            // note records the failure before rethrowing.
            if (!(await _sveaCheckoutManager.TryCancelSveaOrderAsync(store.Id, checkoutOrder.OrderId, "Svea checkout attempt failed.")).Success)
                await _sveaCheckoutManager.SaveOrderNoteAsync(result.Order, "Svea checkout: finishing the order after payment failed.", true);

            throw;
        }
    }

    /// <summary>
    /// Gets or creates the pending after-payment checkout.
    /// </summary>
    private async Task<(SveaPendingCheckout pending, string redirectUrl, string warning)> GetOrCreatePendingAfterPaymentCheckoutAsync(Customer customer, Store store, SveaCheckoutSettings settings)
    {
        // Delegates to ValidatePaymentPageAsync; in Start a warning wins over a redirect URL, and
        // the pending checkout is used only when both are empty.
        return await ValidatePaymentPageAsync(customer, store, settings);
    }

    /// <summary>
    /// Prepares the pending checkout for validation.
    /// </summary>
    private async Task<(SveaCheckoutOrder checkoutOrder, bool isFinal, bool cartEmpty, SveaCartSnapshot snapshot)> PreparePendingCheckoutForValidationAsync(Customer customer, Store store, SveaCheckoutSettings settings, SveaPendingCheckout pending)
    {
        // Delegates to PrepareCheckoutOrderAsync with the arguments reordered to pending, store,
        // customer, settings.
        return await PrepareCheckoutOrderAsync(pending, store, customer, settings);
    }

    #endregion

    #region Methods - Svea Page

    /// <summary>
    /// Starts Svea checkout or reflects a warning message if something went wrong.
    /// </summary>
    /// <returns>Redirect result</returns>
    public async Task<IActionResult> Start()
    {
        if (!await EnsureActiveAsync())
            throw new NopException("Svea checkout must be active.");

        // A POST is treated as the AJAX call, so the local RedirectTo and WarningAsync answer with
        // JSON instead of a redirect or the warning view.
        var isAjax = HttpMethods.IsPost(Request.Method);
        var customer = await _workContext.GetCurrentCustomerAsync();
        var store = await _storeContext.GetCurrentStoreAsync();
        var settings = await _sveaCheckoutManager.LoadSettingsAsync(store.Id);
        var backToCheckout = BuildAjaxStartActionUrl();
        var backToCheckoutText = await GetCheckoutTextAsync();

        // Stores not in after-payment mode are sent to the one-page checkout instead.
        if (settings.CreateOrderMode != CreateOrderMode.AfterPayment)
            return RedirectTo(BuildOnePageCheckoutUrl());

        // Guests are challenged to sign in when the order settings forbid anonymous checkout.
        if (await _customerService.IsGuestAsync(customer) && !_orderSettings.AnonymousCheckoutAllowed)
        {
            return Challenge();
        }

        try
        {
            var (pending, redirectUrl, warning) = await GetOrCreatePendingAfterPaymentCheckoutAsync(customer, store, settings);
            if (!string.IsNullOrEmpty(warning))
                return await WarningAsync(warning);

            if (!string.IsNullOrEmpty(redirectUrl))
                return RedirectTo(redirectUrl);

            if (_debugLoggingEnabled)
                await DebugAsync($"Svea checkout redirect for customer '{customer.Id}' store '{store.Id}' order guid '{pending.OrderGuid}' sveaOrderId '{pending.Current?.SveaOrderId}' isAjax: {isAjax}");

            // The checkout page URL carries the customer GUID and the pending checkout's order
            // GUID, both needed by the checkout route.
            return RedirectTo(GetCheckoutUrl(customer.CustomerGuid, pending.OrderGuid));
        }
        catch (Exception exc)
        {
            // Any exception is logged with the customer id and shown as a warning; the localized
            // text gets {0} = exception message.
            await _logger.ErrorAsync($"Error in Svea '{customer.Id}' exception: {exc.Message}", exc);

            var errorText = await _localizationService.GetResourceAsync(SveaCheckoutDefaults.LocalizationPrefix + "Checkout.ReturnToCartError");
            return await WarningAsync(string.Format(errorText, exc.Message));
        }

        IActionResult RedirectTo(string url)
        {
            if (isAjax)
                return Json(new { redirect = url });

            return Redirect(url);
        }

        async Task<IActionResult> WarningAsync(string warningMessage)
        {
            if (isAjax)
                return Json(new { error = 1, message = warningMessage });

            return await RenderWarningAsync(warningMessage, backToCheckout, backToCheckoutText);
        }
    }

    #endregion
}
