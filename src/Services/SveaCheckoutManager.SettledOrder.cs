/*
 * Brings a nop order in line with a Svea order that has been paid, and keeps the list of payment
 * attempts in order. ProcessSettledOrderAsync reloads the order and does nothing while a capture
 * or void flag is set. Otherwise it moves a Pending or Authorized order on to Authorized and then
 * Paid, recording the first delivery as the capture transaction. A paid or partly refunded order
 * is then passed to SyncAdminOrderStateAsync. RefreshAttemptsAsync rewrites the attempt history
 * with the current attempt first.
 */
using System.Globalization;
using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.SveaCheckout.Helpers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;

namespace MelveVo.Plugin.Payments.SveaCheckout.Services;

public partial class SveaCheckoutManager : ISveaCheckoutManager
{
    private async Task ProcessSettledOrderAsync(
        Order order,
        SveaCheckoutOrder checkoutOrder,
        SveaAdminOrder adminOrder,
        SveaPaymentAttempt attempt,
        SveaCheckoutSettings settings,
        bool captureInProgress)
    {
        var checkoutOrderId = checkoutOrder.OrderId;

        // The order is reloaded so that decisions use the stored payment status and not the
        // caller's copy.
        order = await orderService.GetOrderByIdAsync(order.Id);

        // When a capture or void is running for this order, that operation owns the status change,
        // so this returns without touching the order.
        if (captureInProgress)
        {
            if (showDebugInfo)
                await Log($"{order.Id}");

            return;
        }

        if (order.PaymentStatus is PaymentStatus.Pending or PaymentStatus.Authorized)
        {
            await SaveAuthorizationDetailsAsync(order, checkoutOrder, adminOrder, attempt, settings);

            // Only the first delivery with a real id is recorded as the capture transaction, with
            // an empty capture result.
            var delivery = adminOrder.Deliveries?.FirstOrDefault(d => d is not null && d.Id > 0);

            if (delivery is not null && !IsTransactionIdOf(order.CaptureTransactionId, delivery.Id))
            {
                order.CaptureTransactionId = FormatOrderId(delivery.Id);
                order.CaptureTransactionResult = "";
                await orderService.UpdateOrderAsync(order);
            }

            // Authorizing comes first because CanMarkOrderAsPaid is checked on the reloaded order
            // afterwards, and nopCommerce's own rules decide whether each step is allowed.
            if (order.PaymentStatus == PaymentStatus.Pending
                && orderProcessingService.CanMarkOrderAsAuthorized(order))
            {
                await orderProcessingService.MarkAsAuthorizedAsync(order);
                order = await orderService.GetOrderByIdAsync(order.Id);
            }

            if (orderProcessingService.CanMarkOrderAsPaid(order))
            {
                await orderProcessingService.MarkOrderAsPaidAsync(order);

                await SaveOrderNoteAsync(
                    order,
                    $"{checkoutOrderId}{delivery?.Id.ToString(CultureInfo.InvariantCulture) ?? ""}{SveaAmount.Format(delivery?.DeliveryAmount ?? adminOrder.OrderAmount, adminOrder.Currency ?? attempt.Currency)}",
                    false,
                    false);
            }
        }

        // A final reload picks up any status change from marking the order authorized or paid.
        order = await orderService.GetOrderByIdAsync(order.Id);

        if (order.PaymentStatus is PaymentStatus.Paid or PaymentStatus.PartiallyRefunded)
        {
            // Paid and PartiallyRefunded orders are kept in sync with the Svea admin order.
            await SyncAdminOrderStateAsync(order, adminOrder, attempt, settings);
        }
        else if (SveaAdminOrderStatus.Is(adminOrder.OrderStatus, "")
                 && IsOpenPaymentStatus(order.PaymentStatus))
        {
            await AddUniqueOrderNoteAsync(
                order,
                $"{checkoutOrderId}{order.PaymentStatus}",
                true);
        }
    }

    private async Task RefreshAttemptsAsync(Order order)
    {
        // Without a current attempt the history is left unchanged.
        var current = await GetCurrentAttemptAsync(order);
        if (current is null)
            return;

        // Older entries for the same Svea order id are dropped, so the current attempt appears
        // only once. For example, history [B, A] with current A becomes [A, B].
        var attempts = (await GetPreviousAttemptsAsync(order))
            .Where(x => x.SveaOrderId != current.SveaOrderId)
            .ToList();

        attempts.Insert(0, current);

        await SavePreviousOrdersAsync(order, attempts);
    }
}
