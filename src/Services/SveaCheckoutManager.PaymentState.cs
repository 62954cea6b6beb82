/*
 * Logs failed Svea checkouts and applies a Svea payment state to a nopCommerce order.
 * ApplyPaymentStateAsync marks a pending order as authorized when nopCommerce allows it, and
 * otherwise adds a one-time error note. It then notes Svea system status changes. In
 * authorize-and-capture mode it also captures through CompleteInvoiceAsync and marks the order as
 * paid. The order is reloaded before each status decision because the earlier steps change it.
 */
using System.Text;
using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.SveaCheckout.Helpers;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.SveaCheckout.Services;

public partial class SveaCheckoutManager : ISveaCheckoutManager
{
    #region Checkout failure logging

    /// <summary>
    /// Builds one multi-line message: a summary line, one indented line per non-blank failure, then
    /// the optional action text. The same text goes to the error log, linked to the customer, and
    /// to ReportProblemAsync. Missing values print as "-" or "no e-mail", and a null pending
    /// checkout leaves the order GUID blank.
    /// </summary>
    private async Task LogCheckoutFailureAsync(SveaCheckoutOrder checkoutOrder, long paidMinor, string currency,
        Customer customer, Store store, SveaPendingCheckout? pending, string state, IList<string> failures, string? action)
    {
        var message = new StringBuilder();
        message.AppendLine($"Svea checkout {checkoutOrder.OrderId} could not be completed: paid {SveaAmount.Format(paidMinor, currency)}, " +
            $"status {checkoutOrder.Status}, client order number {checkoutOrder.ClientOrderNumber ?? "-"}, " +
            $"payment {GetSveaPaymentType(checkoutOrder, null) ?? "-"}, customer {customer.Id}, {customer.Email ?? "no e-mail"}, " +
            $"store {store.Id}, pending order {pending?.OrderGuid}, state {state}.");

        foreach (var failure in failures.Where(f => !string.IsNullOrWhiteSpace(f)))
            message.AppendLine($"  - {failure}");

        if (!string.IsNullOrWhiteSpace(action))
            message.AppendLine(action);

        await logger.ErrorAsync(message.ToString(), null, customer);
        await ReportProblemAsync(message.ToString());
    }

    #endregion

    #region Payment state handling

    private async Task ApplyPaymentStateAsync(Order order, SveaCheckoutOrder checkoutOrder, SveaAdminOrder? adminOrder,
        SveaPaymentAttempt attempt, SveaCheckoutSettings settings, bool changed, SveaPaymentState state, bool captureInProgress)
    {
        var sveaOrderId = checkoutOrder.OrderId;

        order = await orderService.GetOrderByIdAsync(order.Id);
        // Only a pending order moves to Authorized. Authorization details are saved before
        // MarkAsAuthorizedAsync so they are already on the order when it is marked.
        if (order.PaymentStatus == PaymentStatus.Pending && orderProcessingService.CanMarkOrderAsAuthorized(order))
        {
            await SaveAuthorizationDetailsAsync(order, checkoutOrder, adminOrder, attempt, settings);
            await orderProcessingService.MarkAsAuthorizedAsync(order);

            var note = $"Svea order {sveaOrderId}: payment authorized, payment type {GetSveaPaymentType(checkoutOrder, adminOrder) ?? "unknown"}.";
            if (adminOrder != null)
                note += $" Order status {adminOrder.OrderStatus}, system status {adminOrder.SystemStatus ?? "unknown"}, " +
                    $"capture {(adminOrder.HasAction(SveaOrderAction.CanDeliverOrder) ? "possible" : "not possible")}.";

            // In Authorize mode the note tells staff to capture the payment later, since nothing
            // below captures it.
            if (settings.TransactMode == TransactMode.Authorize)
                note += " Capture the payment when the order is shipped.";

            await SaveOrderNoteAsync(order, note, false, false);
        }
        else if (order.PaymentStatus == PaymentStatus.Pending)
        {
            // This path can be hit again on every later status check, so the unique-note helper
            // keeps the error from being added repeatedly.
            await AddUniqueOrderNoteAsync(order,
                $"Svea order {sveaOrderId}: the payment is authorized, but the order (status {order.OrderStatus}) cannot be marked as authorized.",
                true);
        }

        // This note is only written when the caller reports a change and Svea shows the
        // customer-changed status or offers no actions.
        if (adminOrder != null && changed &&
            (SveaSystemStatus.Is(adminOrder.SystemStatus, SveaSystemStatus.CustomerChanged) ||
             adminOrder.Actions == null || !adminOrder.Actions.Any()))
            await SaveOrderNoteAsync(order,
                $"Svea order {sveaOrderId}: system status {adminOrder.SystemStatus ?? "unknown"}, actions {SveaActions.ToText(adminOrder.Actions)}.",
                false, false);

        // Capture runs only when every condition holds: AuthorizeAndCapture mode, state
        // Authorized, an admin order exists, no capture is already in progress, and Svea offers
        // CanDeliverOrder.
        if (settings.TransactMode != TransactMode.AuthorizeAndCapture || state != SveaPaymentState.Authorized ||
            adminOrder == null || captureInProgress || !adminOrder.HasAction(SveaOrderAction.CanDeliverOrder))
            return;

        // Reloaded because marking as authorized above may have changed the status. An order that
        // did not reach Authorized is not captured.
        order = await orderService.GetOrderByIdAsync(order.Id);
        if (order.PaymentStatus != PaymentStatus.Authorized)
            return;

        // Returns whether the capture succeeded and a reason. The last argument bounds how long
        // delivery is polled.
        var (captured, reason) = await CompleteInvoiceAsync(order, adminOrder, settings, true, false,
            SveaCheckoutDefaults.AutoDeliverPollMaxSeconds);
        if (!captured)
        {
            // A failed capture only leaves a note, added once per distinct reason, and the order
            // stays Authorized.
            await AddUniqueOrderNoteAsync(order, $"Svea order {sveaOrderId}: authorize & capture - capture failed: {reason}", false);
            return;
        }

        // Reloaded again after the capture so the paid check sees the current payment status.
        order = await orderService.GetOrderByIdAsync(order.Id);
        if (order.PaymentStatus == PaymentStatus.Authorized && orderProcessingService.CanMarkOrderAsPaid(order))
            await orderProcessingService.MarkOrderAsPaidAsync(order);
    }

    #endregion
}
