/*
 * Turns a cart snapshot into numbered Svea order rows whose amounts add up to a given total in
 * minor units. Product rows come first. Adjustment rows follow for any unrepresented subtotal,
 * then discounts, shipping, the payment fee, gift cards and reward points, each converted with the
 * currency rate. Whatever difference remains to the target goes into a single rounding row. The
 * row count is then checked against the configured maximum, and rows are numbered from 1 in the
 * order they were added.
 */
using Nop.Core;
using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;

namespace MelveVo.Plugin.Payments.SveaCheckout.Helpers;

public static class SveaRowBuilder
{
    /// <summary>Row name for the final rounding line.</summary>
    public const string RoundingRowName = "Rounding";

    private static string ToInvariantString(long value)
        => value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Trims before measuring, so the length limit applies to the trimmed text; null and empty
    /// values come back unchanged.
    /// </summary>
    private static string? Truncate(string? value, int maxLength)
    {
        if (string.IsNullOrEmpty(value))
            return value;
        value = value.Trim();
        if (value.Length > maxLength)
            return value.Substring(0, maxLength);
        return value;
    }

    /// <summary>
    /// A blank name is replaced by the fallback before it is truncated.
    /// </summary>
    private static string TruncateName(string? name, string fallback)
    {
        name = string.IsNullOrWhiteSpace(name) ? fallback : name;
        return Truncate(name, SveaCheckoutDefaults.RowNameMaxLength)!;
    }

    public static List<SveaOrderRow> Build(SveaCartSnapshot snapshot, decimal rate, long targetTotalMinor)
    {
        return Build(snapshot, rate, targetTotalMinor, out _);
    }

    /// <summary>
    /// Builds the order rows and returns the <paramref name="roundingMinor"/> correction actually applied.
    /// </summary>
    public static List<SveaOrderRow> Build(SveaCartSnapshot snapshot, decimal rate, long targetTotalMinor, out long roundingMinor)
    {
        if (snapshot == null)
            throw new ArgumentNullException(nameof(snapshot));
        // A rate that is not positive falls back to 1, so amounts are converted unchanged.
        if (rate <= 0)
            rate = 1m;

        var rows = new List<SveaOrderRow>();
        var taxRates = snapshot.TaxRatesMinor ?? new List<long>();

        // Every amount is multiplied by the rate before SveaAmount converts it to minor units.
        long Minor(decimal value) => SveaAmount.ToMinor(value * rate);
        long Vat(decimal incl, decimal excl) => SveaAmount.VatPercentMinor(incl, excl, taxRates);
        var rowMerchantPrefix = snapshot.IsCart ? "cart:" : "product:";

        decimal productInclSum = 0m;
        decimal productExclSum = 0m;
        foreach (var item in snapshot.Items ?? new List<SveaSnapshotItem>())
        {
            if (item == null)
                continue;

            // A missing SKU falls back to "PID-" plus the product id, so product 17 gives
            // "PID-17".
            var articleNumber = string.IsNullOrWhiteSpace(item.Sku)
                ? "PID-" + ToInvariantString(item.ProductId)
                : item.Sku!;

            // Quantity is scaled by 100, so 3 items are sent as 300; adjustment rows use 100 for a
            // single unit.
            rows.Add(new SveaOrderRow
            {
                ArticleNumber = Truncate(articleNumber, SveaCheckoutDefaults.ArticleNumberMaxLength)!,
                Name = TruncateName(item.Name, "SKU-" + ToInvariantString(item.ProductId)),
                Quantity = item.Quantity * 100L,
                UnitPrice = Minor(item.UnitPriceInclTax),
                VatPercent = Vat(item.PriceInclTax, item.PriceExclTax),
                Unit = SveaCheckoutDefaults.DefaultUnit,
                TemporaryReference = ToInvariantString(item.Reference),
                MerchantData = Truncate(rowMerchantPrefix + ToInvariantString(item.Reference),
                    SveaCheckoutDefaults.RowMerchantDataMaxLength)!,
                RowType = SveaOrderRow.RowTypeRow
            });
            productInclSum += item.PriceInclTax;
            productExclSum += item.PriceExclTax;
        }

        // Any subtotal not represented by line items.
        var productMismatch = snapshot.SubTotalInclTax - productInclSum;
        // Only a positive gap above half a hundredth adds a row. If the line items exceed the
        // subtotal, no row is added here, and the rounding row takes up whatever difference to the
        // target remains.
        if (productMismatch > 0.005m)
        {
            // The excl-tax gap is clamped at zero so the VAT calculation never gets a negative
            // excl amount.
            var productMismatchExcl = Math.Max(0m, snapshot.SubTotalExclTax - productExclSum);
            rows.Add(AdjustmentRow("SubTotalAdjustment", Minor(productMismatch), Vat(productMismatch, productMismatchExcl), SveaOrderRow.RowTypeRow));
        }

        if (snapshot.SubTotalDiscountInclTax > 0)
        {
            rows.Add(AdjustmentRow("LineItemDiscount", -Minor(snapshot.SubTotalDiscountInclTax),
                Vat(snapshot.SubTotalDiscountInclTax, snapshot.SubTotalDiscountExclTax), SveaOrderRow.RowTypeRow));
        }

        // Shipping becomes a row only when it has a cost.
        if (snapshot.ShippingInclTax > 0)
        {
            var methodName = string.IsNullOrWhiteSpace(snapshot.ShippingMethod)
                ? "Shipping"
                : snapshot.ShippingMethod!;
            // The shipping amount is clamped so that this row is never negative.
            rows.Add(AdjustmentRow(methodName, Math.Max(0L, Minor(snapshot.ShippingInclTax)),
                Vat(snapshot.ShippingInclTax, snapshot.ShippingExclTax), SveaOrderRow.RowTypeShippingFee));
        }

        if (snapshot.PaymentFeeInclTax > 0)
        {
            rows.Add(AdjustmentRow("PaymentMethodAdditionalFee", Minor(snapshot.PaymentFeeInclTax),
                Vat(snapshot.PaymentFeeInclTax, snapshot.PaymentFeeExclTax), SveaOrderRow.RowTypeRow));
        }

        if (snapshot.OrderDiscount > 0)
        {
            // The order discount, gift cards and reward points are all sent with a VAT percentage
            // of 0.
            rows.Add(AdjustmentRow("OrderTotalDiscount", -Minor(snapshot.OrderDiscount), 0, SveaOrderRow.RowTypeRow));
        }

        // Gift cards and reward points are sent as discount rows so the totals match nopCommerce.
        foreach (var giftCard in snapshot.GiftCards ?? new List<decimal>())
        {
            if (giftCard <= 0)
                continue;
            rows.Add(AdjustmentRow("GiftCard", -Minor(giftCard), 0, SveaOrderRow.RowTypeRow));
        }

        if (snapshot.RewardPointsAmount > 0)
        {
            rows.Add(AdjustmentRow("RewardPoints", -Minor(snapshot.RewardPointsAmount), 0, SveaOrderRow.RowTypeRow));
        }

        // Any remaining gap to the target total becomes a rounding row.
        roundingMinor = targetTotalMinor - rows.Sum(r => r.TotalMinor());
        // roundingMinor is the target minus the row totals from TotalMinor; a target of 10000
        // against rows summing to 9998 adds a rounding row of 2, and an exact match adds no row
        // and reports 0.
        if (roundingMinor != 0L)
        {
            rows.Add(AdjustmentRow(RoundingRowName, roundingMinor, 0, SveaOrderRow.RowTypeRow));
        }

        // The limit is checked after the rounding row is added, so that row counts toward the
        // maximum.
        if (rows.Count > SveaCheckoutDefaults.MaxCartRows)
            throw new NopException($"{(string.IsNullOrWhiteSpace(snapshot.Label) ? "Order" : snapshot.Label)} has {rows.Count} Swedbank rows; maximum is {SveaCheckoutDefaults.MaxCartRows}.");

        // Numbers are assigned last, so they follow the final row order starting at 1.
        for (var i = 0; i < rows.Count; i++)
            rows[i].RowNumber = i + 1;

        return rows;
    }

    /// <summary>
    /// Adjustment rows carry no article number, reference or merchant data, and a blank name falls
    /// back to "SubTotalAdjustment".
    /// </summary>
    internal static SveaOrderRow AdjustmentRow(string name, long unitPrice, long vatPercent, string rowType = SveaOrderRow.RowTypeRow) => new SveaOrderRow
    {
        Name = TruncateName(name, "SubTotalAdjustment"),
        Quantity = 100L,
        UnitPrice = unitPrice,
        VatPercent = vatPercent,
        Unit = SveaCheckoutDefaults.DefaultUnit,
        RowType = rowType
    };
}
