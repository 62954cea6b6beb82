/*
 * Voids a payment by cancelling its Svea order, and provides the shared helper that writes order
 * notes. VoidAsync sets the capture-in-progress cache flag, so settled-order processing stays out
 * of the way. It then reads the admin order and either treats an already cancelled order as done
 * or cancels it through the API. Any other state is refused. Under the per-order lock it stores a
 * status description on the nop order, and it clears the flag only when the void fails.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Services.Attributes;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Shipping;
using Nop.Services.Tax;
using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.SveaCheckout.Helpers;
using System.Collections.Concurrent;

namespace MelveVo.Plugin.Payments.SveaCheckout.Services;

/// <summary>
/// Provides Svea Checkout service operations
/// </summary>
public partial class SveaCheckoutManager : ISveaCheckoutManager
{
    #region Methods

    /// <summary>
    /// Void a Svea Admin payment request.
    /// </summary>
    /// <param name="voidPaymentRequest">The void payment request.</param>
    /// <returns>The void payment response.</returns>
    public virtual async Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest)
    {
        var result = new VoidPaymentResult();
        var order = voidPaymentRequest.Order;

        // Without a positive Svea order id in the authorization transaction id, the void fails
        // before the flag is set.
        if (!TryParsePositiveLong(order.AuthorizationTransactionId, out var sveaOrderId))
        {
            result.AddError("No Svea order identifier was found for this order.");
            return result;
        }

        var cacheKey = CaptureInProgressCacheKey(order);
        // While this flag is set, IsCaptureInProgressAsync reports true for the order, which
        // ProcessSettledOrderAsync uses to skip its own status changes.
        await staticCacheManager.SetAsync(cacheKey, true);

        try
        {
            var settings = await LoadSettingsAsync(order.StoreId);

            //Svea Admin Orders State API: fetch the current order status from Svea before deciding whether to cancel.
            var adminOrder = await GetAdminOrderAsync(sveaOrderId, order.StoreId, true);
            if (adminOrder == null)
            {
                result.AddError($"Svea order #{sveaOrderId} was not found.");
                return result;
            }
            // A FinalPaymentError status is refused before any cancel is tried.
            if (SveaAdminOrderStatus.Is(adminOrder.OrderStatus, "FinalPaymentError"))
            {
                result.AddError("Svea could not cancel this payment. Please try again or contact support.");
                return result;
            }
            // An order that is already cancelled is only noted, and the void still succeeds.
            if (SveaAdminOrderStatus.Is(adminOrder.OrderStatus, SveaAdminOrderStatus.Cancelled))
            {
                await SaveOrderNoteAsync(order, $"Svea order #{sveaOrderId} already has status {adminOrder.OrderStatus}. Skipping duplicate cancel.");
            }
            else if (adminOrder.HasAction(SveaOrderAction.CanCancelOrder))
            {
                await apiClient.CancelOrderAsync(sveaOrderId, settings);
                // The status is read once more without retry, and the earlier admin order is kept
                // if that read finds nothing.
                adminOrder = await GetAdminOrderAsync(sveaOrderId, order.StoreId, false) ?? adminOrder;
                await SaveOrderNoteAsync(order, $"Svea order #{sveaOrderId} was cancelled. Status: {adminOrder.OrderStatus}, system status: {adminOrder.SystemStatus ?? "Unknown"}.");
            }
            else
            {
                result.AddError($"Unable to void Svea order #{sveaOrderId}. Current status: {adminOrder.OrderStatus}; available actions: {SveaActions.ToText(adminOrder.Actions)}.");
                return result;
            }

            if (showDebugInfo)
                await Log($"Svea void order #{order.Id}: svea order {sveaOrderId}, status {adminOrder.OrderStatus}");

            using (await SveaOrderLock.LockAsync(order.OrderGuid, 30_000))
            {
                // The stored order is reloaded inside the lock so that the status description
                // builds on the current value, and the result is copied back to the request's
                // order.
                var storedOrder = await orderService.GetOrderByIdAsync(order.Id);
                storedOrder.AuthorizationTransactionResult = DescribeStoredSveaStatus(storedOrder.AuthorizationTransactionResult, adminOrder);
                await orderService.UpdateOrderAsync(storedOrder);
                order.AuthorizationTransactionResult = storedOrder.AuthorizationTransactionResult;
            }

            // Setting the Voided status is what marks the result as successful.
            result.NewPaymentStatus = PaymentStatus.Voided;
        }
        catch (SveaException exc)
        {
            if (showDebugInfo)
                await Log($"Svea void failed for order #{order.Id}: {exc.Message}");
            // A SveaException's own message is reported. For other exceptions, the inner
            // exception's message is preferred when there is one.
            result.AddError(exc.Message);
        }
        catch (Exception exc)
        {
            if (showDebugInfo)
                await Log($"Svea void failed for order #{order.Id}: {exc.Message}");
            result.AddError(exc.InnerException != null ? exc.InnerException.Message : exc.Message);
        }
        finally
        {
            // On failure the flag is cleared so that settled-order processing can resume. On
            // success it stays set.
            if (!result.Success)
                await staticCacheManager.RemoveAsync(cacheKey);
        }

        return result;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Save order note
    /// </summary>
    /// <param name="order">Order</param>
    /// <param name="note">Note text</param>
    /// <param name="error">Whether or not it is an error</param>
    /// <param name="displayToCustomer">Whether or not to display note to customer.</param>
    public virtual async Task SaveOrderNoteAsync(Order order, string note, bool error = false, bool displayToCustomer = false)
    {
        // Error notes are also written to the nopCommerce log before the order note is stored.
        if (error)
            await logger.ErrorAsync(note);

        await orderService.InsertOrderNoteAsync(new OrderNote
        {
            OrderId = order.Id,
            Note = note,
            DisplayToCustomer = displayToCustomer,
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    #endregion

    /// <summary>
    /// Keys ignore case, and each entry stores a flag together with the UTC time it was cached.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (bool UseSveaPayment, DateTime CachedAtUtc)> SveaPaymentUrlCache = new(StringComparer.OrdinalIgnoreCase);
}
