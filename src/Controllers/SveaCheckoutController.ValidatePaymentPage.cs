/*
 * Decides whether the Svea payment page can be shown to a customer and returns the customer's
 * pending checkout for it. ValidatePaymentPageAsync runs its checks in a fixed order and stops at
 * the first one that fails. A failure returns either a redirect URL or a localized warning, never
 * both. When every check passes, it records this plugin as the selected payment method and drops a
 * pending checkout whose order GUID already has a placed order. It then sends the customer to the
 * confirmation page if the Svea order is already final, and otherwise creates and stores a fresh
 * pending checkout. The Widget action calls it while holding a per-customer lock.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Stores;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Payments.SveaCheckout.Controllers;

/// <summary>
/// Controller for Svea Checkout
/// </summary>
public partial class SveaCheckoutController : BasePaymentController
{
    #region Methods

    /// <summary>
    /// Validates the payment page and gets the pending checkout of the customer.
    /// </summary>
    /// <param name="customer">Current customer</param>
    /// <param name="store">Current store</param>
    /// <param name="settings">Settings</param>
    /// <returns>Pending checkout, redirect URL and warning, if available</returns>
    private async Task<(SveaPendingCheckout PendingCheckout, string RedirectUrl, string Warning)> ValidatePaymentPageAsync(Customer customer, Store store, SveaCheckoutSettings settings)
    {
        // The cart is read for this store only. An empty cart is treated as a redirect back to
        // one-page checkout, not as a warning.
        var cartItems = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);
        if (!cartItems.Any())
            return (null, BuildOnePageCheckoutUrl(), null);

        // A cart with any recurring item is refused with a warning rather than a redirect.
        if (await _shoppingCartService.ShoppingCartIsRecurringAsync(cartItems))
            return (null, null, await _localizationService.GetResourceAsync(PluginLog.NoRecurringProducts));

        // The billing address is needed further down for the country check, so a customer without
        // one stops here.
        var billingAddress = await _customerService.GetCustomerBillingAddressAsync(customer);
        if (billingAddress == null)
            return (null, null, await _localizationService.GetResourceAsync(PluginLog.NoBillingAddress));

        // The configuration checks (credentials, then Svea currency, then billing country) each
        // return their own localized text, keyed by a PluginLog constant.
        if (!_sveaCheckoutManager.HasCredentials(settings))
            return (null, null, await _localizationService.GetResourceAsync(PluginLog.SveaCredentialsInvalid));

        if (await _sveaCheckoutManager.GetSveaCurrencyAsync(settings) == null)
            return (null, null, await _localizationService.GetResourceAsync(PluginLog.UnsupportedCurrency));

        if (!await _sveaCheckoutManager.IsCountryAllowedAsync(billingAddress, settings))
            return (null, null, await _localizationService.GetResourceAsync(PluginLog.UnsupportedCountry));

        // GetWarningsAsync only checks the minimum order subtotal and total. When both fail, the
        // caller sees only the first message.
        var errors = await GetWarningsAsync(cartItems);

        if (errors.Any())
            return (null, null, errors.First());

        // The selected payment method is saved per store before the pending checkout is loaded or
        // created.
        await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, PluginLog.SystemName, store.Id);
        var pendingCheckout = await _sveaCheckoutManager.GetPendingCheckoutAsync(customer, store.Id);

        // A pending checkout whose OrderGuid already belongs to a placed order has been used up.
        // It is cleared both in storage and in the local variable, so the block below creates a
        // new one with a new GUID.
        if (pendingCheckout != null &&
            await _orderService.GetOrderByGuidAsync(pendingCheckout.OrderGuid) != null)
        {
            await LogMessageAsync($"Customer {customer.Id} used checkout order {pendingCheckout.OrderGuid}. Reset pending checkout");
            await _sveaCheckoutManager.SavePendingCheckoutAsync(customer, store.Id, null);

            pendingCheckout = null;
        }

        // Only a pending checkout that already has a Svea order (Current) is checked against Svea.
        if (pendingCheckout?.Current != null)
        {
            var checkoutOrder = await _sveaCheckoutManager.GetCheckoutOrderAsync(pendingCheckout.Current.SveaOrderId, store.Id);
            // Comparing with == true also lets a null checkout order fall through as not final.
            if (checkoutOrder?.IsFinal == true)
            {
                await LogMessageAsync($"Customer {customer.Id} already completed checkout. SveaOrderId: {checkoutOrder.OrderId}. OrderGuid: {pendingCheckout.OrderGuid}.");
                // The pending checkout is returned along with the confirmation URL, so the caller
                // redirects instead of showing the checkout again.
                return (pendingCheckout, GetConfirmationUrl(customer.CustomerGuid, pendingCheckout.OrderGuid), null);
            }
        }

        // A newly created pending checkout has no Current Svea order yet. Both timestamps start at
        // the same UTC moment.
        if (pendingCheckout == null)
        {
            pendingCheckout = new SveaPendingCheckout
            {
                OrderGuid = Guid.NewGuid(),
                CreatedOnUtc = DateTime.UtcNow,
                UpdatedOnUtc = DateTime.UtcNow
            };

            await _sveaCheckoutManager.SavePendingCheckoutAsync(customer, store.Id, pendingCheckout);
        }

        // Success is a pending checkout with no redirect and no warning.
        return (pendingCheckout, null, null);
    }
    #endregion
}
