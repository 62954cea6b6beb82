/*
 * JSON model of a checkout order as returned by Svea, including the GUI, cart, customer, addresses
 * and payment details. The status checks compare the trimmed status text ignoring case, and the
 * cart total is summed from the cart rows.
 */
using System;
using System.Linq;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;

public class SveaCheckoutOrder
{
    [JsonProperty("OrderId")]
    public long OrderId { get; set; }

    [JsonProperty("ClientOrderNumber")]
    public string ClientOrderNumber { get; set; }

    [JsonProperty("Status")]
    public string Status { get; set; }

    [JsonProperty("Gui")]
    public SveaGui Gui { get; set; }

    [JsonProperty("Cart")]
    public SveaCart Cart { get; set; }

    [JsonProperty("Currency")]
    public string Currency { get; set; }

    [JsonProperty("Locale")]
    public string Locale { get; set; }

    [JsonProperty("CountryCode")]
    public string CountryCode { get; set; }

    [JsonProperty("Customer")]
    public SveaCustomer Customer { get; set; }

    [JsonProperty("EmailAddress")]
    public string EmailAddress { get; set; }

    [JsonProperty("PhoneNumber")]
    public string PhoneNumber { get; set; }

    [JsonProperty("ShippingAddress")]
    public SveaAddress ShippingAddress { get; set; }

    [JsonProperty("BillingAddress")]
    public SveaAddress BillingAddress { get; set; }

    [JsonProperty("PaymentType")]
    public string PaymentType { get; set; }

    [JsonProperty("Payment")]
    public SveaPaymentInfo Payment { get; set; }

    /// <summary>
    /// Nullable bools such as this one and Recurring stay null when absent instead of reading as
    /// false.
    /// </summary>
    [JsonProperty("SveaWillBuyOrder")]
    public bool? SveaWillBuyOrder { get; set; }

    [JsonProperty("MerchantSettings")]
    public SveaMerchantSettings MerchantSettings { get; set; }

    /// <summary>
    /// MerchantData is kept as a plain string and is not parsed here.
    /// </summary>
    [JsonProperty("MerchantData")]
    public string MerchantData { get; set; }

    [JsonProperty("CustomerReference")]
    public string CustomerReference { get; set; }

    [JsonProperty("PeppolId")]
    public string PeppolId { get; set; }

    [JsonProperty("Recurring")]
    public bool? Recurring { get; set; }

    [JsonProperty("RecurringToken")]
    public string RecurringToken { get; set; }

    /// <summary>
    /// A null status makes all three checks false; " final " still matches IsFinal because of the
    /// trim.
    /// </summary>
    public bool IsCreated => string.Equals(Status?.Trim(), "Created", StringComparison.OrdinalIgnoreCase);

    public bool IsFinal => string.Equals(Status?.Trim(), "Final", StringComparison.OrdinalIgnoreCase);

    public bool IsCancelled => string.Equals(Status?.Trim(), "Cancelled", StringComparison.OrdinalIgnoreCase);

    public long CartTotalMinor()
    {
        // A null cart, null items list or null rows count as zero, and every other row adds its
        // own TotalMinor; the long sum throws OverflowException on overflow.
        return Cart?.Items?.Where(i => i != null).Sum(i => i.TotalMinor()) ?? 0;
    }
}
