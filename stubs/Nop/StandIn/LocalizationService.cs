// Stand-in for nopCommerce: ILocalizationService over MemoryStore.LocaleStringResources and LocalizedProperties.
using System.Linq.Expressions;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Localization;
using Nop.Services.Configuration;
using Nop.Services.Localization;

namespace Nop.StandIn
{
    public class LocalizationService : ILocalizationService
    {
        private readonly MemoryStore _store;
        private readonly IWorkContext _workContext;
        private readonly ISettingService _settingService;

        public LocalizationService(MemoryStore store, IWorkContext workContext, ISettingService settingService)
        {
            _store = store;
            _workContext = workContext;
            _settingService = settingService;
        }

        public async Task<string> GetResourceAsync(string resourceKey) =>
            await GetResourceAsync(resourceKey, (await _workContext.GetWorkingLanguageAsync())?.Id ?? 0);

        /// <summary>
        /// logIfNotFound is ignored, so a missing key is never logged. nopCommerce logs a warning
        /// for a missing key.
        /// </summary>
        public Task<string> GetResourceAsync(string resourceKey, int languageId, bool logIfNotFound = true, string defaultValue = "", bool returnEmptyIfNotFound = false)
        {
            var key = (resourceKey ?? string.Empty).Trim();
            LocaleStringResource resource;
            lock (_store.Sync)
                resource = _store.LocaleStringResources.FirstOrDefault(r => r.LanguageId == languageId && r.ResourceName.Equals(key, StringComparison.InvariantCultureIgnoreCase));

            if (resource is not null)
                return Task.FromResult(resource.ResourceValue);

            if (!string.IsNullOrEmpty(defaultValue))
                return Task.FromResult(defaultValue);

            return Task.FromResult(returnEmptyIfNotFound ? string.Empty : resourceKey);
        }

        public async Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector,
            int? languageId = null, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true) where TEntity : BaseEntity
        {
            ArgumentNullException.ThrowIfNull(entity);

            var result = default(TPropType);
            var localeValue = string.Empty;
            languageId ??= (await _workContext.GetWorkingLanguageAsync())?.Id ?? 0;

            lock (_store.Sync)
            {
                //a localized value is loaded only while at least two languages are published
                if (languageId > 0 && (!ensureTwoPublishedLanguages || _store.Languages.Count(language => language.Published) >= 2))
                {
                    var localeKey = ((MemberExpression)(keySelector.Body is UnaryExpression unary ? unary.Operand : keySelector.Body)).Member.Name;
                    localeValue = _store.LocalizedProperties.FirstOrDefault(property => property.EntityId == entity.Id && property.LanguageId == languageId
                        && property.LocaleKeyGroup == entity.GetType().Name && property.LocaleKey == localeKey)?.LocaleValue;
                }
            }

            if (!string.IsNullOrEmpty(localeValue))
                result = (TPropType)ValueConverter.FromText(localeValue, typeof(TPropType));
            else if (returnDefaultValue)
                result = keySelector.Compile()(entity);

            return result;
        }

        public async Task<string> GetLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector,
            int languageId, int storeId, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true) where TSettings : ISettings, new()
        {
            var setting = await _settingService.GetSettingAsync(SettingService.GetSettingKey(keySelector), storeId, true);
            if (setting is null)
                return null;

            return await GetLocalizedAsync(setting, x => x.Value, languageId, returnDefaultValue, ensureTwoPublishedLanguages);
        }

        public async Task SaveLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector,
            int languageId, string value) where TSettings : ISettings, new()
        {
            var setting = await _settingService.GetSettingAsync(SettingService.GetSettingKey(keySelector));
            if (setting is null)
                return;

            lock (_store.Sync)
            {
                var property = _store.LocalizedProperties.FirstOrDefault(p => p.EntityId == setting.Id && p.LanguageId == languageId
                    && p.LocaleKeyGroup == nameof(Setting) && p.LocaleKey == nameof(Setting.Value));

                if (property is not null && string.IsNullOrWhiteSpace(value))
                    _store.LocalizedProperties.Remove(property);
                else if (property is not null)
                    property.LocaleValue = value;
                else if (!string.IsNullOrWhiteSpace(value))
                    _store.Insert(_store.LocalizedProperties, new LocalizedProperty
                    {
                        EntityId = setting.Id,
                        LanguageId = languageId,
                        LocaleKeyGroup = nameof(Setting),
                        LocaleKey = nameof(Setting.Value),
                        LocaleValue = value
                    });
            }
        }

        public Task AddOrUpdateLocaleResourceAsync(Dictionary<string, string> resources, int? languageId = null)
        {
            lock (_store.Sync)
            {
                var languageIds = languageId.HasValue ? new List<int> { languageId.Value } : _store.Languages.Select(language => language.Id).ToList();
                foreach (var id in languageIds)
                {
                    foreach (var (name, value) in resources)
                    {
                        var resource = _store.LocaleStringResources.FirstOrDefault(r => r.LanguageId == id && r.ResourceName.Equals(name, StringComparison.InvariantCultureIgnoreCase));
                        if (resource is not null)
                            resource.ResourceValue = value;
                        else
                            _store.Insert(_store.LocaleStringResources, new LocaleStringResource { LanguageId = id, ResourceName = name, ResourceValue = value });
                    }
                }
            }

            return Task.CompletedTask;
        }

        public Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null)
        {
            lock (_store.Sync)
                _store.LocaleStringResources.RemoveAll(resource => (!languageId.HasValue || resource.LanguageId == languageId)
                    && resource.ResourceName.StartsWith(resourceNamePrefix, StringComparison.InvariantCultureIgnoreCase));

            return Task.CompletedTask;
        }
    }

    public class LanguageService : ILanguageService
    {
        private readonly MemoryStore _store;

        public LanguageService(MemoryStore store)
        {
            _store = store;
        }

        public Task<Language> GetLanguageByIdAsync(int languageId)
        {
            lock (_store.Sync)
                return Task.FromResult(_store.Languages.FirstOrDefault(language => language.Id == languageId));
        }

        /// <summary>
        /// storeId is ignored. nopCommerce then keeps only the languages mapped to that store.
        /// </summary>
        public Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0)
        {
            lock (_store.Sync)
                return Task.FromResult<IList<Language>>(_store.Languages.Where(language => showHidden || language.Published)
                    .OrderBy(language => language.DisplayOrder).ThenBy(language => language.Id).ToList());
        }
    }
}
