using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;

/// <summary>
/// Parsed Svea Checkout API error payload.
/// </summary>
public class SveaError
{
    /// <summary>
    /// Svea <c>Error.Code</c> string (surface in UI and order notes).
    /// </summary>
    [JsonProperty("Code")]
    public string Code { get; set; }

    /// <summary>
    /// Svea <c>Error.Message</c> (plain text).
    /// </summary>
    [JsonProperty("Message")]
    public string Message { get; set; }

    /// <summary>
    /// Optional per-field / coded validation issues (<c>Errors</c> array).
    /// </summary>
    [JsonProperty("Errors")]
    public List<SveaErrorItem> Errors { get; set; }
}

/// <summary>
/// Single entry inside <see cref="SveaError.Errors"/> for coded validation issues.
/// </summary>
public class SveaErrorItem
{
    /// <summary>
    /// Svea error code string.
    /// </summary>
    [JsonProperty("Code")]
    public string Code { get; set; }

    /// <summary>
    /// JSON property path in the request (for example <c>data.Cart.Items[0].Quantity</c>).
    /// </summary>
    [JsonProperty("Field")]
    public string Field { get; set; }

    /// <summary>
    /// Human-readable Svea error message.
    /// </summary>
    [JsonProperty("ErrorMessage")]
    public string ErrorMessage { get; set; }
}
