/*
 * Settles a store order after the customer returns from the Svea page. It checks ownership and
 * whether the order is current, then polls the current attempt's checkout order while it is only
 * created. If that order is not final, it falls back to an earlier completed attempt. For a final
 * payment it passes the order, checkout order and admin order to CheckOrderAsync. It then renders
 * the finalize result, sends the customer back to checkout, or shows a cancellation warning.
 * Whenever differentCustomer is set, warnings omit the order-details link.
 */
using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.SveaCheckout.Models;
using MelveVo.Plugin.Payments.SveaCheckout.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Payments.SveaCheckout.Controllers;

public partial class SveaCheckoutController : BasePaymentController
{
    private async Task<IActionResult> ProcessCheckoutAsync(Order order, Customer customer, bool differentCustomer, Guid customerGuid, Guid orderGuid)
    {
        // A Challenge is returned when the order does not belong to the passed customer.
        if (order.CustomerId != customer.Id)
            return Challenge();

        // An order failing IsCurrentOrder goes straight to its details page without contacting
        // Svea.
        if (!IsCurrentOrder(order))
            return RedirectToRoute(SveaCheckoutDefaults.OrderDetailsRoute, new { orderId = order.Id });

        var currentAttempt = await _sveaCheckoutManager.GetCurrentAttemptAsync(order);
        // With no recorded attempt there is no Svea order id to look up.
        if (currentAttempt == null)
        {
            var checkoutError = await _localizationService.GetResourceAsync(SveaCheckoutDefaults.Locales.CheckoutError);
            var returnUrl = differentCustomer ? null : GetOrderDetailsUrl(order.Id);
            var returnText = await GetOrderDetailsButtonTextAsync();
            return await RenderWarningAsync(checkoutError, returnUrl, returnText);
        }

        DisableCheckoutPageCache();

        SveaCheckoutOrder? checkoutOrder = null;
        SveaAdminOrder? adminOrder = null;
        try
        {
            // Polls while the order is only created, so a just-completed payment has time to turn
            // final. With N retries there are up to N reads and N-1 delays, none after the last
            // read. Any other status, or null, ends the loop at once.
            for (var i = 0; i < SveaCheckoutDefaults.ConfirmationStatusRetries; i++)
            {
                checkoutOrder = await _sveaCheckoutManager.GetCheckoutOrderAsync(currentAttempt.SveaOrderId, order.StoreId);
                if (checkoutOrder?.IsCreated == true)
                {
                    if (i < SveaCheckoutDefaults.ConfirmationStatusRetries - 1)
                        await Task.Delay(SveaCheckoutDefaults.ConfirmationStatusDelayMs);
                }
                else break;
            }

            // Still not final, so an earlier attempt of the same order may have completed, and its
            // checkout order is used instead.
            if (checkoutOrder is not { IsFinal: true })
            {
                var (foundCheckoutOrder, _) = await _sveaCheckoutManager.FindCompletedPreviousAttemptAsync(order);
                if (foundCheckoutOrder != null)
                    checkoutOrder = foundCheckoutOrder;
            }

            if (checkoutOrder == null)
            {
                var checkoutError = await _localizationService.GetResourceAsync(SveaCheckoutDefaults.Locales.CheckoutError);
                var returnUrl = differentCustomer ? null : GetOrderDetailsUrl(order.Id);
                var returnText = await GetOrderDetailsButtonTextAsync();
                return await RenderWarningAsync(checkoutError, returnUrl, returnText);
            }

            if (_debugLoggingEnabled)
            {
                await DebugAsync($"Svea finalize diagnostics: nopOrderId={order.Id}, sveaOrderId={checkoutOrder.OrderId}, status={checkoutOrder.Status}");
            }

            // The admin order, fetched with retry, exists only for final payments. CheckOrderAsync
            // receives it along with the checkout order.
            if (checkoutOrder.IsFinal)
            {
                adminOrder = await _sveaCheckoutManager.GetAdminOrderAsync(checkoutOrder.OrderId, order.StoreId, true);

                await _sveaCheckoutManager.CheckOrderAsync(order, checkoutOrder, adminOrder);
            }
        }
        catch (SveaException ex)
        {
            await _logger.ErrorAsync($"Svea payment for order {currentAttempt.SveaOrderId} for nopCommerce order {order.Id} ended with error {ex.Message}", ex);

            var knownError = await _localizationService.GetResourceAsync(SveaCheckoutDefaults.Locales.PaymentResultCodeKnownError);
            var errorMessage = string.Format(knownError, ex.Message);
            var returnUrl = differentCustomer ? null : GetOrderDetailsUrl(order.Id);
            var returnText = await GetOrderDetailsButtonTextAsync();
            return await RenderWarningAsync(errorMessage, returnUrl, returnText);
        }
        catch (Exception ex)
        {
            // Logs the checkout order's id when one was read, otherwise the attempt's id.
            await _logger.ErrorAsync($"Error processing Svea payment {checkoutOrder?.OrderId ?? currentAttempt.SveaOrderId} for nopCommerce order {order.Id}: {ex.Message}", ex);

            var unknownError = await _localizationService.GetResourceAsync(SveaCheckoutDefaults.Locales.PaymentResultCodeUnknownError);
            var errorMessage = string.Format(unknownError, ex.Message);
            var returnUrl = differentCustomer ? null : GetOrderDetailsUrl(order.Id);
            var returnText = await GetOrderDetailsButtonTextAsync();
            return await RenderWarningAsync(errorMessage, returnUrl, returnText);
        }

        // adminOrder was assigned in the same final-only branch above, so it is set here.
        if (checkoutOrder.IsFinal)
            return await FinalizeConfirmedOrderHtmlAsync(checkoutOrder, adminOrder, order, differentCustomer);

        // Still only created after every retry, so the customer goes back to the checkout route to
        // finish paying.
        if (checkoutOrder.IsCreated)
            return RedirectToRoute(SveaCheckoutDefaults.CheckoutRoute, new { customerGuid, orderGuid });

        // Reloaded so the payment status reflects changes made since the order was loaded, for
        // example by a Push callback.
        order = await _orderService.GetOrderByIdAsync(order.Id); //get the latest status
        var pending = order.PaymentStatus == PaymentStatus.Pending && differentCustomer == false;
        // A cancelled checkout maps to the checkout-specific text, and everything else maps to
        // Failed and the generic text.
        var state = checkoutOrder.IsCancelled ? SveaPaymentState.CheckoutCancelled : SveaPaymentState.Failed;
        var cancelledMessage = await GetCancelledMessageAsync(state);
        var paymentReturnUrl = pending ? GetOrderDetailsUrl(order.Id) : null;
        var paymentReturnText = await GetOrderDetailsButtonTextAsync();
        return await RenderWarningAsync(cancelledMessage, paymentReturnUrl, paymentReturnText);
    }
}
