/*
 * Response models for delivery and credit posts. TaskUri and HttpStatus on the credit response are
 * JsonIgnore, so they must be set outside deserialization.
 */
using System;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;

public class SveaDeliveryResponse
{
    [JsonProperty("DeliveryId")]
    public long? DeliveryId { get; set; }
}

public class SveaCreditResponse
{
    [JsonProperty("CreditId")]
    public string CreditId { get; set; }

    [JsonProperty("ResultCodeName")]
    public string ResultCodeName { get; set; }

    [JsonIgnore]
    public Uri TaskUri { get; set; }

    [JsonIgnore]
    public int HttpStatus { get; set; }
}
