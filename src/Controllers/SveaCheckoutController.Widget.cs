/*
 * Serves the AJAX request that loads the Svea checkout into the payment step. Widget first checks
 * that the plugin is active and that a guest may check out in after-payment mode. It then takes a
 * per-customer lock and, inside it, validates the payment page and prepares the pending checkout's
 * Svea order. The answer is always JSON: an error, a redirect URL, or the Svea GUI snippet with
 * the Svea order id. SveaException and other exceptions are logged and turned into localized
 * messages from two different resource keys.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.SveaCheckout.Helpers;
using MelveVo.Plugin.Payments.SveaCheckout.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.SveaCheckout.Controllers;

public partial class SveaCheckoutController : Nop.Web.Framework.Controllers.BasePaymentController
{
    #region AJAX

    /// <summary>
    /// Initializes the checkout and returns the snippet to insert into Payment Details.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Widget()
    {
        // When the plugin is not active, the request ends before any customer or store lookup.
        if (!await IsPluginActiveAsync())
            return ErrorJson("Nepřihlášený uživatel");

        var customer = await _workContext.GetCurrentCustomerAsync();
        var store = await _storeContext.GetCurrentStoreAsync();
        var settings = await _sveaCheckoutManager.LoadSettingsAsync(store.Id);

        // The guest restriction applies only in AfterPayment mode, and only when anonymous
        // checkout is switched off in the order settings.
        if (settings.CreateOrderMode == CreateOrderMode.AfterPayment && await _customerService.IsGuestAsync(customer)
            && !_orderSettings.AnonymousCheckoutAllowed)
        {
            var err = await _localizationService.GetResourceAsync("AnonymousCheckoutNotAllowed");
            return ErrorJson(err);
        }

        // Caching of the checkout page is switched off before the checkout content is produced.
        DisableCheckoutPageCache();

        // Declared outside the try block so that both catch blocks can log the order GUID once it
        // is known.
        SveaPendingCheckout? pending = null;
        try
        {
            // The lock is keyed on the customer GUID, so two requests from the same customer
            // cannot validate and prepare the pending checkout at the same time. It is released
            // when the using block ends, including on early returns.
            using (await SveaOrderLock.LockAsync(customer.CustomerGuid, 30000))
            {
                var (existingPending, redirectUrl, errorMsg)
                    = await ValidatePaymentPageAsync(customer, store, settings);
                pending = existingPending;

                // A warning is checked before a redirect. ValidatePaymentPageAsync never returns
                // both.
                if (!string.IsNullOrEmpty(errorMsg))
                    return ErrorJson(errorMsg);

                if (!string.IsNullOrEmpty(redirectUrl))
                    return Json(new { redirectUrl });

                // Returns the Svea order, whether it is final, whether the cart is empty, and the
                // cart snapshot used for the debug price.
                var (checkoutOrder, isFinal, cartEmpty, snapshot) = await PreparePendingCheckoutForValidationAsync(customer, store, settings, pending);

                // Having passed the two checks above, ValidatePaymentPageAsync returned a pending
                // checkout, which is why pending can be dereferenced here.
                if (isFinal)
                {
                    return Json(new
                    {
                        redirectUrl = GetConfirmationUrl(customer.CustomerGuid, pending!.OrderGuid)
                    });
                }
                if (cartEmpty)
                {
                    return Json(new { redirectUrl = BuildOnePageCheckoutUrl() });
                }

                var snippet = checkoutOrder.Gui?.Snippet;

                // A Svea order that is not created, or that has no snippet, is logged with its id
                // and status and reported as an error instead of an empty widget.
                if (!checkoutOrder.IsCreated || string.IsNullOrWhiteSpace(snippet))
                {
                    await _logger.ErrorAsync(
                        $"Object has not been created yet for id={checkoutOrder.OrderId}, status={checkoutOrder.Status}, customerId={customer.Id}"
                    );
                    var errorTemplate = await _localizationService.GetResourceAsync("PaymentSveaCheckout.Error");
                    return ErrorJson(string.Format(errorTemplate, "gui is null or empty"));
                }

                if (_debugLoggingEnabled)
                {
                    await DebugAsync($"CHK-AJAX cust={customer.Id} ord={pending!.OrderGuid} sv={checkoutOrder.OrderId} status={checkoutOrder.Status} "
                        + $"PRICE={snapshot.OrderTotal} snippetLen={snippet.Length}");
                }

                // The snippet is the Svea GUI markup that the page inserts, and sveaOrderId
                // identifies the Svea order it belongs to.
                return Json(new { snippet, sveaOrderId = checkoutOrder.OrderId });
            }
        }
        catch (SveaException ex)
        {
            // Svea errors and other errors are reported through different resource templates, and
            // both include the exception message.
            await _logger.ErrorAsync($"Svea Checkout error for customer {customer.Id} / Order {pending?.OrderGuid}: {ex.Message}", ex);
            var errorTemplate = await _localizationService.GetResourceAsync("PaymentSveaCheckout.Error");
            return ErrorJson(string.Format(errorTemplate, ex.Message));
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync($"Svea Checkout error for customer {customer.Id} / Order {pending?.OrderGuid}: {ex.Message}", ex);
            var errorTemplate = await _localizationService.GetResourceAsync("PaymentSveaCheckout.ErrorGeneral");
            return ErrorJson(string.Format(errorTemplate, ex.Message));
        }
    }
    #endregion
}
