/*
 * Answers Svea's cart validation request for a checkout order before the payment is accepted.
 * ValidationCart finds the customer by GUID and makes them the current customer. It then requires
 * that no order with the given order GUID exists, and that the stored pending checkout matches
 * both that GUID and the Svea order id. Next it runs nopCommerce's cart warnings and
 * minimum-amount checks. Finally it rebuilds the cart snapshot and compares its amount in minor
 * units and its fingerprint with the values saved on pending.Current. Every rejection and every
 * exception answers through JsonCleanedUpUserMessage, and only a full match answers Json(true,
 * ...).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using MelveVo.Plugin.Payments.SveaCheckout.Helpers;
using MelveVo.Plugin.Payments.SveaCheckout.Services;

using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;

using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Payments.SveaCheckout.Controllers
{
    public partial class SveaCheckoutController : BasePaymentController
    {
		#region - Validation cart -

        /// <summary>
        /// A GET action whose parameters are the customer GUID, the nopCommerce order GUID and the
        /// Svea order id.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> ValidationCart(Guid customerGuid, Guid orderGuid, long sveaOrderId)
        {
            // The client IP address and user agent are logged only when debug logging is on.
            if (_debugLoggingEnabled)
            {
                await DebugAsync($@"УКОРЗИНУ → customer={customerGuid} · order={orderGuid} · sveaOrderId={sveaOrderId} · {_webHelper.GetCurrentIpAddress()} · {Request.Headers.UserAgent}");
            }

            try
            {
                // The plugin must be active before any customer or order is looked up.
                if (!await EnsureActiveAsync())
                {
                    return JsonCleanedUpUserMessage(@"Payment method is not active.");
                }
                Customer customer = await _customerService.GetCustomerByGuidAsync(customerGuid);
                // Deleted or inactive customers get the same answer as unknown ones.
                if (customer == null || customer.Deleted || !customer.Active)
                {
                    return JsonCleanedUpUserMessage(@"Customer not found.");
                }
                // The customer is made current so that the working currency read further down is
                // this customer's.
                await _workContext.SetCurrentCustomerAsync(customer);

                // Both user messages are loaded once here. "Rejected" covers identity and rule
                // failures, while "cart changed" covers an empty or altered cart.
                Store store = await _storeContext.GetCurrentStoreAsync();
                string rejected = await _localizationService.GetResourceAsync(@"MelveVo.SveaCheckout.CartValidation.Rejected");
                string cartChanged = await _localizationService.GetResourceAsync(@"MelveVo.SveaCheckout.CartValidation.CartChanged");

                // An existing order for this GUID means the checkout was already turned into an
                // order, so validating it again is rejected.
                if (await _orderService.GetOrderByGuidAsync(orderGuid) != null)
                {
                    await DebugAsync($@"У КОРЗИНУ: уже есть заказ {orderGuid}");
                    return JsonCleanedUpUserMessage(rejected);
                }

                SveaPendingCheckout pending = await _sveaCheckoutManager.GetPendingCheckoutAsync(customer, store.Id);
                // All four conditions must hold. For example, a pending checkout with the right
                // GUID but a different Svea order id, such as one from an earlier Svea order, is
                // rejected.
                if (pending == null || pending.OrderGuid != orderGuid || pending.Current == null || pending.Current.SveaOrderId != sveaOrderId)
                {
                    await DebugAsync($@"У КОРЗИНУ: pending не совпадает · customer={customer.Id} · guid={pending?.OrderGuid} · sveaOrderId={pending?.Current?.SveaOrderId} · пришёл={sveaOrderId}");
                    return JsonCleanedUpUserMessage(rejected);
                }

                // The same basket, with its warnings put forward to the
                // customer; the customer decides what to change.
                var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id, null, null, null);
                // An empty cart counts as a changed cart, not as a rejection.
                if (!cart.Any())
                {
                    await DebugAsync($@"У КОРЗИНУ: пустая корзина · customer={customer.Id}");
                    return JsonCleanedUpUserMessage(cartChanged);
                }

                string checkoutAttributes = await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.CheckoutAttributes, store.Id);
                // The cart-level warnings use the stored checkout attributes. Per-item warnings
                // are then added for every item, and the first warning of the combined list is the
                // one sent back.
                List<string> warnings = (await _shoppingCartService.GetShoppingCartWarningsAsync(cart, checkoutAttributes, true)).ToList();
                foreach (ShoppingCartItem sci in cart)
                {
                    Nop.Core.Domain.Catalog.Product product = await _productService.GetProductByIdAsync(sci.ProductId);
                    warnings.AddRange(await _shoppingCartService.GetShoppingCartItemWarningsAsync(customer, sci.ShoppingCartType, product, store.Id,
                        sci.AttributesXml, sci.CustomerEnteredPrice, sci.RentalStartDateUtc, sci.RentalEndDateUtc, sci.Quantity, false, sci.Id));
                }
                if (warnings.Any())
                {
                    await DebugAsync($@"У КОРЗИНУ: customer={customer.Id} · {string.Join(@" · ", warnings)}");
                    return JsonCleanedUpUserMessage(warnings.First());
                }

                // Either minimum-amount failure rejects the cart, using the generic rejected text
                // rather than the amount message.
                if (!await _orderProcessingService.ValidateMinOrderSubtotalAmountAsync(cart) || !await _orderProcessingService.ValidateMinOrderTotalAmountAsync(cart))
                {
                    await DebugAsync($@"У КОРЗИНУ: минимум не набран · customer={customer.Id}");
                    return JsonCleanedUpUserMessage(rejected);
                }

                // The selected payment method is saved again for this store, as on the payment
                // page.
                await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, PluginLog.SystemName, store.Id);

                // The amount and the fingerprint of this very basket must be
                // the very same as when the token was prepared.
                int languageId = customer.LanguageId ?? 0;
                // Amount and fingerprint are rebuilt from the current cart with the customer's
                // language and currency, and must equal what was stored on pending.Current when
                // the checkout was prepared.
                Currency customerCurrency = await _sveaCheckoutManager.GetCustomerCurrencyAsync(customer, await _workContext.GetWorkingCurrencyAsync());
                SveaCartSnapshot snapshot = await _sveaCheckoutManager.BuildSnapshotFromCartAsync(cart, customer, store, languageId, customerCurrency);
                // A stored Rate of zero or less counts as 1, so the total is then used as is. For
                // example, an OrderTotal of 10.50 with Rate 0 is converted from 10.50 × 1.
                long amount = SveaAmount.ToMinor(snapshot.OrderTotal * (pending.Current.Rate > 0m ? pending.Current.Rate : 1m));
                string fingerprint = snapshot.ComputeFingerprint();
                // Both values must match: the amount exactly, and the fingerprint by ordinal,
                // case-sensitive comparison. A change in either one means the basket differs from
                // the prepared one.
                if (amount != pending.Current.AmountMinor || !string.Equals(fingerprint, pending.Current.Fingerprint, StringComparison.Ordinal))
                {
                    await DebugAsync($@"У КОРЗИНУ: сумма или состав корзины изменились · customer={customer.Id} · было={pending.Current.AmountMinor} · стало={amount} · prepared={pending.Current.Fingerprint} · now={fingerprint}");
                    return JsonCleanedUpUserMessage(cartChanged);
                }

                if (_debugLoggingEnabled)
                {
                    await DebugAsync($@"У КОРЗИНУ: ОК · customer={customer.Id} · order={orderGuid} · sveaOrderId={sveaOrderId} · сумма={amount}");
                }
                // Only this path reports success to Svea.
                return Json(true, @"Korvi kinnitamine õnnestus");
            }
            catch (Exception ex)
            {
                // Any exception is logged with the Svea order id and order GUID, and the caller
                // gets a fixed failure message instead of the exception text.
                await _logger.ErrorAsync($@"Svea Checkout · У КОРЗИНУ: {sveaOrderId} · {orderGuid} · {ex.Message}", ex);

                return JsonCleanedUpUserMessage(@"Korvi kinnitamine nurjus");
            }
        }

        #endregion
    }
}
