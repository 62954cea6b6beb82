/*
 * Model of a Svea task resource, with status name constants and an in-progress check.
 */
using System;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;

public class SveaTask
{
    public const string StatusInProgress = "InProgress";
    public const string StatusCompleted = "Completed";
    public const string StatusUnknown = "Unknown";

    [JsonProperty("Id")]
    public long Id { get; set; }

    [JsonProperty("Status")]
    public string Status { get; set; }

    [JsonProperty("ResourceUri")]
    public string ResourceUri { get; set; }

    [JsonIgnore]
    public Uri TaskUri { get; set; }

    /// <summary>
    /// Uses a trimmed, case-insensitive match against StatusInProgress; a null status is not in
    /// progress.
    /// </summary>
    public bool IsInProgress => string.Equals(Status?.Trim(), StatusInProgress, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An Id of zero or below prints as a dash, giving "task - status -" when nothing was read.
    /// </summary>
    public override string ToString() => $"task {(Id > 0 ? Id.ToString() : "-")} status {Status ?? "-"}";
}
