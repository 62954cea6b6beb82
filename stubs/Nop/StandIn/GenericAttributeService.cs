// Stand-in for nopCommerce: IGenericAttributeService over MemoryStore.GenericAttributes (entity id + key group + key + store).
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Services.Common;

namespace Nop.StandIn
{
    public class GenericAttributeService : IGenericAttributeService
    {
        private readonly MemoryStore _store;

        public GenericAttributeService(MemoryStore store)
        {
            _store = store;
        }

        private GenericAttribute Find(BaseEntity entity, string key, int storeId) =>
            _store.GenericAttributes.FirstOrDefault(attribute => attribute.EntityId == entity.Id && attribute.KeyGroup == entity.GetType().Name
                && attribute.StoreId == storeId && attribute.Key.Equals(key, StringComparison.InvariantCultureIgnoreCase));

        public Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
        {
            ArgumentNullException.ThrowIfNull(entity);

            string value;
            lock (_store.Sync)
                value = Find(entity, key, storeId)?.Value;

            return Task.FromResult(string.IsNullOrEmpty(value) ? defaultValue : (TPropType)ValueConverter.FromText(value, typeof(TPropType)));
        }

        public Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
        {
            ArgumentNullException.ThrowIfNull(entity);

            var text = ValueConverter.ToText(value);
            lock (_store.Sync)
            {
                var attribute = Find(entity, key, storeId);
                if (attribute is not null && string.IsNullOrWhiteSpace(text))
                    _store.GenericAttributes.Remove(attribute);
                else if (attribute is not null)
                {
                    attribute.Value = text;
                    attribute.CreatedOrUpdatedDateUTC = DateTime.UtcNow;
                }
                else if (!string.IsNullOrWhiteSpace(text))
                    _store.Insert(_store.GenericAttributes, new GenericAttribute
                    {
                        EntityId = entity.Id,
                        KeyGroup = entity.GetType().Name,
                        Key = key,
                        Value = text,
                        StoreId = storeId,
                        CreatedOrUpdatedDateUTC = DateTime.UtcNow
                    });
            }

            return Task.CompletedTask;
        }
    }
}
