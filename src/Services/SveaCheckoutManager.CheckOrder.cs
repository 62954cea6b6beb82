/*
 * Reconciles a nopCommerce order with what Svea reports for one of its payment attempts. Under the
 * per-order lock it reloads the order and checks that the Svea order is the current attempt or a
 * recorded earlier one and is linked to this order. A final earlier attempt is promoted to current
 * only while the order is still pending. When the status text has changed it records the text,
 * notes and payment type, and it then dispatches on the resolved payment state to void, apply or
 * settle the payment.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Helpers;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.SveaCheckout.Helpers;


namespace MelveVo.Plugin.Payments.SveaCheckout.Services;

public partial class SveaCheckoutManager : ISveaCheckoutManager
{
    #region Payment check

    public virtual async Task CheckOrderAsync(Order order, SveaCheckoutOrder checkoutOrder, SveaAdminOrder adminOrder)
    {
        if (order == null || checkoutOrder == null || checkoutOrder.OrderId <= 0)
            return;

        using var lockHandle = await SveaOrderLock.LockAsync(order.OrderGuid, 30000);

        // The order is reloaded after the lock is taken, so changes made by a previous lock holder
        // are seen.
        order = await orderService.GetOrderByIdAsync(order.Id);
        if (order == null || order.Deleted || !IsSveaOrder(order))
            return;

        var settings = await LoadSettingsAsync(order.StoreId);
        var sveaOrderId = checkoutOrder.OrderId;

        var isCurrent = IsTransactionIdOf(order.AuthorizationTransactionId, sveaOrderId);
        SveaPaymentAttempt earlier = null;
        if (!isCurrent)
        {
            // A Svea id that is neither current nor recorded earlier is ignored.
            var attempts = await GetPreviousAttemptsAsync(order);
            earlier = attempts.FirstOrDefault(a => a.SveaOrderId == sveaOrderId);
            if (earlier == null)
            {
                if (showDebugInfo)
                    await LogWarningAsync($@"ÿ1{sveaOrderId}ÿ2{order.Id}ÿ3{order.AuthorizationTransactionId}ÿ4");
                return;
            }
        }

        // A checkout order not linked to this order only adds a unique order note, which is not
        // repeated on later calls.
        if (!IsLinkedToOrder(checkoutOrder, order))
        {
            await AddUniqueOrderNoteAsync(order, $@"ÿ6{sveaOrderId}ÿ8{Truncate(checkoutOrder.MerchantData, 64)}ÿ9", true);
            return;
        }

        // An admin order for a different Svea id is discarded, and processing continues with
        // checkout data alone.
        if (adminOrder != null && adminOrder.Id > 0 && adminOrder.Id != sveaOrderId)
        {
            await LogWarningAsync($@"ÿ1{adminOrder.Id}ÿ2{sveaOrderId}ÿ3");
            adminOrder = null;
        }

        if (!isCurrent)
        {
            // An earlier attempt that has not reached a final state changes nothing.
            if (!checkoutOrder.IsFinal)
            {
                if (showDebugInfo)
                    await LogWarningAsync($@"ÿ6{sveaOrderId}ÿ7{order.Id}ÿ8{checkoutOrder.Status}ÿ:{order.AuthorizationTransactionId}ÿ4");
                return;
            }

            // A final earlier attempt on an order that is no longer pending is only noted, not
            // promoted.
            if (order.PaymentStatus != PaymentStatus.Pending)
            {
                await AddUniqueOrderNoteAsync(order, $@"ÿ:{sveaOrderId}ÿ<{order.PaymentStatus}ÿ:{order.AuthorizationTransactionId}ÿ@", true);
                return;
            }

            // EnsureOrderIdAsync makes the earlier attempt current, and the reload picks up its
            // transaction id and attributes.
            await EnsureOrderIdAsync(order, earlier);
            order = await orderService.GetOrderByIdAsync(order.Id);
        }

        var attempt = await GetCurrentAttemptAsync(order);
        if (attempt == null)
        {
            // Without a parseable current id, a minimal attempt is built with the currency taken
            // from settings.
            attempt = new SveaPaymentAttempt { SveaOrderId = sveaOrderId, Currency = GetSveaCurrencyCode(settings) };
        }

        // Currency is taken from the admin order first, then the checkout order, then the attempt.
        var currency = adminOrder?.Currency ?? checkoutOrder.Currency ?? attempt.Currency;
        var state = ResolveState(checkoutOrder, adminOrder);
        var statusText = DescribeSveaStatus(checkoutOrder, adminOrder);
        // The comparison ignores case and treats a stored null as empty. Notes and payment-type
        // updates happen only on a change, so a repeated identical status adds none.
        var changed = !string.Equals(order.AuthorizationTransactionResult ?? "", statusText, StringComparison.OrdinalIgnoreCase);
        var paymentType = GetSveaPaymentType(checkoutOrder, adminOrder);
        var captureInProgress = await IsCaptureInProgressAsync(order);

        if (showDebugInfo)
            await LogWarningAsync($@"ÿA{order.Id}ÿB{order.PaymentStatus}ÿC{sveaOrderId}ÿD{statusText}ÿE{order.AuthorizationTransactionResult}ÿF{state}ÿG{changed}ÿH{paymentType}ÿI{captureInProgress}");

        if (changed)
        {
            order.AuthorizationTransactionResult = statusText;

            if (!string.IsNullOrWhiteSpace(paymentType))
                order.AuthorizationTransactionCode = paymentType;

            await orderService.UpdateOrderAsync(order);

            // The noted total uses the admin order amount when it is positive, and otherwise the
            // checkout cart total.
            var total = adminOrder != null && adminOrder.OrderAmount > 0 ? adminOrder.OrderAmount : checkoutOrder.CartTotalMinor();
            await SaveOrderNoteAsync(order, $@"ÿ6{sveaOrderId}ÿ({checkoutOrder.Status}ÿ){adminOrder?.OrderStatus ?? "missing"}ÿ*{adminOrder?.SystemStatus ?? "missing"}ÿ,{paymentType ?? "missing"}ÿ+{SveaAmount.Format(total, currency)}", false, false);

            if (state != SveaPaymentState.Created)
                await SaveOrderNoteAsync(adminOrder, checkoutOrder, order);

            if (!string.IsNullOrWhiteSpace(paymentType) && state != SveaPaymentState.CheckoutCancelled)
                await SetPayByForOrderAsync(order, paymentType);
        }

        // A state with no case here, such as Created, ends after the change handling above.
        switch (state)
        {
            case SveaPaymentState.CheckoutCancelled:
                if (changed)
                    await SaveOrderNoteAsync(order, $@"ÿI{sveaOrderId}ÿJ", false, false);
                // Voiding runs on every call in this state, not only when the status changed.
                await VoidPluginOwnedAuthorizationAsync(order, sveaOrderId, captureInProgress, "API: checkout cancelled");
                return;

            case SveaPaymentState.FinalUnregistered:
                if (changed)
                    await SaveOrderNoteAsync(order, $@"ÿI{sveaOrderId}ÿT", false, false);
                // FinalUnregistered applies the state without the admin order.
                await ApplyPaymentStateAsync(order, checkoutOrder, null, attempt, settings, changed, state, captureInProgress);
                return;

            case SveaPaymentState.Authorized:
                await ApplyPaymentStateAsync(order, checkoutOrder, adminOrder, attempt, settings, changed, state, captureInProgress);
                return;

            case SveaPaymentState.Delivered:
                await ProcessSettledOrderAsync(order, checkoutOrder, adminOrder, attempt, settings, captureInProgress);
                return;

            case SveaPaymentState.Cancelled:
                if (changed)
                    await SaveOrderNoteAsync(order, $@"ÿ:{sveaOrderId}ÿX{adminOrder?.OrderStatus}ÿY{adminOrder?.SystemStatus ?? "missing"}ÿZ", false, false);
                await VoidPluginOwnedAuthorizationAsync(order, sveaOrderId, captureInProgress, "API status: " + adminOrder?.OrderStatus);
                return;
        }
    }
}

#endregion
