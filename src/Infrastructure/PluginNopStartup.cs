/*
 * Registers the plugin's services with nopCommerce's dependency container at application startup.
 * Each service is scoped, so one instance is shared within a request.
 */
using MelveVo.Plugin.Payments.SveaCheckout.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Payments.SveaCheckout.Infrastructure;

public class PluginNopStartup : INopStartup
{
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        // Lets code that depends on the interfaces receive these implementations.
        services.AddScoped<ISveaCheckoutManager, SveaCheckoutManager>();
        services.AddScoped<ISveaApiClient, SveaApiClient>();
        services.AddScoped<ZENDATRALogger>();
        services.AddScoped<TestDataPlugin>();
    }

    /// <summary>
    /// No middleware is added to the request pipeline.
    /// </summary>
    public void Configure(IApplicationBuilder application)
    {
    }

    /// <summary>
    /// nopCommerce runs startup classes in ascending Order, so this one runs after those with lower
    /// values.
    /// </summary>
    public int Order => 3000;
}
