using MelveVo.Plugin.Payments.SveaCheckout.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Payments.SveaCheckout.Infrastructure;

public class PluginNopStartup : INopStartup
{
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        services.AddScoped<ISveaCheckoutManager, SveaCheckoutManager>();
        services.AddScoped<ISveaApiClient, SveaApiClient>();
        services.AddScoped<ZENDATRALogger>();
        services.AddScoped<TestDataPlugin>();

        // the settings of the current store, as the plug-in's constructors receive them
        services.AddScoped(serviceProvider =>
        {
            var store = serviceProvider.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().GetAwaiter().GetResult();
            return serviceProvider.GetRequiredService<ISettingService>().LoadSettingAsync<SveaCheckoutSettings>(store?.Id ?? 0).GetAwaiter().GetResult();
        });
    }

    public void Configure(IApplicationBuilder application)
    {
    }

    public int Order => 3000;
}
