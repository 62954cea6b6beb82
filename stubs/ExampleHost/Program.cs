// Example host: does nopCommerce's part for the plug-in and no more: registers the nopCommerce stand-in services,
// runs the plug-in's startup class, registers its processor, descriptor and event consumers, its controllers and
// routes, compiles its views at run time, points its HttpClient at the provider stand-in, installs it and seeds data.
using System.Text.Json;
using ExampleHost;
using MelveVo.Plugin.Payments.SveaCheckout;
using MelveVo.Plugin.Payments.SveaCheckout.Infrastructure;
using Microsoft.AspNetCore.Mvc.Razor.RuntimeCompilation;
using Microsoft.Extensions.FileProviders;
using Nop.Core.Http;
using Nop.Core.Infrastructure;
using Nop.Services.Events;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.StandIn;
using Nop.Web.Framework.Mvc.Routing;
using SveaProvider;

var builder = WebApplication.CreateBuilder(args);
// as nopCommerce: scoped services are also resolved through the root container (EngineContext outside a request)
builder.Host.UseDefaultServiceProvider(options => options.ValidateScopes = false);

var services = builder.Services;
var pluginAssembly = typeof(SveaCheckoutProcessor).Assembly;

services.AddNopStandIn();
// the plug-in's settings, registered as nopCommerce registers every ISettings (those of the current store)
StandInServiceCollectionExtensions.AddSettings<SveaCheckoutSettings>(services);

// the provider stand-in: its address from the setting SveaProvider:Url, else started here in-process
var providerUrl = builder.Configuration["SveaProvider:Url"];
var provider = string.IsNullOrWhiteSpace(providerUrl) ? SveaProviderServer.Build(SveaProviderServer.DefaultUrl) : null;
services.AddHttpClient(NopHttpDefaults.DefaultHttpClient)
    .ConfigurePrimaryHttpMessageHandler(() => new ProviderRedirectHandler(new Uri(providerUrl ?? SveaProviderServer.DefaultUrl)));

// the plug-in's startup class
var startups = pluginAssembly.GetTypes()
    .Where(type => typeof(INopStartup).IsAssignableFrom(type) && !type.IsAbstract)
    .Select(type => (INopStartup)Activator.CreateInstance(type))
    .OrderBy(startup => startup.Order).ToList();
foreach (var startup in startups)
    startup.ConfigureServices(services, builder.Configuration);

// the payment method and its descriptor (plugin.json)
var descriptor = JsonSerializer.Deserialize<PluginDescriptor>(File.ReadAllText(
    Path.Combine(AppContext.BaseDirectory, "Plugins", PluginLog.SystemName, "plugin.json")));
descriptor.PluginType = typeof(SveaCheckoutProcessor);
services.AddSingleton(descriptor);
services.AddScoped<IPaymentMethod, SveaCheckoutProcessor>();

// the plug-in's event consumers
foreach (var type in pluginAssembly.GetTypes().Where(type => type.IsClass && !type.IsAbstract))
    foreach (var consumer in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
        services.AddScoped(consumer, type);

// MVC with the plug-in's controllers; its views compiled at run time from Plugins/<system name>/ in the output folder
services.AddControllersWithViews()
    .AddApplicationPart(pluginAssembly)
    .AddRazorRuntimeCompilation();
services.Configure<MvcRazorRuntimeCompilationOptions>(options =>
    options.FileProviders.Add(new PhysicalFileProvider(AppContext.BaseDirectory)));

var app = builder.Build();
EngineContext.Current.ServiceProvider = app.Services;

foreach (var startup in startups)
    startup.Configure(app);

app.UseRouting();
app.Use((context, next) =>
{
    HostSetup.SetStoreUrl(context);
    return next(context);
});

// the host's routes
app.MapControllerRoute("Homepage", "", new { controller = "Shop", action = "Index" });
app.MapControllerRoute("ShoppingCart", "cart", new { controller = "Shop", action = "Cart" });
app.MapControllerRoute("Checkout", "checkout", new { controller = "Shop", action = "Checkout" });
app.MapControllerRoute("OpcCheckout", "onepagecheckout", new { controller = "Shop", action = "Checkout" });
app.MapControllerRoute("CheckoutPaymentInfo", "checkout/paymentinfo", new { controller = "Shop", action = "PaymentInfo" });
app.MapControllerRoute("CheckoutCompleted", "checkout/completed/{orderId:int}", new { controller = "Shop", action = "Completed" });
app.MapControllerRoute("OrderDetails", "orderdetails/{orderId:int}", new { controller = "Shop", action = "OrderDetails" });
app.MapControllerRoute("CustomerOrders", "order/history", new { controller = "Shop", action = "Orders" });

// the plug-in's routes (its RouteProvider), as nopCommerce registers them
foreach (var routeProvider in pluginAssembly.GetTypes()
             .Where(type => typeof(IRouteProvider).IsAssignableFrom(type) && !type.IsAbstract)
             .Select(type => (IRouteProvider)Activator.CreateInstance(type))
             .OrderByDescending(routeProvider => routeProvider.Priority))
    routeProvider.RegisterRoutes(app);

app.MapControllerRoute("areaRoute", "{area:exists}/{controller=Home}/{action=Index}/{id?}");
app.MapControllerRoute("default", "{controller=Shop}/{action=Index}/{id?}");
// nopCommerce's generic route of topics: /{SeName}
app.MapControllerRoute(NopRoutingDefaults.RouteName.Generic.Topic, "{SeName}", new { controller = "Shop", action = "Topic" });

await HostSetup.SeedAsync(app.Services);
await HostSetup.InstallPluginAsync(app.Services);

if (provider != null)
{
    await provider.StartAsync();
    app.Lifetime.ApplicationStopped.Register(() => provider.StopAsync().GetAwaiter().GetResult());
}

app.Run();

public partial class Program
{
}
