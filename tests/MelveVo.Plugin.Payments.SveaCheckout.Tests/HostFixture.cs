using System.Net;
using ExampleHost;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using SveaProvider;

namespace MelveVo.Plugin.Payments.SveaCheckout.Tests;

/// <summary>
/// The example host in process on a loopback port (so that the provider stand-in can call its push and validation
/// URLs), and the provider stand-in in process on another, the host pointed at it by the setting SveaProvider:Url.
/// </summary>
public class HostFixture : IAsyncLifetime
{
    public WebApplication Provider { get; private set; }

    public ExampleHostFactory Host { get; private set; }

    public string ProviderUrl { get; private set; }

    public string HostUrl { get; private set; }

    public async Task InitializeAsync()
    {
        Provider = SveaProviderServer.Build("http://127.0.0.1:0");
        await Provider.StartAsync();
        ProviderUrl = Provider.Urls.First();

        Host = new ExampleHostFactory(ProviderUrl);
        Host.StartServer();
        HostUrl = Host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
    }

    /// <summary>A client of the host that keeps its cookies (one customer's browser).</summary>
    public HttpClient CreateClient() => Host.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri(HostUrl) });

    /// <summary>Runs the action with the host's services of one new scope, as the work of one request.</summary>
    public Task InScopeAsync(Func<IServiceProvider, Task> action) => HostSetup.RunInScopeAsync(Host.Services, action);

    /// <summary>Runs the call with the host's services of one new scope and returns its result.</summary>
    public async Task<T> InScopeAsync<T>(Func<IServiceProvider, Task<T>> call)
    {
        T result = default;
        await HostSetup.RunInScopeAsync(Host.Services, async services => { result = await call(services); });
        return result;
    }

    public async Task DisposeAsync()
    {
        await Host.DisposeAsync();
        await Provider.StopAsync();
        await Provider.DisposeAsync();
    }
}

public class ExampleHostFactory : WebApplicationFactory<Program>
{
    private readonly string _providerUrl;

    public ExampleHostFactory(string providerUrl)
    {
        _providerUrl = providerUrl;
        UseKestrel(options => options.Listen(IPAddress.Loopback, 0));
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("SveaProvider:Url", _providerUrl);
    }
}

[CollectionDefinition(Name)]
public class HostCollection : ICollectionFixture<HostFixture>
{
    public const string Name = "example host";
}
