/*
 * Drives the example host's admin order page and payment service end to end, and checks both
 * sides: the shop order read back through IOrderService, and the provider's admin order read
 * through the plug-in's manager. Each test makes its own paid order with ShopDriver. Some tests
 * then change that order directly at the provider with AtProviderAsync, to set up a failure. Each
 * then presses an admin button with PostAsync and asserts on the returned page and the stored
 * state. All classes in the collection share one HostFixture, so whatever a test writes, such as
 * catalogue products, is still there for later tests.
 */
using System.Net;
using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.SveaCheckout.Helpers;
using MelveVo.Plugin.Payments.SveaCheckout.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.StandIn;

namespace MelveVo.Plugin.Payments.SveaCheckout.Tests;

/// <summary>Capture, refund and void from the host's admin order page, and the host's payment calls.</summary>
[Collection(HostCollection.Name)]
public class BackOfficeTests
{
    /// <summary>
    /// Shared by every test in the collection, so tests must not count on a clean host and work
    /// only on orders they create.
    /// </summary>
    private readonly HostFixture _fixture;

    /// <summary>
    /// xUnit passes in the collection's single HostFixture instead of building a new one per test
    /// class.
    /// </summary>
    public BackOfficeTests(HostFixture fixture)
    {
        _fixture = fixture;
    }

    #region Capture

    [Fact]
    public async Task Capture_delivers_the_provider_order_and_marks_the_order_paid_with_the_delivery_as_capture_transaction()
    {
        // Without a TransactMode argument the order is only authorized, which is why capture has
        // something left to do.
        var order = await ShopDriver.PaidOrderAsync(_fixture);
        Assert.Equal(PaymentStatus.Authorized, order.PaymentStatus);

        // The button name "captureorder" is posted as a form field, and that is what selects the
        // capture action on the page.
        var page = await BackOffice.PostAsync(_fixture, order.Id, "captureorder");

        var admin = await BackOffice.AdminOrderAsync(_fixture, order);
        Assert.Equal(SveaAdminOrderStatus.Delivered, admin.OrderStatus);
        var delivery = Assert.Single(admin.Deliveries);
        order = await BackOffice.OrderAsync(_fixture, order.Id);
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
        // The provider's delivery id becomes the shop's capture transaction id, linking later
        // refunds to that delivery.
        Assert.Equal(delivery.Id.ToString(), order.CaptureTransactionId);
        // 129.00 SEK is the MUG-1 order total used throughout these tests.
        Assert.Contains($"Delivery {delivery.Id} (129.00 SEK) completed", page);
    }

    [Fact]
    public async Task Capture_of_an_order_the_provider_cannot_deliver_fails_with_its_message()
    {
        var order = await ShopDriver.PaidOrderAsync(_fixture);
        // Cancelling at the provider first puts the order in a state the plug-in cannot deliver,
        // so the capture below has to fail.
        await BackOffice.AtProviderAsync(_fixture, (api, settings) => api.CancelOrderAsync(long.Parse(order.AuthorizationTransactionId), settings));

        var page = await BackOffice.PostAsync(_fixture, order.Id, "captureorder");

        Assert.Contains($"transaction {order.AuthorizationTransactionId} can not be delivered (status: Cancelled", page);
        // A failed capture must leave the shop order Authorized rather than move it to Paid.
        Assert.Equal(PaymentStatus.Authorized, (await BackOffice.OrderAsync(_fixture, order.Id)).PaymentStatus);
    }

    [Fact]
    public async Task With_authorize_and_capture_the_payment_is_captured_by_itself()
    {
        // With AuthorizeAndCapture the order is already Delivered and Paid after checkout, with no
        // button pressed.
        var order = await ShopDriver.PaidOrderAsync(_fixture, transact: TransactMode.AuthorizeAndCapture);

        var admin = await BackOffice.AdminOrderAsync(_fixture, order);
        Assert.Equal(SveaAdminOrderStatus.Delivered, admin.OrderStatus);
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
        Assert.Equal(Assert.Single(admin.Deliveries).Id.ToString(), order.CaptureTransactionId);
    }

    #endregion

    #region Refund

    [Fact]
    public async Task Full_refund_credits_the_whole_delivered_amount_and_marks_the_order_refunded()
    {
        var order = await ShopDriver.PaidOrderAsync(_fixture, transact: TransactMode.AuthorizeAndCapture);

        await BackOffice.PostAsync(_fixture, order.Id, "refundorder");

        var delivery = Assert.Single((await BackOffice.AdminOrderAsync(_fixture, order)).Deliveries);
        // The provider counts in minor units: 129 SEK is 12900 here, while the shop's
        // RefundedAmount stays in SEK.
        Assert.Equal(12900, delivery.CreditedAmount);
        order = await BackOffice.OrderAsync(_fixture, order.Id);
        Assert.Equal(PaymentStatus.Refunded, order.PaymentStatus);
        Assert.Equal(129m, order.RefundedAmount);
    }

    [Fact]
    public async Task Partial_refund_of_an_invoice_credits_the_amount_in_rows_with_their_vat_rates()
    {
        var order = await BackOffice.InvoiceOrderWithTwoVatRatesAsync(_fixture);
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);

        // The extra field is sent along with the button, the way the page's refund dialog sends
        // it: 100 SEK of a 237 SEK order.
        await BackOffice.PostAsync(_fixture, order.Id, "partialrefundorder", ("amountToRefund", "100"));

        var delivery = Assert.Single((await BackOffice.AdminOrderAsync(_fixture, order)).Deliveries);
        var rows = Assert.Single(delivery.Credits).OrderRows;
        // VAT rates also come in hundredths, so 25 % and 12 % arrive as 2500 and 1200, one credit
        // row per rate.
        Assert.Equal([2500L, 1200L], rows.Select(r => r.VatPercent));
        // The row totals, divided by 100, must add up to 10000, the same minor-unit figure as the
        // 100 SEK requested.
        Assert.Equal(10000, rows.Sum(r => r.UnitPrice * r.Quantity / 100));
        Assert.Equal(10000, delivery.CreditedAmount);
        order = await BackOffice.OrderAsync(_fixture, order.Id);
        Assert.Equal(PaymentStatus.PartiallyRefunded, order.PaymentStatus);
        Assert.Equal(100m, order.RefundedAmount);
    }

    [Fact]
    public async Task Refund_above_what_remains_at_the_provider_fails_with_a_message()
    {
        var order = await ShopDriver.PaidOrderAsync(_fixture, transact: TransactMode.AuthorizeAndCapture);
        var delivery = Assert.Single((await BackOffice.AdminOrderAsync(_fixture, order)).Deliveries);
        // Crediting 10000 (100 SEK) directly at the provider leaves 29 SEK of the 129 SEK
        // delivery, and the shop does not learn of this credit.
        await BackOffice.AtProviderAsync(_fixture, (api, settings) =>
            api.CreditAmountAsync(long.Parse(order.AuthorizationTransactionId), delivery.Id, 10000, settings));

        var page = await BackOffice.PostAsync(_fixture, order.Id, "partialrefundorder", ("amountToRefund", "50"));

        // Trace: 50 SEK requested, 129 − 100 = 29 SEK left, so the plug-in refuses before any
        // further credit is sent.
        Assert.Contains("the amount to refund (50.00 SEK) is above the amount left to credit (29.00 SEK)", page);
        Assert.Equal(10000, Assert.Single((await BackOffice.AdminOrderAsync(_fixture, order)).Deliveries).CreditedAmount);
        order = await BackOffice.OrderAsync(_fixture, order.Id);
        // The shop order is untouched: still Paid, with RefundedAmount 0, because the credit made
        // at the provider is not mirrored in the shop.
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
        Assert.Equal(0m, order.RefundedAmount);
    }

    #endregion

    #region Void

    [Fact]
    public async Task Void_cancels_the_authorized_order_at_the_provider_and_voids_the_order()
    {
        // An order that is only authorized, so it can still be cancelled at the provider.
        var order = await ShopDriver.PaidOrderAsync(_fixture);

        await BackOffice.PostAsync(_fixture, order.Id, "voidorder");

        Assert.Equal(SveaAdminOrderStatus.Cancelled, (await BackOffice.AdminOrderAsync(_fixture, order)).OrderStatus);
        Assert.Equal(PaymentStatus.Voided, (await BackOffice.OrderAsync(_fixture, order.Id)).PaymentStatus);
    }

    [Fact]
    public async Task Void_of_an_order_delivered_at_the_provider_fails_with_its_message()
    {
        var order = await ShopDriver.PaidOrderAsync(_fixture);
        // Delivering at the provider first makes the later void impossible there.
        await BackOffice.AtProviderAsync(_fixture, (api, settings) =>
            api.DeliverOrderAsync(long.Parse(order.AuthorizationTransactionId), new SveaDeliveryRequest(), settings));

        var page = await BackOffice.PostAsync(_fixture, order.Id, "voidorder");

        Assert.Contains($"Unable to void Svea order #{order.AuthorizationTransactionId}. Current status: Delivered", page);
        Assert.Equal(PaymentStatus.Authorized, (await BackOffice.OrderAsync(_fixture, order.Id)).PaymentStatus);
    }

    #endregion

    #region The provider's admin order

    [Fact]
    public void Admin_order_dates_without_an_offset_are_read_as_utc_also_with_default_reader_settings()
    {
        // No serializer settings are passed, so the UTC kind has to come from how SveaAdminOrder
        // itself reads the date.
        var admin = Newtonsoft.Json.JsonConvert.DeserializeObject<SveaAdminOrder>("{\"CreationDate\":\"2026-05-19T15:12:54\"}");

        Assert.Equal(new DateTime(2026, 5, 19, 15, 12, 54, DateTimeKind.Utc), admin.CreationDate);
        Assert.Equal(DateTimeKind.Utc, admin.CreationDate!.Value.Kind);
    }

    #endregion

    #region The host's payment calls

    [Fact]
    public async Task ProcessPayment_with_the_place_order_token_is_pending_with_the_provider_order_id_and_without_it_fails_in_cart_mode()
    {
        await ShopDriver.ConfigureAsync(_fixture);
        var orderGuid = Guid.NewGuid();
        // Registers provider order 4711 for this order guid, as the checkout would before the host
        // places the order in cart mode.
        SveaPlaceOrderToken.Issue(orderGuid, 4711);
        var withToken = await _fixture.InScopeAsync(services => services.GetRequiredService<IPaymentService>().ProcessPaymentAsync(
            new ProcessPaymentRequest { OrderGuid = orderGuid, OrderTotal = 129m, PaymentMethodSystemName = PluginLog.SystemName }));

        Assert.True(withToken.Success);
        Assert.Equal(PaymentStatus.Pending, withToken.NewPaymentStatus);
        // The provider order id is carried into the order as its authorization transaction id, as
        // a string.
        Assert.Equal("4711", withToken.AuthorizationTransactionId);

        // without a token: placing the order on the host's checkout page in cart mode is refused
        var customer = ShopDriver.NewCustomer(_fixture);
        await ShopDriver.AddToCartAsync(_fixture, customer, "MUG-1");
        var page = await ShopDriver.PlaceOrderAsync(customer);
        Assert.Contains("The payment is not confirmed by Svea. Please try again.", page.Html);
        // A refused placement must store no order at all.
        Assert.Null(ShopDriver.LastOrder(_fixture, customer));
    }

    [Fact]
    public async Task Recurring_payment_is_refused_after_the_first_order()
    {
        var order = await ShopDriver.PaidOrderAsync(_fixture);
        // InitialOrder marks this as a repeat of an existing order, which the plug-in refuses with
        // exactly one error.
        var result = await _fixture.InScopeAsync(services => services.GetRequiredService<IPaymentService>().ProcessRecurringPaymentAsync(
            new ProcessPaymentRequest { OrderGuid = Guid.NewGuid(), OrderTotal = 129m, PaymentMethodSystemName = PluginLog.SystemName, InitialOrder = order }));

        Assert.Contains("Recurring payment not supported", Assert.Single(result.Errors));
    }

    [Fact]
    public async Task CanRePostProcessPayment_is_false_for_a_cart_mode_order_and_true_for_an_order_first_order()
    {
        // Made before switching to BeforePayment, so this order keeps its cart-mode history.
        var cartModeOrder = await ShopDriver.PaidOrderAsync(_fixture);
        await ShopDriver.ConfigureAsync(_fixture, CreateOrderMode.BeforePayment);
        var customer = ShopDriver.NewCustomer(_fixture);
        await ShopDriver.AddToCartAsync(_fixture, customer, "MUG-1");
        // In BeforePayment mode the order is stored when placed, before anything is paid, so it
        // can be posted to payment again.
        await ShopDriver.PlaceOrderAsync(customer);
        var orderFirstOrder = ShopDriver.LastOrder(_fixture, customer);

        await _fixture.InScopeAsync(async services =>
        {
            var paymentMethod = await services.GetRequiredService<IPaymentPluginManager>().LoadPluginBySystemNameAsync(PluginLog.SystemName);
            Assert.False(await paymentMethod.CanRePostProcessPaymentAsync(cartModeOrder));
            Assert.True(await paymentMethod.CanRePostProcessPaymentAsync(orderFirstOrder));
        });
    }

    #endregion
}

/// <summary>The admin order page of the host, the provider stand-in's admin orders read and changed through the plug-in's API client.</summary>
internal static class BackOffice
{
    /// <summary>Presses the button of the host's admin order page (with the form's other fields); the page answered.</summary>
    public static async Task<string> PostAsync(HostFixture fixture, int orderId, string button, params (string Key, string Value)[] fields)
    {
        using var http = fixture.CreateClient();
        // The button goes last with an empty value. Its presence as a key picks the action, and
        // the fields before it supply the form's data.
        using var response = await http.PostAsync($"/Admin/Order/Edit/{orderId}", ShopDriver.Form([.. fields, (button, "")]));
        // Failures are expected on a 200 page with a message, not as an error status.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);

        // Decoded so that assertions can match message text containing characters the page
        // HTML-encodes.
        return WebUtility.HtmlDecode(await response.Content.ReadAsStringAsync());
    }

    /// <summary>The shop order, as stored now.</summary>
    public static Task<Order> OrderAsync(HostFixture fixture, int orderId) =>
        fixture.InScopeAsync(services => services.GetRequiredService<IOrderService>().GetOrderByIdAsync(orderId));

    /// <summary>The order's admin order at the provider, as it is now.</summary>
    public static Task<SveaAdminOrder> AdminOrderAsync(HostFixture fixture, Order order) =>
        fixture.InScopeAsync(services => services.GetRequiredService<ISveaCheckoutManager>()
            .GetAdminOrderAsync(long.Parse(order.AuthorizationTransactionId), order.StoreId, false));

    /// <summary>A change made at the provider, outside the shop (with the plug-in's API client and settings).</summary>
    public static Task AtProviderAsync(HostFixture fixture, Func<ISveaApiClient, SveaCheckoutSettings, Task> call) =>
        fixture.InScopeAsync(async services => await call(services.GetRequiredService<ISveaApiClient>(),
            await services.GetRequiredService<ISveaCheckoutManager>().LoadSettingsAsync(0)));

    /// <summary>
    /// An auto-captured cart-mode order paid by invoice, of two products (100 SEK excl. VAT each) with 25 % and 12 % VAT,
    /// products added to the catalogue for this once.
    /// </summary>
    public static async Task<Order> InvoiceOrderWithTwoVatRatesAsync(HostFixture fixture)
    {
        // Products are inserted straight into the host's in-memory store, under its Sync lock.
        var memory = fixture.Host.Services.GetRequiredService<MemoryStore>();
        // Only SKUs not yet present are added, so repeated calls on the shared fixture do not add
        // duplicate products.
        lock (memory.Sync)
            foreach (var rate in new[] { 25, 12 }.Where(rate => !memory.Products.Any(p => p.Sku == $"VAT{rate}-1")))
                memory.Insert(memory.Products, new Product { Name = $"Book {rate} % VAT", Sku = $"VAT{rate}-1", Price = 100m, TaxRate = rate, Published = true });

        return await ShopDriver.PaidOrderAsync(fixture, transact: TransactMode.AuthorizeAndCapture, paymentType: "Invoice", skus: ["VAT25-1", "VAT12-1"]);
    }
}
