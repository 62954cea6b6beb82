/*
 * Saves payment attempt fields as order generic attributes, and fully cancels or credits a Svea
 * order through the admin API. TryCancelSveaOrderAsync loads settings and the admin order and
 * reports an already closed order as success. For a partially delivered order it credits each
 * delivery that has a remaining amount, and otherwise it cancels the order if the order offers
 * that action. Any exception is logged and returned as a failure message.
 */
using System.Globalization;
using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.SveaCheckout.Helpers;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;

namespace MelveVo.Plugin.Payments.SveaCheckout.Services;

/// <summary>
/// Operational layer: resolves store settings, delegates the HTTP work to
/// <see cref="ISveaApiClient"/>, persists attempts / admin messages.
/// </summary>
public partial class SveaCheckoutManager : ISveaCheckoutManager
{
    //-------------------------------------------------------------------------
    // Payment attempt
    //-------------------------------------------------------------------------

    public async Task SaveOrUpdatePaymentAttemptAsync(Order order, SveaPaymentAttempt attempt)
    {
        // Only these four fields are written, with nulls saved as empty strings. SveaOrderId is
        // not written here.
        await genericAttributeService.SaveAttributeAsync(order, SveaCheckoutDefaults.ClientOrderNumberAttribute, attempt.ClientOrderNumber ?? "");
        // The amount is written with InvariantCulture, matching the InvariantCulture parse in
        // GetCurrentAttemptAsync.
        await genericAttributeService.SaveAttributeAsync(order, SveaCheckoutDefaults.AmountMinorAttribute,      attempt.AmountMinor.ToString(CultureInfo.InvariantCulture));
        // A non-positive rate is saved as empty, which GetCurrentAttemptAsync reads back as 0.
        await genericAttributeService.SaveAttributeAsync(order, SveaCheckoutDefaults.RateAttribute,             attempt.Rate > 0m ? attempt.Rate.ToString(CultureInfo.InvariantCulture) : "");
        await genericAttributeService.SaveAttributeAsync(order, SveaCheckoutDefaults.CurrencyAttribute,         attempt.Currency ?? "");
    }

    //-------------------------------------------------------------------------
    // Full cancel via Admin API (order not paid)
    //-------------------------------------------------------------------------

    public async Task<(bool Success, string Message)> TryCancelSveaOrderAsync(int storeId, long sveaOrderId, string reason)
    {
        try
        {
            var settings   = await LoadSettingsAsync(storeId);
            var adminOrder = await GetAdminOrderAsync(sveaOrderId, storeId, true);
            if (adminOrder == null)
                return (false, $"No admin order found for Svea order {sveaOrderId}");

            // An order already in a closed state counts as success, so a repeated call does not
            // fail.
            if (SveaAdminOrderStatus.IsClosed(adminOrder.OrderStatus))
                return (true, $"Svea order {sveaOrderId} is already in final state '{adminOrder.OrderStatus}'.");

            if (SveaAdminOrderStatus.Is(adminOrder.OrderStatus, SveaAdminOrderStatus.PartiallyDelivered))
            {
                var creditLog = new List<string>();

                // Only deliveries with a positive Id and a positive remaining amount are credited.
                // A null Deliveries list gives an empty loop, and the method still reports
                // success.
                foreach (var delivery in adminOrder.Deliveries?.Where(d => d != null && d.Id > 0 && d.RemainingMinor > 0) ?? Enumerable.Empty<SveaAdminDelivery>())
                {
                    if (delivery.HasAction(SveaDeliveryAction.CanCreditAmount))
                    {
                        // The credit request carries the cumulative credited total: already
                        // credited plus remaining. For example, 200 credited and 800 remaining
                        // sends 1000.
                        var proposedCredited = delivery.CreditedAmount + delivery.RemainingMinor;
                        var creditResult = await apiClient.CreditAmountAsync(sveaOrderId, delivery.Id, proposedCredited, settings);
                        // A blank result code, Success or AmountSame all count as accepted.
                        if (!string.IsNullOrWhiteSpace(creditResult.ResultCodeName)
                            && !SveaCreditResultCode.Is(creditResult.ResultCodeName, SveaCreditResultCode.Success)
                            && !SveaCreditResultCode.Is(creditResult.ResultCodeName, SveaCreditResultCode.AmountSame))
                        {
                            return (false, $"CreditAmount failed for delivery {delivery.Id} ({creditResult.ResultCodeName}");
                        }
                    }
                    else if (delivery.HasAction(SveaDeliveryAction.CanCreditOrderRows) && delivery.CreditedAmount == 0)
                    {
                        var task = await apiClient.CreditOrderRowsAsync(sveaOrderId, delivery.Id, new List<long>(), settings);
                        // The task is awaited for up to TaskPollMaxSeconds, and its outcome is not
                        // checked here.
                        await apiClient.WaitForTaskAsync(task, settings, SveaCheckoutDefaults.TaskPollMaxSeconds);
                    }
                    else
                    {
                        // Returning here leaves any deliveries already credited earlier in the
                        // loop credited.
                        return (false, $"No supported credit action for Svea delivery {delivery.Id} (actions: {SveaActions.ToText(delivery.Actions)})");
                    }

                    creditLog.Add($"{delivery.Id}: {SveaAmount.Format(delivery.RemainingMinor, adminOrder.Currency)})");
                }

                await Log($"Svea credited order {sveaOrderId}, reason={reason}, deliveries: {string.Join(", ", creditLog)}");
                return (true, $"Svea order {sveaOrderId} credited successfully ({string.Join(", ", creditLog)})");
            }

            // Cancelling is tried only when the order is neither closed nor partially delivered.
            if (adminOrder.HasAction(SveaOrderAction.CanCancelOrder))
            {
                await apiClient.CancelOrderAsync(sveaOrderId, settings);
                await Log($"Svea cancelled order {sveaOrderId}, reason={reason}");
                return (true, $"Svea order {sveaOrderId} cancelled successfully");
            }

            return (false, $"Svea order {sveaOrderId} cannot be cancelled/credited (status: {adminOrder.OrderStatus}, systemStatus: {adminOrder.SystemStatus ?? ""}, actions: {SveaActions.ToText(adminOrder.Actions)})");
        }
        catch (Exception ex)
        {
            await Log($"Svea cancel failed order {sveaOrderId}: {ex.Message}");
            return (false, ex.Message);
        }
    }
}
