/*
 * Converts amounts between decimal currency units and integer minor units, formats them, and
 * derives VAT percentages stored as percent times 100. A computed rate can be snapped to the
 * nearest configured rate, whose list ParseTaxRates builds from a settings string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MelveVo.Plugin.Payments.SveaCheckout.Helpers;

public static class SveaAmount
{
    public static long ToMinor(decimal amount)
    {
        // Midpoints round away from zero, so 10.005 becomes 1001 rather than 1000.
        return (long)System.Math.Round(amount * 100m, 0, MidpointRounding.AwayFromZero);
    }

    public static decimal FromMinor(long minor)
    {
        return minor / 100m;
    }

    public static string Format(long minor, string currency)
    {
        // Example: 1234 with " sek" gives "12.34 SEK"; an empty or blank currency gives just
        // "12.34".
        string amount = FromMinor(minor).ToString("0.00", CultureInfo.InvariantCulture);
        if (!string.IsNullOrWhiteSpace(currency))
        {
            return amount + " " + currency.Trim().ToUpperInvariant();
        }
        return amount;
    }

    public static long VatPercentMinor(decimal incl, decimal excl)
    {
        if (excl <= decimal.Zero || incl <= decimal.Zero)
        {
            return 0L;
        }
        // Example: incl 112.04 and excl 100 give 12.04, which lies within 0.05 of 12, so it
        // becomes 12 and is returned as 1200.
        decimal pct = System.Math.Round((incl / excl - decimal.One) * 100m, 2);
        if (System.Math.Abs(pct - System.Math.Round(pct)) <= 0.05m)
        {
            pct = System.Math.Round(pct);
        }
        if (pct < decimal.Zero)
        {
            pct = 0m;
        }
        return (long)System.Math.Round(pct * 100m);
    }

    public static long VatPercentMinor(decimal incl, decimal excl, IList<long> knownRatesMinor)
    {
        long computed = VatPercentMinor(incl, excl);
        if (knownRatesMinor == null || knownRatesMinor.Count == 0)
        {
            return computed;
        }
        long nearest = knownRatesMinor.OrderBy(r => System.Math.Abs(r - computed)).First();
        // The tolerance is 100 minor units, one percentage point: a computed 2470 snaps to a known
        // 2500, while 2350 stays 2350 when 2500 is the nearest known rate.
        if (System.Math.Abs(nearest - computed) > 100)
        {
            return computed;
        }
        return nearest;
    }

    public static IList<long> ParseTaxRates(string taxRates)
    {
        List<long> result = new List<long>();
        if (string.IsNullOrWhiteSpace(taxRates))
        {
            return result;
        }
        foreach (string token in taxRates.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // Only the part before a colon is read, so "25:Standard;12" yields 2500 and 1200;
            // negatives, values of 100 or more, unparsable tokens and duplicates are skipped.
            string numberPart = token.Split(':')[0].Trim();
            if (decimal.TryParse(numberPart, NumberStyles.Number, CultureInfo.InvariantCulture, out var percent) && percent >= decimal.Zero && percent < 100m)
            {
                long minor = (long)System.Math.Round(percent * 100m);
                if (!result.Contains(minor))
                {
                    result.Add(minor);
                }
            }
        }
        return result;
    }
}
