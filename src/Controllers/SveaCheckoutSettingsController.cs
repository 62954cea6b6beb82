/*
 * Serves the admin settings page for the Svea checkout payment method. The GET Configure action
 * loads SveaCheckoutSettings for the active store scope, fills the country and currency dropdowns
 * and the per-store override flags, and queues warnings about missing credentials, non-public
 * callback URLs and invalid currency or country. Posts to Configure are routed by the submitted
 * button name to the save, test-connection or clear-log action, and each of these ends by calling
 * the GET action so the page is rebuilt from the stored settings. The checkout secret never goes
 * back to the browser: a blank secret field means the stored secret is kept, both when saving and
 * when testing. Separate GET actions download the log file and renew the trial through
 * TestDataPlugin.
 */
namespace MelveVo.Plugin.Payments.SveaCheckout.Controllers
{
    using MelveVo.Plugin.Payments.SveaCheckout.Domain;
    using MelveVo.Plugin.Payments.SveaCheckout.Helpers;
    using MelveVo.Plugin.Payments.SveaCheckout.Models;
    using MelveVo.Plugin.Payments.SveaCheckout.Services;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Nop.Core;
    using Nop.Core.Caching;
    using Nop.Services;
    using Nop.Services.Configuration;
    using Nop.Services.Directory;
    using Nop.Services.Localization;
    using Nop.Services.Logging;
    using Nop.Services.Messages;
    using Nop.Services.Security;
    using Nop.Web.Areas.Admin.Controllers;
    using Nop.Web.Framework;
    using Nop.Web.Framework.Controllers;
    using Nop.Web.Framework.Mvc.Filters;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    public class SveaCheckoutSettingsController : BaseAdminController
    {
        private readonly ISveaCheckoutManager sveaCheckoutManager;
        private readonly ISveaApiClient apiClient;
        private readonly ICountryService countryService;
        private readonly ICurrencyService currencyService;
        private readonly ISettingService settingService;
        private readonly IStaticCacheManager staticCacheManager;
        private readonly ILanguageService languageService;
        private readonly ILocalizationService localizationService;
        private readonly INotificationService notificationService;
        private readonly IStoreContext storeContext;
        private readonly ILogger logger;
        /// <summary>
        /// Read once in the constructor from the injected settings, so a debug flag changed during
        /// this request is not seen by LogMessageAsync; the save log line further down also checks
        /// the posted flag for that reason.
        /// </summary>
        private bool debugInfo;

        /// <summary>
        /// Supplies licence status, store URL, trial end, error lists and trial renewal; its errors
        /// are turned into admin notifications.
        /// </summary>
        private readonly TestDataPlugin testDataPlugin;
        private readonly ZENDATRALogger _FNSLogger;

        /// <summary>
        /// The injected SveaCheckoutSettings instance is used only to read showDebugInfo; every
        /// action loads its own copy through settingService for the active store scope.
        /// </summary>
        public SveaCheckoutSettingsController(ISveaCheckoutManager sveaCheckoutManager, ISveaApiClient apiClient, ICountryService countryService, ICurrencyService currencyService, ISettingService settingService, IStaticCacheManager staticCacheManager, ILanguageService languageService, ILocalizationService localizationService, INotificationService notificationService, IStoreContext storeContext, ILogger logger, SveaCheckoutSettings sveaCheckoutSettings, TestDataPlugin testDataPlugin, ZENDATRALogger fnsLogger)
        {
            this.sveaCheckoutManager = sveaCheckoutManager;
            this.apiClient = apiClient;
            this.countryService = countryService;
            this.currencyService = currencyService;
            this.settingService = settingService;
            this.staticCacheManager = staticCacheManager;
            this.languageService = languageService;
            this.localizationService = localizationService;
            this.notificationService = notificationService;
            this.storeContext = storeContext;
            this.logger = logger;
            this.testDataPlugin = testDataPlugin;
            this.debugInfo = sveaCheckoutSettings.showDebugInfo;
            this._FNSLogger = fnsLogger;
        }

        /// <summary>
        /// Writes to _FNSLogger only when debugInfo was on when the controller was built; otherwise
        /// the message is dropped.
        /// </summary>
        private async Task LogMessageAsync(string message)
        {
            if (this.debugInfo)
                await _FNSLogger.LogMessageAsync(message);
        }

        /// <summary>
        /// Builds the view path under the plugin folder, e.g. "Configure" becomes
        /// "{PluginLog.Folder}/Views/Configure.cshtml".
        /// </summary>
        private string PluginPath(string fileName)
            => $"{PluginLog.Folder}/Views/{fileName}.cshtml";

        /// <summary>
        /// Shows nothing when the licence message is null or empty, so a licence with no problems
        /// adds no notification.
        /// </summary>
        private async Task ShowNotificationForLicenceErrorsAsync()
        {
            var message = await testDataPlugin.GetMessageAboutLicenceAsync();
            if (!string.IsNullOrEmpty(message))
                ErrorNotification(message);
        }

        /// <summary>
        /// These wrappers default persistForTheNextRequest to true, so notifications survive the
        /// redirect that GetLogFile and ExtendTrial can return.
        /// </summary>
        private void ErrorNotification(string message, bool persistForTheNextRequest = true)
            => notificationService.ErrorNotification(message, persistForTheNextRequest);

        private void WarningNotification(string message, bool persistForTheNextRequest = true)
            => notificationService.WarningNotification(message, persistForTheNextRequest);

        private void SuccessNotification(string message, bool persistForTheNextRequest = true)
            => notificationService.SuccessNotification(message, persistForTheNextRequest);

        /// <summary>
        /// Sends the admin back to the GET Configure action in the admin area.
        /// </summary>
        private IActionResult RedirectBackToConfigure()
            => RedirectToAction(nameof(Configure), "SveaCheckoutSettings", new { area = AreaNames.ADMIN });

        /// <summary>
        /// Accepts exactly three ASCII letters after trimming and upper-casing, e.g. " sek "
        /// becomes "SEK", while "SE1", "EURO" or null all give null.
        /// </summary>
        private static string NormalizeCurrency(string value)
        {
            string code = (value ?? "").Trim().ToUpperInvariant();

            // The A–Z check runs after ToUpperInvariant, so lower-case input passes but digits,
            // spaces inside the code and non-Latin letters are rejected.
            return code.Length == 3 && code.All(c => c >= 'A' && c <= 'Z') ? code : null;
        }

        /// <summary>
        /// Returns a code only when the helper yields a non-null code that is also in
        /// SupportedCountryCodes; anything else gives null, which callers treat as invalid.
        /// </summary>
        private static string NormalizeCountry(string value)
        {
            string code = SveaLocaleHelper.NormalizeCountry(value);

            return code != null && SveaCheckoutDefaults.SupportedCountryCodes.Contains(code) ? code : null;
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> Configure()
        {
            // Awaited before any resource string is read further down in this action.
            await InstallLocaleResources.UpdateAsync();

            // A scope of 0 means the shared settings; a positive value is a specific store and
            // turns on the override checkboxes filled below.
            var activeStoreScopeConfiguration = await storeContext.GetActiveStoreScopeConfigurationAsync();
            var sveaCheckoutSettings = await settingService.LoadSettingAsync<SveaCheckoutSettings>(activeStoreScopeConfiguration);
            var model = new ConfigurationModel
            {
                UseSandbox = sveaCheckoutSettings.UseSandbox,
                MerchantId = sveaCheckoutSettings.MerchantId,
                // The secret is never sent back to the browser; the field stays blank and an empty submit keeps the stored value.
                CheckoutSecret = "",
                CheckoutSecretMasked = string.IsNullOrWhiteSpace(sveaCheckoutSettings.CheckoutSecret) ? "" : SveaAuthHelper.MaskSecret(sveaCheckoutSettings.CheckoutSecret),
                CreateOrderModeId = (int)sveaCheckoutSettings.CreateOrderMode,
                ShowCheckoutOnPaymentInfo = sveaCheckoutSettings.ShowCheckoutOnPaymentInfo,
                TransactModeId = (int)sveaCheckoutSettings.TransactMode,
                Currency = sveaCheckoutSettings.Currency,
                RedirectionTip = sveaCheckoutSettings.RedirectionTip,
                AdditionalFee = sveaCheckoutSettings.AdditionalFee,
                AdditionalFeePercentage = sveaCheckoutSettings.AdditionalFeePercentage,
                showDebugInfo = sveaCheckoutSettings.showDebugInfo,
                SerialNumber = sveaCheckoutSettings.SerialNumber,
                TransactModeValues = await sveaCheckoutSettings.TransactMode.ToSelectListAsync(),
                CreateOrderModeValues = await sveaCheckoutSettings.CreateOrderMode.ToSelectListAsync(),
                ActiveStoreScopeConfiguration = activeStoreScopeConfiguration,
            };

            // Only the countries Svea supports are offered. A country missing from Nop's
            // own data is still listed, shown by its code alone.
            foreach (var countryCode in SveaCheckoutDefaults.SupportedCountryCodes)
            {
                // Looks the country up in the store's own data only to build a readable label; the
                // dropdown value is always the two-letter code.
                var country = await countryService.GetCountryByTwoLetterIsoCodeAsync(countryCode);

                string text = country != null
                    ? $"{await localizationService.GetLocalizedAsync(country, x => x.Name)} ({countryCode})"
                    : countryCode;

                model.CountryCodeValues.Add(new SelectListItem { Text = text, Value = countryCode });
            }

            // Keep a value saved before this list was fixed (e.g. a country Svea does not offer)
            // as an extra entry so the dropdown still reflects it.
            var savedCountry = SveaLocaleHelper.NormalizeCountry(sveaCheckoutSettings.CountryCode);
            // The saved country is normalized here without the supported-list filter, so a stored
            // code the helper accepts but Svea does not support is inserted at the top and still
            // selected; the warning near the end of this action flags it.
            if (savedCountry != null && model.CountryCodeValues.All(c => c.Value != savedCountry))
                model.CountryCodeValues.Insert(0, new SelectListItem { Text = savedCountry, Value = savedCountry });

            // Selected is set on every item so that exactly the saved code is marked, or none when
            // savedCountry is null.
            model.CountryCode = savedCountry;
            foreach (var countryCodeValue in model.CountryCodeValues)
                countryCodeValue.Selected = countryCodeValue.Value == savedCountry;

            // Hidden currencies are included. Codes that fail NormalizeCurrency are skipped, and
            // duplicates after normalization keep only the first, so "eur" and "EUR" yield one
            // entry labelled with the first currency's name.
            foreach (var currency in await currencyService.GetAllCurrenciesAsync(showHidden: true))
            {
                string code = NormalizeCurrency(currency.CurrencyCode);
                if (code != null && model.CurrencyValues.All(c => c.Value != code))
                    model.CurrencyValues.Add(new SelectListItem { Text = $"{code} ({currency.Name})", Value = code });
            }

            // Keep the saved currency as an extra entry so the dropdown still reflects it.
            string savedCurrency = NormalizeCurrency(sveaCheckoutSettings.Currency);
            // Same pattern as the country list: a valid saved code that no store currency produced
            // is inserted at index 0 so it can still be shown as selected.
            if (savedCurrency != null && model.CurrencyValues.All(c => c.Value != savedCurrency))
                model.CurrencyValues.Insert(0, new SelectListItem { Text = savedCurrency, Value = savedCurrency });

            foreach (var currencyValue in model.CurrencyValues)
                currencyValue.Selected = currencyValue.Value == savedCurrency;

            // Fills one locale entry per language with the redirection tip stored for that
            // language at store 0, whatever store scope is active.
            await AddLocalesAsync(languageService, model.Locales, async (locale, languageId) =>
            {
                locale.RedirectionTip = await localizationService.GetLocalizedSettingAsync(sveaCheckoutSettings, x => x.RedirectionTip, languageId, 0, false, false);
            });

            // The mode label is shown only once a merchant id is stored; with none, ApiMode stays
            // unset.
            if (!string.IsNullOrWhiteSpace(sveaCheckoutSettings.MerchantId))
            {
                model.ApiMode = await localizationService.GetResourceAsync(
                    sveaCheckoutSettings.UseSandbox ? "Plugins.MelveVo.Payments.SveaCheckout.TestMode" : "Plugins.MelveVo.Payments.SveaCheckout.ProductionMode");
            }

            model.LicenseStatus = await testDataPlugin.GetLicenseStatusAsync();
            model.StoreUrl = await testDataPlugin.GetStoreUrlAsync();
            model.TrialPeriodEnd = testDataPlugin.GetTrialPeriodEnd();

            // Override flags are only read for a specific store; at scope 0 there is nothing to
            // override, so they keep their defaults.
            if (activeStoreScopeConfiguration > 0)
            {
                model.UseSandbox_OverrideForStore = await settingService.SettingExistsAsync(sveaCheckoutSettings, x => x.UseSandbox, activeStoreScopeConfiguration);
                model.MerchantId_OverrideForStore = await settingService.SettingExistsAsync(sveaCheckoutSettings, x => x.MerchantId, activeStoreScopeConfiguration);
                model.CheckoutSecret_OverrideForStore = await settingService.SettingExistsAsync(sveaCheckoutSettings, x => x.CheckoutSecret, activeStoreScopeConfiguration);
                model.CreateOrderModeId_OverrideForStore = await settingService.SettingExistsAsync(sveaCheckoutSettings, x => x.CreateOrderMode, activeStoreScopeConfiguration);
                model.ShowCheckoutOnPaymentInfo_OverrideForStore = await settingService.SettingExistsAsync(sveaCheckoutSettings, x => x.ShowCheckoutOnPaymentInfo, activeStoreScopeConfiguration);
                model.TransactModeId_OverrideForStore = await settingService.SettingExistsAsync(sveaCheckoutSettings, x => x.TransactMode, activeStoreScopeConfiguration);
                model.CountryCode_OverrideForStore = await settingService.SettingExistsAsync(sveaCheckoutSettings, x => x.CountryCode, activeStoreScopeConfiguration);
                model.Currency_OverrideForStore = await settingService.SettingExistsAsync(sveaCheckoutSettings, x => x.Currency, activeStoreScopeConfiguration);
                model.RedirectionTip_OverrideForStore = await settingService.SettingExistsAsync(sveaCheckoutSettings, x => x.RedirectionTip, activeStoreScopeConfiguration);
                model.AdditionalFee_OverrideForStore = await settingService.SettingExistsAsync(sveaCheckoutSettings, x => x.AdditionalFee, activeStoreScopeConfiguration);
                model.AdditionalFeePercentage_OverrideForStore = await settingService.SettingExistsAsync(sveaCheckoutSettings, x => x.AdditionalFeePercentage, activeStoreScopeConfiguration);
            }

            // Any errors collected by TestDataPlugin are turned into separate error notifications,
            // one per message.
            if (testDataPlugin.HasErrors())
                foreach (var error in testDataPlugin.GetErrors())
                    ErrorNotification(error);

            await ShowNotificationForLicenceErrorsAsync();

            // Builds the push URL the store would hand out and warns when IsPublicUrl reports it
            // is not public.
            if (!sveaCheckoutManager.IsPublicUrl(sveaCheckoutManager.GetPushUrl(Guid.Empty)))
            {
                string message = await localizationService.GetResourceAsync("Plugins.MelveVo.Payments.SveaCheckout.NonPublicStore");
                WarningNotification(message);
            }

            // The cart push URL is checked only in AfterPayment mode; in other modes a non-public
            // cart URL gives no warning.
            if (sveaCheckoutSettings.CreateOrderMode == CreateOrderMode.AfterPayment
                && !sveaCheckoutManager.IsPublicUrl(sveaCheckoutManager.GetPushCartUrl(Guid.Empty, Guid.Empty)))
            {
                string message = await localizationService.GetResourceAsync("Plugins.MelveVo.Payments.SveaCheckout.NonPublicStoreAfterpayment");
                WarningNotification(message);
            }

            // Missing credentials only produce a warning; the page still renders so they can be
            // entered.
            if (!sveaCheckoutManager.HasCredentials(sveaCheckoutSettings))
            {
                string message = await localizationService.GetResourceAsync("Plugins.Payments.SveaCheckout.Warning");
                WarningNotification(message);
            }

            // The raw stored Currency string is put into the message, so the admin sees exactly
            // the value that was not accepted.
            if (await sveaCheckoutManager.GetSveaCurrencyAsync(sveaCheckoutSettings) is null)
            {
                string message = await localizationService.GetResourceAsync("Plugins.MelveVo.Payments.SveaCheckout.InvalidCurrency");
                
                WarningNotification(string.Format(message, sveaCheckoutSettings.Currency));
            }

            // Uses the supported-list check, so a saved but unsupported country triggers this
            // warning even though the dropdown still shows it.
            if (NormalizeCountry(sveaCheckoutSettings.CountryCode) is null)
            {
                string message = await localizationService.GetResourceAsync("Plugins.MelveVo.Payments.SveaCheckout.InvalidCountry");

                WarningNotification(message);
            }


            return View(PluginPath("Configure"), model);
        }

        /// <summary>
        /// Chosen only when the posted form carries the "save" button value; the test and clear-log
        /// buttons post to the same action name and are routed to their own methods.
        /// </summary>
        [HttpPost]
        [FormValueRequired("save")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> Configure(ConfigurationModel model)
        {
            // An invalid model saves nothing and re-renders the page through the GET action.
            if (!ModelState.IsValid)
                return await Configure();

            var activeStoreScopeConfiguration = await storeContext.GetActiveStoreScopeConfigurationAsync();
            // Settings are loaded for the scope before any field is changed, so a field that fails
            // validation below keeps its stored value when everything is written back.
            var sveaCheckoutSettings = await settingService.LoadSettingAsync<SveaCheckoutSettings>(activeStoreScopeConfiguration);

            sveaCheckoutSettings.UseSandbox = model.UseSandbox;

            string newMerchantId = (model.MerchantId ?? "").Trim();
            // An empty id passes and clears the stored merchant id; " 123 " is saved as "123",
            // while "abc" or "12-3" keeps the old id and raises only a warning.
            if (newMerchantId.Length > 0 && !newMerchantId.All(char.IsDigit))
            {
                // Svea merchant numbers are always numeric; anything with letters or
                // punctuation is the wrong field (url path, secret, etc). Keep the
                // old id and surface a clear warning rather than silently overwriting.
                string message = await localizationService.GetResourceAsync("Plugins.MelveVo.Payments.SveaCheckout.MerchantIdInvalid");
                WarningNotification(message);
            }
            else
            {
                sveaCheckoutSettings.MerchantId = newMerchantId;
            }

            // Left blank means "keep what is already stored", so the secret never has to leave the server.
            if (!string.IsNullOrWhiteSpace(model.CheckoutSecret))
                sveaCheckoutSettings.CheckoutSecret = SveaAuthHelper.NormalizeSecret(model.CheckoutSecret);

            // Guard the enum cast: a crafted post could otherwise store a value the checkout
            // plugin doesn't recognise, leaving the shop in an undefined mode.
            sveaCheckoutSettings.CreateOrderMode = Enum.IsDefined(typeof(CreateOrderMode), model.CreateOrderModeId)
                ? (CreateOrderMode)model.CreateOrderModeId
                : sveaCheckoutSettings.CreateOrderMode;
            // Unlike CreateOrderMode, the transact mode below is cast from the posted id without
            // an Enum.IsDefined check.
            sveaCheckoutSettings.ShowCheckoutOnPaymentInfo = model.ShowCheckoutOnPaymentInfo;

            // Captured before overwriting so the capture warning after saving fires only when the
            // mode changes into AuthorizeAndCapture, not on every save.
            var previousTransactMode = sveaCheckoutSettings.TransactMode;
            sveaCheckoutSettings.TransactMode = (TransactMode)model.TransactModeId;
            
            // An unsupported or blank country keeps the stored one and warns, but the rest of the
            // form is still saved.
            string selectedCountry = NormalizeCountry(model.CountryCode);
            if (selectedCountry != null)
                sveaCheckoutSettings.CountryCode = selectedCountry;
            else
            {
                string message = await localizationService.GetResourceAsync("Plugins.MelveVo.Payments.SveaCheckout.Country.Required");
                WarningNotification(message);
            }

            // Fall back to the stored or default code if a forged/blank post slipped past the dropdown.
            sveaCheckoutSettings.Currency = NormalizeCurrency(model.Currency) ?? sveaCheckoutSettings.Currency ?? SveaCheckoutDefaults.DefaultCurrency;
            sveaCheckoutSettings.RedirectionTip = (model.RedirectionTip ?? "").Trim();
            sveaCheckoutSettings.AdditionalFee = model.AdditionalFee;
            sveaCheckoutSettings.AdditionalFeePercentage = model.AdditionalFeePercentage;
            sveaCheckoutSettings.showDebugInfo = model.showDebugInfo;
            // Null or empty input is stored as ""; anything else is trimmed.
            sveaCheckoutSettings.SerialNumber = string.IsNullOrEmpty(model.SerialNumber) ? "" : model.SerialNumber.Trim();

            // These two use plain SaveSettingAsync with no store id, so they are written at the
            // shared level and no override checkbox applies to them.
            await settingService.SaveSettingAsync(sveaCheckoutSettings, x => x.showDebugInfo, clearCache: false);
            await settingService.SaveSettingAsync(sveaCheckoutSettings, x => x.SerialNumber, clearCache: false);

            // Each field is written for the active scope when its override box is ticked or the
            // scope is 0; otherwise the store-specific value is removed. clearCache is false here,
            // and one ClearCacheAsync call follows all the writes.
            await settingService.SaveSettingOverridablePerStoreAsync(sveaCheckoutSettings, x => x.UseSandbox, model.UseSandbox_OverrideForStore, activeStoreScopeConfiguration, clearCache: false);
            await settingService.SaveSettingOverridablePerStoreAsync(sveaCheckoutSettings, x => x.MerchantId, model.MerchantId_OverrideForStore, activeStoreScopeConfiguration, clearCache: false);
            await settingService.SaveSettingOverridablePerStoreAsync(sveaCheckoutSettings, x => x.CheckoutSecret, model.CheckoutSecret_OverrideForStore, activeStoreScopeConfiguration, clearCache: false);
            await settingService.SaveSettingOverridablePerStoreAsync(sveaCheckoutSettings, x => x.CreateOrderMode, model.CreateOrderModeId_OverrideForStore, activeStoreScopeConfiguration, clearCache: false);
            await settingService.SaveSettingOverridablePerStoreAsync(sveaCheckoutSettings, x => x.ShowCheckoutOnPaymentInfo, model.ShowCheckoutOnPaymentInfo_OverrideForStore, activeStoreScopeConfiguration, clearCache: false);
            await settingService.SaveSettingOverridablePerStoreAsync(sveaCheckoutSettings, x => x.TransactMode, model.TransactModeId_OverrideForStore, activeStoreScopeConfiguration, clearCache: false);
            await settingService.SaveSettingOverridablePerStoreAsync(sveaCheckoutSettings, x => x.CountryCode, model.CountryCode_OverrideForStore, activeStoreScopeConfiguration, clearCache: false);
            await settingService.SaveSettingOverridablePerStoreAsync(sveaCheckoutSettings, x => x.Currency, model.Currency_OverrideForStore, activeStoreScopeConfiguration, clearCache: false);
            await settingService.SaveSettingOverridablePerStoreAsync(sveaCheckoutSettings, x => x.RedirectionTip, model.RedirectionTip_OverrideForStore, activeStoreScopeConfiguration, clearCache: false);
            await settingService.SaveSettingOverridablePerStoreAsync(sveaCheckoutSettings, x => x.AdditionalFee, model.AdditionalFee_OverrideForStore, activeStoreScopeConfiguration, clearCache: false);
            await settingService.SaveSettingOverridablePerStoreAsync(sveaCheckoutSettings, x => x.AdditionalFeePercentage, model.AdditionalFeePercentage_OverrideForStore, activeStoreScopeConfiguration, clearCache: false);

            await settingService.ClearCacheAsync();

            // Makes sure a shared RedirectionTip entry exists before the per-language values are
            // saved against it below.
            if (!await settingService.SettingExistsAsync(sveaCheckoutSettings, x => x.RedirectionTip))
                await settingService.SaveSettingAsync(sveaCheckoutSettings, x => x.RedirectionTip, clearCache: true);

            // Also drops the cached dictionary of all settings so the next read sees the values
            // just written.
            await staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);

            // Saves one trimmed tip per language; a null tip is stored as an empty string.
            foreach (var localized in model.Locales)
                await localizationService.SaveLocalizedSettingAsync(sveaCheckoutSettings, x => x.RedirectionTip, localized.LanguageId, (localized.RedirectionTip ?? "").Trim());

            // Runs after all settings, including SerialNumber, have been written.
            await testDataPlugin.RefreshRegisterAsync();

            if (sveaCheckoutSettings.TransactMode == TransactMode.AuthorizeAndCapture && previousTransactMode != TransactMode.AuthorizeAndCapture)
            {
                string message = await localizationService.GetResourceAsync("Plugins.MelveVo.Payments.SveaCheckout.CaptureWarning");

                WarningNotification(message);
            }

            // Checks the posted flag as well as the cached one, so the save is logged on the same
            // request that turns debugging on. The secret is logged only in masked form.
            if (this.debugInfo || model.showDebugInfo)
                await _FNSLogger.LogMessageAsync($"Saved configuration for store {activeStoreScopeConfiguration} (UseSandbox: {sveaCheckoutSettings.UseSandbox}, MerchantId: {sveaCheckoutSettings.MerchantId}, CheckoutSecret: {SveaAuthHelper.MaskSecret(sveaCheckoutSettings.CheckoutSecret)}, CountryCode: {sveaCheckoutSettings.CountryCode}, Currency: {sveaCheckoutSettings.Currency}, CreateOrderMode: {sveaCheckoutSettings.CreateOrderMode}, ShowCheckoutOnPaymentInfo: {sveaCheckoutSettings.ShowCheckoutOnPaymentInfo}, RefundWhenOrderFails: {sveaCheckoutSettings.RefundWhenOrderFails}, TransactMode: {sveaCheckoutSettings.TransactMode}, UseBillingCountry: {sveaCheckoutSettings.UseBillingCountry}, AllowedCountryCodes: {sveaCheckoutSettings.AllowedCountryCodes})");

            string saveMessage = await localizationService.GetResourceAsync("Plugins.MelveVo.Payments.SveaCheckout.Saved");

            SuccessNotification(saveMessage);

            // Clearing ModelState makes the re-rendered form show the values just loaded from
            // storage rather than the posted ones.
            ModelState.Clear();

            return await Configure();
        }

        /// <summary>
        /// Reached from the same Configure form when the "testconnection" button is pressed;
        /// nothing is saved.
        /// </summary>
        [HttpPost, ActionName(nameof(Configure))]
        [FormValueRequired("testconnection")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> TestConnection(ConfigurationModel model)
        {
            // Stored values are loaded only to fill blanks, so a half-filled form can still be
            // tested.
            var currentSettings = await settingService.LoadSettingAsync<SveaCheckoutSettings>(await storeContext.GetActiveStoreScopeConfigurationAsync());

            // Build unsaved settings from whatever is on the form, so an admin can
            // verify credentials before committing them. A blank secret means "keep
            // the stored one", mirroring how Save treats it.
            var settings = new SveaCheckoutSettings
            {
                UseSandbox = model.UseSandbox,
                MerchantId = string.IsNullOrWhiteSpace(model.MerchantId) ? currentSettings.MerchantId : model.MerchantId.Trim(),
                CheckoutSecret = string.IsNullOrWhiteSpace(model.CheckoutSecret) ? currentSettings.CheckoutSecret : SveaAuthHelper.NormalizeSecret(model.CheckoutSecret),
            };

            string failed = await localizationService.GetResourceAsync("Plugins.MelveVo.Payments.SveaCheckout.ConnectionFailed");

            // Missing credentials short-circuit before any API call and show an error instead.
            if (!sveaCheckoutManager.HasCredentials(settings))
            {
                ErrorNotification(await localizationService.GetResourceAsync("Plugins.MelveVo.Payments.SveaCheckout.TestConnection.Missing"));
            }
            else
            {
                try
                {
                    string result = await apiClient.TestCredentialsAsync(settings);

                    string success = await localizationService.GetResourceAsync("Plugins.MelveVo.Payments.SveaCheckout.ConnectionSucceeded");

                    // The text returned by the credential check is inserted into the localized
                    // success message.
                    SuccessNotification(string.Format(success, result));

                    await LogMessageAsync($"Svea connection test succeeded (UseSandbox: {settings.UseSandbox}, MerchantId: {settings.MerchantId}, CheckoutSecret: {SveaAuthHelper.MaskSecret(settings.CheckoutSecret)}, Result: {result})");
                }
                catch (SveaException exc)
                {
                    await logger.WarningAsync($"Svea connection test failed (UseSandbox: {settings.UseSandbox}, MerchantId: {settings.MerchantId}): {exc.Message}", exc);

                    ErrorNotification(string.Format(failed, exc.Message));
                }
                catch (Exception exc)
                {
                    await logger.WarningAsync($"Svea connection test failed: {exc.Message}", exc);

                    ErrorNotification(string.Format(failed, exc.Message));
                }
            }

            // Removing only this key lets the view take the masked secret from the freshly built
            // model; the other posted fields stay in ModelState, so the form keeps the unsaved
            // entries.
            ModelState.Remove(nameof(ConfigurationModel.CheckoutSecretMasked));

            return await Configure();
        }

        /// <summary>
        /// Reached when the "clearlog" button is pressed; the posted model is not used apart from
        /// this routing.
        /// </summary>
        [HttpPost, ActionName(nameof(Configure))]
        [FormValueRequired("clearlog")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> ClearLogFile(ConfigurationModel model)
        {
            _FNSLogger.ClearLogFile();

            string message = await localizationService.GetResourceAsync("Plugins.MelveVo.Payments.SveaCheckout.LogFileCleared");

            SuccessNotification(message);

            // Same as in TestConnection: the masked secret comes from the fresh model and the
            // other posted values stay on the form.
            ModelState.Remove(nameof(ConfigurationModel.CheckoutSecretMasked));

            return await Configure();
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> GetLogFile()
        {
            // A null result means no content could be read and leads to the redirect below.
            var content = await _FNSLogger.ReadAllBytesAsync();

            if (content != null)
            {
                // Send the log back as a file download
                return File(content, MimeTypes.TextPlain, System.IO.Path.GetFileName(_FNSLogger.GetLogFilePath()));
            }

            // No log content could be read, so go back to the settings page.
            return RedirectBackToConfigure();
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> ExtendTrial()
        {
            // A failed renewal writes the plugin's debug text to the log only when debugInfo is
            // on, then shows any collected errors. If there are none, the admin sees no message.
            if (!await testDataPlugin.RenewTrialPeriodAsync())
            {
                await this.LogMessageAsync(testDataPlugin.GetDebug());

                if (testDataPlugin.HasErrors())
                    foreach (var message in testDataPlugin.GetErrors())
                        this.ErrorNotification(message);
            }
            else
                this.SuccessNotification("Trial period renewed successfully, thank you for testing this module. If we should set up a call with Svea or have any feedback, don't hesitate to let us know.");

            // Both outcomes redirect to the GET page, and the persisted notifications are shown
            // there.
            return RedirectBackToConfigure();
        }
    }
}
