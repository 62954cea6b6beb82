/*
 * Request bodies for cancelling: one sends a cancel flag, the other a cancelled amount.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;

public class SveaCancelRequest
{
    [JsonProperty("IsCancelled")]
    public bool IsCancelled { get; set; }
}

public class SveaCancelAmountRequest
{
    [JsonProperty("CancelledAmount")]
    public long CancelledAmount { get; set; }
}
