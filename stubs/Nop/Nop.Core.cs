// Stand-in for nopCommerce: Nop.Core (base types, caching, configuration, events, http, infrastructure).
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;

namespace Nop.Core
{
    public abstract partial class BaseEntity
    {
        public int Id { get; set; }
    }

    public interface IWorkContext
    {
        Task<Customer> GetCurrentCustomerAsync();
        Task SetCurrentCustomerAsync(Customer customer = null);
        Task<Language> GetWorkingLanguageAsync();
        Task<Currency> GetWorkingCurrencyAsync();
    }

    public interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();
        Task<int> GetActiveStoreScopeConfigurationAsync();
    }

    public class NopException : Exception
    {
        public NopException() { }
        public NopException(string message) : base(message) { }
        public NopException(string messageFormat, params object[] args) : base(string.Format(messageFormat, args)) { }
        public NopException(string message, Exception innerException) : base(message, innerException) { }
    }

    public static class CommonHelper
    {
        public static bool IsValidEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return false;

            return System.Net.Mail.MailAddress.TryCreate(email.Trim(), out var address) && address.Address == email.Trim();
        }
    }

    public static class MimeTypes
    {
        public const string TextPlain = "text/plain";
    }
}

namespace Nop.Core.Caching
{
    public class CacheKey
    {
        public CacheKey(string key)
        {
            Key = key;
        }

        public string Key { get; protected set; }

        /// <summary>Minutes to cache.</summary>
        public int CacheTime { get; set; } = 60;
    }

    public interface IStaticCacheManager
    {
        Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire);
        Task<T> GetAsync<T>(CacheKey key, Func<T> acquire);
        Task SetAsync<T>(CacheKey key, T data);
        Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);
        Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters);
        Task ClearAsync();
        CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);
    }
}

namespace Nop.Core.Configuration
{
    public interface ISettings
    {
    }
}

namespace Nop.Core.Events
{
    public interface IEventPublisher
    {
        Task PublishAsync<TEvent>(TEvent @event);
    }
}

namespace Nop.Core.Http
{
    public static class NopHttpDefaults
    {
        public static string DefaultHttpClient => "default";
    }
}

namespace Nop.Core.Http.Extensions
{
    public static class HttpRequestExtensions
    {
    }
}

namespace Nop.Core.Infrastructure
{
    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);

        void Configure(IApplicationBuilder application);

        int Order { get; }
    }

    public interface INopFileProvider
    {
        bool FileExists(string filePath);

        string MapPath(string path);
    }

    /// <summary>Resolves services from the service provider that the host sets.</summary>
    public class NopEngine
    {
        private static readonly AsyncLocal<IServiceProvider> _scopeProvider = new();

        public IServiceProvider ServiceProvider { get; set; }

        public T Resolve<T>() where T : class => (T)Resolve(typeof(T));

        /// <summary>Resolves from the current request's scope, else from a scope opened by CreateScope, else from the root.</summary>
        public object Resolve(Type type)
        {
            var provider = ServiceProvider?.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices ?? _scopeProvider.Value ?? ServiceProvider;
            return provider?.GetService(type);
        }

        /// <summary>Opens a scope outside a request (e.g. installing at start-up) that Resolve uses until it is disposed.</summary>
        public IServiceScope CreateScope()
        {
            var scope = new AmbientScope(ServiceProvider.CreateScope(), _scopeProvider.Value);
            _scopeProvider.Value = scope.ServiceProvider;
            return scope;
        }

        private sealed class AmbientScope(IServiceScope scope, IServiceProvider previous) : IServiceScope
        {
            public IServiceProvider ServiceProvider => scope.ServiceProvider;

            public void Dispose()
            {
                _scopeProvider.Value = previous;
                scope.Dispose();
            }
        }
    }

    public static class EngineContext
    {
        public static NopEngine Current { get; private set; } = new();

        public static void Replace(NopEngine engine) => Current = engine;
    }
}
