/*
 * Uninstalls and reinstalls the plug-in through the host's container, checking that settings,
 * localized resources and the active payment method come and go with it. Uninstall runs first and
 * install last, so the plug-in is left installed for the rest of the shared collection. Each step
 * runs in its own scope, so every check reads state saved by the step before.
 */
using ExampleHost;
using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.SveaCheckout.Tests;

/// <summary>Install and uninstall the plug-in, through the host's container.</summary>
[Collection(HostCollection.Name)]
public class InstallTests
{
    /// <summary>
    /// Each key is looked up after uninstall, where a missing resource comes back as the key
    /// itself, and after install, where it comes back as text.
    /// </summary>
    private const string MerchantIdResource = "Admin.MelveVo.Plugin.Payments.SveaCheckout.MerchantId";
    private const string ServerErrorResource = "Plugins.MelveVo.SveaCheckout.Errors.ServerError";

    /// <summary>
    /// Shared with the other test classes, which need the plug-in installed when this test ends.
    /// </summary>
    private readonly HostFixture _fixture;

    public InstallTests(HostFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task Install_saves_settings_resources_and_activates_the_payment_method_and_uninstall_removes_them()
    {
        // the host installed the plug-in at start; uninstall it, as the admin would
        await _fixture.InScopeAsync(async services => await (await HostSetup.LoadPluginAsync(services)).UninstallAsync());

        await _fixture.InScopeAsync(async services =>
        {
            // After uninstall the keys' own names come back from the localization service, showing
            // the resources were deleted.
            Assert.False(await HostSetup.IsInstalledAsync(services));
            var localization = services.GetRequiredService<ILocalizationService>();
            Assert.Equal(MerchantIdResource, await localization.GetResourceAsync(MerchantIdResource));
            Assert.Equal(ServerErrorResource, await localization.GetResourceAsync(ServerErrorResource));
            Assert.DoesNotContain(PluginLog.SystemName, (await LoadPaymentSettingsAsync(services)).ActivePaymentMethodSystemNames);
            Assert.False(services.GetRequiredService<IPaymentPluginManager>().IsPluginActive(await HostSetup.LoadPluginAsync(services)));
        });

        // Installing again must restore everything the host set up at start.
        await _fixture.InScopeAsync(async services => await (await HostSetup.LoadPluginAsync(services)).InstallAsync());

        await _fixture.InScopeAsync(async services =>
        {
            var store = await services.GetRequiredService<IStoreContext>().GetCurrentStoreAsync();
            // Settings are loaded for the current store's id, the same way
            // LoadPaymentSettingsAsync loads the payment settings.
            var settings = await services.GetRequiredService<ISettingService>().LoadSettingAsync<SveaCheckoutSettings>(store.Id);
            Assert.True(await HostSetup.IsInstalledAsync(services));
            Assert.True(settings.UseSandbox);
            Assert.Equal("SE", settings.CountryCode);
            Assert.Equal("SEK", settings.Currency);
            // Install defaults to cart mode, with AuthorizeAndCapture, so orders are captured as
            // soon as they are placed.
            Assert.Equal(CreateOrderMode.AfterPayment, settings.CreateOrderMode);
            Assert.Equal(TransactMode.AuthorizeAndCapture, settings.TransactMode);
            Assert.True(settings.UseBillingCountry);
            Assert.True(settings.ShowCheckoutOnPaymentInfo);

            var localization = services.GetRequiredService<ILocalizationService>();
            Assert.Equal("Merchant ID", await localization.GetResourceAsync(MerchantIdResource));
            Assert.Equal("Svea Checkout could not be loaded: {0}", await localization.GetResourceAsync(ServerErrorResource));

            Assert.Contains(PluginLog.SystemName, (await LoadPaymentSettingsAsync(services)).ActivePaymentMethodSystemNames);
            var paymentMethod = await HostSetup.LoadPluginAsync(services);
            // The host resolves the system name to the plug-in's processor type, not to another
            // payment method.
            Assert.IsType<SveaCheckoutProcessor>(paymentMethod);
            Assert.True(services.GetRequiredService<IPaymentPluginManager>().IsPluginActive(paymentMethod));
        });
    }

    /// <summary>
    /// Reads the host's PaymentSettings for the current store, where the list of active payment
    /// method system names is kept.
    /// </summary>
    private static async Task<PaymentSettings> LoadPaymentSettingsAsync(IServiceProvider services)
    {
        var store = await services.GetRequiredService<IStoreContext>().GetCurrentStoreAsync();
        return await services.GetRequiredService<ISettingService>().LoadSettingAsync<PaymentSettings>(store.Id);
    }
}
