/*
 * JSON models for a delivery and its credits as read from the Svea admin API, mapped by
 * Newtonsoft.Json property names. Amounts are long integers, and list properties start empty, so a
 * JSON object without those arrays still gives empty lists rather than null.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;

public class SveaAdminDelivery
{
    [JsonProperty("Id")]
    public long Id { get; set; }

    /// <summary>
    /// Parsed by SveaDateTimeConverter instead of the default date handling; nullable so an absent
    /// date stays null.
    /// </summary>
    [JsonProperty("CreationDate")]
    [JsonConverter(typeof(SveaDateTimeConverter))]
    public DateTime? CreationDate { get; set; }

    [JsonProperty("InvoiceId")]
    public long? InvoiceId { get; set; }

    [JsonProperty("DeliveryAmount")]
    public long DeliveryAmount { get; set; }

    [JsonProperty("CreditedAmount")]
    public long CreditedAmount { get; set; }

    [JsonProperty("Status")]
    public string Status { get; set; }

    [JsonProperty("DueDate")]
    [JsonConverter(typeof(SveaDateTimeConverter))]
    public DateTime? DueDate { get; set; }

    [JsonProperty("OrderRows")]
    public List<SveaAdminOrderRow> OrderRows { get; set; } = new();

    [JsonProperty("Credits")]
    public List<SveaAdminCredit> Credits { get; set; } = new();

    [JsonProperty("Actions")]
    public List<string> Actions { get; set; } = new();

    /// <summary>
    /// Delegates to SveaActions.Has, so entries are trimmed and matched ignoring case.
    /// </summary>
    public bool HasAction(string action) => SveaActions.Has(Actions, action);

    /// <summary>
    /// Amount not yet credited, e.g. DeliveryAmount 10000 and CreditedAmount 2500 give 7500; it
    /// goes negative if CreditedAmount exceeds DeliveryAmount.
    /// </summary>
    public long RemainingMinor => DeliveryAmount - CreditedAmount;
}

public class SveaAdminCredit
{
    [JsonProperty("Amount")]
    public long Amount { get; set; }

    [JsonProperty("OrderRows")]
    public List<SveaAdminOrderRow> OrderRows { get; set; } = new();

    [JsonProperty("Actions")]
    public List<string> Actions { get; set; } = new();
}
