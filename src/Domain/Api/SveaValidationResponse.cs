using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;

/// <summary>
/// Result of a Svea payment validation.
/// </summary>
public class SveaValidationResponse
{
    /// <summary>
    /// True when the payment payload passed Svea validation.
    /// </summary>
    [JsonProperty("Valid")]
    public bool Valid { get; set; }

    /// <summary>
    /// Optional validation message from Svea when <see cref="Valid"/> is false.
    /// </summary>
    [JsonProperty("Message", NullValueHandling = NullValueHandling.Ignore)]
    public string Message { get; set; }
}
