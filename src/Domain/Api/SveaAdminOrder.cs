/*
 * JSON model of an order read from the Svea admin API, with header fields, rows, deliveries and
 * the actions allowed on the order. Loosely shaped parts such as the addresses, shipping
 * information, metadata and order link are kept as raw Newtonsoft JSON objects or tokens, so their
 * structure is not fixed here. Sums over the deliveries give delivered and credited totals in the
 * same integer units as the amounts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;

public class SveaAdminOrder
{
    [JsonProperty("Id")]
    public long Id { get; set; }

    [JsonProperty("Currency")]
    public string Currency { get; set; }

    [JsonProperty("MerchantOrderId")]
    public string MerchantOrderId { get; set; }

    [JsonProperty("OrderStatus")]
    public string OrderStatus { get; set; }

    [JsonProperty("SystemStatus")]
    public string SystemStatus { get; set; }

    [JsonProperty("SystemStatusMessage")]
    public string SystemStatusMessage { get; set; }

    [JsonProperty("PaymentCreditStatus")]
    public string PaymentCreditStatus { get; set; }

    [JsonProperty("PaymentType")]
    public string PaymentType { get; set; }

    [JsonProperty("OrderAmount")]
    public long OrderAmount { get; set; }

    [JsonProperty("CancelledAmount")]
    public long CancelledAmount { get; set; }

    [JsonProperty("EmailAddress")]
    public string EmailAddress { get; set; }

    [JsonProperty("BillingEmailAddress")]
    public string BillingEmailAddress { get; set; }

    [JsonProperty("PhoneNumber")]
    public string PhoneNumber { get; set; }

    [JsonProperty("CustomerReference")]
    public string CustomerReference { get; set; }

    [JsonProperty("PeppolId")]
    public string PeppolId { get; set; }

    [JsonProperty("NationalId")]
    public string NationalId { get; set; }

    [JsonProperty("IsCompany")]
    public bool IsCompany { get; set; }

    /// <summary>
    /// Both dates go through SveaDateTimeConverter and stay null when absent.
    /// </summary>
    [JsonProperty("CreationDate")]
    [JsonConverter(typeof(SveaDateTimeConverter))]
    public DateTime? CreationDate { get; set; }

    [JsonProperty("ExpirationDate")]
    [JsonConverter(typeof(SveaDateTimeConverter))]
    public DateTime? ExpirationDate { get; set; }

    /// <summary>
    /// Nullable so an absent value can be told apart from false.
    /// </summary>
    [JsonProperty("SveaWillBuy")]
    public bool? SveaWillBuy { get; set; }

    /// <summary>
    /// Typed as JToken rather than JObject, so any JSON value kind is accepted here.
    /// </summary>
    [JsonProperty("OrderLink")]
    public JToken OrderLink { get; set; }

    [JsonProperty("BillingAddress")]
    public JObject BillingAddress { get; set; }

    [JsonProperty("ShippingAddress")]
    public JObject ShippingAddress { get; set; }

    [JsonProperty("ShippingInformation")]
    public JObject ShippingInformation { get; set; }

    [JsonProperty("OrderMetadata")]
    public JObject OrderMetadata { get; set; }

    [JsonProperty("Actions")]
    public List<string> Actions { get; set; } = new();

    [JsonProperty("OrderRows")]
    public List<SveaAdminOrderRow> OrderRows { get; set; } = new();

    [JsonProperty("Deliveries")]
    public List<SveaAdminDelivery> Deliveries { get; set; } = new();

    public bool HasAction(string action) => SveaActions.Has(Actions, action);

    /// <summary>
    /// A null deliveries list or null entries count as zero; e.g. credited amounts 500 and 0 give
    /// 500. Enumerable.Sum over long throws OverflowException on overflow.
    /// </summary>
    public long CreditedMinor() => Deliveries?.Where(d => d != null).Sum(d => d.CreditedAmount) ?? 0;

    /// <summary>
    /// Adds DeliveryAmount the same way; DeliveredMinor minus CreditedMinor gives what remains
    /// uncredited across all deliveries.
    /// </summary>
    public long DeliveredMinor() => Deliveries?.Where(d => d != null).Sum(d => d.DeliveryAmount) ?? 0;
}
