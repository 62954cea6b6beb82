// Example host: seeds the shop's data, installs the plug-in as nopCommerce does when the admin clicks install, and
// runs work outside a request in a scope of its own (EngineContext resolves from that scope, as in a request).
using MelveVo.Plugin.Payments.SveaCheckout;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Payments;
using Nop.StandIn;

namespace ExampleHost;

public static class HostSetup
{
    public const string DefaultStoreUrl = "http://localhost:5000/";

    /// <summary>Runs the action in a new scope with a request context of its own, as the work of one request.</summary>
    public static async Task RunInScopeAsync(IServiceProvider services, Func<IServiceProvider, Task> action)
    {
        using var scope = services.CreateScope();
        var httpContextAccessor = scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>();
        var previous = httpContextAccessor.HttpContext;
        httpContextAccessor.HttpContext = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
        try
        {
            await action(scope.ServiceProvider);
        }
        finally
        {
            httpContextAccessor.HttpContext = previous;
        }
    }

    /// <summary>One store, one registered customer with a billing address in Sweden, a few products, SEK, Sweden and Norway, English.</summary>
    public static async Task SeedAsync(IServiceProvider services)
    {
        var memory = services.GetRequiredService<MemoryStore>();
        if (memory.Stores.Any())
            return;

        int currencyId;
        lock (memory.Sync)
        {
            memory.Stores.Add(new Store { Id = memory.NextId(), Name = "Example store", Url = DefaultStoreUrl, CompanyName = "Example store AB" });
            memory.Languages.Add(new Language { Id = memory.NextId(), Name = "English", LanguageCulture = "en-US", UniqueSeoCode = "en", Published = true, DisplayOrder = 1 });
            currencyId = memory.NextId();
            memory.Currencies.Add(new Currency { Id = currencyId, Name = "Swedish krona", CurrencyCode = "SEK", Rate = 1, Published = true, DisplayOrder = 1 });

            var sweden = new Country { Id = memory.NextId(), Name = "Sweden", TwoLetterIsoCode = "SE", Published = true, DisplayOrder = 1 };
            memory.Countries.Add(sweden);
            memory.Countries.Add(new Country { Id = memory.NextId(), Name = "Norway", TwoLetterIsoCode = "NO", Published = true, DisplayOrder = 2 });

            var address = new Address
            {
                Id = memory.NextId(), FirstName = "Anna", LastName = "Svensson", Email = "anna.svensson@example.com",
                CountryId = sweden.Id, City = "Stockholm", Address1 = "Drottninggatan 1", ZipPostalCode = "111 51",
                PhoneNumber = "+46701234567", CreatedOnUtc = DateTime.UtcNow
            };
            memory.Addresses.Add(address);
            var customer = new Customer
            {
                Id = memory.NextId(), CustomerGuid = Guid.NewGuid(), Email = address.Email, FirstName = address.FirstName,
                LastName = address.LastName, CurrencyId = currencyId, BillingAddressId = address.Id, ShippingAddressId = address.Id,
                Active = true, CreatedOnUtc = DateTime.UtcNow
            };
            memory.Customers.Add(customer);
            memory.CustomerRoles.Add((customer.Id, NopCustomerDefaults.RegisteredRoleName));

            memory.Products.Add(new Product { Id = memory.NextId(), Name = "Coffee mug", Sku = "MUG-1", Price = 129m, Published = true });
            memory.Products.Add(new Product { Id = memory.NextId(), Name = "T-shirt", Sku = "TSHIRT-1", Price = 249.50m, Published = true });
            memory.Products.Add(new Product { Id = memory.NextId(), Name = "Notebook", Sku = "NOTE-1", Price = 59m, Published = true });
            memory.Products.Add(new Product { Id = memory.NextId(), Name = "Coffee subscription (monthly)", Sku = "SUB-1", Price = 199m, Published = true, IsRecurring = true });
        }

        await RunInScopeAsync(services, async scoped =>
        {
            await scoped.GetRequiredService<ISettingService>().SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = currencyId });
            await scoped.GetRequiredService<ILocalizationService>().AddOrUpdateLocaleResourceAsync(new Dictionary<string, string>
            {
                ["PageTitle.OrderDetails"] = "Order details"
            });
        });
    }

    /// <summary>True when the plug-in's settings are stored (it is installed).</summary>
    public static Task<bool> IsInstalledAsync(IServiceProvider scoped) =>
        scoped.GetRequiredService<ISettingService>().SettingExistsAsync(new SveaCheckoutSettings(), settings => settings.CreateOrderMode);

    /// <summary>Loads the payment method through the payment plug-in manager, as nopCommerce does.</summary>
    public static Task<IPaymentMethod> LoadPluginAsync(IServiceProvider scoped) =>
        scoped.GetRequiredService<IPaymentPluginManager>().LoadPluginBySystemNameAsync(PluginLog.SystemName);

    /// <summary>Installs the plug-in unless its settings are there already.</summary>
    public static Task InstallPluginAsync(IServiceProvider services) => RunInScopeAsync(services, async scoped =>
    {
        if (!await IsInstalledAsync(scoped))
            await (await LoadPluginAsync(scoped)).InstallAsync();
    });

    /// <summary>The store's URL from the request, while it is still the seeded http://localhost:5000/.</summary>
    public static void SetStoreUrl(HttpContext context)
    {
        var memory = context.RequestServices.GetRequiredService<MemoryStore>();
        lock (memory.Sync)
        {
            var store = memory.Stores.FirstOrDefault();
            if (store != null && store.Url == DefaultStoreUrl)
                store.Url = $"{context.Request.Scheme}://{context.Request.Host}{context.Request.PathBase}/";
        }
    }
}
