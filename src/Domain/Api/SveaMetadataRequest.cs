/*
 * Request body holding a list of key-value metadata pairs, both sent as strings; the list starts
 * empty.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;

public class SveaMetadataRequest
{
    [JsonProperty("Metadata")]
    public List<SveaMetadataItem> Metadata { get; set; } = new();
}

public class SveaMetadataItem
{
    [JsonProperty("Key")]
    public string Key { get; set; }

    [JsonProperty("Value")]
    public string Value { get; set; }
}
