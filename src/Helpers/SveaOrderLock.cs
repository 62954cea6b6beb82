using System.Collections.Concurrent;

namespace MelveVo.Plugin.Payments.SveaCheckout.Helpers;

public static class SveaOrderLock
{
    public static async Task<IDisposable> LockAsync(Guid orderGuid, int timeoutMs = 30000)
    {
        while (true)
        {
            var semaphore = Locks.GetOrAdd(orderGuid, _ => new SemaphoreSlim(1, 1));
            var entered = await semaphore.WaitAsync(timeoutMs);
            // A semaphore that its holder took out of the map while this caller waited no longer guards the order.
            if (!entered || Locks.TryGetValue(orderGuid, out var current) && current == semaphore)
                return new LockReleaser(orderGuid, semaphore, entered);
            semaphore.Release();
        }
    }

    private static readonly ConcurrentDictionary<Guid, SemaphoreSlim> Locks = new();

    private sealed class LockReleaser : IDisposable
    {
        public LockReleaser(Guid orderGuid, SemaphoreSlim semaphore, bool entered)
        {
            _orderGuid = orderGuid;
            _semaphore = semaphore;
            _entered = entered;
        }

        private readonly Guid _orderGuid;
        private readonly SemaphoreSlim _semaphore;
        private readonly bool _entered;
        private bool _disposed;

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;

            if (!_entered)
                return;

            // Avoid leaking one SemaphoreSlim per processed order: it leaves the map before it is released, so
            // a caller still waiting on it, or arriving later, takes the next one.
            Locks.TryRemove(new KeyValuePair<Guid, SemaphoreSlim>(_orderGuid, _semaphore));
            _semaphore.Release();
        }
    }
}
