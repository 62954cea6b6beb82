// Stand-in for nopCommerce: its database. All data of the in-memory services, in public lists the host may seed.
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Payments;

namespace Nop.StandIn
{
    /// <summary>The in-memory data of the nopCommerce stand-in (a singleton). Lock <see cref="Sync"/> when touching the lists directly.</summary>
    public class MemoryStore
    {
        private int _lastId;

        public object Sync { get; } = new();

        public List<Store> Stores { get; } = new();
        public List<Customer> Customers { get; } = new();
        public List<Address> Addresses { get; } = new();
        public List<Product> Products { get; } = new();
        public List<Currency> Currencies { get; } = new();
        public List<Country> Countries { get; } = new();
        public List<Language> Languages { get; } = new();
        public List<ShoppingCartItem> ShoppingCartItems { get; } = new();
        public List<Order> Orders { get; } = new();
        public List<OrderItem> OrderItems { get; } = new();
        public List<OrderNote> OrderNotes { get; } = new();
        public List<Setting> Settings { get; } = new();
        public List<LocaleStringResource> LocaleStringResources { get; } = new();
        public List<LocalizedProperty> LocalizedProperties { get; } = new();
        public List<GenericAttribute> GenericAttributes { get; } = new();
        public List<Log> Logs { get; } = new();

        /// <summary>Customer roles by system name (NopCustomerDefaults.GuestsRoleName, RegisteredRoleName).</summary>
        public List<(int CustomerId, string RoleSystemName)> CustomerRoles { get; } = new();

        /// <summary>The payment request kept per customer id between checkout steps (nopCommerce keeps it in the session).</summary>
        public Dictionary<int, ProcessPaymentRequest> ProcessPaymentRequests { get; } = new();

        /// <summary>A new id, above every id in the lists.</summary>
        public int NextId()
        {
            lock (Sync)
            {
                var lists = new IEnumerable<BaseEntity>[] { Stores, Customers, Addresses, Products, Currencies, Countries, Languages,
                    ShoppingCartItems, Orders, OrderItems, OrderNotes, Settings, LocaleStringResources, LocalizedProperties, GenericAttributes, Logs };
                _lastId = Math.Max(_lastId, lists.SelectMany(list => list).Select(entity => entity.Id).DefaultIfEmpty().Max()) + 1;
                return _lastId;
            }
        }

        /// <summary>Gives the entity a new id and adds it to the list.</summary>
        public T Insert<T>(List<T> list, T entity) where T : BaseEntity
        {
            lock (Sync)
            {
                entity.Id = NextId();
                list.Add(entity);
            }

            return entity;
        }
    }
}
