/*
 * Credits delivered Svea orders when nopCommerce refunds a payment, and holds helpers the rest of
 * the manager shares: a status check for a Svea order, note and log wrappers, cache keys, and
 * saving authorization and delivery details on the nop order. RefundAsync sets a per-order
 * refund-in-progress flag in the static cache, reads the Svea admin order, and spreads the credit
 * over its deliveries using whichever credit action each delivery offers. The flag is left set
 * only on success, so IsOrderFullyRefundedAsync keeps reporting the order as refunded while
 * nopCommerce records the refund. Failures come back as errors on the result, not as exceptions.
 */
using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.SveaCheckout.Helpers;
using Nop.Core.Caching;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.SveaCheckout.Services;

public partial class SveaCheckoutManager : ISveaCheckoutManager
{
    #region Refund

    /// <summary>
    /// Refunds the payment by crediting the delivered Svea order: the whole remaining amount for a full refund,
    /// the amount converted to the Svea currency for a partial one.
    /// </summary>
    public virtual async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
    {
        var result = new RefundPaymentResult();
        var order = refundPaymentRequest.Order;

        // The Svea order id is read from the nop order's authorization transaction id. Without a
        // positive number there is nothing to credit, so this returns before the cache flag is
        // set.
        if (!TryParsePositiveLong(order.AuthorizationTransactionId, out var sveaOrderId))
        {
            result.AddError("Svea Checkout: unknown Svea order id.");
            return result;
        }

        //pushes arriving while nopCommerce records this refund must not sync the same credit again
        var cacheKey = RefundInProgressCacheKey(order);
        // The flag is set before any Svea call, so pushes handled during the credit already see
        // the order as refunded through IsOrderFullyRefundedAsync.
        await staticCacheManager.SetAsync(cacheKey, true);

        try
        {
            var settings = await LoadSettingsAsync(order.StoreId);
            // Passing true lets GetAdminOrderAsync retry while the admin order is not yet visible.
            var adminOrder = await GetAdminOrderAsync(sveaOrderId, order.StoreId, true);
            if (adminOrder is null)
            {
                result.AddError($"Svea order {sveaOrderId} not found.");
                return result;
            }

            // Only deliveries with a real id and something left to credit take part, in the order
            // Svea lists them. A null delivery list becomes an empty list, which ends below with
            // the "no delivered amount" error.
            var deliveries = adminOrder.Deliveries?.Where(d => d is not null && d.Id > 0 && d.RemainingMinor > 0).ToList() ?? [];
            var remainingMinor = deliveries.Sum(d => d.RemainingMinor);
            if (remainingMinor <= 0)
            {
                result.AddError($"Svea order {sveaOrderId} has no delivered amount left to credit (status: {adminOrder.OrderStatus}, actions: {SveaActions.ToText(adminOrder.Actions)}).");
                return result;
            }

            // A full refund credits everything that remains. For example, deliveries with 3000 and
            // 5000 left give 8000 minor units.
            var creditMinor = remainingMinor;
            if (refundPaymentRequest.IsPartialRefund)
            {
                // The nop amount is in store currency, so it is multiplied by the payment
                // attempt's rate and turned into minor units. For example, 10 × rate 11.5 gives
                // 115 before ToMinor.
                var rate = await CalculateRateByAttemptAsync(order, settings, await GetCurrentAttemptAsync(order));
                creditMinor = SveaAmount.ToMinor(refundPaymentRequest.AmountToRefund * rate);
                // Asking for more than remains is rejected up front, so no delivery is credited at
                // all.
                if (creditMinor > remainingMinor)
                {
                    result.AddError($"Svea order {sveaOrderId}: the amount to refund ({SveaAmount.Format(creditMinor, adminOrder.Currency)}) is above the amount left to credit ({SveaAmount.Format(remainingMinor, adminOrder.Currency)}).");
                    return result;
                }
            }

            // This catches a partial amount that rounds to zero or less in minor units.
            if (creditMinor <= 0)
            {
                result.AddError($"Nothing to credit on Svea order {sveaOrderId}.");
                return result;
            }

            var creditLog = new List<string>();
            foreach (var delivery in deliveries)
            {
                // Each delivery takes as much of the outstanding credit as it has left. With 4000
                // to credit over deliveries with 3000 and 5000 left, the first gets 3000, the
                // second gets 1000, and the loop stops once nothing is outstanding.
                var amount = Math.Min(creditMinor, delivery.RemainingMinor);
                if (amount <= 0)
                    break;

                if (delivery.HasAction(SveaDeliveryAction.CanCreditAmount))
                {
                    // The value sent is the delivery's credited amount plus this share, not the
                    // share alone. For example, 1000 already credited plus 500 sends 1500.
                    var creditResult = await apiClient.CreditAmountAsync(sveaOrderId, delivery.Id, delivery.CreditedAmount + amount, settings);
                    // A blank result code, Success and AmountSame all count as success. Any other
                    // code stops the refund, but credits already made on earlier deliveries stay
                    // in place.
                    if (!string.IsNullOrWhiteSpace(creditResult.ResultCodeName)
                        && !SveaCreditResultCode.Is(creditResult.ResultCodeName, SveaCreditResultCode.Success)
                        && !SveaCreditResultCode.Is(creditResult.ResultCodeName, SveaCreditResultCode.AmountSame))
                    {
                        result.AddError($"Svea credit of delivery {delivery.Id} failed ({creditResult.ResultCodeName}).");
                        return result;
                    }
                }
                else if (delivery.HasAction(SveaDeliveryAction.CanCreditNewRow))
                {
                    // Credit rows are split by VAT percent through AllocateCreditByVatPercent,
                    // with names prefixed "Refund ".
                    var rows = AllocateCreditByVatPercent(delivery, amount, "Refund ");
                    // If no rows were allocated, one row carries the whole amount. It uses the VAT
                    // percent of the delivery's largest non-cancelled row, or 0 when there are
                    // none.
                    if (rows.Count == 0)
                        rows.Add(new SveaCreditOrderRow
                        {
                            Name = "Refund",
                            Quantity = 100,
                            UnitPrice = amount,
                            VatPercent = delivery.OrderRows?.Where(r => r is not null && !r.IsCancelled)
                                .OrderByDescending(r => r.TotalMinor()).Select(r => r.VatPercent).FirstOrDefault() ?? 0,
                            Unit = SveaCheckoutDefaults.DefaultUnit
                        });

                    var task = await apiClient.CreditNewRowsAsync(sveaOrderId, delivery.Id, rows, settings);
                    // The call returns a task that is polled for up to TaskPollMaxSeconds before
                    // the next delivery is handled.
                    await apiClient.WaitForTaskAsync(task, settings, SveaCheckoutDefaults.TaskPollMaxSeconds);
                }
                else if (amount == delivery.DeliveryAmount && delivery.HasAction(SveaDeliveryAction.CanCreditOrderRows))
                {
                    var rowIds = delivery.OrderRows?.Where(r => r is not null && !r.IsCancelled).Select(r => r.OrderRowId).ToList() ?? [];
                    var task = await apiClient.CreditOrderRowsAsync(sveaOrderId, delivery.Id, rowIds, settings);
                    await apiClient.WaitForTaskAsync(task, settings, SveaCheckoutDefaults.TaskPollMaxSeconds);
                }
                else
                {
                    // A delivery that offers none of the three credit actions ends the refund with
                    // an error listing the actions it does offer.
                    result.AddError($"No supported credit action for Svea delivery {delivery.Id} (actions: {SveaActions.ToText(delivery.Actions)}).");
                    return result;
                }

                // The outstanding credit goes down only after the delivery's credit call has
                // returned without error.
                creditMinor -= amount;
                creditLog.Add($"{delivery.Id}: {SveaAmount.Format(amount, adminOrder.Currency)}");
            }

            await SaveOrderNoteAsync(order, $"Svea order {sveaOrderId} credited ({string.Join(", ", creditLog)}).");
            await Log($"Svea refund order #{order.Id}: svea order {sveaOrderId}, partial {refundPaymentRequest.IsPartialRefund}, deliveries {string.Join(", ", creditLog)}");

            // Setting a new payment status is what marks the result as successful for nopCommerce.
            result.NewPaymentStatus = refundPaymentRequest.IsPartialRefund ? PaymentStatus.PartiallyRefunded : PaymentStatus.Refunded;
        }
        catch (Exception exc)
        {
            await Log($"Svea refund failed for order #{order.Id}: {exc.Message}");
            // For exceptions other than SveaException, the inner exception's message is reported
            // when there is one. A SveaException's own message is always used as is.
            result.AddError(exc.InnerException is not null && exc is not SveaException
                ? exc.InnerException.Message
                : exc.Message);
        }
        finally
        {
            // On failure the refund-in-progress flag is cleared, so later pushes are synced again.
            // On success it stays set.
            if (!result.Success)
                await staticCacheManager.RemoveAsync(cacheKey);
        }

        return result;
    }

    #endregion

    #region Svea order retrieval

    /// <summary>
    /// Returns "Continue" when no admin order is found, "OrderStatus|SystemStatus" when the admin
    /// status counts as closed, and "OK" otherwise. The checkout order argument is not read here.
    /// </summary>
    public virtual async Task<string> CheckSveaFcAsync(long sveaOrderId, bool retry, SveaCheckoutOrder checkoutOrder, int storeId)
    {
        var adminOrder = await GetAdminOrderAsync(sveaOrderId, storeId, retry);
        if (adminOrder is null)
            return "Continue";

        if (SveaAdminOrderStatus.IsClosed(adminOrder.OrderStatus))
            return $"{adminOrder.OrderStatus}|{adminOrder.SystemStatus}";

        return "OK";
    }

    #endregion

    #region Notes and logging

    public virtual async Task SaveCustomerMessageAsync(Order order, string message)
    {
        // Customer messages become order notes that the customer can see, and they are not logged
        // as errors.
        await SaveOrderNoteAsync(order, message, false, true);
    }

    public virtual async Task LogAdminMessageAsync(string message)
    {
        await Log(message);
    }

    private async Task LogWarningAsync(string message)
    {
        await logger.WarningAsync(message);
    }

    private async Task ReportProblemAsync(string message)
    {
        // Reporting does nothing when zendatraLogger is null.
        if (zendatraLogger != null)
            await zendatraLogger.LogMessageAsync(message);
    }

    #endregion

    #region Utilities

    private static void AddPresetValue(string typeName, string value, List<SveaPresetValue> values, SveaCheckoutSettings settings)
    {
        // Blank values are skipped. Other values are trimmed and marked read-only according to the
        // store's PresetValuesReadOnly setting.
        if (string.IsNullOrWhiteSpace(value))
            return;

        values.Add(new SveaPresetValue { TypeName = typeName, Value = value.Trim(), IsReadonly = settings.PresetValuesReadOnly });
    }

    private async Task<Currency> GetPrimaryCurrencyAsync()
    {
        return await currencyService.GetCurrencyByIdAsync(currencySettings.PrimaryStoreCurrencyId);
    }

    private async Task<bool> IsCaptureInProgressAsync(Order order)
    {
        // The flag is the one VoidAsync sets. A missing cache entry reads as false.
        return await staticCacheManager.GetAsync(CaptureInProgressCacheKey(order), () => false);
    }

    private static bool IsOpenPaymentStatus(PaymentStatus status) =>
        status is PaymentStatus.Pending or PaymentStatus.Authorized;

    /// <summary>
    /// True when the order is refunded, or a refund through this plug-in is still being recorded by nopCommerce
    /// (its credit must not be synced a second time).
    /// </summary>
    private async Task<bool> IsOrderFullyRefundedAsync(Order order)
    {
        return order.PaymentStatus == PaymentStatus.Refunded
            || await staticCacheManager.GetAsync(RefundInProgressCacheKey(order), () => false);
    }

    /// <summary>
    /// Records the Svea delivery as the order's capture transaction and notes its invoice.
    /// </summary>
    private async Task SaveDeliveryDetailsAsync(Order order, SveaAdminOrder adminOrder, SveaAdminDelivery delivery, bool lockHeld)
    {
        // The order is only written when the capture transaction id does not already point at this
        // delivery, so repeated syncs cause no extra updates.
        if (!IsTransactionIdOf(order.CaptureTransactionId, delivery.Id))
        {
            order.CaptureTransactionId = FormatOrderId(delivery.Id);
            order.CaptureTransactionResult = adminOrder.OrderStatus;
            await orderService.UpdateOrderAsync(order);
        }

        // The invoice note is added through AddUniqueOrderNoteAsync, not SaveOrderNoteAsync.
        if (delivery.InvoiceId.HasValue)
            await AddUniqueOrderNoteAsync(order, $"Svea order {adminOrder.Id}: delivery {delivery.Id}, invoice {delivery.InvoiceId}.", false);
    }

    /// <summary>
    /// Stores the Svea payment type and the payment attempt on the order before its payment status changes.
    /// </summary>
    private async Task SaveAuthorizationDetailsAsync(Order order, SveaCheckoutOrder checkoutOrder, SveaAdminOrder? adminOrder,
        SveaPaymentAttempt attempt, SveaCheckoutSettings settings)
    {
        var paymentType = GetSveaPaymentType(checkoutOrder, adminOrder);
        // The payment type is only written when it is non-blank and differs from the stored code.
        if (!string.IsNullOrWhiteSpace(paymentType) && paymentType != order.AuthorizationTransactionCode)
        {
            order.AuthorizationTransactionCode = paymentType;
            await orderService.UpdateOrderAsync(order);
        }

        // A missing amount is taken from the admin order amount when that is positive, and
        // otherwise from the checkout cart total.
        if (attempt.AmountMinor <= 0)
            attempt.AmountMinor = adminOrder?.OrderAmount > 0 ? adminOrder.OrderAmount : checkoutOrder.CartTotalMinor();
        // Only a null currency is filled, in this order: admin order, then checkout order, then
        // the store's configured Svea currency.
        attempt.Currency ??= adminOrder?.Currency ?? checkoutOrder.Currency ?? GetSveaCurrencyCode(settings);

        await SaveOrUpdatePaymentAttemptAsync(order, attempt);
    }

    /// <summary>
    /// These keys are per nop order id, so each order gets its own cache entry.
    /// </summary>
    private static CacheKey SveaSweLocalKey(Order order) => new($"SveaCheckout.SweLocal.{order.Id}");

    private static CacheKey SveaSwedenBankTestKey(Order order) => new($"SveaCheckout.SwedenBankTest.{order.Id}");

    #endregion
}
