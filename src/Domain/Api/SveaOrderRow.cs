/*
 * Describes one cart line in the shape Svea's Cart.Items expects, with money and percentages as
 * integers and optional members left out of the JSON when null. TotalMinor derives the line total
 * locally from the same fields, applying at most one kind of discount.
 */
using System;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;

/// <summary>
/// One order line sent to Svea inside <c>Cart.Items</c> (<c>OrderRow</c>).
/// </summary>
public class SveaOrderRow
{
    /// <summary>
    /// Svea <c>RowType</c> string constant for ordinary product/line rows.
    /// </summary>
    public const string RowTypeRow = "Row";

    /// <summary>
    /// Svea <c>RowType</c> string constant for shipping fee rows.
    /// </summary>
    public const string RowTypeShippingFee = "ShippingFee";

    /// <summary>
    /// Merchant SKU / catalog reference.
    /// </summary>
    [JsonProperty("ArticleNumber", NullValueHandling = NullValueHandling.Ignore)]
    public string ArticleNumber { get; set; }

    /// <summary>
    /// Display name for shopper and invoices.
    /// </summary>
    [JsonProperty("Name")]
    public string Name { get; set; }

    /// <summary>
    /// Product quantity.
    /// </summary>
    [JsonProperty("Quantity")]
    public long Quantity { get; set; }

    /// <summary>
    /// Gross unit price in minor units.
    /// </summary>
    [JsonProperty("UnitPrice")]
    public long UnitPrice { get; set; }

    /// <summary>
    /// Discount as percent * 100 (2500 means 25%).
    /// </summary>
    [JsonProperty("DiscountPercent", NullValueHandling = NullValueHandling.Ignore)]
    public long? DiscountPercent { get; set; }

    /// <summary>
    /// Flat discount amount in minor units, when Svea expects explicit discount rows.
    /// </summary>
    [JsonProperty("DiscountAmount", NullValueHandling = NullValueHandling.Ignore)]
    public long? DiscountAmount { get; set; }

    /// <summary>
    /// VAT percent * 100 (2500 means 25% VAT).
    /// </summary>
    [JsonProperty("VatPercent")]
    public long VatPercent { get; set; }

    /// <summary>
    /// Pass `null` unless Svea docs require a unit label for a given row shape.
    /// </summary>
    [JsonProperty("Unit", NullValueHandling = NullValueHandling.Ignore)]
    public string Unit { get; set; }

    /// <summary>
    /// Optional provisional correlation id.
    /// </summary>
    [JsonProperty("TemporaryReference", NullValueHandling = NullValueHandling.Ignore)]
    public string TemporaryReference { get; set; }

    /// <summary>
    /// Optional row number.
    /// </summary>
    [JsonProperty("RowNumber", NullValueHandling = NullValueHandling.Ignore)]
    public int? RowNumber { get; set; }

    /// <summary>
    /// Optional merchant-owned metadata echoed back from Svea.
    /// </summary>
    [JsonProperty("MerchantData", NullValueHandling = NullValueHandling.Ignore)]
    public string MerchantData { get; set; }

    /// <summary>
    /// Svea row type marker — use shipping fee style for fee lines if your Svea contract expects it.
    /// </summary>
    [JsonProperty("RowType", NullValueHandling = NullValueHandling.Ignore)]
    public string RowType { get; set; }

    /// <summary>
    /// Computes the row total in minor units (after unit price, discounts, and quantity).
    /// </summary>
    public long TotalMinor()
    {
        // Unit price times quantity is divided by 100 before any discount; for example UnitPrice
        // 12500 and Quantity 200 give 25000. Decimal keeps the intermediate value exact until the
        // final rounding.
        decimal line = (decimal)UnitPrice * Quantity / 100m;

        // A non-zero DiscountAmount wins and DiscountPercent is then ignored; a zero in either
        // field counts the same as null, so no discount applies. The amount is subtracted as
        // given, so one larger than the line yields a negative total.
        if (DiscountAmount is not (null or 0))
            line -= DiscountAmount.Value;
        else if (DiscountPercent is not (null or 0))
            line -= line * DiscountPercent.Value / 10000m;

        // Fractions are rounded to the nearest whole unit with halves going away from zero, so
        // 18750.5 becomes 18751 and -2.5 becomes -3.
        return (long)decimal.Round(line, 0, MidpointRounding.AwayFromZero);
    }
}
