using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using Nop.Core.Domain.Payments;

namespace MelveVo.Plugin.Payments.SveaCheckout.Tests;

/// <summary>Jobs 8-14: the storefront, as a customer runs it, against the provider stand-in.</summary>
[Collection(HostCollection.Name)]
public class StorefrontJobsTests
{
    private readonly HostFixture _fixture;

    public StorefrontJobsTests(HostFixture fixture)
    {
        _fixture = fixture;
    }

    [Theory]
    [InlineData(CreateOrderMode.AfterPayment)]
    [InlineData(CreateOrderMode.BeforePayment)]
    public async Task Driver_pays_an_order(CreateOrderMode mode)
    {
        var order = await ShopDriver.PaidOrderAsync(_fixture, mode);
        Assert.Equal(PaymentStatus.Authorized, order.PaymentStatus);
        Assert.True(long.Parse(order.AuthorizationTransactionId) > 1000, order.AuthorizationTransactionId);
    }
}
