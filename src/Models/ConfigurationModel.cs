using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.ModelBinding;
using System.ComponentModel.DataAnnotations;

namespace MelveVo.Plugin.Payments.SveaCheckout.Models
{
    /// <summary>
    /// Represents the model of the Svea Checkout payment plugin.
    /// </summary>
    public record ConfigurationModel : BaseNopModel, ILocalizedModel<ConfigurationModel.ConfigurationLocalizedModel>
    {
        #region Ctor

        /// <summary>
        /// Create a new instance of <see cref="ConfigurationModel"/>.
        /// </summary>
        public ConfigurationModel()
        {
            Locales = [];
            CountryCodeValues = [];
            CurrencyValues = [];
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the active store scope configuration.
        /// </summary>
        public int ActiveStoreScopeConfiguration { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to use the sandbox environment.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SveaCheckout.UseSandbox")]
        public bool UseSandbox { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the value is overridden at the store level.
        /// </summary>
        public bool UseSandbox_OverrideForStore { get; set; }

        /// <summary>
        /// Gets or sets the API mode.
        /// </summary>
        public string ApiMode { get; set; }

        /// <summary>
        /// Gets or sets the merchant ID.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SveaCheckout.MerchantId")]
        public string MerchantId { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the value is overridden at the store level.
        /// </summary>
        public bool MerchantId_OverrideForStore { get; set; }

        /// <summary>
        /// Gets or sets the checkout secret.
        /// </summary>
        [DataType(DataType.Password)]
        [NoTrim]
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SveaCheckout.CheckoutSecret")]
        public string CheckoutSecret { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the value is overridden at the store level.
        /// </summary>
        public bool CheckoutSecret_OverrideForStore { get; set; }

        /// <summary>
        /// Gets or sets the masked checkout secret.
        /// </summary>
        public string CheckoutSecretMasked { get; set; }

        /// <summary>
        /// Gets or sets the mode for creating the order.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SveaCheckout.CreateOrderMode")]
        public int CreateOrderModeId { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the value is overridden at the store level.
        /// </summary>
        public bool CreateOrderModeId_OverrideForStore { get; set; }

        /// <summary>
        /// Gets or sets the available create order modes.
        /// </summary>
        public SelectList CreateOrderModeValues { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to show the checkout on the payment info page.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SveaCheckout.ShowCheckoutOnPaymentInfo")]
        public bool ShowCheckoutOnPaymentInfo { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the value is overridden at the store level.
        /// </summary>
        public bool ShowCheckoutOnPaymentInfo_OverrideForStore { get; set; }

        /// <summary>
        /// Gets or sets the payment transaction mode.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SveaCheckout.TransactMode")]
        public int TransactModeId { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the value is overridden at the store level.
        /// </summary>
        public bool TransactModeId_OverrideForStore { get; set; }

        /// <summary>
        /// Gets or sets the available transaction modes.
        /// </summary>
        public SelectList TransactModeValues { get; set; }

        /// <summary>
        /// Gets or sets the country code.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SveaCheckout.CountryCode")]
        public string CountryCode { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the value is overridden at the store level.
        /// </summary>
        public bool CountryCode_OverrideForStore { get; set; }

        /// <summary>
        /// Gets or sets the available country codes.
        /// </summary>
        public IList<SelectListItem> CountryCodeValues { get; set; }

        /// <summary>
        /// Gets or sets the currency code.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SveaCheckout.Currency")]
        public string Currency { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the value is overridden at the store level.
        /// </summary>
        public bool Currency_OverrideForStore { get; set; }

        /// <summary>
        /// Gets or sets the available currency codes.
        /// </summary>
        public IList<SelectListItem> CurrencyValues { get; set; }

        /// <summary>
        /// Gets or sets the localized redirection tip shown to the customer.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SveaCheckout.RedirectionTip")]
        public string RedirectionTip { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the value is overridden at the store level.
        /// </summary>
        public bool RedirectionTip_OverrideForStore { get; set; }

        /// <summary>
        /// Gets or sets the additional fee.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SveaCheckout.AdditionalFee")]
        public decimal AdditionalFee { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the value is overridden at the store level.
        /// </summary>
        public bool AdditionalFee_OverrideForStore { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the additional fee is a percentage.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SveaCheckout.AdditionalFeePercentage")]
        public bool AdditionalFeePercentage { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the value is overridden at the store level.
        /// </summary>
        public bool AdditionalFeePercentage_OverrideForStore { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to show debug info.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SveaCheckout.showDebugInfo")]
        public bool showDebugInfo { get; set; }

        /// <summary>
        /// Gets or sets the store URL.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SveaCheckout.StoreUrl")]
        public string StoreUrl { get; set; }

        /// <summary>
        /// Gets or sets the serial number.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SveaCheckout.SerialNumber")]
        public string SerialNumber { get; set; }

        /// <summary>
        /// Gets or sets the license status.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SveaCheckout.LicenseStatus")]
        public LicenseStatus LicenseStatus { get; set; }

        /// <summary>
        /// Gets or sets the end date of the trial period.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SveaCheckout.TrialPeriodEnd")]
        public string TrialPeriodEnd { get; set; }

        /// <summary>
        /// Gets or sets the localized data.
        /// </summary>
        public IList<ConfigurationLocalizedModel> Locales { get; set; }

        #endregion

        #region Nested Class

        /// <summary>
        /// Represents the localized data.
        /// </summary>
        public class ConfigurationLocalizedModel : ILocalizedLocaleModel
        {
            /// <summary>
            /// Gets or sets the language ID.
            /// </summary>
            public int LanguageId { get; set; }

            /// <summary>
            /// Gets or sets the redirection tip.
            /// </summary>
            [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SveaCheckout.RedirectionTip")]
            public string RedirectionTip { get; set; }
        }

        #endregion
    }
}
