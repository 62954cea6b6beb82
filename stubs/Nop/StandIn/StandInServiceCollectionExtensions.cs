// Stand-in for nopCommerce: the registration of its services (nopCommerce's own start-up), all of them in memory.
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Events;
using Nop.Core.Infrastructure;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Nop.Services.Themes;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.StandIn
{
    public static class StandInServiceCollectionExtensions
    {
        /// <summary>Registers MemoryStore, IHttpContextAccessor, the nopCommerce services (scoped) and the settings of the current store (scoped).</summary>
        public static IServiceCollection AddNopStandIn(this IServiceCollection services)
        {
            services.AddHttpContextAccessor();
            services.AddSingleton<MemoryStore>();
            services.AddSingleton<IStaticCacheManager, MemoryCacheManager>();
            services.AddSingleton<INopFileProvider>(serviceProvider =>
                new NopFileProvider(serviceProvider.GetService<IWebHostEnvironment>()?.ContentRootPath ?? AppContext.BaseDirectory));

            services.AddScoped<ISettingService, SettingService>();
            services.AddScoped<ILocalizationService, LocalizationService>();
            services.AddScoped<ILanguageService, LanguageService>();
            services.AddScoped<IGenericAttributeService, GenericAttributeService>();
            services.AddScoped<ICustomerService, CustomerService>();
            services.AddScoped<IAddressService, AddressService>();
            services.AddScoped<IProductService, ProductService>();
            services.AddScoped<IShoppingCartService, ShoppingCartService>();
            services.AddScoped<ITaxService, TaxService>();
            services.AddScoped<IPriceFormatter, PriceFormatter>();
            services.AddScoped<IStoreMappingService, StoreMappingService>();
            services.AddScoped<ICurrencyService, CurrencyService>();
            services.AddScoped<ICountryService, CountryService>();
            services.AddScoped<IOrderService, OrderService>();
            services.AddScoped<IOrderTotalCalculationService, OrderTotalCalculationService>();
            services.AddScoped<IOrderProcessingService, OrderProcessingService>();
            services.AddScoped<IGiftCardService, GiftCardService>();
            services.AddScoped<IRewardPointService, RewardPointService>();
            services.AddScoped<IPaymentService, PaymentService>();
            services.AddScoped<IPaymentPluginManager, PaymentPluginManager>();
            services.AddScoped<IWorkContext, WorkContext>();
            services.AddScoped<IStoreContext, StoreContext>();
            services.AddScoped<IWebHelper, WebHelper>();
            services.AddScoped<INopUrlHelper, NopUrlHelper>();
            services.AddScoped<IThemeContext, ThemeContext>();
            services.AddScoped<ILogger, Logger>();
            services.AddScoped<INotificationService, NotificationService>();
            services.AddScoped<IEventPublisher, EventPublisher>();

            // Only these six settings classes can be injected. nopCommerce registers every
            // ISettings class it finds in the same per-store way, so any other settings class
            // resolves here only if it is registered separately.
            AddSettings<PaymentSettings>(services);
            AddSettings<OrderSettings>(services);
            AddSettings<CurrencySettings>(services);
            AddSettings<ShippingSettings>(services);
            AddSettings<CommonSettings>(services);
            AddSettings<WidgetSettings>(services);

            return services;
        }

        /// <summary>Registers settings of type T loaded per request for the current store.</summary>
        public static IServiceCollection AddSettings<T>(IServiceCollection services) where T : class, ISettings, new() =>
            services.AddScoped(serviceProvider =>
            {
                var store = serviceProvider.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().GetAwaiter().GetResult();
                return serviceProvider.GetRequiredService<ISettingService>().LoadSettingAsync<T>(store?.Id ?? 0).GetAwaiter().GetResult();
            });
    }
}
