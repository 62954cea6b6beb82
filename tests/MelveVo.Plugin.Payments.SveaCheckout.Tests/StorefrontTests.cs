using System.Net;
using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.SveaCheckout.Helpers;
using MelveVo.Plugin.Payments.SveaCheckout.Services;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Payments.SveaCheckout.Tests;

/// <summary>The storefront as a customer runs it, the example host against the provider stand-in.</summary>
[Collection(HostCollection.Name)]
public class StorefrontTests
{
    /// <summary>
    /// Text the cart page shows when no payment method passes its checks. The hidden cases assert
    /// on this message rather than on the plug-in's name being absent.
    /// </summary>
    private const string NoPaymentMethod = "No payment method is available for this cart.";

    private readonly HostFixture _fixture;

    public StorefrontTests(HostFixture fixture)
    {
        _fixture = fixture;
    }

    #region Payment method offered or hidden

    [Fact]
    public async Task Payment_method_is_offered_at_checkout_with_its_description_and_additional_fee()
    {
        // The customer's billing country NO is in the allowed list. AdditionalFeePercentage stays
        // false, so the fee is expected as a flat 10.00 even with two mugs in the cart.
        await ShopDriver.ConfigureAsync(_fixture, change: s => { s.AllowedCountryCodes = "NO,DK"; s.AdditionalFee = 10; });
        var customer = ShopDriver.NewCustomer(_fixture, "NO");
        await ShopDriver.AddToCartAsync(_fixture, customer, "MUG-1", 2);

        var cart = await ShopDriver.GetAsync(customer, "/cart");
        Assert.Contains("<strong>Svea Checkout</strong> Pay with Svea Checkout.", cart.Html);
        Assert.Contains("<span class=\"payment-fee\">10.00</span>", cart.Html);
    }

    [Theory]
    [InlineData("recurring")]
    [InlineData("credentials")]
    [InlineData("currency")]
    [InlineData("country")]
    public async Task Payment_method_is_hidden_at_checkout_for_a_recurring_cart_missing_credentials_or_an_unsupported_currency_or_country(string reason)
    {
        // Each case changes a single setting from the baseline: the "recurring" case changes none
        // and puts SUB-1 in the cart instead. The "country" case allows only NO while NewCustomer
        // defaults to SE.
        await ShopDriver.ConfigureAsync(_fixture, change: s =>
        {
            if (reason == "credentials") s.CheckoutSecret = "";
            if (reason == "currency") s.Currency = "EUR";
            if (reason == "country") s.AllowedCountryCodes = "NO";
        });
        var customer = ShopDriver.NewCustomer(_fixture);
        await ShopDriver.AddToCartAsync(_fixture, customer, reason == "recurring" ? "SUB-1" : "MUG-1");

        Assert.Contains(NoPaymentMethod, (await ShopDriver.GetAsync(customer, "/cart")).Html);
    }

    #endregion

    #region Payment info

    // the licence stand-in answers that the trial is over, so the component's later branches lie behind the block
    [Fact]
    public async Task Payment_info_shows_the_licence_message_and_no_start_button_or_widget()
    {
        // Nothing after the licence check is reached, so the default settings are enough here.
        await ShopDriver.ConfigureAsync(_fixture);
        var customer = ShopDriver.NewCustomer(_fixture);
        await ShopDriver.AddToCartAsync(_fixture, customer, "MUG-1");

        // Both the cart page and the payment info step render the component, so each must show the
        // block.
        foreach (var url in new[] { "/cart", "/checkout/paymentinfo" })
        {
            var info = (await ShopDriver.GetAsync(customer, url)).Html;
            Assert.Contains("<p class=\"warning\">The trial period of the plug-in is over.</p>", info);
            // The start button links to StartUrl, so the route's absence from the HTML shows that
            // no button was rendered.
            Assert.DoesNotContain(SveaCheckoutDefaults.StartUrl, info);
            Assert.DoesNotContain("svea-checkout-widget", info);
        }
    }

    #endregion

    #region Cart mode

    [Fact]
    public async Task Cart_mode_Start_creates_the_provider_order_for_the_cart_with_its_preset_values_and_Widget_and_cart_changes_follow()
    {
        await ShopDriver.ConfigureAsync(_fixture);
        var customer = ShopDriver.NewCustomer(_fixture);
        // Two mugs at 129 SEK give 258. With 49 shipping and a 20 discount the cart total is 258 +
        // 49 − 20 = 287, which is the 28700 asserted below.
        await ShopDriver.AddToCartAsync(_fixture, customer, "MUG-1", 2);
        await SetShippingAsync(customer.Customer, "Postnord", 49m);
        await SetAttributeAsync(customer.Customer, Nop.StandIn.OrderTotalCalculationService.OrderTotalDiscountAttribute, 20m);

        // Start redirects to the checkout page, and StartAsync follows that redirect. The page's
        // URL then carries the orderGuid of the pending checkout.
        var page = await ShopDriver.StartAsync(customer);
        Assert.Equal("/" + SveaCheckoutDefaults.CheckoutUrl.TrimEnd('/'), page.Url.AbsolutePath);
        Assert.Contains($"src=\"{_fixture.ProviderUrl.TrimEnd('/')}/checkout/pay/{page.SveaOrderId}\"", page.Html);

        // The pending checkout stored for the customer in store 1 must point at the same provider
        // order the page shows.
        var pending = await ManagerAsync(m => m.GetPendingCheckoutAsync(customer.Customer, 1));
        Assert.Equal(page.SveaOrderId, pending.Current.SveaOrderId);
        Assert.Contains("orderGuid=" + pending.OrderGuid, page.Url.Query);

        var order = await CheckoutOrderAsync(page.SveaOrderId);
        Assert.Equal(("SEK", "sv-SE", "SE"), (order.Currency, order.Locale, order.CountryCode));
        // The merchant data round-trips both the pending order guid and the customer guid, and
        // SveaMerchantData.Parse reads them back.
        Assert.Equal(pending.OrderGuid, SveaMerchantData.Parse(order.MerchantData).OrderGuid);
        Assert.Equal(customer.Customer.CustomerGuid, SveaMerchantData.Parse(order.MerchantData).CustomerGuid);
        // Amounts are in minor units and quantities in hundredths: two mugs give Quantity 200, and
        // 129 SEK gives UnitPrice 12900.
        Assert.Contains(order.Cart.Items, r => r.ArticleNumber == "MUG-1" && r.Quantity == 200 && r.UnitPrice == 12900);
        Assert.Contains(order.Cart.Items, r => r.RowType == "ShippingFee" && r.Name == "Postnord" && r.UnitPrice == 4900);
        Assert.Contains(order.Cart.Items, r => r.Name == "OrderTotalDiscount" && r.UnitPrice == -2000);
        Assert.Equal(28700, order.CartTotalMinor());
        Assert.Null(order.MerchantSettings.CheckoutValidationCallBackUri); // a loopback shop is not reachable for the provider
        // The provider's checkout URI is exactly the page the customer landed on, query included.
        Assert.Equal(page.Url.ToString(), order.MerchantSettings.CheckoutUri);
        // The doubled braces leave a literal {orderId} placeholder in the expected push-cart URI.
        Assert.Contains($"/{SveaCheckoutDefaults.PushCartUrl}?customerGuid={customer.Customer.CustomerGuid}&orderGuid={pending.OrderGuid}&sveaOrderId={{orderId}}",
            order.MerchantSettings.PushUri);

        // the billing address's e-mail, phone and postal code reach the provider's form as preset values
        var payPage = (await ShopDriver.GetAsync(customer, $"{_fixture.ProviderUrl.TrimEnd('/')}/checkout/pay/{page.SveaOrderId}")).Html;
        // These preset values come from the billing address that NewCustomer inserted.
        Assert.Contains("name=\"Email\" value=\"test.kund@example.com\"", payPage);
        Assert.Contains("name=\"Phone\" value=\"+46700000000\"", payPage);
        Assert.Contains("name=\"PostalCode\" value=\"111 22\"", payPage);

        // the cart changes: the widget answers the same order's snippet, its cart updated
        await ShopDriver.AddToCartAsync(_fixture, customer, "NOTE-1");
        // The widget is posted after the cart change. It must answer with the same provider order
        // id, showing that the order was updated rather than replaced.
        var widget = await ShopDriver.PostJsonAsync(customer, "/" + SveaCheckoutDefaults.WidgetUrl);
        Assert.Equal(page.SveaOrderId, widget.Value<long>("sveaOrderId"));
        Assert.Contains("data-sco-order-id=\"" + page.SveaOrderId + "\"", widget.Value<string>("snippet"));
        // The provider order is read again to confirm that its cart now holds the NOTE-1 row.
        Assert.Contains((await CheckoutOrderAsync(page.SveaOrderId)).Cart.Items, r => r.ArticleNumber == "NOTE-1");
    }

    [Fact]
    public async Task Cart_mode_Start_with_an_empty_cart_gives_its_message()
    {
        await ShopDriver.ConfigureAsync(_fixture);
        var customer = ShopDriver.NewCustomer(_fixture);

        // With nothing in the cart, Start redirects to /onepagecheckout, which shows the
        // empty-cart message.
        var start = await ShopDriver.StartAsync(customer);
        Assert.Equal("/onepagecheckout", start.Url.AbsolutePath);
        Assert.Contains("Your shopping cart is empty.", start.Html);
        // The widget answers in JSON, so it gives the redirect target instead of a snippet.
        var widget = await ShopDriver.PostJsonAsync(customer, "/" + SveaCheckoutDefaults.WidgetUrl);
        Assert.Equal("/onepagecheckout", widget.Value<string>("redirectUrl"));

        // the cart emptied while the checkout page is open
        await ShopDriver.AddToCartAsync(_fixture, customer, "MUG-1");
        var page = await ShopDriver.StartAsync(customer);
        // The cart is emptied after the checkout page was opened. Reloading that page must then
        // report the checkout as expired.
        await ClearCartAsync(customer.Customer);
        Assert.Contains("Your checkout has expired. Please start again.", (await ShopDriver.GetAsync(customer, page.Url.ToString())).Html);
    }

    [Fact]
    public async Task Cart_mode_Start_for_a_cart_it_cannot_pay_shows_the_warning_with_a_way_back_or_answers_it_as_json()
    {
        await ShopDriver.ConfigureAsync(_fixture);
        var customer = ShopDriver.NewCustomer(_fixture);
        await ShopDriver.AddToCartAsync(_fixture, customer, "SUB-1");

        // SUB-1 is recurring, so Start renders a warning page with a link back to Start instead of
        // redirecting.
        var warning = await ShopDriver.StartAsync(customer);
        Assert.Contains("<p class=\"warning\">Recurring products cannot be paid with Svea Checkout.</p>", warning.Html);
        Assert.Contains($"<a href=\"/{SveaCheckoutDefaults.StartUrl}\">Back to the checkout</a>", warning.Html);

        // The same route posted without a body, as the page's script calls it, answers the warning
        // as a JSON message.
        var ajax = await ShopDriver.PostJsonAsync(customer, "/" + SveaCheckoutDefaults.StartUrl);
        Assert.Equal("Recurring products cannot be paid with Svea Checkout.", ajax.Value<string>("message"));
    }

    #endregion

    #region Order-first mode

    [Fact]
    public async Task Order_first_place_order_redirects_to_the_checkout_page_of_that_order()
    {
        // In order-first mode the shop order exists before payment, in Pending state.
        await ShopDriver.ConfigureAsync(_fixture, CreateOrderMode.BeforePayment);
        var customer = ShopDriver.NewCustomer(_fixture);
        await ShopDriver.AddToCartAsync(_fixture, customer, "TSHIRT-1");

        var page = await ShopDriver.PlaceOrderAsync(customer);
        var placed = ShopDriver.LastOrder(_fixture, customer);
        // The redirect from placing the order carries both the customer guid and the guid of the
        // order just placed.
        Assert.Equal($"/{SveaCheckoutDefaults.CheckoutUrl.TrimEnd('/')}?customerGuid={customer.Customer.CustomerGuid}&orderGuid={placed.OrderGuid}", page.Url.PathAndQuery);
        Assert.Equal(PaymentStatus.Pending, placed.PaymentStatus);

        var order = await CheckoutOrderAsync(page.SveaOrderId);
        Assert.Equal(placed.CustomOrderNumber, order.ClientOrderNumber);
        Assert.Equal(placed.OrderGuid, SveaMerchantData.Parse(order.MerchantData).OrderGuid);
        // One T-shirt at 249.50 SEK gives a cart total of 24950 minor units.
        Assert.Equal(24950, order.CartTotalMinor());
        // Order-first uses the push URI, not push-cart. It carries only the order guid and the
        // provider's {orderId} placeholder.
        Assert.Contains($"/{SveaCheckoutDefaults.PushUrl}?orderGuid={placed.OrderGuid}&sveaOrderId={{orderId}}", order.MerchantSettings.PushUri);

        // the same page again shows the same provider order; once paid, the order is no longer pending
        Assert.Equal(page.SveaOrderId, (await ShopDriver.GetAsync(customer, page.Url.ToString())).SveaOrderId);
        await ShopDriver.PayAsync(_fixture, customer, page.SveaOrderId);
        var again = await ShopDriver.GetAsync(customer, page.Url.ToString());
        // ConfigureAsync defaults to AuthorizeAndCapture, so after paying the order is Paid and
        // the page refuses a second payment.
        Assert.Contains($"Order {placed.CustomOrderNumber} cannot be paid now (status: Paid).", again.Html);
    }

    #endregion

    #region Payment at the provider

    // push-cart (Callback) creates the order, Push updates the placed one; the auto-capture branch is shared by both
    // (its cart-mode case with the delivery is BackOfficeTests.With_authorize_and_capture_the_payment_is_captured_by_itself)
    [Theory]
    [InlineData(CreateOrderMode.AfterPayment, TransactMode.Authorize, PaymentStatus.Authorized)]
    [InlineData(CreateOrderMode.BeforePayment, TransactMode.AuthorizeAndCapture, PaymentStatus.Paid)]
    public async Task Provider_push_creates_or_updates_the_shop_order_with_its_payment_status_and_notes(CreateOrderMode mode, TransactMode transact, PaymentStatus expected)
    {
        await ShopDriver.ConfigureAsync(_fixture, mode, transact);
        var customer = ShopDriver.NewCustomer(_fixture);
        await ShopDriver.AddToCartAsync(_fixture, customer, "MUG-1");
        var page = await ShopDriver.CheckoutAsync(customer, mode);

        // only the provider's push, the browser stays on the provider's redirect
        var paid = await ShopDriver.PayAsync(_fixture, customer, page.SveaOrderId, follow: false);
        Assert.Equal(HttpStatusCode.Redirect, paid.Status);

        // The browser never reached the shop, so the order found here was created or updated by
        // the provider's push alone.
        var order = ShopDriver.LastOrder(_fixture, customer);
        Assert.Equal(expected, order.PaymentStatus);
        Assert.Equal(page.SveaOrderId.ToString(), order.AuthorizationTransactionId);
        // One mug at 129 with AdditionalFee set to 0 gives the order total.
        Assert.Equal(129m, order.OrderTotal);
        var notes = await NotesAsync(order);
        Assert.Contains(notes, n => n.Contains($"Svea order id: {page.SveaOrderId}") && n.Contains("Payment type: Card"));
        // The redeemed note is only expected in cart mode, where the push-cart call creates the
        // order.
        if (mode == CreateOrderMode.AfterPayment)
            Assert.Contains(notes, n => n.StartsWith($"Svea order {page.SveaOrderId} payment redeemed"));
    }

    [Fact]
    public async Task Provider_validation_answers_valid_for_the_matching_order_and_invalid_with_a_reason_otherwise()
    {
        await ShopDriver.ConfigureAsync(_fixture, CreateOrderMode.BeforePayment);
        var customer = ShopDriver.NewCustomer(_fixture);
        await ShopDriver.AddToCartAsync(_fixture, customer, "MUG-1");
        var page = await ShopDriver.PlaceOrderAsync(customer);
        var orderGuid = ShopDriver.LastOrder(_fixture, customer).OrderGuid;

        // the provider's GET of the validation URI, as it would call it
        await AssertValidationAsync($"/{SveaCheckoutDefaults.ValidationUrl}?orderGuid={orderGuid}&sveaOrderId={page.SveaOrderId}", true, null);
        // A provider order id that does not belong to the order is rejected with the generic
        // message.
        await AssertValidationAsync($"/{SveaCheckoutDefaults.ValidationUrl}?orderGuid={orderGuid}&sveaOrderId={page.SveaOrderId + 1000}", false,
            "The order cannot be paid now.");
        // An unknown order guid gives the "Missing order" reason.
        await AssertValidationAsync($"/{SveaCheckoutDefaults.ValidationUrl}?orderGuid={Guid.NewGuid()}&sveaOrderId={page.SveaOrderId}", false, "Missing order");
    }

    [Fact]
    public async Task Provider_cart_validation_answers_valid_for_the_cart_of_the_checkout_and_invalid_when_it_changed()
    {
        await ShopDriver.ConfigureAsync(_fixture);
        var customer = ShopDriver.NewCustomer(_fixture);
        await ShopDriver.AddToCartAsync(_fixture, customer, "MUG-1");
        var page = await ShopDriver.StartAsync(customer);
        // The page's query already starts with '?' and holds the checkout's guids, so only
        // sveaOrderId is appended.
        var url = $"/{SveaCheckoutDefaults.ValidationCartUrl}{page.Url.Query}&sveaOrderId=";

        await AssertValidationAsync(url + page.SveaOrderId, true, null);
        await AssertValidationAsync(url + (page.SveaOrderId + 1000), false, "The payment cannot be accepted. Please check your cart.");
        // Adding a product after the checkout started makes the stored cart differ from the one
        // paid for.
        await ShopDriver.AddToCartAsync(_fixture, customer, "NOTE-1");
        await AssertValidationAsync(url + page.SveaOrderId, false, "Your cart has changed. Please check it and pay again.");
    }

    #endregion

    #region Confirmation

    [Theory]
    [InlineData(CreateOrderMode.AfterPayment)]
    [InlineData(CreateOrderMode.BeforePayment)]
    public async Task Confirmation_after_paying_lands_the_browser_on_the_order_and_after_cancelling_on_its_message(CreateOrderMode mode)
    {
        await ShopDriver.ConfigureAsync(_fixture, mode);
        var customer = ShopDriver.NewCustomer(_fixture);
        await ShopDriver.AddToCartAsync(_fixture, customer, "NOTE-1");
        var page = await ShopDriver.CheckoutAsync(customer, mode);

        // Cancelling on the pay page follows the redirects to the plug-in's confirmation page,
        // which shows the cancellation.
        var cancelled = await ShopDriver.PayAsync(_fixture, customer, page.SveaOrderId, "cancel");
        Assert.Equal("/" + SveaCheckoutDefaults.ConfirmationUrl.TrimEnd('/'), cancelled.Url.AbsolutePath);
        Assert.Contains("The payment was cancelled.", cancelled.Html);

        // a new checkout for the same cart or order, paid
        page = await ShopDriver.GetAsync(customer, page.Url.ToString());
        var paid = await ShopDriver.PayAsync(_fixture, customer, page.SveaOrderId);
        var order = ShopDriver.LastOrder(_fixture, customer);
        // After paying, the redirects end on the shop's order details page of the last order.
        Assert.Equal($"/orderdetails/{order.Id}", paid.Url.AbsolutePath);
        // Paid, because ConfigureAsync defaults to AuthorizeAndCapture.
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
    }

    [Fact]
    public async Task Confirmation_of_a_failed_checkout_shows_its_message()
    {
        await ShopDriver.ConfigureAsync(_fixture);
        var customer = ShopDriver.NewCustomer(_fixture);
        await ShopDriver.AddToCartAsync(_fixture, customer, "MUG-1");
        var page = await ShopDriver.StartAsync(customer);
        // Clearing the cart before paying leaves nothing to build the order from in cart mode.
        await ClearCartAsync(customer.Customer);

        var failed = await ShopDriver.PayAsync(_fixture, customer, page.SveaOrderId);
        Assert.Equal("/" + SveaCheckoutDefaults.ConfirmationUrl.TrimEnd('/'), failed.Url.AbsolutePath);
        Assert.Contains("The order could not be created.", failed.Html);
        // The failed confirmation must not leave a shop order behind.
        Assert.Null(ShopDriver.LastOrder(_fixture, customer));
    }

    #endregion

    #region Terms

    [Theory]
    [InlineData("https://shop.example.com/terms", "https://shop.example.com/terms")]
    [InlineData("", "/svea-terms")]
    public async Task Terms_link_goes_to_TermsUrl_else_to_the_terms_topic(string termsUrl, string expected)
    {
        await ShopDriver.ConfigureAsync(_fixture, change: s => s.TermsUrl = termsUrl);
        var customer = ShopDriver.NewCustomer(_fixture);
        await ShopDriver.AddToCartAsync(_fixture, customer, "MUG-1");
        // The terms URI is read from the provider order that Start created.
        var terms = (await CheckoutOrderAsync((await ShopDriver.StartAsync(customer)).SveaOrderId)).MerchantSettings.TermsUri;

        // The customer's client does not follow redirects, so the redirect and its Location header
        // can be checked directly.
        using var response = await customer.Http.GetAsync(terms);
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Equal(expected, response.Headers.Location.ToString());
        // Only with no TermsUrl is the redirect followed, to check that it lands on the terms
        // topic page.
        if (termsUrl == "")
            Assert.Contains("Topic: svea-terms", (await ShopDriver.GetAsync(customer, expected)).Html);
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Each call resolves the manager in its own fixture scope, so scoped services are not shared
    /// between calls.
    /// </summary>
    private Task<T> ManagerAsync<T>(Func<ISveaCheckoutManager, Task<T>> call) =>
        _fixture.InScopeAsync(services => call(services.GetRequiredService<ISveaCheckoutManager>()));

    /// <summary>
    /// Reads the provider's order for this id through the manager, for store 1.
    /// </summary>
    private Task<SveaCheckoutOrder> CheckoutOrderAsync(long sveaOrderId) => ManagerAsync(m => m.GetCheckoutOrderAsync(sveaOrderId, 1));

    /// <summary>
    /// The selected shipping option is stored as a customer attribute. The cart's shipping row and
    /// its price come from here.
    /// </summary>
    private Task SetShippingAsync(Customer customer, string name, decimal rate) =>
        SetAttributeAsync(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, new ShippingOption { Name = name, Rate = rate });

    /// <summary>
    /// Saves the attribute for store 1, the store the rest of these tests use.
    /// </summary>
    private Task SetAttributeAsync<T>(Customer customer, string key, T value) => _fixture.InScopeAsync(services =>
        services.GetRequiredService<IGenericAttributeService>().SaveAttributeAsync(customer, key, value, 1));

    /// <summary>
    /// Deletes each item of the customer's store-1 shopping cart one by one, through the cart
    /// service rather than the memory store.
    /// </summary>
    private Task ClearCartAsync(Customer customer) => _fixture.InScopeAsync(async services =>
    {
        var cartService = services.GetRequiredService<IShoppingCartService>();
        foreach (var item in await cartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, 1))
            await cartService.DeleteShoppingCartItemAsync(item);
    });

    /// <summary>
    /// Returns just the note texts so that assertions can match on substrings.
    /// </summary>
    private async Task<List<string>> NotesAsync(Order order) =>
        (await _fixture.InScopeAsync(services => services.GetRequiredService<IOrderService>().GetOrderNotesByOrderIdAsync(order.Id)))
            .Select(n => n.Note).ToList();

    private async Task AssertValidationAsync(string url, bool valid, string message)
    {
        // A fresh client without the customer's cookies, calling the route the way the provider
        // would.
        using var client = new HttpClient { BaseAddress = new Uri(_fixture.HostUrl) };
        using var response = await client.GetAsync(url);
        var answer = JObject.Parse(await response.Content.ReadAsStringAsync());
        Assert.Equal(valid, answer.Value<bool>("Valid"));
        // The valid cases pass null, so only invalid answers have their message checked.
        if (message != null)
            Assert.Equal(message, answer.Value<string>("Message"));
    }

    #endregion
}
