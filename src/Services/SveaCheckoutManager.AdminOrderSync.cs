/*
 * Reconciles a nopCommerce order with what Svea Admin reports. SyncAdminOrderStateAsync mirrors
 * credits made in Svea as offline refunds in nopCommerce. It compares in minor units after
 * converting nop's refunded amount with the attempt's rate. VerifyCheckoutAmountAsync compares the
 * amount and currency Svea holds with what the payment attempt expected. On a mismatch it writes
 * an error note and throws, so the caller does not go on.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.SveaCheckout.Helpers;

namespace MelveVo.Plugin.Payments.SveaCheckout.Services
{
    public partial class SveaCheckoutManager : ISveaCheckoutManager
    {
        /// <summary>
        /// Nothing happens when the order is already fully refunded or Svea reports no credit. Only
        /// credit not yet mirrored counts: 5000 minor credited against nop refunds worth 3000 minor
        /// leaves 2000. Differences within RefundToleranceMinor are treated as already mirrored.
        /// </summary>
        private async Task SyncAdminOrderStateAsync(Order order,
            SveaAdminOrder adminOrder,
            SveaPaymentAttempt attempt,
            SveaCheckoutSettings settings)
        {
            if (await IsOrderFullyRefundedAsync(order))
                return;

            var creditedMinor = adminOrder.CreditedMinor();
            if (creditedMinor <= 0)
                return;

            var currentRate = await CalculateRateByAttemptAsync(order, settings, attempt);
            var currency = adminOrder.Currency ?? attempt.Currency;
            var refundedMinor = SveaAmount.ToMinor(order.RefundedAmount * currentRate);
            var creditedSinceCheckedMinor = creditedMinor - refundedMinor;

            if (creditedSinceCheckedMinor <= SveaCheckoutDefaults.RefundToleranceMinor)
                return;

            var deliveredMinor = adminOrder.DeliveredMinor();
            // A full credit needs some delivered amount, and the credit must reach the delivered
            // amount less the tolerance. With nothing delivered, the order is never treated as
            // fully credited.
            var fullCredit = deliveredMinor > 0
                && creditedMinor >= deliveredMinor - SveaCheckoutDefaults.RefundToleranceMinor;
            var remainingNopAmount = order.OrderTotal - order.RefundedAmount;

            // A full refund is made only when nopCommerce allows it. Otherwise a full credit falls
            // through to a partial refund of the remaining nop amount.
            if (fullCredit && orderProcessingService.CanRefundOffline(order))
            {
                await orderProcessingService.RefundOfflineAsync(order);
                await SaveOrderNoteAsync(order, $"Svea credited order #{adminOrder.Id} by {SveaAmount.Format(creditedMinor, currency)} " +
                    $"of {SveaAmount.Format(deliveredMinor, currency)} delivered. " +
                    "Nop payment status is now Refunded.", false, false);
                return;
            }

            // The new credit is converted back to the primary currency by dividing by the rate,
            // rounded to two decimals away from zero. It is then capped at what nop has not yet
            // refunded, so refunds cannot pass the order total.
            var refundAmount = fullCredit
                ? remainingNopAmount
                : Math.Round(SveaAmount.FromMinor(creditedSinceCheckedMinor) / currentRate, 2, MidpointRounding.AwayFromZero);
            refundAmount = Math.Min(refundAmount, remainingNopAmount);

            // Amounts under one cent, or refunds nopCommerce refuses, produce an error note
            // instead of a refund.
            if (refundAmount >= 0.01m
                && orderProcessingService.CanPartiallyRefundOffline(order, refundAmount))
            {
                await orderProcessingService.PartiallyRefundOfflineAsync(order, refundAmount);
                await SaveOrderNoteAsync(order, $"Svea credited order #{adminOrder.Id} by {SveaAmount.Format(creditedMinor, currency)}. " +
                    $"Nop payment status is now {FormatDecimal(refundAmount)}.", false, false);
            }
            else
            {
                await AddUniqueOrderNoteAsync(order, $"Svea credited order #{adminOrder.Id} by {SveaAmount.Format(creditedMinor, currency)}, " +
                    $"but Nop order is already {order.PaymentStatus} with refunded amount " +
                    $"{FormatDecimal(order.RefundedAmount)} of {FormatDecimal(order.OrderTotal)}.",
                    true);
            }
        }

        private async Task VerifyCheckoutAmountAsync(Order order,
            SveaCheckoutOrder checkoutOrder,
            SveaAdminOrder adminOrder,
            decimal checkoutRate,
            SveaCheckoutSettings settings,
            SveaPaymentAttempt attempt)
        {
            // The expected amount is the attempt's stored amount when positive. Otherwise it is
            // recomputed from the order total, using the attempt's rate when positive, without
            // writing a calculation note.
            var expectedMinor = attempt?.AmountMinor > 0
                ? attempt.AmountMinor
                : (await ResolveAmountMinorAndRateAsync(order.OrderTotal, order, settings,
                    attempt?.Rate > 0 ? attempt.Rate : null, false)).Item1;
            var expectedCurrency = string.IsNullOrWhiteSpace(attempt?.Currency)
                ? GetSveaCurrencyCode(settings)
                : attempt.Currency;
            // Svea's side uses the Admin order amount and currency first. It falls back to the
            // checkout order when the Admin order is missing or has no value.
            var sveaMinor = adminOrder != null && adminOrder.OrderAmount > 0
                ? adminOrder.OrderAmount
                : checkoutOrder.CartTotalMinor();
            var sveaCurrency = !string.IsNullOrWhiteSpace(adminOrder?.Currency)
                ? adminOrder.Currency
                : checkoutOrder.Currency;

            if (showDebugInfo)
            {
                await Log(
                    $"Svea amount check for nopOrderId={order.Id}. Nop OrderTotal {order.OrderTotal}, " +
                    $"checkout total {SveaAmount.Format(expectedMinor, expectedCurrency)}, Svea total {SveaAmount.Format(sveaMinor, sveaCurrency)}");
            }

            // An empty Svea currency counts as matching, so in that case only the amount is
            // compared.
            var currencyMatches = string.IsNullOrWhiteSpace(sveaCurrency) || IsSameCurrency(sveaCurrency, expectedCurrency);
            if (sveaMinor != expectedMinor || !currencyMatches)
            {
                var message = $"Svea MelveVo request {checkoutOrder.OrderId} amount check failed. " +
                    $"Svea={SveaAmount.Format(sveaMinor, sveaCurrency)}, " +
                    $"Nop={SveaAmount.Format(expectedMinor, expectedCurrency)}, " +
                    $"NopOrderTotal={order.OrderTotal.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}, " +
                    $"nopOrderId={order.Id}.";
                // The note is written before throwing, so the mismatch stays visible on the order
                // after the exception ends the caller's flow.
                await AddUniqueOrderNoteAsync(order, message, true);
                throw new NopException(message);
            }
        }
    }
}
