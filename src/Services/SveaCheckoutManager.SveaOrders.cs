/*
 * Talks to the Svea checkout and admin APIs on behalf of the checkout flow and looks up the
 * matching nop orders. RefreshCartFromCartAsync pushes a changed cart to an open Svea order and
 * then writes the new amount, rate and fingerprint back onto the stored pending checkout under the
 * per-order lock. The lookup methods retry while the Svea admin order or the nop order is not yet
 * visible, and they return null rather than throw when nothing is found. ResolveState combines
 * checkout and admin status into a single plugin payment state. SaveOrderNumberInSveaAsync stores
 * the nop order number on the Svea order and records any failure as an order note.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.SveaCheckout.Helpers;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Tax;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Core.Events;
using Nop.Services.Catalog;
using Nop.Services.Customers;
using Nop.Services.Discounts;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Payments.SveaCheckout.Services;

/// <summary>
/// Orchestrates Svea checkout lifecycle and nopCommerce order creation.
/// </summary>
public partial class SveaCheckoutManager : ISveaCheckoutManager
{
    #region Methods

    /// <summary>
    /// Update a Svea order cart when the stored cart snapshot has changed.
    /// </summary>
    public virtual async Task<SveaCheckoutOrder> RefreshCartFromCartAsync(
        SveaPendingCheckout pending,
        SveaCheckoutOrder checkoutOrder,
        SveaCartSnapshot snapshot,
        Customer customer,
        Store store)
    {
        var attempt = pending?.Current;
        // Only an open (Created) Svea order that belongs to the current attempt is updated. In any
        // other case the order is returned unchanged.
        if (attempt == null || checkoutOrder == null || snapshot == null || customer == null || store == null || !checkoutOrder.IsCreated || checkoutOrder.OrderId != attempt.SveaOrderId)
        {
            return checkoutOrder;
        }

        var settings = await LoadSettingsAsync(store.Id);

        decimal rate;
        // A positive stored rate is reused so that the amount keeps the conversion used when the
        // order was created. Otherwise the rate is worked out again from the snapshot.
        if (attempt.Rate > 0m)
        {
            rate = attempt.Rate;
        }
        else
        {
            rate = (await GetSveaAmountFromSnapshotAsync(snapshot.OrderTotal, snapshot, settings, null)).Rate;
        }

        // Expected total in minor Svea units. For example, order total 100 × rate 1.1 gives 110
        // before ToMinor.
        var expected = SveaAmount.ToMinor(snapshot.OrderTotal * rate);
        var fingerprint = snapshot.ComputeFingerprint();
        var cartTotal = checkoutOrder.CartTotalMinor();

        // The update is skipped when the total is not positive, or when the Svea cart total, the
        // attempt amount and the cart fingerprint all already match. A fingerprint change alone is
        // enough to push the cart again.
        if (expected <= 0 || (expected == cartTotal && expected == attempt.AmountMinor && string.Equals(fingerprint, attempt.Fingerprint, StringComparison.Ordinal)))
        {
            return checkoutOrder;
        }

        var currency = string.IsNullOrWhiteSpace(attempt.Currency) ? GetSveaCurrencyCode(settings) : attempt.Currency;
        // Rows are built to add up to the expected total in minor units.
        var items = SveaRowBuilder.Build(snapshot, rate, expected);

        // The PUT replaces merchantData as a whole, so keep the existing value
        // or rebuild it for this pending order.
        var updated = await apiClient.UpdateOrderAsync(checkoutOrder.OrderId, new SveaUpdateOrderRequest
        {
            Cart = new SveaCart { Items = items },
            MerchantData = !string.IsNullOrWhiteSpace(checkoutOrder.MerchantData)
                ? checkoutOrder.MerchantData
                : SveaMerchantData.Serialize(pending.OrderGuid, customer.CustomerGuid, store.Id, SveaCheckoutDefaults.MerchantDataModeAfterPayment),
        }, settings);

        if (updated == null)
        {
            // When the update returns nothing, the order is read back from Svea. That read can
            // also return null on a 404.
            updated = await GetCheckoutOrderAsync(checkoutOrder.OrderId, store.Id);
        }

        // Persist the updated snapshot back onto the stored pending attempt
        // inside the per-order lock.
        using (await SveaOrderLock.LockAsync(pending.OrderGuid, 30000))
        {
            // The pending checkout is read again inside the lock and only changed if it still has
            // the same order GUID and Svea order id, so an attempt replaced in the meantime is not
            // overwritten.
            var stored = await GetPendingCheckoutAsync(customer, store.Id);
            if (stored != null && stored.OrderGuid == pending.OrderGuid && stored.Current?.SveaOrderId == checkoutOrder.OrderId)
            {
                stored.Current.AmountMinor = expected;
                stored.Current.Rate = rate;
                stored.Current.Fingerprint = fingerprint;
                stored.Current.OrderTotal = snapshot.OrderTotal;
                stored.UpdatedOnUtc = DateTime.UtcNow;
                await SavePendingCheckoutAsync(customer, store.Id, stored);
                // The caller's pending object is brought up to date with the stored state.
                CopyPendingCheckoutState(stored, pending);
            }
        }

        if (orderService != null && showDebugInfo)
        {
            await Log($"RefreshCartFromCart: cust={customer.Id} orderGuid={pending.OrderGuid} sveaOrderId={checkoutOrder.OrderId} cartTotal={SveaAmount.Format(cartTotal, currency)} -> {SveaAmount.Format(expected, currency)} fp={attempt.Fingerprint} -> {fingerprint}{(updated == null || updated.CartTotalMinor() == expected ? "" : $" updatedTotal={updated.CartTotalMinor()}")}");
        }

        // The original checkout order is returned when neither the update nor the reload produced
        // one.
        return updated ?? checkoutOrder;
    }

    /// <summary>
    /// Store the nop order number and id as metadata on the Svea order.
    /// </summary>
    public virtual async Task SaveOrderNumberInSveaAsync(Order order, long sveaOrderId)
    {
        // A missing order or a non-positive Svea id makes this return without calling Svea.
        if (order == null || sveaOrderId <= 0)
        {
            return;
        }

        try
        {
            var settings = await LoadSettingsAsync(order.StoreId);
            await apiClient.UpdateOrderMetadataAsync(sveaOrderId, new Dictionary<string, string>
            {
                [SveaCheckoutDefaults.MetadataOrderNumberKey] = order.CustomOrderNumber ?? FormatOrderId(order.Id),
                [SveaCheckoutDefaults.MetadataOrderIdKey] = FormatOrderId(order.Id),
            }, settings);
            if (showDebugInfo)
            {
                await Log($"SaveOrderNumberInSvea order=#{order.Id} meta {SveaCheckoutDefaults.MetadataOrderNumberKey}={order.CustomOrderNumber} sveaOrderId={sveaOrderId}");
            }
        }
        catch (Exception ex)
        {
            // Failures become an order note and are not rethrown, so a failed metadata update does
            // not break the calling flow.
            await AddUniqueOrderNoteAsync(order, $"Svea order number update failed for order #{sveaOrderId}: {ex.Message}", false);
        }
    }

    /// <summary>
    /// Load the current Svea checkout session from the API.
    /// </summary>
    public virtual async Task<SveaCheckoutOrder> GetCheckoutOrderAsync(long sveaOrderId, int storeId)
    {
        var settings = await LoadSettingsAsync(storeId);
        try
        {
            return await apiClient.GetCheckoutOrderAsync(sveaOrderId, settings);
        }
        catch (SveaException ex) when (ex.IsNotFound)
        {
            if (showDebugInfo)
            {
                await Log($"GetCheckoutOrder: Svea order {sveaOrderId} not found (404). storeId={storeId}. {ex.Message}");
            }
            return null;
        }
    }

    /// <summary>
    /// Load the Svea admin order row by Svea order id, retrying while it is missing.
    /// </summary>
    public virtual async Task<SveaAdminOrder> GetAdminOrderAsync(long sveaOrderId, int storeId, bool retry)
    {
        var settings = await LoadSettingsAsync(storeId);
        var admin = await apiClient.GetAdminOrderAsync(sveaOrderId, settings);
        var attempt = 0;
        // There is one call, plus up to AdminLookupRetries more when retry is true, each after
        // AdminLookupDelayMs. With retry false a missing order returns null at once.
        while (admin == null && retry && attempt < SveaCheckoutDefaults.AdminLookupRetries)
        {
            await Task.Delay(SveaCheckoutDefaults.AdminLookupDelayMs);
            admin = await apiClient.GetAdminOrderAsync(sveaOrderId, settings);
            attempt++;
        }

        if (admin == null && showDebugInfo)
        {
            await Log($"GetAdminOrder: not found sveaOrderId={sveaOrderId} storeId={storeId} attempts={attempt} (checkout is Final but admin row missing — likely deleted by a preceding deliver/refund, or the admin API is returning 404 for this order).");
        }

        return admin;
    }

    /// <summary>
    /// Map Svea checkout and admin status to the plugin payment state.
    /// </summary>
    public virtual SveaPaymentState ResolveState(SveaCheckoutOrder checkoutOrder, SveaAdminOrder adminOrder)
    {
        // The order of checks decides which state wins: checkout states come before admin states,
        // and Delivered is checked before IsClosed.
        if (checkoutOrder == null)
        {
            return SveaPaymentState.Pending;
        }

        if (checkoutOrder.IsCreated)
        {
            return SveaPaymentState.Created;
        }

        if (checkoutOrder.IsCancelled)
        {
            return SveaPaymentState.CheckoutCancelled;
        }

        if (adminOrder == null)
        {
            // A final checkout with no admin order yet is reported as FinalUnregistered. A
            // non-final one is reported as Pending.
            return checkoutOrder.IsFinal
                ? SveaPaymentState.FinalUnregistered
                : SveaPaymentState.Pending;
        }

        if (SveaAdminOrderStatus.Is(adminOrder.OrderStatus, SveaAdminOrderStatus.Delivered))
        {
            return SveaPaymentState.Delivered;
        }

        if (SveaAdminOrderStatus.IsClosed(adminOrder.OrderStatus))
        {
            return SveaPaymentState.Cancelled;
        }

        if (SveaAdminOrderStatus.Is(adminOrder.OrderStatus, "Authorized"))
        {
            return SveaPaymentState.Authorized;
        }

        // Any admin status not matched above counts as Pending.
        return SveaPaymentState.Pending;
    }

    /// <summary>
    /// Load a nopCommerce order by GUID, retrying while the row may still be saving.
    /// </summary>
    public virtual async Task<Order> GetNopOrderAsync(Guid orderGuid)
    {
        // An empty GUID returns null without any lookup.
        if (orderGuid == Guid.Empty)
        {
            return null;
        }

        var order = await orderService.GetOrderByGuidAsync(orderGuid);
        var i = 0;
        // The lookup is repeated up to OrderLookupRetries times with OrderLookupDelayMs between
        // tries, while the order may still be being saved.
        while (order == null && i < SveaCheckoutDefaults.OrderLookupRetries)
        {
            await Task.Delay(SveaCheckoutDefaults.OrderLookupDelayMs);
            order = await orderService.GetOrderByGuidAsync(orderGuid);
            i++;
        }

        // Deleted orders are treated as not found.
        if (order == null || order.Deleted)
        {
            return null;
        }

        // The order is loaded again by id once it is found by GUID.
        return await orderService.GetOrderByIdAsync(order.Id);
    }
    #endregion
}
