/*
 * Exercises pages of the example host that surround the plug-in: the All settings page, Retry
 * payment on the order details page, the cart total with the payment fee, and partial refunds.
 * Each test configures the plug-in and a fresh customer through ShopDriver, then drives the pages
 * over HTTP as that customer or the admin.
 */
using System.Net;
using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using Nop.Core.Domain.Payments;

namespace MelveVo.Plugin.Payments.SveaCheckout.Tests;

/// <summary>The example host's All settings page, Retry payment on order details, cart totals and partial refunds.</summary>
[Collection(HostCollection.Name)]
public class ExampleHostPagesTests
{
    /// <summary>
    /// The one HostFixture of the collection. Settings and orders changed here stay visible to
    /// other test classes.
    /// </summary>
    private readonly HostFixture _fixture;

    public ExampleHostPagesTests(HostFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task All_settings_changes_the_allowed_countries_and_the_method_is_hidden_for_the_billing_country()
    {
        await ShopDriver.ConfigureAsync(_fixture);
        var customer = ShopDriver.NewCustomer(_fixture);
        await ShopDriver.AddToCartAsync(_fixture, customer, "MUG-1");

        // Store id 0 is sent with the setting, and the page's listing echoes it back in the row
        // checked below.
        using var response = await customer.Http.PostAsync("/Admin/Setting/AllSettings",
            ShopDriver.Form(("Name", "sveacheckoutsettings.allowedcountrycodes"), ("Value", "NO"), ("StoreId", "0")));

        Assert.Contains("<td>sveacheckoutsettings.allowedcountrycodes</td><td>NO</td><td>0</td>", await response.Content.ReadAsStringAsync());
        // With only NO allowed, this customer's cart offers no payment method at all.
        Assert.Contains("No payment method is available for this cart.", (await ShopDriver.GetAsync(customer, "/cart")).Html);
    }

    [Fact]
    public async Task Retry_payment_of_an_unpaid_order_first_order_leads_to_its_checkout_page_and_is_gone_once_paid()
    {
        await ShopDriver.ConfigureAsync(_fixture, CreateOrderMode.BeforePayment);
        var customer = ShopDriver.NewCustomer(_fixture);
        await ShopDriver.AddToCartAsync(_fixture, customer, "MUG-1");
        // In BeforePayment mode placing the order stores it unpaid and returns the provider
        // checkout page.
        var page = await ShopDriver.PlaceOrderAsync(customer);
        var details = $"/orderdetails/{ShopDriver.LastOrder(_fixture, customer).Id}";
        Assert.Contains("name=\"repost-payment\"", (await ShopDriver.GetAsync(customer, details)).Html);

        using var retry = await customer.Http.PostAsync(details, ShopDriver.Form(("repost-payment", "")));
        Assert.Equal(HttpStatusCode.Redirect, retry.StatusCode);
        // Retry must redirect to the same checkout URL the first placement returned, not open a
        // new checkout.
        Assert.Equal(page.Url, retry.Headers.Location);

        await ShopDriver.PayAsync(_fixture, customer, page.SveaOrderId);
        // Once paid, the order details page no longer offers the retry button.
        Assert.DoesNotContain("repost-payment", (await ShopDriver.GetAsync(customer, details)).Html);
    }

    [Fact]
    public async Task Two_partial_refunds_adding_up_to_the_order_total_leave_the_order_refunded()
    {
        var order = await ShopDriver.PaidOrderAsync(_fixture, transact: TransactMode.AuthorizeAndCapture);

        await BackOffice.PostAsync(_fixture, order.Id, "partialrefundorder", ("amountToRefund", "100"));
        // 100 + 29 = 129, the full total, so the second refund moves the status from
        // PartiallyRefunded to Refunded.
        await BackOffice.PostAsync(_fixture, order.Id, "partialrefundorder", ("amountToRefund", "29"));

        order = await BackOffice.OrderAsync(_fixture, order.Id);
        Assert.Equal(PaymentStatus.Refunded, order.PaymentStatus);
        Assert.Equal(129m, order.RefundedAmount);
    }

    [Fact]
    public async Task The_first_cart_view_includes_the_payment_method_fee_in_its_total()
    {
        // The fee of 10 raises the 129.00 mug total to the 139.00 expected on the first cart view.
        await ShopDriver.ConfigureAsync(_fixture, change: s => s.AdditionalFee = 10);
        var customer = ShopDriver.NewCustomer(_fixture);
        await ShopDriver.AddToCartAsync(_fixture, customer, "MUG-1");

        Assert.Contains("<span class=\"total\">139.00</span>", (await ShopDriver.GetAsync(customer, "/cart")).Html);
    }
}
