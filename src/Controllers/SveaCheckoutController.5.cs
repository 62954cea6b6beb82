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

        [HttpGet]
        public async Task<IActionResult> ValidationCart(Guid customerGuid, Guid orderGuid, long sveaOrderId)
        {
            if (bem)
            {
                await a($@"УКОРЗИНУ → customer={customerGuid} · order={orderGuid} · sveaOrderId={sveaOrderId} · {bei.GetCurrentIpAddress()} · {Request.Headers.UserAgent}");
            }

            try
            {
                if (!await b())
                {
                    return u(@"Payment method is not active.");
                }
                Customer customer = await beb.GetCustomerByGuidAsync(customerGuid);
                if (customer == null || customer.Deleted || !customer.Active)
                {
                    return u(@"Customer not found.");
                }
                await beg.SetCurrentCustomerAsync(customer);

                Store store = await beh.GetCurrentStoreAsync();
                string rejected = await bef.GetResourceAsync(@"MelveVo.SveaCheckout.CartValidation.Rejected");
                string cartChanged = await bef.GetResourceAsync(@"MelveVo.SveaCheckout.CartValidation.CartChanged");

                if (await bdx.GetOrderByGuidAsync(orderGuid) != null)
                {
                    await a($@"У КОРЗИНУ: уже есть заказ {orderGuid}");
                    return u(rejected);
                }

                SveaPendingCheckout pending = await bdv.GetPendingCheckoutAsync(customer, store.Id);
                if (pending == null || pending.OrderGuid != orderGuid || pending.Current == null || pending.Current.SveaOrderId != sveaOrderId)
                {
                    await a($@"У КОРЗИНУ: pending не совпадает · customer={customer.Id} · guid={pending?.OrderGuid} · sveaOrderId={pending?.Current?.SveaOrderId} · пришёл={sveaOrderId}");
                    return u(rejected);
                }

                // The same basket, with its warnings put forward to the
                // customer; the customer decides what to change.
                var cart = await bdz.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id, null, null, null);
                if (!cart.Any())
                {
                    await a($@"У КОРЗИНУ: пустая корзина · customer={customer.Id}");
                    return u(cartChanged);
                }

                string checkoutAttributes = await bec.GetAttributeAsync<string>(customer, NopCustomerDefaults.CheckoutAttributes, store.Id);
                List<string> warnings = (await bdz.GetShoppingCartWarningsAsync(cart, checkoutAttributes, true)).ToList();
                foreach (ShoppingCartItem sci in cart)
                {
                    Nop.Core.Domain.Catalog.Product product = await bea.GetProductByIdAsync(sci.ProductId);
                    warnings.AddRange(await bdz.GetShoppingCartItemWarningsAsync(customer, sci.ShoppingCartType, product, store.Id,
                        sci.AttributesXml, sci.CustomerEnteredPrice, sci.RentalStartDateUtc, sci.RentalEndDateUtc, sci.Quantity, false, sci.Id));
                }
                if (warnings.Any())
                {
                    await a($@"У КОРЗИНУ: customer={customer.Id} · {string.Join(@" · ", warnings)}");
                    return u(warnings.First());
                }

                if (!await bdy.ValidateMinOrderSubtotalAmountAsync(cart) || !await bdy.ValidateMinOrderTotalAmountAsync(cart))
                {
                    await a($@"У КОРЗИНУ: минимум не набран · customer={customer.Id}");
                    return u(rejected);
                }

                await bec.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, PluginLog.SystemName, store.Id);

                // The amount and the fingerprint of this very basket must be
                // the very same as when the token was prepared.
                int languageId = customer.LanguageId ?? 0;
                Currency customerCurrency = await bdv.GetCustomerCurrencyAsync(customer);
                SveaCartSnapshot snapshot = await bdv.BuildSnapshotFromCartAsync(cart, customer, store, languageId, customerCurrency);
                long amount = SveaAmount.ToMinor(snapshot.OrderTotal * (pending.Current.Rate > 0m ? pending.Current.Rate : 1m));
                string fingerprint = snapshot.ComputeFingerprint();
                if (amount != pending.Current.AmountMinor || !string.Equals(fingerprint, pending.Current.Fingerprint, StringComparison.Ordinal))
                {
                    await a($@"У КОРЗИНУ: сумма или состав корзины изменились · customer={customer.Id} · было={pending.Current.AmountMinor} · стало={amount} · prepared={pending.Current.Fingerprint} · now={fingerprint}");
                    return u(cartChanged);
                }

                if (bem)
                {
                    await a($@"У КОРЗИНУ: ОК · customer={customer.Id} · order={orderGuid} · sveaOrderId={sveaOrderId} · сумма={amount}");
                }
                return t(true, @"Korvi kinnitamine õnnestus");
            }
            catch (Exception ex)
            {
                await bej.ErrorAsync($@"Svea Checkout · У КОРЗИНУ: {sveaOrderId} · {orderGuid} · {ex.Message}", ex);

                return u(@"Korvi kinnitamine nurjus");
            }
        }

        #endregion
    }
}
