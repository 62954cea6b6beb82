using System.Collections.Concurrent;

namespace MelveVo.Plugin.Payments.SveaCheckout.Helpers;

/// <summary>
/// Single-use token issued per nop order and Svea order, consumed or revoked later.
/// </summary>
public static class SveaPlaceOrderToken
{
    private static readonly ConcurrentDictionary<Guid, (long SveaOrderId, DateTime IssuedUtc)> Pending = new();

    /// <summary>Seconds a token remains valid after it was issued.</summary>
    public static int MaxSeconds { get; set; } = SveaCheckoutDefaults.PlaceOrderTokenMaxSeconds;

    private static bool IsExpired(DateTime issuedUtc, DateTime now)
    {
        return (now - issuedUtc).TotalSeconds > MaxSeconds;
    }

    public static void Issue(Guid orderGuid, long sveaOrderId)
    {
        Issue(orderGuid, sveaOrderId, DateTime.UtcNow);
    }

    public static void Issue(Guid orderGuid, long sveaOrderId, DateTime issuedUtc)
    {
        var now = DateTime.UtcNow;
        foreach (var key in Pending.Where(t => IsExpired(t.Value.IssuedUtc, now)).Select(t => t.Key).ToList())
            Pending.TryRemove(key, out _);

        // A newer token replaces the previous one for this nop order.
        Pending[orderGuid] = (sveaOrderId, issuedUtc);
    }

    public static bool TryConsume(Guid orderGuid, out long sveaOrderId)
    {
        sveaOrderId = 0;
        if (orderGuid == Guid.Empty || !Pending.TryRemove(orderGuid, out var entry))
            return false;

        if (IsExpired(entry.IssuedUtc, DateTime.UtcNow) || entry.SveaOrderId <= 0)
            return false;

        sveaOrderId = entry.SveaOrderId;
        return true;
    }

    public static void Revoke(Guid orderGuid)
    {
        Pending.TryRemove(orderGuid, out _);
    }
}
