/*
 * Converts amounts in the primary store currency into Svea-currency minor units and chooses the
 * exchange rate used. An overload takes the customer currency code and rate from a nopCommerce
 * order and can write the calculation as an order note. Cached per-order flags and a debug-only
 * logger live here too.
 */
using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using MelveVo.Plugin.Payments.SveaCheckout.Helpers;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Logging;
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.SveaCheckout.Services;

/// <summary>
/// Provides a manager for Svea Checkout
/// </summary>
public partial class SveaCheckoutManager : ISveaCheckoutManager
{
    /// <summary>
    /// The rate is chosen in this order: a positive supplied rate; 1 when the primary currency is
    /// the Svea currency; the customer's rate when the customer currency is the Svea currency and
    /// that rate is positive; otherwise one primary unit converted into the Svea currency. For
    /// example, 100 at a customer rate of 11.2 gives 1120 before conversion to minor units.
    /// </summary>
    private async Task<(long Minor, decimal RateUsed)> ResolveAmountMinorAndRateAsync(decimal amountInPrimaryCurrency, string? customerCurrencyCode, decimal customerCurrencyRate, SveaCheckoutSettings? settings, decimal? knownRate, Func<string, Task>? noteWriter, string caller)
    {
        // A null settings argument falls back to baseSettings.
        settings ??= baseSettings;
        string targetIso = GetSveaCurrencyCode(settings);
        var trace = new StringBuilder();
        trace.AppendLine($"{caller}: ResolveAmount primary=\"{amountInPrimaryCurrency}\" storeCur=\"{targetIso}\" customerCur=\"{customerCurrencyCode}\" customerRate=\"{customerCurrencyRate}\" supplied={knownRate}");
        decimal rate;
        var computed = false;
        if (knownRate.HasValue && knownRate.Value > 0)
        {
            rate = knownRate.Value;
            trace.AppendLine($"ResolveAmount: using supplied order rate {rate}");
        }
        else
        {
            var primaryCurrency = await currencyService.GetCurrencyByIdAsync(currencySettings.PrimaryStoreCurrencyId);
            trace.AppendLine($"ResolveAmount: primary currency={primaryCurrency?.CurrencyCode}");
            if (primaryCurrency != null && IsSameCurrency(primaryCurrency.CurrencyCode, targetIso))
            {
                rate = 1m;
            }
            else
            {
                if (IsSameCurrency(customerCurrencyCode, targetIso) && customerCurrencyRate > 0)
                {
                    rate = customerCurrencyRate;
                    trace.AppendLine($"ResolveAmount: customer currency == {targetIso}, using customer rate {rate}");
                }
                else
                {
                    var sveaCurrency = await GetSveaCurrencyAsync(settings);
                    if (sveaCurrency == null)
                    {
                        // A Svea currency that cannot be resolved, or a rate of zero or below,
                        // stops the calculation with an exception rather than producing an amount.
                        throw new NopException(await localizationService.GetResourceAsync("MelveVo.SveaCheckout.Configuration.InvalidCurrency"));
                    }
                    rate = await currencyService.ConvertFromPrimaryStoreCurrencyAsync(1m, sveaCurrency);
                    if (rate <= 0)
                    {
                        throw new NopException($"No exchange rate available for {targetIso} (1 primary = {rate} {targetIso}). Check that the currency is in your Currencies list and that the exchange rate is set.");
                    }
                    computed = true;
                    trace.AppendLine($"ResolveAmount: using computed rate from primary currency: {targetIso} {rate}");
                }
            }
        }

        long amountMinor = SveaAmount.ToMinor(amountInPrimaryCurrency * rate);
        trace.AppendLine($"Amount -> {SveaAmount.Format(amountMinor, targetIso)}, ({amountMinor} minor)");
        if (showDebugInfo)
        {
            await LogDebugMessageAsync(trace.ToString());
        }

        // A note is written only for a computed rate, and only when a note writer was supplied.
        if (noteWriter != null && computed)
        {
            await noteWriter($"[Svea] calculation: {targetIso} {FormatDecimal(amountInPrimaryCurrency)} * {targetIso} {rate.ToString(CultureInfo.InvariantCulture)} = {SveaAmount.Format(amountMinor, targetIso)}");
        }

        return (amountMinor, rate);
    }

    /// <summary>
    /// Notes are enabled only when addNote is set and an order is given. Without an order, the
    /// customer currency is null and its rate 0, so the customer-rate branch is skipped.
    /// </summary>
    private async Task<(long, decimal)> ResolveAmountMinorAndRateAsync(decimal amountInPrimaryCurrency, Order? order, SveaCheckoutSettings? settings, decimal? knownRate, bool addNote)
    {
        var noteWriter = addNote && order != null
            ? new Func<string, Task>(note => SaveOrderNoteAsync(order, note, false, false))
            : null;

        return await ResolveAmountMinorAndRateAsync(amountInPrimaryCurrency, order?.CustomerCurrencyCode, order?.CurrencyRate ?? 0m, settings, knownRate, noteWriter, "order");
    }

    /// <summary>
    /// Reads a per-order flag from the static cache; when the key has no entry, the factory yields
    /// false.
    /// </summary>
    public async Task<bool> IsSweLocalOrderAsync(Order order)
    {
        return await staticCacheManager.GetAsync(SveaSweLocalKey(order), () => false);
    }

    public async Task<bool> IsSwedenBankTestOrderAsync(Order order)
    {
        return await staticCacheManager.GetAsync(SveaSwedenBankTestKey(order), () => false);
    }

    private async Task LogDebugMessageAsync(string message)
    {
        // Nothing is logged unless debug info is on and a logger is present.
        if (!showDebugInfo || zendatraLogger == null) return;
        await zendatraLogger.LogMessageAsync(message);
    }
}
