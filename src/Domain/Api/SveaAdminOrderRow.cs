/*
 * JSON model of one order row from the Svea admin API, with a method that computes the row total
 * from unit price, quantity and discount.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;

public class SveaAdminOrderRow
{
    [JsonProperty("OrderRowId")]
    public long OrderRowId { get; set; }

    [JsonProperty("ArticleNumber")]
    public string ArticleNumber { get; set; }

    [JsonProperty("Name")]
    public string Name { get; set; }

    [JsonProperty("Quantity")]
    public long Quantity { get; set; }

    [JsonProperty("UnitPrice")]
    public long UnitPrice { get; set; }

    [JsonProperty("DiscountPercent")]
    public long DiscountPercent { get; set; }

    [JsonProperty("DiscountAmount")]
    public long DiscountAmount { get; set; }

    [JsonProperty("VatPercent")]
    public long VatPercent { get; set; }

    [JsonProperty("Unit")]
    public string Unit { get; set; }

    [JsonProperty("IsCancelled")]
    public bool IsCancelled { get; set; }

    [JsonProperty("Actions")]
    public List<string> Actions { get; set; } = new();

    public bool HasAction(string action) => SveaActions.Has(Actions, action);

    public long TotalMinor()
    {
        // The product is formed in decimal, which avoids long overflow, and then divided by 100.
        var total = (decimal)UnitPrice * Quantity / 100m;
        // A nonzero DiscountAmount takes precedence, and DiscountPercent applies only when the
        // amount is zero; e.g. UnitPrice 10000 and Quantity 200 give 20000, and DiscountPercent
        // 1000 removes 2000, leaving 18000.
        if (DiscountAmount != 0)
        {
            total -= DiscountAmount;
        }
        else if (DiscountPercent != 0)
        {
            total -= total * DiscountPercent / 10000m;
        }

        // Rounds half away from zero, so 12.5 becomes 13 and -12.5 becomes -13.
        return (long)Math.Round(total, 0, MidpointRounding.AwayFromZero);
    }
}
