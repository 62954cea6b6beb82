/*
 * Builds a SveaCartSnapshot of a shopping cart from nopCommerce price, tax and order-total
 * services. It records per-item prices, then the cart subtotals, shipping, payment fee, distinct
 * tax rates, the cart total with discount, gift cards and reward points, and the customer currency
 * rate against the primary store currency. It throws when the cart is empty, when the customer or
 * store is null, or when shipping or the cart total cannot be calculated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Payments.SveaCheckout.Services
{
    /// <summary>
    /// Svea Checkout manager
    /// </summary>
    public partial class SveaCheckoutManager : ISveaCheckoutManager
    {
        public async Task<SveaCartSnapshot> BuildSnapshotFromCartAsync(IList<ShoppingCartItem> cart, Customer customer, Store store, int languageId, Currency customerCurrency)
        {
            if (cart == null || !cart.Any())
                throw new NopException("Your cart is empty");

            if (customer == null)
                throw new ArgumentNullException(nameof(customer));

            if (store == null)
                throw new ArgumentNullException(nameof(store));

            var snapshot = new SveaCartSnapshot
            {
                IsCart = true,
                Label = SveaCheckoutDefaults.PaymentModuleName,
                LanguageId = languageId
            };

            foreach (var item in cart)
            {
                var product = await productService.GetProductByIdAsync(item.ProductId);
                // An item whose product no longer exists is skipped silently, so the snapshot can
                // hold fewer items than the cart.
                if (product == null)
                    continue;

                // The true argument asks for discounted unit and line prices.
                var (unitPrice, _, _) = await shoppingCartService.GetUnitPriceAsync(item, true);
                var (subTotal, _, _, _) = await shoppingCartService.GetSubTotalAsync(item, true);

                var snapshotItem = new SveaSnapshotItem
                {
                    Reference = item.Id,
                    ProductId = product.Id,
                    Name = await localizationService.GetLocalizedAsync(product, x => x.Name, languageId),
                    Sku = product.Sku,
                    Quantity = item.Quantity,
                    UnitPriceInclTax = (await taxService.GetProductPriceAsync(product, unitPrice, true, customer)).price,
                    PriceInclTax = (await taxService.GetProductPriceAsync(product, subTotal, true, customer)).price,
                    PriceExclTax = (await taxService.GetProductPriceAsync(product, subTotal, false, customer)).price,
                    AttributesXml = item.AttributesXml
                };

                snapshot.Items.Add(snapshotItem);
            }

            var (subTotalDiscountInclTax, subTotalDiscountExclTax, _, subTotalInclTax, subTotalExclTax, _, _, _) = await orderTotalCalculationService.GetShoppingCartSubTotalsAsync(cart);
            snapshot.SubTotalInclTax = subTotalInclTax;
            snapshot.SubTotalExclTax = subTotalExclTax;
            snapshot.SubTotalDiscountInclTax = subTotalDiscountInclTax;
            snapshot.SubTotalDiscountExclTax = subTotalDiscountExclTax;

            var (shippingTotalInclTax, shippingTotalExclTax, _, _) = await orderTotalCalculationService.GetShoppingCartShippingTotalsAsync(cart);
            // A null shipping total in either form stops the snapshot with an exception.
            if (!shippingTotalInclTax.HasValue || !shippingTotalExclTax.HasValue)
                throw new NopException("Shipping total could not be calculated");

            snapshot.ShippingInclTax = shippingTotalInclTax.Value;
            snapshot.ShippingExclTax = shippingTotalExclTax.Value;

            snapshot.ShippingMethod = (await genericAttributeService.GetAttributeAsync<ShippingOption>(customer,
                NopCustomerDefaults.SelectedShippingOptionAttribute, store.Id))?.Name;
            // Pickup is true only when the store allows pickup and the customer has a selected
            // pickup point stored for this store.
            snapshot.PickupInStore = shippingSettings.AllowPickupInStore && await genericAttributeService.GetAttributeAsync<PickupPoint>(customer,
                NopCustomerDefaults.SelectedPickupPointAttribute, store.Id) != null;
            // The handling fee is looked up under this plugin's system name and then converted to
            // its including-tax and excluding-tax forms.
            var additionalHandlingFee = await paymentService.GetAdditionalHandlingFeeAsync(cart, PluginLog.SystemName);
            snapshot.PaymentFeeInclTax = (await taxService.GetPaymentMethodAdditionalFeeAsync(additionalHandlingFee, true, customer)).price;
            snapshot.PaymentFeeExclTax = (await taxService.GetPaymentMethodAdditionalFeeAsync(additionalHandlingFee, false, customer)).price;

            var (_, taxTotalSummary) = await orderTotalCalculationService.GetTaxTotalAsync(cart, true);
            // Tax rates are the summary keys from 0 up to below 100, multiplied by 100, rounded
            // and de-duplicated. For example, 25 gives 2500 and 12.5 gives 1250.
            snapshot.TaxRatesMinor = (taxTotalSummary?.Keys ?? Enumerable.Empty<decimal>())
                .Where(r => r >= decimal.Zero && r < 100)
                .Select(r => (long)Math.Round(r * 100))
                .Distinct()
                .ToList();

            var (shoppingCartTotal, orderDiscount, _, giftCards, _, rewardPointsAmount) = await orderTotalCalculationService.GetShoppingCartTotalAsync(cart);
            if (!shoppingCartTotal.HasValue)
                throw new NopException("Shopping cart total could be calculated");

            snapshot.OrderDiscount = orderDiscount;
            // Only gift cards with a positive usable amount are kept, and a null list gives an
            // empty one.
            snapshot.GiftCards = (giftCards ?? new List<AppliedGiftCard>()).Select(g => g.AmountCanBeUsed).Where(v => v > decimal.Zero).ToList();
            snapshot.RewardPointsAmount = rewardPointsAmount;
            snapshot.OrderTotal = shoppingCartTotal.Value;

            var primaryCurrency = await currencyService.GetCurrencyByIdAsync(currencySettings.PrimaryStoreCurrencyId);
            snapshot.CustomerCurrencyCode = customerCurrency?.CurrencyCode;
            // The rate is customer rate over primary rate, for example 10 / 1 = 10. It is 0 when
            // either currency is missing or the primary rate is zero.
            snapshot.CustomerCurrencyRate = customerCurrency != null && primaryCurrency != null && primaryCurrency.Rate != decimal.Zero
                ? customerCurrency.Rate / primaryCurrency.Rate
                : decimal.Zero;

            // Checkout attributes and addresses are read from the customer, with attributes scoped
            // to this store.
            snapshot.CheckoutAttributesXml = await genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.CheckoutAttributes, store.Id);
            snapshot.BillingAddressId = customer.BillingAddressId;
            snapshot.ShippingAddressId = customer.ShippingAddressId;

            return snapshot;
        }
    }
}
