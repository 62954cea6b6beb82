/*
 * Request models and shared JSON types for creating a checkout order: GUI, customer, address,
 * payment info, merchant settings, cart and preset values. SveaCreateOrderRequest composes the
 * merchant settings, cart and presets, and several of these types are also used by
 * SveaCheckoutOrder and SveaUpdateOrderRequest. Properties marked NullValueHandling.Ignore are
 * left out of the JSON when null, while the others are written even when null.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;

public class SveaGui
{
    [JsonProperty("Layout")]
    public string Layout { get; set; }

    [JsonProperty("Snippet")]
    public string Snippet { get; set; }
}

public class SveaCustomer
{
    /// <summary>
    /// The nullable fields stay null when the JSON omits them, so an unknown value differs from
    /// false or zero.
    /// </summary>
    [JsonProperty("Id")]
    public long? Id { get; set; }

    [JsonProperty("NationalId")]
    public string NationalId { get; set; }

    [JsonProperty("CountryCode")]
    public string CountryCode { get; set; }

    [JsonProperty("IsCompany")]
    public bool? IsCompany { get; set; }

    [JsonProperty("VatNumber")]
    public string VatNumber { get; set; }

    [JsonProperty("IsVerified")]
    public bool? IsVerified { get; set; }
}

public class SveaAddress
{
    [JsonProperty("FullName")]
    public string FullName { get; set; }

    [JsonProperty("FirstName")]
    public string FirstName { get; set; }

    [JsonProperty("LastName")]
    public string LastName { get; set; }

    [JsonProperty("StreetAddress")]
    public string StreetAddress { get; set; }

    [JsonProperty("CoAddress")]
    public string CoAddress { get; set; }

    [JsonProperty("PostalCode")]
    public string PostalCode { get; set; }

    [JsonProperty("City")]
    public string City { get; set; }

    [JsonProperty("CountryCode")]
    public string CountryCode { get; set; }
}

public class SveaPaymentInfo
{
    [JsonProperty("PaymentMethodType")]
    public string PaymentMethodType { get; set; }

    [JsonProperty("CampaignCode")]
    public string CampaignCode { get; set; }
}

public class SveaCreateOrderRequest
{
    [JsonProperty("CountryCode")]
    public string CountryCode { get; set; }

    [JsonProperty("Currency")]
    public string Currency { get; set; }

    [JsonProperty("Locale")]
    public string Locale { get; set; }

    [JsonProperty("ClientOrderNumber")]
    public string ClientOrderNumber { get; set; }

    [JsonProperty("MerchantSettings")]
    public SveaMerchantSettings MerchantSettings { get; set; }

    [JsonProperty("Cart")]
    public SveaCart Cart { get; set; }

    /// <summary>
    /// Has no default and is omitted when null, so leaving it unset sends no PresetValues key at
    /// all rather than an empty list.
    /// </summary>
    [JsonProperty("PresetValues", NullValueHandling = NullValueHandling.Ignore)]
    public List<SveaPresetValue> PresetValues { get; set; }

    /// <summary>
    /// Always written, and false unless it is set.
    /// </summary>
    [JsonProperty("RequireElectronicIdAuthentication")]
    public bool RequireElectronicIdAuthentication { get; set; }

    /// <summary>
    /// Omitted when null; when set, it is written in Newtonsoft's standard GUID text form.
    /// </summary>
    [JsonProperty("PartnerKey", NullValueHandling = NullValueHandling.Ignore)]
    public Guid? PartnerKey { get; set; }

    [JsonProperty("MerchantData", NullValueHandling = NullValueHandling.Ignore)]
    public string MerchantData { get; set; }
}

/// <summary>
/// Every URI is a plain string that is skipped when null, so only the URIs that are assigned reach
/// the request.
/// </summary>
public class SveaMerchantSettings
{
    [JsonProperty("TermsUri", NullValueHandling = NullValueHandling.Ignore)]
    public string TermsUri { get; set; }

    [JsonProperty("CheckoutUri", NullValueHandling = NullValueHandling.Ignore)]
    public string CheckoutUri { get; set; }

    [JsonProperty("ConfirmationUri", NullValueHandling = NullValueHandling.Ignore)]
    public string ConfirmationUri { get; set; }

    [JsonProperty("PushUri", NullValueHandling = NullValueHandling.Ignore)]
    public string PushUri { get; set; }

    [JsonProperty("CheckoutValidationCallBackUri", NullValueHandling = NullValueHandling.Ignore)]
    public string CheckoutValidationCallBackUri { get; set; }
}

public class SveaCart
{
    /// <summary>
    /// Starts empty, so a new cart serializes Items as an empty array rather than null.
    /// </summary>
    [JsonProperty("Items")]
    public List<SveaOrderRow> Items { get; set; } = new();

    /// <summary>
    /// JsonExtensionData collects any cart keys not mapped to Items when reading and writes them
    /// back when serializing, so unmapped fields survive a round trip.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JToken> AdditionalData { get; set; }

    /// <summary>
    /// Looks up one of those extra keys and returns null when no extras were read or the key is
    /// absent.
    /// </summary>
    public JToken this[string key] => AdditionalData != null && AdditionalData.TryGetValue(key, out var value) ? value : null;
}

public class SveaPresetValue
{
    [JsonProperty("TypeName")]
    public string TypeName { get; set; }

    [JsonProperty("Value")]
    public string Value { get; set; }

    /// <summary>
    /// Always written, and false by default.
    /// </summary>
    [JsonProperty("IsReadonly")]
    public bool IsReadonly { get; set; }
}
