/*
 * Decides which Svea checkout order a pending checkout should use, and returns it with a final
 * flag, an empty-cart flag and the cart snapshot. The current attempt's order is reused and
 * refreshed from the cart unless its currency, country or validation callback no longer fits. In
 * that case it is dropped and a new order is created from the snapshot. A final order returns at
 * once, so a completed payment is never replaced.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.SveaCheckout.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Services.Directory;
using Nop.Services.Orders;
using Nop.Services.Stores;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Tax;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.SveaCheckout.Controllers;

public partial class SveaCheckoutController : BasePaymentController
{
    private async Task<(SveaCheckoutOrder CheckoutOrder, bool IsFinal, bool CartEmpty, SveaCartSnapshot Snapshot)>
        PrepareCheckoutOrderAsync(SveaPendingCheckout pending, Store store, Customer customer, SveaCheckoutSettings settings)
    {
        SveaCheckoutOrder checkoutOrder = null;
        if (pending.Current != null)
        {
            checkoutOrder = await _sveaCheckoutManager.GetCheckoutOrderAsync(pending.Current.SveaOrderId, store.Id);
            // Checked before the cart is read, so a completed payment is still reported when the
            // cart has since been emptied. No snapshot is built in that case.
            if (checkoutOrder?.IsFinal == true)
                return (checkoutOrder, true, false, null);
        }

        var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);
        // No final order and an empty cart: CartEmpty is true and no checkout order is returned.
        if (!cart.Any())
            return (null, false, true, null);

        // Records this plugin's system name as the customer's selected payment method for the
        // store.
        await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, PluginLog.SystemName, store.Id);

        var workingLanguage = await _workContext.GetWorkingLanguageAsync();
        var workingCurrency = await _workContext.GetWorkingCurrencyAsync();
        var customerCurrency = await _sveaCheckoutManager.GetCustomerCurrencyAsync(customer, workingCurrency);
        // Built in the working language and the customer's currency, then used both to refresh an
        // existing order and to create a new one.
        var snapshot = await _sveaCheckoutManager.BuildSnapshotFromCartAsync(cart, customer, store, workingLanguage.Id, customerCurrency);

        if (checkoutOrder != null && checkoutOrder.IsCreated)
        {
            var countryCode = await _sveaCheckoutManager.GetCountryCodeAsync(await _customerService.GetCustomerBillingAddressAsync(customer), settings);
            // The checks run in order (currency, then country, then validation URL), and only the
            // first mismatch is logged. A blank stored currency or country skips its check. For
            // example, a stored SEK against a settings value of "eur " is compared after trimming
            // and ignoring case, so it mismatches and the order is rebuilt.
            if (!string.IsNullOrWhiteSpace(pending.Current.Currency)
                && !string.Equals(pending.Current.Currency, settings.Currency?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                await _logger.WarningAsync($"Svea checkout @orderGuid {pending.OrderGuid} merchant order {checkoutOrder.OrderId} currency Nop={pending.Current.Currency} settings Svea={settings.Currency}.");
                checkoutOrder = null;
            }
            else if (!string.IsNullOrWhiteSpace(pending.Current.CountryCode)
                && !string.Equals(pending.Current.CountryCode, countryCode, StringComparison.OrdinalIgnoreCase))
            {
                await _logger.WarningAsync($"Svea checkout @orderGuid {pending.OrderGuid} merchant order {checkoutOrder.OrderId} country Nop={pending.Current.CountryCode} working={countryCode}.");
                checkoutOrder = null;
            }
            else if (NeedsRelativeValidationUrl(checkoutOrder))
            {
                await _logger.WarningAsync($"Svea checkout @orderGuid {pending.OrderGuid} merchant order {checkoutOrder.OrderId} uses validation callback {checkoutOrder.MerchantSettings.CheckoutValidationCallBackUri}; rebuilding inline cart.");

                checkoutOrder = null;
            }
            else
            {
                try
                {
                    // If the refresh fails, the order is read again rather than failing the page.
                    // It may have become final meanwhile, which the check below catches.
                    checkoutOrder = await _sveaCheckoutManager.RefreshCartFromCartAsync(pending, checkoutOrder, snapshot, customer, store);
                }
                catch (SveaException ex)
                {
                    await _logger.WarningAsync(
                        $"Svea checkout refresh failed, attempting recovery. MerchantOrderId={pending.Current.SveaOrderId}, CustomerId={customer.Id}. Error: {ex.Message}",
                        ex);
                    checkoutOrder = await _sveaCheckoutManager.GetCheckoutOrderAsync(pending.Current.SveaOrderId, store.Id);
                }

                if (checkoutOrder?.IsFinal == true)
                    return (checkoutOrder, true, false, snapshot);
            }
        }

        // An order that is not IsCreated cannot be shown, so it is handled like a missing order
        // and replaced.
        if (checkoutOrder is { IsCreated: false })
            checkoutOrder = null;

        if (checkoutOrder == null)
        {
            // The checkout and confirmation URLs embed the customer guid and pending order guid.
            // The terms URL points at the Terms action using the request's protocol.
            checkoutOrder = await _sveaCheckoutManager.CreateCheckoutOrderFromCartAsync(pending, snapshot, customer, store, GetCheckoutUrl(customer.CustomerGuid, pending.OrderGuid),
                GetConfirmationUrl(customer.CustomerGuid, pending.OrderGuid), Url.RouteUrl(SveaCheckoutDefaults.TermsRoute, null, GetRequestProtocol()));

            // A newly returned order counts as final only when its id equals the current
            // attempt's. Otherwise it falls through as non-final.
            if (checkoutOrder.IsFinal && pending.Current?.SveaOrderId == checkoutOrder.OrderId)
                return (checkoutOrder, true, false, snapshot);
        }

        return (checkoutOrder, false, false, snapshot);
    }
}
