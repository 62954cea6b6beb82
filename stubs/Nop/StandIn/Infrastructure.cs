// Stand-in for nopCommerce: the static cache, the logger, notifications and the event publisher, in memory.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Logging;
using Nop.Core.Events;
using Nop.Services.Events;
using Nop.Services.Helpers;
using Nop.Services.Logging;
using Nop.Services.Messages;

namespace Nop.StandIn
{
    /// <summary>Keeps values for CacheKey.CacheTime minutes (nothing when 0); keys are formatted with their parameters.</summary>
    public class MemoryCacheManager : IStaticCacheManager
    {
        private readonly ConcurrentDictionary<string, (object Value, DateTime ExpiresOnUtc)> _entries = new(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// Unlike nopCommerce, this stub does not turn a collection of ids or entities into a hash
        /// of its ids. The collection goes to string.Format as it is.
        /// </summary>
        private static object KeyParameter(object parameter) => parameter switch
        {
            null => "null",
            BaseEntity entity => entity.Id,
            decimal amount => amount.ToString(CultureInfo.InvariantCulture),
            _ => parameter
        };

        private static string FormatKey(string key, object[] parameters) =>
            parameters is { Length: > 0 } ? string.Format(key, parameters.Select(KeyParameter).ToArray()) : key;

        public CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters) =>
            new(FormatKey(cacheKey.Key, cacheKeyParameters)) { CacheTime = cacheKey.CacheTime };

        public async Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire)
        {
            if (key.CacheTime <= 0)
                return await acquire();

            if (_entries.TryGetValue(key.Key, out var entry) && entry.ExpiresOnUtc > DateTime.UtcNow)
                return (T)entry.Value;

            var value = await acquire();
            await SetAsync(key, value);

            return value;
        }

        public Task<T> GetAsync<T>(CacheKey key, Func<T> acquire) => GetAsync(key, () => Task.FromResult(acquire()));

        public Task SetAsync<T>(CacheKey key, T data)
        {
            if (data is not null && key.CacheTime > 0)
                _entries[key.Key] = (data, DateTime.UtcNow.AddMinutes(key.CacheTime));

            return Task.CompletedTask;
        }

        public Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
        {
            _entries.TryRemove(FormatKey(cacheKey.Key, cacheKeyParameters), out _);
            return Task.CompletedTask;
        }

        public Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters)
        {
            prefix = FormatKey(prefix, prefixParameters);
            foreach (var key in _entries.Keys.Where(key => key.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase)))
                _entries.TryRemove(key, out _);

            return Task.CompletedTask;
        }

        public Task ClearAsync()
        {
            _entries.Clear();
            return Task.CompletedTask;
        }
    }

    /// <summary>Writes log entries into MemoryStore.Logs.</summary>
    public class Logger : ILogger
    {
        private readonly MemoryStore _store;
        private readonly IWebHelper _webHelper;

        public Logger(MemoryStore store, IWebHelper webHelper)
        {
            _store = store;
            _webHelper = webHelper;
        }

        /// <summary>
        /// Every entry is stored. nopCommerce skips messages that match its ignore-word list.
        /// </summary>
        public Task InsertLogAsync(LogLevel logLevel, string shortMessage, string fullMessage = "", Customer customer = null)
        {
            _store.Insert(_store.Logs, new Log
            {
                LogLevel = logLevel,
                ShortMessage = shortMessage,
                FullMessage = fullMessage,
                IpAddress = _webHelper.GetCurrentIpAddress(),
                CustomerId = customer?.Id,
                PageUrl = _webHelper.GetThisPageUrl(true),
                ReferrerUrl = _webHelper.GetUrlReferrer(),
                CreatedOnUtc = DateTime.UtcNow
            });

            return Task.CompletedTask;
        }

        public Task InformationAsync(string message, Exception exception = null, Customer customer = null) =>
            InsertLogAsync(LogLevel.Information, message, exception?.ToString() ?? string.Empty, customer);

        public Task WarningAsync(string message, Exception exception = null, Customer customer = null) =>
            InsertLogAsync(LogLevel.Warning, message, exception?.ToString() ?? string.Empty, customer);

        public Task ErrorAsync(string message, Exception exception = null, Customer customer = null) =>
            InsertLogAsync(LogLevel.Error, message, exception?.ToString() ?? string.Empty, customer);
    }

    /// <summary>
    /// Keeps notifications in TempData ("nop.notifications", so they survive a redirect), or in HttpContext.Items without MVC.
    /// A page shows them with <see cref="GetNotifications"/>; messages are HTML-encoded unless added with encode = false.
    /// </summary>
    public class NotificationService : INotificationService
    {
        public const string NotificationListKey = "nop.notifications";

        private readonly IHttpContextAccessor _httpContextAccessor;

        public NotificationService(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        private static ITempDataDictionary GetTempData(HttpContext httpContext) =>
            httpContext.RequestServices?.GetService<ITempDataDictionaryFactory>()?.GetTempData(httpContext);

        private static List<string[]> Read(HttpContext httpContext, bool remove)
        {
            var tempData = GetTempData(httpContext);
            var json = tempData is not null ? tempData.Peek(NotificationListKey) as string : httpContext.Items[NotificationListKey] as string;
            if (remove)
            {
                tempData?.Remove(NotificationListKey);
                httpContext.Items.Remove(NotificationListKey);
            }

            return string.IsNullOrEmpty(json) ? new List<string[]>() : JsonConvert.DeserializeObject<List<string[]>>(json);
        }

        private void Prepare(string type, string message, bool encode)
        {
            var httpContext = _httpContextAccessor.HttpContext;
            if (httpContext is null)
                return;

            var notifications = Read(httpContext, false);
            notifications.Add(new[] { type, encode ? WebUtility.HtmlEncode(message) : message });
            var json = JsonConvert.SerializeObject(notifications);

            if (GetTempData(httpContext) is { } tempData)
                tempData[NotificationListKey] = json;
            else
                httpContext.Items[NotificationListKey] = json;
        }

        public void SuccessNotification(string message, bool encode = true) => Prepare("success", message, encode);

        public void WarningNotification(string message, bool encode = true) => Prepare("warning", message, encode);

        public void ErrorNotification(string message, bool encode = true) => Prepare("error", message, encode);

        /// <summary>The notifications of the request (type "success", "warning" or "error"; the message is HTML), taken away once read.</summary>
        public static IList<(string Type, string Message)> GetNotifications(HttpContext httpContext) =>
            Read(httpContext, true).Select(notification => (notification[0], notification[1])).ToList();
    }

    /// <summary>Hands an event to every IConsumer&lt;TEvent&gt; registered in the container; a failing consumer is logged.</summary>
    public class EventPublisher : IEventPublisher
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger _logger;

        public EventPublisher(IServiceProvider serviceProvider, ILogger logger)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
        }

        public async Task PublishAsync<TEvent>(TEvent @event)
        {
            foreach (var consumer in _serviceProvider.GetServices<IConsumer<TEvent>>())
            {
                try
                {
                    await consumer.HandleEventAsync(@event);
                }
                catch (Exception exception)
                {
                    await _logger.ErrorAsync(exception.Message, exception);
                }
            }
        }
    }
}
