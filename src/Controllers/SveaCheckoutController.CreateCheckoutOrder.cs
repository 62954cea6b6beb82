/*
 * Creates the shop order after the customer returns from the provider, when no shop order exists
 * yet for the order guid. It runs as the order's customer when the request's customer differs and
 * reads that customer's pending checkout. It then polls the current attempt until the provider
 * leaves the Created status, falling back to a finished earlier attempt for the same order guid.
 * Only a final provider order leads to order creation and completion; other states end in a
 * warning page or a redirect. The original customer is restored afterwards on every path.
 */
using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.SveaCheckout.Helpers;
using MelveVo.Plugin.Payments.SveaCheckout.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.SveaCheckout.Controllers;

public partial class SveaCheckoutController : BasePaymentController
{
    private async Task<IActionResult> CreateSveaCheckoutOrder(Customer customer, Guid orderGuid, Guid customerGuid, bool differentCustomer)
    {
        // previousCustomer stays null when no switch happened, and the finally block passes it
        // back either way.
        var previousCustomer = differentCustomer ? await SetCustomerForOrderAsync(customer) : null;
        SveaCheckoutOrder checkoutOrder = null;
        try
        {
            var store = await _storeContext.GetCurrentStoreAsync();
            var pendingCheckout = await _sveaCheckoutManager.GetPendingCheckoutAsync(customer, store.Id);

            // Without a pending checkout for this order guid, a shop order found by the guid is
            // processed like an existing order; otherwise a generic warning is shown.
            if (pendingCheckout == null || pendingCheckout.OrderGuid != orderGuid)
            {
                var localNopOrder = await _sveaCheckoutManager.GetNopOrderAsync(orderGuid);
                if (localNopOrder != null)
                    return await ProcessCheckoutAsync(localNopOrder, customer, differentCustomer, customerGuid, orderGuid);

                var genericBackMessage = await _localizationService.GetResourceAsync("Plugins.MelveVo.SveaCheckout.AdminOrderCreation.Error.Generic");
                // The return link to one-page checkout is left out when the request runs on behalf
                // of a different customer.
                var returnUrl = differentCustomer ? null : BuildOnePageCheckoutUrl();
                var returnText = await GetCheckoutTextAsync();
                return await RenderWarningAsync(genericBackMessage, returnUrl, returnText);
            }

            var currentAttempt = pendingCheckout.Current;
            if (currentAttempt == null)
            {
                var noAttemptMessage = await _localizationService.GetResourceAsync("Plugins.MelveVo.SveaCheckout.AdminOrderCreation.Error.Generic");
                var returnUrl = differentCustomer ? null : BuildOnePageCheckoutUrl();
                var returnText = await GetCheckoutTextAsync();
                return await RenderWarningAsync(noAttemptMessage, returnUrl, returnText);
            }

            DisableCheckoutPageCache();
            // The loop refetches while the status stays Created and stops at the first other
            // status or a missing order. The delay is skipped after the last try, so a retry count
            // of three waits at most two delays.
            for (var retry = 0; retry < SveaCheckoutDefaults.ConfirmationStatusRetries; retry++)
            {
                checkoutOrder = await _sveaCheckoutManager.GetCheckoutOrderAsync(currentAttempt.SveaOrderId, store.Id);

                if (checkoutOrder is not { IsCreated: true })
                    break;

                if (retry < SveaCheckoutDefaults.ConfirmationStatusRetries - 1)
                    await Task.Delay(SveaCheckoutDefaults.ConfirmationStatusDelayMs);
            }

            // If polling ends without a final order, previous attempts are scanned in order. The
            // first final one whose merchant data names this order guid replaces both the attempt
            // and the provider order.
            if (checkoutOrder == null || !checkoutOrder.IsFinal)
            {
                foreach (var previousAttempt in pendingCheckout.Previous)
                {
                    var previousOrder = await _sveaCheckoutManager.GetCheckoutOrderAsync(previousAttempt.SveaOrderId, store.Id);

                    if (previousOrder is not { IsFinal: true })
                        continue;

                    var merchantData = SveaMerchantData.Parse(previousOrder.MerchantData);
                    if (merchantData == null || merchantData.OrderGuid != orderGuid)
                        continue;

                    currentAttempt = previousAttempt;
                    checkoutOrder = previousOrder;
                    break;
                }
            }

            // checkoutOrder is null here when the last fetch returned nothing and no previous
            // attempt matched.
            if (checkoutOrder == null)
            {
                var noResultMessage = await _localizationService.GetResourceAsync("Plugins.MelveVo.SveaCheckout.AdminOrderCreation.Error.Generic");
                var returnUrl = differentCustomer ? null : BuildOnePageCheckoutUrl();
                var returnText = await GetCheckoutTextAsync();

                return await RenderWarningAsync(noResultMessage, returnUrl, returnText);
            }

            if (_debugLoggingEnabled)
                await DebugAsync($"CreateSveaCheckoutOrder: CustomerId={customer.Id}, orderGuid={orderGuid}, sveaOrderId={checkoutOrder.OrderId}, sveaStatus={checkoutOrder.Status}, differentCustomer={differentCustomer}");

            // A provider order still Created after polling sends the customer back to the embedded
            // checkout page.
            if (checkoutOrder.IsCreated)
                return RedirectToRoute(SveaCheckoutDefaults.CheckoutRoute, new { customerGuid, orderGuid });

            if (checkoutOrder.IsCancelled)
            {
                var resultMessage = await GetCancelledMessageAsync(SveaPaymentState.CheckoutCancelled);
                var returnUrl = differentCustomer ? null : BuildOnePageCheckoutUrl();
                var returnText = await GetCheckoutTextAsync();

                return await RenderWarningAsync(resultMessage, returnUrl, returnText);
            }

            // Any remaining non-final status is reported with the pending message.
            if (!checkoutOrder.IsFinal)
            {
                var resultMessage = await GetCancelledMessageAsync(SveaPaymentState.Pending);
                var returnUrl = differentCustomer ? null : BuildOnePageCheckoutUrl();
                var returnText = await GetCheckoutTextAsync();
                return await RenderWarningAsync(resultMessage, returnUrl, returnText);
            }

            //  Create the order in nopCommerce
            var createOrderResult = await CreateOrderFromPendingWithFallbackAsync(customer, store, pendingCheckout, currentAttempt, checkoutOrder);

            // A creation result without an order goes to the failure handler, and nothing is
            // completed.
            if (createOrderResult.Order == null)
                return await HandleFailedOrderAsync(createOrderResult, checkoutOrder, differentCustomer);

            await FinishCheckoutAsync(createOrderResult, checkoutOrder, store, false);
            // The order is reloaded by id after finishing, and this fresh copy is what the success
            // step receives.
            var localOrder = await _orderService.GetOrderByIdAsync(createOrderResult.Order.Id);

            return await FinishSuccessfulCheckoutCreateOrderAsync(localOrder, checkoutOrder, createOrderResult.AdminOrder, differentCustomer);
        }
        catch (SveaException exception)
        {
            // Provider errors show the provider message. Other exceptions show the
            // unexpected-error text and log the provider order id when one was fetched.
            await _logger.ErrorAsync($"CreateSveaCheckoutOrder: Svea API error. orderGuid={orderGuid}, CustomerId={customer.Id}, Message={exception.Message}", exception, null);

            var errorMessage = string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.SveaCheckout.AdminOrderCreation.Error.Api"), exception.Message);
            var returnUrl = differentCustomer ? null : BuildOnePageCheckoutUrl();
            var returnText = await GetCheckoutTextAsync();

            return await RenderWarningAsync(errorMessage, returnUrl, returnText);
        }
        catch (Exception exception)
        {
            await _logger.ErrorAsync($"CreateSveaCheckoutOrder: unexpected error. sveaOrderId={checkoutOrder?.OrderId}, orderGuid={orderGuid}, CustomerId={customer.Id}, Message={exception.Message}", exception, null);

            var errorMessage = string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.SveaCheckout.AdminOrderCreation.Error.Unexpected"), exception.Message);
            var returnUrl = differentCustomer ? null : BuildOnePageCheckoutUrl();
            var returnText = await GetCheckoutTextAsync();

            return await RenderWarningAsync(errorMessage, returnUrl, returnText);
        }
        finally
        {
            // Restoring runs on every path, including the early returns and both catches.
            await RestoreNopCustomerAsync(previousCustomer);
        }
    }
}
