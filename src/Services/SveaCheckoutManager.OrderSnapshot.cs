/*
 * Builds a SveaCartSnapshot of a placed order from the values the order stored when it was placed,
 * rather than recalculating them from a cart. The order header supplies the totals, discounts,
 * shipping, payment fee, tax rates, currency, language and address IDs. Then one item is added per
 * order item, with product SKU and a name localized in the customer's language. Gift card amounts
 * used on the order and any redeemed reward point amount are added last.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using MelveVo.Plugin.Payments.SveaCheckout.Helpers;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Payments.SveaCheckout.Services;

public partial class SveaCheckoutManager : ISveaCheckoutManager
{
    #region Order (live state)

    /// <summary>
    /// Builds a snapshot of an already-placed order
    /// </summary>
    /// <param name="order">Order</param>
    /// <returns>A <see cref="Task"/> containing the order snapshot</returns>
    public async Task<SveaCartSnapshot> BuildSnapshotFromOrderAsync(Order order)
    {
        // A null order is rejected with an exception instead of producing an empty snapshot.
        if (order is null)
            throw new ArgumentNullException(nameof(order));

        // IsCart is false to mark the snapshot as an order. The order's tax rate string is parsed
        // into per-rate minor-unit amounts by SveaAmount.ParseTaxRates.
        var snap = new SveaCartSnapshot
        {
            IsCart = false,
            Label = $"Order #{order.CustomOrderNumber}",
            SubTotalInclTax = order.OrderSubtotalInclTax,
            SubTotalExclTax = order.OrderSubtotalExclTax,
            SubTotalDiscountInclTax = order.OrderSubTotalDiscountInclTax,
            SubTotalDiscountExclTax = order.OrderSubTotalDiscountExclTax,
            ShippingInclTax = order.OrderShippingInclTax,
            ShippingExclTax = order.OrderShippingExclTax,
            ShippingMethod = order.ShippingMethod,
            PickupInStore = order.PickupInStore,
            PaymentFeeInclTax = order.PaymentMethodAdditionalFeeInclTax,
            PaymentFeeExclTax = order.PaymentMethodAdditionalFeeExclTax,
            OrderDiscount = order.OrderDiscount,
            OrderTotal = order.OrderTotal,
            TaxRatesMinor = SveaAmount.ParseTaxRates(order.TaxRates),
            CustomerCurrencyCode = order.CustomerCurrencyCode,
            CustomerCurrencyRate = order.CurrencyRate,
            LanguageId = order.CustomerLanguageId,
            CheckoutAttributesXml = order.CheckoutAttributesXml,
            BillingAddressId = order.BillingAddressId,
            ShippingAddressId = order.ShippingAddressId,
        };

        // Each snapshot item uses the order item ID as its Reference, so rows can be matched back
        // to order items.
        foreach (var item in await orderService.GetOrderItemsAsync(order.Id))
        {
            // If the product no longer exists, Sku and Name are left null and the item is still
            // added with its stored prices and quantity.
            var product = await productService.GetProductByIdAsync(item.ProductId);
            snap.Items.Add(new SveaSnapshotItem
            {
                Reference = item.Id,
                ProductId = item.ProductId,
                Sku = product?.Sku,
                Name = product is null ? null : await localizationService.GetLocalizedAsync(product, x => x.Name, order.CustomerLanguageId),
                Quantity = item.Quantity,
                UnitPriceInclTax = item.UnitPriceInclTax,
                PriceInclTax = item.PriceInclTax,
                PriceExclTax = item.PriceExclTax,
                AttributesXml = item.AttributesXml,
            });
        }

        // Gift card usage at order time.
        foreach (var usedGiftCard in await giftCardService.GetGiftCardUsageHistoryAsync(order))
        {
            // Usage entries with a zero or negative used value are skipped, so only amounts
            // actually applied reach the snapshot.
            if (usedGiftCard.UsedValue > decimal.Zero)
                snap.GiftCards.Add(usedGiftCard.UsedValue);
        }

        // Reward points redeemed on the order.
        if (order.RedeemedRewardPointsEntryId.HasValue)
        {
            // A missing history entry or a zero used amount leaves RewardPointsAmount at its
            // default.
            var redeemedEntry = await rewardPointService.GetRewardPointsHistoryEntryByIdAsync(order.RedeemedRewardPointsEntryId.Value);
            if (redeemedEntry is not null && redeemedEntry.UsedAmount > decimal.Zero)
                snap.RewardPointsAmount = redeemedEntry.UsedAmount;
        }

        return snap;
    }

    #endregion Order (live state)
}
