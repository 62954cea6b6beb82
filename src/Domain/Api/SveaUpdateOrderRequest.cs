/*
 * Request body for updating a checkout order's cart; MerchantData is omitted from the JSON when
 * null.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;

public class SveaUpdateOrderRequest
{
    [JsonProperty("Cart")]
    public SveaCart Cart { get; set; }

    [JsonProperty("MerchantData", NullValueHandling = NullValueHandling.Ignore)]
    public string MerchantData { get; set; }
}
