/*
 * Request body carrying a single amount to credit, as a long integer.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;

public class SveaCreditAmountRequest
{
    [JsonProperty("CreditedAmount")]
    public long CreditedAmount { get; set; }
}
