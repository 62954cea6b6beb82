/*
 * Tests the plug-in's admin side through the test host. Each test first calls
 * ShopDriver.ConfigureAsync, optionally with a change to the settings. It then either works on
 * services inside a scope from the fixture or posts the configuration form over HTTP. Finally it
 * checks the stored settings and the notifications that the returned page shows. PostAsync reads a
 * fresh page before every post to carry its anti-forgery token, and it fills the form with fixed
 * values so that a test naming only a few fields still sends the rest. Pages are HTML-decoded
 * before any text in them is compared.
 */
using System.Net;
using System.Text.RegularExpressions;
using ExampleHost;
using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.StandIn;

namespace MelveVo.Plugin.Payments.SveaCheckout.Tests;

/// <summary>The shop owner's admin work (update, configuration page, save, connection test, log file, trial, system warnings).</summary>
[Collection(HostCollection.Name)]
public class AdminTests
{
    private const string ConfigureUrl = "/Admin/SveaCheckoutSettings/Configure";
    /// <summary>
    /// Used twice in the configuration-page test: once among all the notifications, and once on a
    /// reloaded page where it must appear exactly once.
    /// </summary>
    private const string MissingCredentials = "Enter the Merchant ID and the Secret key to use Svea Checkout.";

    /// <summary>
    /// Injected by xUnit for the host collection; tests in one collection do not run in parallel,
    /// so each test here can change the host's settings without racing the others.
    /// </summary>
    private readonly HostFixture _fixture;

    public AdminTests(HostFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task Update_adds_the_missing_settings_and_locale_resources_and_keeps_the_rest()
    {
        const string resource = "Plugins.MelveVo.Payments.SveaCheckout.ConnectionSucceeded";
        await ShopDriver.ConfigureAsync(_fixture);
        await _fixture.InScopeAsync(async services =>
        {
            var settingService = services.GetRequiredService<ISettingService>();
            var settings = new SveaCheckoutSettings();
            // Three settings and one locale resource are removed so that the update below has
            // something to add back.
            await settingService.DeleteSettingAsync(settings, x => x.CreateOrderMode);
            await settingService.DeleteSettingAsync(settings, x => x.RefundWhenOrderFails);
            await settingService.DeleteSettingAsync(settings, x => x.ShowCheckoutOnPaymentInfo);
            await services.GetRequiredService<ILocalizationService>().DeleteLocaleResourcesAsync(resource);
        });

        // Runs the plug-in's update from 1.0.0 to 1.0.1 in its own scope, between the scope that
        // deletes and the scope that checks.
        await _fixture.InScopeAsync(async services => await (await HostSetup.LoadPluginAsync(services)).UpdateAsync("1.0.0", "1.0.1"));

        await _fixture.InScopeAsync(async services =>
        {
            var settingService = services.GetRequiredService<ISettingService>();
            var settings = await settingService.LoadSettingAsync<SveaCheckoutSettings>();
            Assert.True(await settingService.SettingExistsAsync(settings, x => x.CreateOrderMode));
            Assert.True(await settingService.SettingExistsAsync(settings, x => x.RefundWhenOrderFails));
            Assert.True(await settingService.SettingExistsAsync(settings, x => x.ShowCheckoutOnPaymentInfo));
            // The re-added CreateOrderMode is expected to be BeforePayment, and MerchantId is
            // expected to keep the value from ConfigureAsync, so the update adds only what is
            // missing.
            Assert.Equal(CreateOrderMode.BeforePayment, settings.CreateOrderMode);
            Assert.False(settings.ShowCheckoutOnPaymentInfo);
            Assert.Equal(ShopDriver.MerchantId, settings.MerchantId);
            Assert.Equal("The connection test succeeded: {0}", await services.GetRequiredService<ILocalizationService>().GetResourceAsync(resource));
        });
        // Configures again so the tests that follow do not depend on what the update wrote.
        await ShopDriver.ConfigureAsync(_fixture);
    }

    [Fact]
    public async Task Configuration_page_opens_from_the_payment_methods_link_with_settings_choices_licence_and_warnings_once()
    {
        // Blank credentials, the unsupported country US and the unknown currency XYZ each lead to
        // one of the warnings checked below. With the given serial number, the trial is still
        // expected to show as expired.
        await ShopDriver.ConfigureAsync(_fixture, change: settings =>
        {
            settings.MerchantId = "";
            settings.CheckoutSecret = "";
            settings.CountryCode = "US";
            settings.Currency = "XYZ";
            settings.SerialNumber = "ABCD-1234";
        });
        var client = _fixture.CreateClient();
        var methods = await client.GetStringAsync("/Admin/Payment/Methods");
        // Regex.Match takes the first configure link on the page, and the assertion requires that
        // link to lead to this plug-in's configuration page.
        var link = Regex.Match(methods, "<a class=\"configure\" href=\"([^\"]+)\"").Groups[1].Value;
        Assert.EndsWith(ConfigureUrl, link);

        // Decoded so that texts such as "krona" and apostrophes compare as plain characters.
        var page = WebUtility.HtmlDecode(await client.GetStringAsync(link));

        foreach (var country in SveaCheckoutDefaults.SupportedCountryCodes)
            Assert.Contains($"value=\"{country}\"", page);
        // US and XYZ are still shown as selected options although they are unsupported, so the
        // page keeps the stored values visible.
        Assert.Contains("<option selected=\"selected\" value=\"US\">US</option>", page);
        Assert.Contains("<option value=\"SEK\">SEK (Swedish krona)</option>", page);
        Assert.Contains("<option selected=\"selected\" value=\"XYZ\">XYZ</option>", page);
        // the labels are the locale resources' texts (the model's display names)
        Assert.Contains("<label for=\"MerchantId\">Merchant ID</label>", page);
        Assert.Contains("<label for=\"CheckoutSecret\">Secret key</label>", page);
        Assert.Contains("<td>TrialExpired</td>", page);
        // The store address is the host's URL with exactly one trailing slash.
        Assert.Contains($"<td>{_fixture.HostUrl.TrimEnd('/')}/</td>", page);
        var notifications = Notifications(page);
        Assert.Contains(("error", "The trial period of the plug-in is over, and the serial number is not accepted."), notifications);
        Assert.Contains(("warning", "The store address is not public: Svea cannot reach the push and validation addresses."), notifications);
        Assert.Contains(("warning", MissingCredentials), notifications);
        Assert.Contains(("warning", "Svea Checkout does not support the currency XYZ."), notifications);
        Assert.Contains(("warning", "Choose a country that Svea Checkout supports."), notifications);

        // shown on this page and not carried to the next one
        Assert.Single(Notifications(await GetPageAsync(client, ConfigureUrl)), notification => notification.Text == MissingCredentials);
    }

    [Fact]
    public async Task Save_refuses_a_merchant_id_with_letters_keeps_a_blank_secret_and_normalises_country_and_currency()
    {
        // Starts from Authorize so that the save, which PostAsync sends with TransactModeId
        // AuthorizeAndCapture, changes the mode and raises the capture warning.
        await ShopDriver.ConfigureAsync(_fixture, change: settings => settings.TransactMode = TransactMode.Authorize);

        // 12ab34 contains letters, so the stored merchant id is expected to stay. The form carries
        // no CheckoutSecret field, and the stored secret is expected to stay as well. " no" and
        // "nok" are expected to be trimmed and upper-cased to NO and NOK.
        var page = await PostAsync(_fixture.CreateClient(), "save", ("MerchantId", "12ab34"), ("CountryCode", " no"), ("Currency", "nok"));

        var notifications = Notifications(page);
        Assert.Contains(("warning", "The Merchant ID must contain digits only. The stored one was kept."), notifications);
        Assert.Contains(("warning", "Payments are now captured as soon as they are authorized."), notifications);
        Assert.Contains(("success", "The settings are saved."), notifications);
        var stored = await LoadSettingsAsync();
        Assert.Equal(ShopDriver.MerchantId, stored.MerchantId);
        Assert.Equal(ShopDriver.Secret, stored.CheckoutSecret);
        Assert.Equal("NO", stored.CountryCode);
        Assert.Equal("NOK", stored.Currency);
        Assert.Equal(TransactMode.AuthorizeAndCapture, stored.TransactMode);
    }

    [Fact]
    public async Task Save_refuses_an_unsupported_country_and_a_malformed_currency_and_keeps_the_stored_ones()
    {
        await ShopDriver.ConfigureAsync(_fixture);

        // The padded " 555 " is expected to be stored as 555. US and 1X are refused and the stored
        // SE and SEK stay, but only the warning for the country is asserted.
        var page = await PostAsync(_fixture.CreateClient(), "save", ("MerchantId", " 555 "), ("CountryCode", "US"), ("Currency", "1X"));

        Assert.Contains(("warning", "Choose a country that Svea Checkout supports. The stored one was kept."), Notifications(page));
        var stored = await LoadSettingsAsync();
        Assert.Equal("555", stored.MerchantId);
        Assert.Equal("SE", stored.CountryCode);
        Assert.Equal("SEK", stored.Currency);
    }

    [Fact]
    public async Task Save_stores_a_per_store_override_and_removes_it_when_unchecked()
    {
        await ShopDriver.ConfigureAsync(_fixture);
        // Every change to the host's in-memory lists is made under memory.Sync.
        var memory = _fixture.Host.Services.GetRequiredService<MemoryStore>();
        Store store = null;
        Customer admin = null;
        // The second store exists only for this test; the finally block removes it again.
        var secondStore = new Store { Id = memory.NextId(), Name = "Second store", Url = "http://second.example/", DisplayOrder = 99 };
        lock (memory.Sync)
            memory.Stores.Add(secondStore);
        try
        {
            await _fixture.InScopeAsync(async services =>
            {
                store = await services.GetRequiredService<IStoreContext>().GetCurrentStoreAsync();
                admin = await services.GetRequiredService<IWorkContext>().GetCurrentCustomerAsync();
                // Sets the admin's configuration scope to the current store. The save then writes
                // per-store values under that store id, while the values under store id 0 stay the
                // shared ones.
                await services.GetRequiredService<IGenericAttributeService>().SaveAttributeAsync(admin, NopCustomerDefaults.AdminAreaStoreScopeConfigurationAttribute, store.Id);
            });
            var client = _fixture.CreateClient();

            // With the override box checked, 555 is stored for this store only. Currency was not
            // checked, so it gets no per-store entry, and GetStoredAsync gives null for it.
            var page = await PostAsync(client, "save", ("MerchantId", "555"), ("MerchantId_OverrideForStore", "true"));

            Assert.Matches("<input type=\"checkbox\" checked=\"checked\"[^>]*id=\"MerchantId_OverrideForStore\"", page);
            Assert.Equal("555", await GetStoredAsync("SveaCheckoutSettings.MerchantId", store.Id));
            Assert.Equal(ShopDriver.MerchantId, await GetStoredAsync("SveaCheckoutSettings.MerchantId", 0));
            Assert.Null(await GetStoredAsync("SveaCheckoutSettings.Currency", store.Id));

            // Posting without MerchantId_OverrideForStore is expected to delete the per-store
            // MerchantId. The shared value is still the ShopDriver one, not 777.
            await PostAsync(client, "save", ("MerchantId", "777"));

            Assert.Null(await GetStoredAsync("SveaCheckoutSettings.MerchantId", store.Id));
            Assert.Equal(ShopDriver.MerchantId, await GetStoredAsync("SveaCheckoutSettings.MerchantId", 0));
        }
        finally
        {
            // Runs even after a failed assertion, so the other tests see one store and no store
            // scope. While store or admin is still null, the null id matches no entry and nothing
            // is removed.
            lock (memory.Sync)
            {
                memory.Stores.Remove(secondStore);
                memory.Settings.RemoveAll(setting => setting.StoreId == store?.Id && setting.Name.StartsWith("SveaCheckoutSettings.", StringComparison.OrdinalIgnoreCase));
                memory.GenericAttributes.RemoveAll(attribute => attribute.EntityId == admin?.Id && attribute.Key == NopCustomerDefaults.AdminAreaStoreScopeConfigurationAttribute);
            }
        }
    }

    [Theory]
    [InlineData(ShopDriver.Secret, "", "success", "The connection test succeeded: Test request was handled: HTTP 404 at cic2.test.svea.cloud")]
    [InlineData(ShopDriver.Secret, "wrongSecret", "error", "The connection test failed: Authentication failed: ")]
    [InlineData("", "", "error", "Enter the Merchant ID and the Secret key before testing the connection.")]
    public async Task Test_connection_succeeds_with_the_right_credentials_and_fails_with_a_wrong_or_missing_secret(string storedSecret, string formSecret, string type, string expected)
    {
        // An empty MerchantId and an empty secret in the form are expected to fall back to the
        // stored values. Row one succeeds with the stored secret. Row two fails because the form's
        // wrongSecret is used instead. Row three has nothing to fall back to.
        await ShopDriver.ConfigureAsync(_fixture, change: settings => settings.CheckoutSecret = storedSecret);

        var page = await PostAsync(_fixture.CreateClient(), "testconnection", ("MerchantId", ""), ("CheckoutSecret", formSecret));

        // StartsWith lets the failure text go on after "Authentication failed: " with whatever
        // detail the provider returned.
        Assert.Contains(Notifications(page), notification => notification.Type == type && notification.Text.StartsWith(expected));
    }

    [Fact]
    public async Task Log_file_gets_the_actions_with_debug_info_on_is_downloaded_and_cleared()
    {
        const string line = "Svea connection test succeeded";
        // With showDebugInfo on, the connection test is expected to write the line to the
        // plug-in's log file.
        await ShopDriver.ConfigureAsync(_fixture, change: settings => settings.showDebugInfo = true);
        var client = _fixture.CreateClient();
        // Clearing first ensures that the line found later comes from this test.
        Assert.Contains(("success", "The log file is cleared."), Notifications(await PostAsync(client, "clearlog")));

        await PostAsync(client, "testconnection", ("MerchantId", ""));

        var download = await client.GetAsync("/Admin/SveaCheckoutSettings/GetLogFile");
        // The download is expected to be named after the plug-in's system name plus .log.
        Assert.Equal(PluginLog.SystemName + ".log", download.Content.Headers.ContentDisposition?.FileName);
        Assert.Contains(line, await download.Content.ReadAsStringAsync());
        await PostAsync(client, "clearlog");
        Assert.DoesNotContain(line, await client.GetStringAsync("/Admin/SveaCheckoutSettings/GetLogFile"));

        // with debug info off the action writes nothing
        await ShopDriver.ConfigureAsync(_fixture);
        // ConfigureAsync without a change is expected to turn debug info off. Since the log was
        // cleared just before, the line must not appear again.
        await PostAsync(client, "testconnection", ("MerchantId", ""));
        Assert.DoesNotContain(line, await client.GetStringAsync("/Admin/SveaCheckoutSettings/GetLogFile"));
    }

    [Fact]
    public async Task Extend_trial_is_refused_by_the_licence_stand_in_and_shows_its_errors()
    {
        await ShopDriver.ConfigureAsync(_fixture);

        // ExtendTrial is opened with a GET. Its page is expected to show the licence error, an
        // empty trial end date and the TrialExpired state.
        var page = await GetPageAsync(_fixture.CreateClient(), "/Admin/SveaCheckoutSettings/ExtendTrial");

        Assert.Contains(Notifications(page), notification => notification.Type == "error" && notification.Text.Contains("cannot be checked or renewed"));
        Assert.DoesNotContain("Trial period renewed", page);
        // \s* allows line breaks and spaces between the two table cells.
        Assert.Matches(@"<td>Trial period ends</td>\s*<td></td>", page);
        Assert.Contains("<td>TrialExpired</td>", page);
    }

    [Fact]
    public async Task System_warnings_list_the_licence_message_under_the_plugins_system_name()
    {
        await ShopDriver.ConfigureAsync(_fixture);

        var page = await _fixture.CreateClient().GetStringAsync("/Admin/Common/Warnings");

        Assert.Contains($"CopyrightRemovalKey: {PluginLog.SystemName} > The trial period of the plug-in is over.", page);
    }

    private Task<SveaCheckoutSettings> LoadSettingsAsync() =>
        _fixture.InScopeAsync(services => services.GetRequiredService<ISettingService>().LoadSettingAsync<SveaCheckoutSettings>());

    /// <summary>
    /// Reads the raw value for one key and store id. It is null when no setting exists under that
    /// store id, which the per-store test uses to see that an override is absent or was removed.
    /// </summary>
    private async Task<string> GetStoredAsync(string key, int storeId) =>
        (await _fixture.InScopeAsync(services => services.GetRequiredService<ISettingService>().GetSettingAsync(key, storeId)))?.Value;

    private static async Task<string> GetPageAsync(HttpClient client, string url) => WebUtility.HtmlDecode(await client.GetStringAsync(url));

    /// <summary>Opens the configuration page and submits its form with the button, the page's values for a save and the given fields.</summary>
    private static async Task<string> PostAsync(HttpClient client, string button, params (string Name, string Value)[] fields)
    {
        // The page is read first for its anti-forgery token, which the post must carry.
        var page = await client.GetStringAsync(ConfigureUrl);
        var form = new Dictionary<string, string>
        {
            ["__RequestVerificationToken"] = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value,
            [button] = button,
            ["UseSandbox"] = "true",
            ["CreateOrderModeId"] = ((int)CreateOrderMode.AfterPayment).ToString(),
            ["TransactModeId"] = ((int)TransactMode.AuthorizeAndCapture).ToString(),
            ["CountryCode"] = "SE",
            ["Currency"] = "SEK",
            ["AdditionalFee"] = "0",
        };
        // Given fields replace the defaults by name. Fields outside the defaults, such as
        // MerchantId or CheckoutSecret, are sent only when a test names them.
        foreach (var (name, value) in fields)
            form[name] = value;

        var response = await client.PostAsync(ConfigureUrl, new FormUrlEncodedContent(form));
        // A non-success status throws, so an error answer fails the test before any notification
        // is read.
        response.EnsureSuccessStatusCode();
        return WebUtility.HtmlDecode(await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Each match yields the class after "notification" as Type and the inner text as Text. Because
    /// .*? stops at the first &lt;/p&gt; and Singleline is not set, a notification whose text spans
    /// lines is not found.
    /// </summary>
    private static List<(string Type, string Text)> Notifications(string page) =>
        Regex.Matches(page, "<p class=\"notification (\\w+)\">(.*?)</p>").Select(match => (match.Groups[1].Value, match.Groups[2].Value)).ToList();
}
