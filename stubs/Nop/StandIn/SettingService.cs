// Stand-in for nopCommerce: ISettingService over MemoryStore.Settings ("typename.property" keys per store, store 0 shared).
using System.Linq.Expressions;
using System.Reflection;
using Nop.Core.Configuration;
using Nop.Core.Domain.Configuration;
using Nop.Services.Configuration;

namespace Nop.StandIn
{
    public class SettingService : ISettingService
    {
        private readonly MemoryStore _store;

        public SettingService(MemoryStore store)
        {
            _store = store;
        }

        internal static string GetSettingKey<T, TPropType>(Expression<Func<T, TPropType>> keySelector)
        {
            var body = keySelector.Body is UnaryExpression unary ? unary.Operand : keySelector.Body;
            if (body is not MemberExpression { Member: PropertyInfo property })
                throw new ArgumentException($"Expression '{keySelector}' refers to a method or field, not a property.");

            return typeof(T).Name + "." + property.Name;
        }

        private static IEnumerable<PropertyInfo> SettingProperties(Type type) =>
            type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(property => property.CanRead && property.CanWrite);

        public Task<Setting> GetSettingAsync(string key, int storeId = 0, bool loadSharedValueIfNotFound = false)
        {
            lock (_store.Sync)
            {
                var settings = _store.Settings.Where(setting => setting.Name.Equals(key?.Trim(), StringComparison.InvariantCultureIgnoreCase)).ToList();
                return Task.FromResult(settings.FirstOrDefault(setting => setting.StoreId == storeId)
                    ?? (loadSharedValueIfNotFound && storeId > 0 ? settings.FirstOrDefault(setting => setting.StoreId == 0) : null));
            }
        }

        public Task<IList<Setting>> GetAllSettingsAsync()
        {
            lock (_store.Sync)
                return Task.FromResult<IList<Setting>>(_store.Settings.OrderBy(setting => setting.Name).ThenBy(setting => setting.StoreId).ToList());
        }

        public async Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false)
        {
            var setting = await GetSettingAsync(key, storeId, loadSharedValueIfNotFound);
            return setting is null ? defaultValue : (T)ValueConverter.FromText(setting.Value, typeof(T));
        }

        public async Task SetSettingAsync<T>(string key, T value, int storeId = 0, bool clearCache = true)
        {
            var text = ValueConverter.ToText(value) ?? string.Empty;
            var setting = await GetSettingAsync(key, storeId);
            lock (_store.Sync)
            {
                if (setting is not null)
                    setting.Value = text;
                else
                    _store.Insert(_store.Settings, new Setting(key.Trim().ToLowerInvariant(), text, storeId));
            }
        }

        public async Task<ISettings> LoadSettingAsync(Type type, int storeId = 0)
        {
            var settings = (ISettings)Activator.CreateInstance(type);
            foreach (var property in SettingProperties(type))
            {
                var setting = await GetSettingAsync(type.Name + "." + property.Name, storeId, true);
                if (setting is null)
                    continue;

                try
                {
                    property.SetValue(settings, ValueConverter.FromText(setting.Value, property.PropertyType));
                }
                catch (Exception exception) when (exception is FormatException or NotSupportedException or ArgumentException or Newtonsoft.Json.JsonException)
                {
                    //a stored value that does not convert is skipped, as nopCommerce does
                }
            }

            return settings;
        }

        public async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new() => (T)await LoadSettingAsync(typeof(T), storeId);

        public async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var property in SettingProperties(typeof(T)))
                await SetSettingAsync(typeof(T).Name + "." + property.Name, property.GetValue(settings), storeId, false);
        }

        public async Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true)
            where T : ISettings, new()
        {
            await SetSettingAsync(GetSettingKey(keySelector), keySelector.Compile()(settings), storeId, clearCache);
        }

        public async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
            bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            if (overrideForStore || storeId == 0)
                await SaveSettingAsync(settings, keySelector, storeId, clearCache);
            else if (storeId > 0)
                await DeleteSettingAsync(settings, keySelector, storeId);
        }

        public async Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0)
            where T : ISettings, new()
        {
            return await GetSettingAsync(GetSettingKey(keySelector), storeId) is not null;
        }

        public async Task DeleteSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new()
        {
            var setting = await GetSettingAsync(GetSettingKey(keySelector), storeId);
            lock (_store.Sync)
                _store.Settings.Remove(setting);
        }

        public Task DeleteSettingAsync<T>() where T : ISettings, new()
        {
            var keys = SettingProperties(typeof(T)).Select(property => typeof(T).Name + "." + property.Name).ToList();
            lock (_store.Sync)
                _store.Settings.RemoveAll(setting => keys.Contains(setting.Name, StringComparer.InvariantCultureIgnoreCase));

            return Task.CompletedTask;
        }

        /// <summary>Settings are read from the store each time; there is no cache to clear.</summary>
        public Task ClearCacheAsync() => Task.CompletedTask;
    }
}
