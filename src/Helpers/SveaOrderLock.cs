using System.Collections.Concurrent;

namespace MelveVo.Plugin.Payments.SveaCheckout.Helpers;

public static class SveaOrderLock
{
    public static async Task<IDisposable> LockAsync(Guid orderGuid, int timeoutMs = 30000)
    {
        var semaphore = Locks.GetOrAdd(orderGuid, _ => new SemaphoreSlim(1, 1));
        var entered = await semaphore.WaitAsync(timeoutMs);
        return new LockReleaser(orderGuid, semaphore, entered);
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

            if (_entered)
                _semaphore.Release();

            // Avoid leaking one SemaphoreSlim per processed order.
            if (_semaphore.CurrentCount == 1)
                Locks.TryRemove(_orderGuid, out _);
        }
    }
}
