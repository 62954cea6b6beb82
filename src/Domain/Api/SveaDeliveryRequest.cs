/*
 * Request body for delivering order rows by id, with optional per-row quantities; SveaRowQuantity
 * is shared with the row credit request.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;

public class SveaDeliveryRequest
{
    [JsonProperty("OrderRowIds")]
    public List<long> OrderRowIds { get; set; } = new();

    [JsonProperty("RowDeliveryOptions", NullValueHandling = NullValueHandling.Ignore)]
    public List<SveaRowQuantity> RowDeliveryOptions { get; set; }

    /// <summary>
    /// Omitted when null; otherwise the integer is written as it stands.
    /// </summary>
    [JsonProperty("InvoiceDistributionType", NullValueHandling = NullValueHandling.Ignore)]
    public int? InvoiceDistributionType { get; set; }

    /// <summary>
    /// Always written, and false unless it is set.
    /// </summary>
    [JsonProperty("CancelRemaining")]
    public bool CancelRemaining { get; set; }
}

public class SveaRowQuantity
{
    [JsonProperty("OrderRowId")]
    public long OrderRowId { get; set; }

    [JsonProperty("Quantity")]
    public long Quantity { get; set; }
}
