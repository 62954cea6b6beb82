/*
 * Request bodies for crediting. A new credit row is described by name, price, quantity and VAT,
 * one or several such rows can be sent, or existing order rows can be picked by id with optional
 * per-row quantities.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;

public class SveaCreditOrderRow
{
    [JsonProperty("ArticleNumber", NullValueHandling = NullValueHandling.Ignore)]
    public string ArticleNumber { get; set; }

    [JsonProperty("Name")]
    public string Name { get; set; }

    [JsonProperty("Quantity")]
    public long Quantity { get; set; }

    [JsonProperty("UnitPrice")]
    public long UnitPrice { get; set; }

    [JsonProperty("VatPercent")]
    public long VatPercent { get; set; }

    /// <summary>
    /// Both discounts are omitted when null, so a row can send neither, and setting both sends
    /// both.
    /// </summary>
    [JsonProperty("DiscountPercent", NullValueHandling = NullValueHandling.Ignore)]
    public long? DiscountPercent { get; set; }

    [JsonProperty("DiscountAmount", NullValueHandling = NullValueHandling.Ignore)]
    public long? DiscountAmount { get; set; }

    [JsonProperty("Unit", NullValueHandling = NullValueHandling.Ignore)]
    public string Unit { get; set; }
}

public class SveaCreditNewRowRequest
{
    [JsonProperty("NewCreditOrderRow")]
    public SveaCreditOrderRow NewCreditOrderRow { get; set; }
}

public class SveaCreditNewRowsRequest
{
    [JsonProperty("NewCreditOrderRows")]
    public List<SveaCreditOrderRow> NewCreditOrderRows { get; set; } = new();
}

public class SveaCreditOrderRowsRequest
{
    /// <summary>
    /// The ids start empty; RowCreditingOptions has no default and is left out when null, so
    /// per-row quantities are sent only when a list is assigned.
    /// </summary>
    [JsonProperty("OrderRowIds")]
    public List<long> OrderRowIds { get; set; } = new();

    [JsonProperty("RowCreditingOptions", NullValueHandling = NullValueHandling.Ignore)]
    public List<SveaRowQuantity> RowCreditingOptions { get; set; }
}
