/*
 * Renders the embedded provider checkout for an already saved shop order, or redirects when the
 * order cannot be paid. After the ownership and status checks, it reuses the order's current
 * provider attempt if that attempt is still open and has a matching currency and callback setup,
 * refreshing its cart. Otherwise it looks for a finished earlier attempt and then creates a new
 * provider order. Any provider order found final along the way completes the shop order instead of
 * showing the page. Provider and general errors become warning pages that link to the order
 * details.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.SveaCheckout.Helpers;
using MelveVo.Plugin.Payments.SveaCheckout.Models;
using MelveVo.Plugin.Payments.SveaCheckout.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Data;
using Nop.Services;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Web;
using Nop.Web.Factories;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.SveaCheckout.Controllers
{
    public partial class SveaCheckoutController : BasePaymentController
    {
        public async Task<IActionResult> Checkout(Guid customerGuid, Guid orderGuid)
        {
            if (!await IsPluginActiveAsync())
            {
                // An inactive plugin throws instead of rendering a warning page.
                throw new NopException("Enum.MelveVo.Plugin.Payments.SveaCheckout.Provider.FriendlyName");
            }

            // The returned customer is compared against customerGuid below, so it need not be the
            // customer that guid names.
            var (customer, differentCustomer) = await ResolveOrderAndCustomerAsync(customerGuid);
            if (customer == null)
            {
                string resource = await _localizationService.GetResourceAsync("Checkout.Snippet.CustomerNotFound");
                return await RenderWarningAsync(string.Format(resource, customerGuid), null, null);
            }

            var order = await _orderService.GetOrderByGuidAsync(orderGuid);
            // Without a saved order, only a customer matching the guid goes on to Index; any other
            // resolved customer ends in the not-found warning.
            if (order == null && customer.CustomerGuid == customerGuid)
            {
                return await Index(customer, differentCustomer, orderGuid, customerGuid);
            }

            if (order == null || order.Deleted)
            {
                string resource = await _localizationService.GetResourceAsync("Checkout.Snippet.OrderNotFound");
                string message = string.Format(resource, orderGuid);
                string redirectUrl = Url.RouteUrl("ShoppingCart");
                string buttonText = await _localizationService.GetResourceAsync("Checkout.Snippet.StartNewCheckout");
                return await RenderWarningAsync(message, redirectUrl, buttonText);
            }

            // An order that belongs to another customer gets an authentication challenge instead
            // of the checkout.
            if (order.CustomerId != customer.Id)
            {
                return Challenge();
            }

            // An order that fails the current-order check is sent to its details page. One already
            // handled after payment goes to the confirmation page with the same guids.
            if (!IsCurrentOrder(order))
            {
                return RedirectToRoute(SveaCheckoutDefaults.OrderDetailsRoute, new { orderId = order.Id });
            }

            if (await _sveaCheckoutManager.IsAfterPaymentOrderAsync(order))
            {
                return RedirectToRoute(SveaCheckoutDefaults.ConfirmationRoute, new
                {
                    customerGuid,
                    orderGuid
                });
            }

            if (_debugLoggingEnabled)
            {
                await DebugAsync(
                    $"SveaCheckout: preflight order {order.Id}, paymentStatus {order.PaymentStatus}, authId '{order.AuthorizationTransactionId}', differentCustomer {differentCustomer}");
            }

            // Only a pending payment on a non-cancelled order may proceed. The message shows the
            // order status when the order is cancelled and the payment status otherwise. So a
            // cancelled order with pending payment reads Cancelled, and a paid order reads Paid.
            if ((order.PaymentStatus != Nop.Core.Domain.Payments.PaymentStatus.Pending
                || order.OrderStatus == Nop.Core.Domain.Orders.OrderStatus.Cancelled))
            {
                string messageResource = await _localizationService.GetResourceAsync("Checkout.Snippet.OrderNotPending");
                string message = string.Format(messageResource, order.CustomOrderNumber, order.OrderStatus == Nop.Core.Domain.Orders.OrderStatus.Cancelled ? order.OrderStatus.ToString() : order.PaymentStatus.ToString());
                string redirectUrl = GetOrderDetailsUrl(order.Id);
                string buttonText = await GetOrderDetailsButtonTextAsync();

                return await RenderWarningAsync(message, redirectUrl, buttonText);
            }

            DisableCheckoutPageCache();

            try
            {
                var settings = await _sveaCheckoutManager.LoadSettingsAsync(order.StoreId);
                SveaCheckoutOrder? checkoutOrder = null;
                // The current attempt's provider order is reused only while its status is Created;
                // each branch below sets checkoutOrder to null to force a fresh provider order.
                var attempt = await _sveaCheckoutManager.GetCurrentAttemptAsync(order);
                if (attempt != null)
                {
                    checkoutOrder = await _sveaCheckoutManager.GetCheckoutOrderAsync(attempt.SveaOrderId, order.StoreId);
                    if (checkoutOrder != null && checkoutOrder.IsCreated)
                    {
                        // A blank stored currency skips the comparison; otherwise the settings
                        // currency is trimmed and compared ignoring case, so a stored sek matches
                        // a configured " SEK ". A mismatch discards the attempt.
                        if (!string.IsNullOrWhiteSpace(attempt.Currency)
                            && !string.Equals(attempt.Currency, settings.Currency?.Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                            await DebugAsync($"SveaCheckout: discard attempt order {order.Id}, SveaOrderId {checkoutOrder.OrderId}, stored currency '{attempt.Currency}', expected '{settings.Currency}'.");
                            checkoutOrder = null;
                        }
                        else if (NeedsRelativeValidationUrl(checkoutOrder))
                        {
                            // A provider order whose validation callback fails the relative-URL
                            // check is discarded too.
                            await DebugAsync($"SveaCheckout: discard attempt order {order.Id}, SveaOrderId {checkoutOrder.OrderId}, callback '{checkoutOrder.MerchantSettings.CheckoutValidationCallBackUri}'.");
                            checkoutOrder = null;
                        }
                        else
                        {
                            try
                            {
                                // On a provider error during the cart refresh, the provider order
                                // is refetched as it is, so the page can still render the previous
                                // cart.
                                checkoutOrder = await _sveaCheckoutManager.RefreshCartAsync(order, checkoutOrder, attempt);
                            }
                            catch (SveaException exception)
                            {
                                await _logger.WarningAsync($"Svea Checkout: failed to refresh checkout cart {attempt.SveaOrderId} for order {order.Id}, falling back to current cart. {exception.Message}", exception);
                                checkoutOrder = await _sveaCheckoutManager.GetCheckoutOrderAsync(attempt.SveaOrderId, order.StoreId);
                            }
                        }
                    }

                    // A final provider order, whether refetched or refreshed, completes the shop
                    // order and redirects to confirmation instead of rendering a second payment
                    // form.
                    if (checkoutOrder != null && checkoutOrder.IsFinal)
                    {
                        return await CompleteExistingOrderAsync(checkoutOrder, order, customerGuid);
                    }

                    // Any status other than Created drops the provider order, so the steps below
                    // replace it.
                    if (checkoutOrder != null && !checkoutOrder.IsCreated)
                    {
                        checkoutOrder = null;
                    }
                }

                if (checkoutOrder == null)
                {
                    // Before a new provider order is created, a completed earlier attempt for this
                    // order is completed instead, so a paid attempt is not followed by a new
                    // payment form.
                    var completed = await _sveaCheckoutManager.FindCompletedPreviousAttemptAsync(order);
                    if (completed.checkoutOrder != null)
                    {
                        return await CompleteExistingOrderAsync(completed.checkoutOrder, order, customerGuid);
                    }

                    var store = await _storeContext.GetCurrentStoreAsync();
                    // The new provider order receives the checkout and confirmation URLs for this
                    // customer and order, plus the terms URL built with the request's protocol.
                    checkoutOrder = await _sveaCheckoutManager.CreateCheckoutOrderAsync(order, customer, store, GetCheckoutUrl(customer.CustomerGuid, order.OrderGuid), GetConfirmationUrl(customer.CustomerGuid, order.OrderGuid), Url.RouteUrl(SveaCheckoutDefaults.TermsRoute, null, GetRequestProtocol()));
                    if (checkoutOrder.IsFinal)
                    {
                        return await CompleteExistingOrderAsync(checkoutOrder, order, customerGuid);
                    }
                }

                var snippet = checkoutOrder.Gui?.Snippet;
                // A provider order that is not Created or has no snippet cannot be embedded, so an
                // order note is saved and a warning links to the order details.
                if (!checkoutOrder.IsCreated || string.IsNullOrWhiteSpace(snippet))
                {
                    await _sveaCheckoutManager.SaveOrderNoteAsync(order, $"Svea Checkout: SveaOrderId {checkoutOrder.OrderId} returned no embeddable snippet with status {checkoutOrder.Status}.", true, false);
                    string resource = await _localizationService.GetResourceAsync("Checkout.Snippet.CheckoutUnavailable");
                    string message = string.Format(resource, "Svea Checkout");
                    string redirectUrl = GetOrderDetailsUrl(order.Id);
                    string buttonText = await GetOrderDetailsButtonTextAsync();
                    return await RenderWarningAsync(message, redirectUrl, buttonText);
                }

                if (_debugLoggingEnabled)
                {
                    await DebugAsync($"SveaCheckout: render checkout page order {order.Id}, SveaOrderId {checkoutOrder.OrderId}, status {checkoutOrder.Status}, snippetLength {snippet.Length}");
                }

                var model = new CheckoutPageModel
                {
                    OrderId = order.Id,
                    CustomOrderNumber = order.CustomOrderNumber,
                    SveaOrderId = checkoutOrder.OrderId,
                    Snippet = snippet,
                    OrderDetailsUrl = GetOrderDetailsUrl(order.Id),
                    BackUrl = GetOrderDetailsUrl(order.Id),
                    BackText = await GetOrderDetailsButtonTextAsync()
                };
                string targetViewPath = await ResolveViewPathHelper.GetViewPathAsync("Checkout");
                return View(targetViewPath, model);
            }
            catch (SveaException exc)
            {
                // Provider errors also add an order note and show the provider message; this catch
                // must precede the general one.
                await _logger.ErrorAsync("Svea Checkout: checkout rendering failed for order " + order.Id + ". " + exc.Message, exc);
                await _sveaCheckoutManager.SaveOrderNoteAsync(order, "Svea Checkout: checkout creation failed. " + exc.Message, false, false);
                string msgFormat = await _localizationService.GetResourceAsync("Checkout.Snippet.CheckoutUnavailable");
                string errorMsg = string.Format(msgFormat, exc.Message);
                string errorRedirectUrl = GetOrderDetailsUrl(order.Id);
                string errorBtn = await GetOrderDetailsButtonTextAsync();
                return await RenderWarningAsync(errorMsg, errorRedirectUrl, errorBtn);
            }
            catch (Exception exc)
            {
                // Other exceptions are logged and shown with the unexpected-error text, without an
                // order note.
                await _logger.ErrorAsync("Svea Checkout: checkout rendering failed for order " + order.Id + ". " + exc.Message, exc);
                string resource = await _localizationService.GetResourceAsync("Checkout.Snippet.UnexpectedError");
                string message = string.Format(resource, exc.Message);
                string redirectUrl = GetOrderDetailsUrl(order.Id);
                string buttonText = await GetOrderDetailsButtonTextAsync();
                return await RenderWarningAsync(message, redirectUrl, buttonText);
            }
        }
    }
}
