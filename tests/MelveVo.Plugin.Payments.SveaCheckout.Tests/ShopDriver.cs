using System.Net;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Services.Configuration;
using Nop.StandIn;

namespace MelveVo.Plugin.Payments.SveaCheckout.Tests;

/// <summary>One customer's browser: its own cookies (Nop.Customer = its guid), redirects not followed unless asked.</summary>
public class ShopCustomer
{
    public HttpClient Http { get; init; }
    public Customer Customer { get; init; }
}

/// <summary>A page the customer ended on: its address, status and HTML.</summary>
public record ShopPage(Uri Url, HttpStatusCode Status, string Html)
{
    /// <summary>The provider order id of the checkout snippet on the page (data-sco-order-id), else 0.</summary>
    public long SveaOrderId => Regex.Match(Html, "data-sco-order-id=\"(\\d+)\"") is { Success: true } m ? long.Parse(m.Groups[1].Value) : 0;
}

/// <summary>Drives the storefront of the example host and the provider stand-in's pay page through HTTP, as a customer.</summary>
public static class ShopDriver
{
    public const string MerchantId = "124842";
    public const string Secret = "sharedSecret";

    /// <summary>Saves the plug-in's settings for a test: the stand-in's credentials, SE / SEK, the modes given, no debug log, then <paramref name="change"/>.</summary>
    public static Task ConfigureAsync(HostFixture fixture, CreateOrderMode mode = CreateOrderMode.AfterPayment,
        TransactMode transact = TransactMode.AuthorizeAndCapture, Action<SveaCheckoutSettings> change = null) =>
        fixture.InScopeAsync(async services =>
        {
            var settingService = services.GetRequiredService<ISettingService>();
            var settings = await settingService.LoadSettingAsync<SveaCheckoutSettings>();
            settings.MerchantId = MerchantId;
            settings.CheckoutSecret = Secret;
            settings.UseSandbox = true;
            settings.CountryCode = "SE";
            settings.Currency = "SEK";
            settings.UseBillingCountry = true;
            settings.AllowedCountryCodes = "";
            settings.CreateOrderMode = mode;
            settings.TransactMode = transact;
            settings.ShowCheckoutOnPaymentInfo = true;
            settings.TermsUrl = "";
            settings.AdditionalFee = 0;
            settings.AdditionalFeePercentage = false;
            settings.showDebugInfo = false;
            settings.SerialNumber = "";
            change?.Invoke(settings);
            await settingService.SaveSettingAsync(settings);
        });

    /// <summary>A new registered customer with a billing address in the given country (null: none), and its browser.</summary>
    public static ShopCustomer NewCustomer(HostFixture fixture, string countryCode = "SE")
    {
        var memory = fixture.Host.Services.GetRequiredService<MemoryStore>();
        Customer customer;
        lock (memory.Sync)
        {
            var country = memory.Countries.FirstOrDefault(c => c.TwoLetterIsoCode == countryCode);
            var address = countryCode == null ? null : memory.Insert(memory.Addresses, new Address
            {
                FirstName = "Test", LastName = "Kund", Email = "test.kund@example.com", CountryId = country?.Id, City = "Stockholm",
                Address1 = "Storgatan 1", ZipPostalCode = "111 22", PhoneNumber = "+46700000000", CreatedOnUtc = DateTime.UtcNow
            });
            customer = memory.Insert(memory.Customers, new Customer
            {
                CustomerGuid = Guid.NewGuid(), Email = "test.kund@example.com", FirstName = "Test", LastName = "Kund",
                CurrencyId = memory.Currencies.First().Id, BillingAddressId = address?.Id, ShippingAddressId = address?.Id,
                Active = true, CreatedOnUtc = DateTime.UtcNow
            });
            memory.CustomerRoles.Add((customer.Id, NopCustomerDefaults.RegisteredRoleName));
        }

        var cookies = new CookieContainer();
        cookies.Add(new Uri(fixture.HostUrl), new Cookie(WorkContext.CustomerCookieName, customer.CustomerGuid.ToString()));

        return new ShopCustomer
        {
            Customer = customer,
            Http = new HttpClient(new HttpClientHandler { CookieContainer = cookies, AllowAutoRedirect = false }) { BaseAddress = new Uri(fixture.HostUrl) }
        };
    }

    /// <summary>Adds the product with this SKU (seeded: MUG-1 129, TSHIRT-1 249.50, NOTE-1 59, SUB-1 recurring 199) to the cart.</summary>
    public static async Task AddToCartAsync(HostFixture fixture, ShopCustomer customer, string sku, int quantity = 1)
    {
        var memory = fixture.Host.Services.GetRequiredService<MemoryStore>();
        int productId;
        lock (memory.Sync)
            productId = memory.Products.Single(p => p.Sku == sku).Id;
        using var response = await customer.Http.PostAsync("/Shop/AddToCart", Form(("productId", productId.ToString()), ("quantity", quantity.ToString())));
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
    }

    /// <summary>GET a page of the host (or any absolute URL), following redirects.</summary>
    public static Task<ShopPage> GetAsync(ShopCustomer customer, string url) => FollowAsync(customer, new HttpRequestMessage(HttpMethod.Get, url));

    /// <summary>Cart mode: the start button (GET Start), following its redirect to the checkout page with the snippet.</summary>
    public static Task<ShopPage> StartAsync(ShopCustomer customer) => GetAsync(customer, "/" + SveaCheckoutDefaults.StartUrl);

    /// <summary>Order-first mode: place order on the host's checkout page, following PostProcessPayment's redirect.</summary>
    public static Task<ShopPage> PlaceOrderAsync(ShopCustomer customer) =>
        FollowAsync(customer, new HttpRequestMessage(HttpMethod.Post, "/checkout") { Content = Form(("placeorder", "")) });

    /// <summary>The checkout page with the provider's snippet: Start in cart mode, place order in order-first mode.</summary>
    public static Task<ShopPage> CheckoutAsync(ShopCustomer customer, CreateOrderMode mode) =>
        mode == CreateOrderMode.AfterPayment ? StartAsync(customer) : PlaceOrderAsync(customer);

    /// <summary>
    /// The stand-in's pay page: POST action=pay (or cancel) with the payment type (default Card), following the redirects to the
    /// confirmation page and on (unless not to follow).
    /// </summary>
    public static Task<ShopPage> PayAsync(HostFixture fixture, ShopCustomer customer, long sveaOrderId, string action = "pay", bool follow = true,
        string paymentType = null) =>
        FollowAsync(customer, new HttpRequestMessage(HttpMethod.Post, $"{fixture.ProviderUrl.TrimEnd('/')}/checkout/pay/{sveaOrderId}")
        {
            Content = Form(("action", action), ("PaymentType", paymentType ?? ""))
        }, follow ? 10 : 0);

    /// <summary>POST to a route of the plug-in that answers JSON (Start or Widget as the page's script calls them).</summary>
    public static async Task<JObject> PostJsonAsync(ShopCustomer customer, string path)
    {
        using var response = await customer.Http.PostAsync(path, null);
        return JObject.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>The customer's last order, as stored.</summary>
    public static Order LastOrder(HostFixture fixture, ShopCustomer customer)
    {
        var memory = fixture.Host.Services.GetRequiredService<MemoryStore>();
        lock (memory.Sync)
            return memory.Orders.Where(o => o.CustomerId == customer.Customer.Id).OrderBy(o => o.Id).LastOrDefault();
    }

    /// <summary>
    /// A paid order of a new customer: configures the plug-in (mode, transact), puts the products (default a mug, 129 SEK) in
    /// the cart, starts the checkout (cart mode) or places the order (order-first), pays on the stand-in and returns the shop order.
    /// </summary>
    public static async Task<Order> PaidOrderAsync(HostFixture fixture, CreateOrderMode mode = CreateOrderMode.AfterPayment,
        TransactMode transact = TransactMode.Authorize, string paymentType = null, params string[] skus)
    {
        await ConfigureAsync(fixture, mode, transact);
        var customer = NewCustomer(fixture);
        foreach (var sku in skus.DefaultIfEmpty("MUG-1"))
            await AddToCartAsync(fixture, customer, sku);
        var checkout = await CheckoutAsync(customer, mode);
        Assert.True(checkout.SveaOrderId > 0, checkout.Html);
        var paid = await PayAsync(fixture, customer, checkout.SveaOrderId, paymentType: paymentType);
        Assert.Contains("/orderdetails/", paid.Url.AbsolutePath);

        return LastOrder(fixture, customer);
    }

    private static async Task<ShopPage> FollowAsync(ShopCustomer customer, HttpRequestMessage request, int maxHops = 10)
    {
        for (var hops = 0; ; hops++)
        {
            using var response = await customer.Http.SendAsync(request);
            var url = request.RequestUri.IsAbsoluteUri ? request.RequestUri : new Uri(customer.Http.BaseAddress, request.RequestUri);
            if ((int)response.StatusCode is < 300 or >= 400 || response.Headers.Location == null || hops == maxHops)
                return new ShopPage(url, response.StatusCode, await response.Content.ReadAsStringAsync());
            request = new HttpRequestMessage(HttpMethod.Get, new Uri(url, response.Headers.Location));
        }
    }

    public static FormUrlEncodedContent Form(params (string Key, string Value)[] fields) =>
        new(fields.Select(f => new KeyValuePair<string, string>(f.Key, f.Value)));
}
