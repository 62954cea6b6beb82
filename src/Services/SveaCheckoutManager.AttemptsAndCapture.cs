/*
 * Reads Svea payment attempts stored as generic attributes on a nopCommerce order, restores
 * earlier ones, and captures payment by delivering the Svea order. The current attempt combines
 * the order's AuthorizationTransactionId with amount, rate and currency attributes, and earlier
 * attempts come from one semicolon-separated attribute. FindCompletedPreviousAttemptAsync queries
 * Svea for each earlier attempt and restores the first final, linked one under the per-order lock.
 * CaptureAsync loads the admin order and passes it through DeliverAsync to CompleteInvoiceAsync,
 * then maps the outcome onto a CapturePaymentResult.
 */
using System.Globalization;

using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.SveaCheckout.Helpers;

using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.SveaCheckout.Services;

public partial class SveaCheckoutManager : ISveaCheckoutManager
{
    public virtual async Task<SveaPaymentAttempt?> GetCurrentAttemptAsync(Order order)
    {
        // An order whose AuthorizationTransactionId gives no Svea order id through
        // TryParsePositiveLong has no current attempt.
        if (order is null || !TryParsePositiveLong(order.AuthorizationTransactionId, out var sveaOrderId))
            return null;

        var amountText = await GetAttributeAsync(order, SveaCheckoutDefaults.AmountMinorAttribute);
        return new SveaPaymentAttempt
        {
            SveaOrderId = sveaOrderId,
            ClientOrderNumber = await GetAttributeAsync(order, SveaCheckoutDefaults.ClientOrderNumberAttribute),
            AmountMinor = long.TryParse(amountText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var amountMinor)
                ? amountMinor
                : 0,
            Rate = ParsePositiveDecimal(await GetAttributeAsync(order, SveaCheckoutDefaults.RateAttribute)) ?? 0,
            Currency = (await GetAttributeAsync(order, SveaCheckoutDefaults.CurrencyAttribute))?.Trim().ToUpperInvariant()
        };
    }

    public virtual async Task<IList<SveaPaymentAttempt>> GetPreviousAttemptsAsync(Order order)
    {
        var result = new List<SveaPaymentAttempt>();
        if (order is null)
            return result;

        var raw = await GetAttributeAsync(order, SveaCheckoutDefaults.PreviousOrdersAttribute);
        if (string.IsNullOrWhiteSpace(raw))
            return result;

        // Empty segments are dropped, entries that SveaPaymentAttempt.Parse rejects are skipped,
        // and a repeated SveaOrderId keeps only its first entry, so "a;b;a" yields two attempts.
        foreach (var entry in raw.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var attempt = SveaPaymentAttempt.Parse(entry);
            if (attempt is not null && result.All(a => a.SveaOrderId != attempt.SveaOrderId))
                result.Add(attempt);
        }

        return result;
    }

    public virtual async Task<bool> IsAttemptOfOrderAsync(Order order, long sveaOrderId)
    {
        if (order is null || sveaOrderId <= 0)
            return false;

        // The current id is checked first, so the previous-attempts attribute is read only when it
        // does not match.
        if (IsTransactionIdOf(order.AuthorizationTransactionId, sveaOrderId))
            return true;

        return (await GetPreviousAttemptsAsync(order)).Any(a => a.SveaOrderId == sveaOrderId);
    }

    public virtual async Task<bool> RestoreAttemptAsync(Order order, SveaPaymentAttempt attempt)
    {
        if (order is null || attempt is null || attempt.SveaOrderId <= 0)
            return false;

        // The lock keyed by OrderGuid is held until the method returns, through the using
        // declaration.
        using var _ = await SveaOrderLock.LockAsync(order.OrderGuid, 30000);
        return await EnsureOrderIdAsync(order, attempt);
    }

    public virtual async Task<(SveaCheckoutOrder checkoutOrder, SveaPaymentAttempt attempt)> FindCompletedPreviousAttemptAsync(Order order)
    {
        if (order is null)
            return (null, null);

        // The order is reloaded so the Pending check uses the stored status and not the caller's
        // copy.
        order = await orderService.GetOrderByIdAsync(order.Id);
        if (order is null || order.PaymentStatus != PaymentStatus.Pending)
            return (null, null);

        foreach (var attempt in await GetPreviousAttemptsAsync(order))
        {
            SveaCheckoutOrder checkoutOrder;
            try
            {
                checkoutOrder = await GetCheckoutOrderAsync(attempt.SveaOrderId, order.StoreId);
            }
            catch (Exception exc)
            {
                // A failed lookup of one attempt is logged and the loop moves on to the next
                // attempt.
                await logger.WarningAsync($"Svea Checkout: could not check previous attempt {attempt.SveaOrderId} of order {order.Id}: {exc.Message}", exc);
                continue;
            }

            // Only a final checkout order that is linked to this order is restored, and if the
            // restore returns false the search continues.
            if (checkoutOrder is { IsFinal: true } && IsLinkedToOrder(checkoutOrder, order))
            {
                if (await RestoreAttemptAsync(order, attempt))
                    return (checkoutOrder, attempt);
            }
        }

        return (null, null);
    }

    public virtual async Task<(bool success, string description)> DeliverAsync(Order order, SveaAdminOrder adminOrder, SveaCheckoutSettings settings)
    {
        // DeliverAsync passes setFlag false and lockHeld true, so CompleteInvoiceAsync neither
        // sets nor clears the capture-in-progress entry here.
        return await CompleteInvoiceAsync(order, adminOrder, settings, false, true, SveaCheckoutDefaults.TaskPollMaxSeconds);
    }

    public virtual async Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest)
    {
        var result = new CapturePaymentResult();
        var order = capturePaymentRequest.Order;

        // Without a Svea order id, no settings are loaded and no API call is made.
        if (!TryParsePositiveLong(order.AuthorizationTransactionId, out var sveaOrderId))
        {
            result.AddError("Svea Checkout: unknown Svea order id.");
            return result;
        }

        try
        {
            var settings = await LoadSettingsAsync(order.StoreId);

            var adminOrder = await GetAdminOrderAsync(sveaOrderId, order.StoreId, true);
            if (adminOrder is null)
            {
                result.AddError($"Svea order {sveaOrderId} not found.");
                return result;
            }

            var (ok, message) = await DeliverAsync(order, adminOrder, settings);
            if (showDebugInfo)
                await Log($"Svea Checkout: DeliverOrder for order {order.Id} SveaOrder={sveaOrderId} Success={ok} Message={message}");
            if (!ok)
            {
                result.AddError(message);
                return result;
            }

            // The capture id is read from the order object as it stands after DeliverAsync.
            result.CaptureTransactionId = order.CaptureTransactionId;
            result.CaptureTransactionResult = "Order captured";
            result.NewPaymentStatus = PaymentStatus.Paid;
        }
        catch (Exception exc)
        {
            // Because DeliverAsync runs CompleteInvoiceAsync with setFlag false, an exception is
            // the one place where this method clears the capture-in-progress entry.
            await staticCacheManager.RemoveAsync(CaptureInProgressCacheKey(order));

            if (showDebugInfo)
                await Log($"Svea Checkout: CaptureAsync failed for order {order.Id}: {exc.Message}");

            // A wrapping exception reports its inner message, while a SveaException keeps its own
            // message.
            result.AddError(exc.InnerException is not null && exc is not SveaException
                ? exc.InnerException.Message
                : exc.Message);
        }

        return result;
    }

    /// <summary>
    /// Groups the not cancelled rows by VAT percentage (descending by total) and allocates
    /// the credit amount proportionally between groups. Groups with zero total are ignored.
    /// </summary>
    private static List<SveaCreditOrderRow> AllocateCreditByVatPercent(SveaAdminDelivery delivery, long creditAmountMinor, string vatNamePrefix)
    {
        // Null rows and cancelled rows are skipped, rows are grouped by VatPercent, groups with a
        // non-positive total are dropped, and the largest group comes first.
        var groups = (delivery.OrderRows ?? [])
            .Where(r => r != null && !r.IsCancelled)
            .GroupBy(r => r.VatPercent)
            .Select(g => new
            {
                Vat = g.Key,
                Total = g.Sum(r => r.TotalMinor())
            })
            .Where(g => g.Total > 0)
            .OrderByDescending(g => g.Total)
            .ToList();

        var rows = new List<SveaCreditOrderRow>();
        var groupTotalSum = groups.Sum(g => g.Total);
        // With fewer than two VAT groups nothing is split, and an empty list is returned.
        if (groups.Count < 2 || groupTotalSum <= 0)
            return rows;

        long allocated = 0;
        for (var i = 0; i < groups.Count; i++)
        {
            // The last group takes the remainder, so rounding never changes the sum. For example,
            // a credit of 1000 over groups of 600 and 300 gives round(1000*600/900) = 667 to the
            // first group and 1000-667 = 333 to the second.
            var amount = i == groups.Count - 1
                ? creditAmountMinor - allocated
                : (long)Math.Round((decimal)creditAmountMinor * groups[i].Total / groupTotalSum, 0, MidpointRounding.AwayFromZero);
            // A non-positive share adds no row and is not counted in allocated.
            if (amount <= 0)
                continue;

            allocated += amount;
            rows.Add(new SveaCreditOrderRow
            {
                Name = Truncate($"{vatNamePrefix}({(decimal)groups[i].Vat / 10000:P0})", SveaCheckoutDefaults.RowNameMaxLength),
                Quantity = 100,
                UnitPrice = amount,
                VatPercent = groups[i].Vat,
                Unit = SveaCheckoutDefaults.DefaultUnit
            });
        }

        return rows;
    }
}
