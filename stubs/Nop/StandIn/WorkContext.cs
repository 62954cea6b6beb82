// Stand-in for nopCommerce: IWorkContext and IStoreContext (current customer from the "Nop.Customer" cookie, first store).
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Services.Common;
using Nop.Services.Customers;

namespace Nop.StandIn
{
    /// <summary>
    /// Current customer: the one set by SetCurrentCustomerAsync for the rest of the request (HttpContext.Items) and remembered in the
    /// "Nop.Customer" cookie (customer guid); else the cookie's customer; else the first customer that is not a system account.
    /// </summary>
    public class WorkContext : IWorkContext
    {
        public const string CustomerCookieName = "Nop.Customer";
        private const string CurrentCustomerItemKey = "Nop.StandIn.CurrentCustomer";

        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly MemoryStore _store;
        private readonly ICustomerService _customerService;
        private Customer _cachedCustomer;

        public WorkContext(IHttpContextAccessor httpContextAccessor, MemoryStore store, ICustomerService customerService)
        {
            _httpContextAccessor = httpContextAccessor;
            _store = store;
            _customerService = customerService;
        }

        private static bool IsUsable(Customer customer) => customer is { Deleted: false, Active: true, IsSystemAccount: false };

        public async Task<Customer> GetCurrentCustomerAsync()
        {
            var httpContext = _httpContextAccessor.HttpContext;
            if (httpContext?.Items[CurrentCustomerItemKey] is Customer current)
                return current;
            if (httpContext is null && _cachedCustomer is not null)
                return _cachedCustomer;

            Customer customer = null;
            if (Guid.TryParse(httpContext?.Request.Cookies[CustomerCookieName], out var customerGuid))
                customer = await _customerService.GetCustomerByGuidAsync(customerGuid);

            // nopCommerce checks sign-in and impersonation first and creates a new guest when the
            // cookie gives no fitting customer; this stub ignores sign-in and first takes the
            // store's first active, non-deleted, non-system customer, so cookie-less requests
            // share it.
            if (!IsUsable(customer))
            {
                lock (_store.Sync)
                    customer = _store.Customers.FirstOrDefault(IsUsable);
            }

            customer ??= await _customerService.InsertGuestCustomerAsync();
            Remember(httpContext, customer);

            return customer;
        }

        private void Remember(HttpContext httpContext, Customer customer)
        {
            _cachedCustomer = customer;
            if (httpContext is not null)
                httpContext.Items[CurrentCustomerItemKey] = customer;
        }

        public async Task SetCurrentCustomerAsync(Customer customer = null)
        {
            customer ??= await _customerService.InsertGuestCustomerAsync();

            var httpContext = _httpContextAccessor.HttpContext;
            Remember(httpContext, customer);

            if (httpContext is { Response.HasStarted: false })
                httpContext.Response.Cookies.Append(CustomerCookieName, customer.CustomerGuid.ToString(),
                    new CookieOptions { HttpOnly = true, IsEssential = true, Expires = DateTimeOffset.UtcNow.AddYears(1) });
        }

        /// <summary>The customer's language when published, else the first published language.</summary>
        public async Task<Language> GetWorkingLanguageAsync()
        {
            var customer = await GetCurrentCustomerAsync();
            lock (_store.Sync)
            {
                var languages = _store.Languages.Where(language => language.Published).OrderBy(language => language.DisplayOrder).ThenBy(language => language.Id).ToList();
                return languages.FirstOrDefault(language => language.Id == customer.LanguageId) ?? languages.FirstOrDefault();
            }
        }

        /// <summary>The customer's currency when published, else the first published currency.</summary>
        public async Task<Currency> GetWorkingCurrencyAsync()
        {
            var customer = await GetCurrentCustomerAsync();
            lock (_store.Sync)
            {
                var currencies = _store.Currencies.Where(currency => currency.Published).OrderBy(currency => currency.DisplayOrder).ThenBy(currency => currency.Id).ToList();
                return currencies.FirstOrDefault(currency => currency.Id == customer.CurrencyId) ?? currencies.FirstOrDefault();
            }
        }
    }

    public class StoreContext : IStoreContext
    {
        private readonly MemoryStore _store;
        private readonly IWorkContext _workContext;
        private readonly IGenericAttributeService _genericAttributeService;

        public StoreContext(MemoryStore store, IWorkContext workContext, IGenericAttributeService genericAttributeService)
        {
            _store = store;
            _workContext = workContext;
            _genericAttributeService = genericAttributeService;
        }

        /// <summary>The first store.</summary>
        public Task<Store> GetCurrentStoreAsync()
        {
            // nopCommerce matches the request's host against each store's hosts before falling
            // back to the first store; this stub ignores the request and gives null when there is
            // no store.
            lock (_store.Sync)
                return Task.FromResult(_store.Stores.OrderBy(store => store.DisplayOrder).ThenBy(store => store.Id).FirstOrDefault());
        }

        /// <summary>0 (all stores) while there is one store; else the admin's chosen store (generic attribute), 0 when none.</summary>
        public async Task<int> GetActiveStoreScopeConfigurationAsync()
        {
            lock (_store.Sync)
            {
                if (_store.Stores.Count < 2)
                    return 0;
            }

            var storeId = await _genericAttributeService.GetAttributeAsync<int>(await _workContext.GetCurrentCustomerAsync(),
                NopCustomerDefaults.AdminAreaStoreScopeConfigurationAttribute);

            lock (_store.Sync)
                return _store.Stores.Any(store => store.Id == storeId) ? storeId : 0;
        }
    }
}
