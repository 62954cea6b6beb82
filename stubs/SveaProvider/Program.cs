/*
 * Stands in for the payment provider's Checkout API and Payment Admin API: command-line start.
 *   dotnet run --project stubs/SveaProvider -- --urls http://127.0.0.1:5081
 * The address comes from --urls or ASPNETCORE_URLS (default http://127.0.0.1:5081); settings such
 * as --SveaProvider:MerchantId=124842 --SveaProvider:Secret=sharedSecret may follow.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;

namespace SveaProvider;

public static class Program
{
    public static void Main(string[] args)
    {
        var config = new ConfigurationBuilder()
            .AddEnvironmentVariables("ASPNETCORE_")
            .AddCommandLine(args)
            .Build();

        SveaProviderServer.Build(config["urls"] ?? SveaProviderServer.DefaultUrl, null, args).Run();
    }
}
