/*
 * Renders the embedded payment page for a pending checkout, or a warning page when that isn't
 * possible. The action may switch the work context to the posted customer, then checks that the
 * stored pending checkout belongs to the posted order guid, then prepares the checkout order. It
 * then completes an already-final payment, reports an expired session or shows the payment
 * snippet. Exceptions become warnings that link back to one-page checkout. The finally block
 * restores whichever customer was current before any switch.
 */
using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.SveaCheckout.Helpers;
using MelveVo.Plugin.Payments.SveaCheckout.Models;
using MelveVo.Plugin.Payments.SveaCheckout.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Web.Factories;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using System.Security.Cryptography;

namespace MelveVo.Plugin.Payments.SveaCheckout.Controllers
{
    public partial class SveaCheckoutController : BasePaymentController
    {
        [HttpPost]
        [DenySystemAccounts]
        [ValidateAntiForgeryToken]
        public virtual async Task<IActionResult> Index(Customer customer, bool differentCustomer = false, Guid orderGuid = default, Guid customerGuid = default)
        {
            Customer previousCustomer = null;
            // Stays null when the customer is already current, which makes the restore in finally
            // do nothing.
            if (differentCustomer)
                previousCustomer = await SetCustomerForOrderAsync(customer);

            try
            {
                var store = await _storeContext.GetCurrentStoreAsync();
                var settings = await _sveaCheckoutManager.LoadSettingsAsync(store.Id);

                var pending = await _sveaCheckoutManager.GetPendingCheckoutAsync(customer, store.Id);
                // Refused when there is no pending checkout or when its OrderGuid differs from the
                // posted orderGuid, so the page never shows a payment for another order.
                if (pending == null || pending.OrderGuid != orderGuid)
                {
                    await LogMessageAsync($"{PluginDefaults.LogPrefix}Pending mismatch. Customer={customer.Id}, expectedOrderGuid={orderGuid}, pendingOrderGuid={pending?.OrderGuid}.");
                    var pendingInvalidMessage = await _localizationService.GetResourceAsync("Plugins.MelveVo.SveaCheckout.Errors.PendingSessionInvalid");
                    var backUrl = BuildOnePageCheckoutUrl();
                    var backText = await GetCheckoutTextAsync();
                    return await RenderWarningAsync(pendingInvalidMessage, backUrl, backText);
                }

                SveaCartSnapshot snapshot;
                SveaCheckoutOrder checkoutOrder;
                bool isFinal, cartEmpty;

                // Called before any branch below returns, so it applies to the final, expired,
                // error and snippet responses alike.
                DisableCheckoutPageCache();

                (checkoutOrder, isFinal, cartEmpty, snapshot) = await PreparePendingCheckoutForValidationAsync(customer, store, settings, pending);
                
                // A final checkout order means the payment already completed, so the store order
                // is created and completed from pending.Current instead of rendering the snippet
                // again.
                if (isFinal)
                    return await CreateAndCompleteOrderAsync(customer, store, pending, pending.Current, checkoutOrder, differentCustomer, customerGuid, orderGuid);

                // An empty cart with no final order leaves nothing to pay for, so the session is
                // reported as expired.
                if (cartEmpty)
                {
                    var expiredMessage = await _localizationService.GetResourceAsync("Plugins.MelveVo.SveaCheckout.Errors.CheckoutSessionExpired");
                    var backUrl = BuildOnePageCheckoutUrl();
                    var backText = await GetCheckoutTextAsync();
                    return await RenderWarningAsync(expiredMessage, backUrl, backText);
                }

                var snippet = checkoutOrder.Gui?.Snippet;

                // The snippet is rendered only when the checkout order is created and carries
                // non-blank HTML. In any other case an error is logged and the customer is sent
                // back to checkout.
                if (!(checkoutOrder.IsCreated && !string.IsNullOrWhiteSpace(snippet)))
                {
                    await _logger.ErrorAsync($"{PluginDefaults.LogPrefix}Snippet not available. OrderId: {checkoutOrder.OrderId}, Status {checkoutOrder.Status}, Customer {customer.Id}.");

                    var errorMessage = string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.SveaCheckout.Errors.ServerError"), "Html snippet could not be loaded.");
                    var url = BuildOnePageCheckoutUrl();
                    var backText = await GetCheckoutTextAsync();

                    return await RenderWarningAsync(errorMessage, url, backText);
                }

                if (_debugLoggingEnabled)
                    await LogMessageAsync($"{PluginDefaults.LogPrefix}RenderCheckout OK. customer={customer.Id}, orderGuid={orderGuid}, sveaOrderId={checkoutOrder.OrderId}, status={checkoutOrder.Status}, orderTotal={snapshot.OrderTotal}, snippetLength={snippet.Length}, differentCustomer={differentCustomer}");

                // No store order exists at this point, so OrderId is 0 and CustomOrderNumber is
                // empty. The page relies on the Svea order id and the snippet.
                var model = new CheckoutPageModel
                {
                    OrderId = 0,
                    CustomOrderNumber = "",
                    SveaOrderId = checkoutOrder.OrderId,
                    Snippet = snippet,
                    BackUrl = BuildOnePageCheckoutUrl(),
                    BackText = await GetCheckoutTextAsync()
                };

                return View(await ResolveViewPathHelper.GetViewPathAsync("Checkout"),  model);
            }
            catch (SveaException svea)
            {
                await _logger.ErrorAsync($"{PluginDefaults.LogPrefix}RenderCheckout ERROR. customer={customer.Id}, message={svea.Message}", svea);
                var errorMessage = string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.SveaCheckout.Errors.ServerError"), svea.Message);
                var url = BuildOnePageCheckoutUrl();
                var backText = await GetCheckoutTextAsync();
                return await RenderWarningAsync(errorMessage, url, backText);
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync($"{PluginDefaults.LogPrefix}RenderCheckout ERROR. customer={customer.Id}, message={ex.Message}", ex);
                var errorMessage = string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.SveaCheckout.Errors.UnexpectedError"), ex.Message);
                var url = BuildOnePageCheckoutUrl();
                var backText = await GetCheckoutTextAsync();
                return await RenderWarningAsync(errorMessage, url, backText);
            }
            finally
            {
                // Runs on every exit, early returns included, so a switched customer does not stay
                // current after the request.
                await RestoreNopCustomerAsync(previousCustomer);
            }
        }
    }
}
