// Stand-in for nopCommerce: Nop.Services (service interfaces, payment request/result types, plug-in base).
using System.Linq.Expressions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Payments;
using Nop.Services.Plugins;

namespace Nop.Services
{
    public static class Extensions
    {
        /// <summary>The enum's values; with useLocalization their texts are the resources "Enums.{type}.{value}" (else the value's name).</summary>
        public static async Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true,
            int[] valuesToExclude = null, bool useLocalization = true) where TEnum : struct
        {
            var localizationService = useLocalization ? Nop.Core.Infrastructure.EngineContext.Current.Resolve<Nop.Services.Localization.ILocalizationService>() : null;
            var values = new List<object>();
            foreach (var value in Enum.GetValues(typeof(TEnum)).Cast<TEnum>()
                .Where(value => valuesToExclude == null || !valuesToExclude.Contains(Convert.ToInt32(value))))
            {
                var key = $"Enums.{typeof(TEnum)}.{value}";
                var name = localizationService is null ? key : await localizationService.GetResourceAsync(key);
                // When no resource text is found, or when useLocalization is false, this stub
                // shows the value's bare name. nopCommerce instead passes the name through
                // CommonHelper.ConvertEnum, which puts a space before each capital letter.
                values.Add(new { ID = Convert.ToInt32(value), Name = name == key ? value.ToString() : name });
            }

            object selectedValue = markCurrentAsSelected ? Convert.ToInt32(enumObj) : null;
            return new SelectList(values, "ID", "Name", selectedValue);
        }
    }
}

namespace Nop.Services.Attributes
{
    public partial interface IAttributeParser<TAttribute, TAttributeValue>
    {
    }
}

namespace Nop.Services.Catalog
{
    public partial interface IPriceFormatter
    {
        Task<string> FormatPriceAsync(decimal price, bool showCurrency, bool showTax);

        Task<string> FormatPriceAsync(decimal price, bool showCurrency, Currency targetCurrency);
    }

    public partial interface IProductService
    {
        Task<Product> GetProductByIdAsync(int productId);
    }
}

namespace Nop.Services.Cms
{
    public partial interface IWidgetPluginManager
    {
    }
}

namespace Nop.Services.Common
{
    public partial interface IGenericAttributeService
    {
        Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);

        Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
    }

    public partial interface IAddressService
    {
        Task<Address> GetAddressByIdAsync(int addressId);

        Task InsertAddressAsync(Address address);
    }
}

namespace Nop.Services.Configuration
{
    public partial interface ISettingService
    {
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();

        Task<ISettings> LoadSettingAsync(Type type, int storeId = 0);

        Task<Nop.Core.Domain.Configuration.Setting> GetSettingAsync(string key, int storeId = 0, bool loadSharedValueIfNotFound = false);

        Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false);

        Task<IList<Nop.Core.Domain.Configuration.Setting>> GetAllSettingsAsync();

        Task SetSettingAsync<T>(string key, T value, int storeId = 0, bool clearCache = true);

        Task DeleteSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();

        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();

        Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true)
            where T : ISettings, new();

        Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
            bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();

        Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0)
            where T : ISettings, new();

        Task DeleteSettingAsync<T>() where T : ISettings, new();

        Task ClearCacheAsync();
    }

    public static partial class NopSettingsDefaults
    {
        public static CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary.");
    }
}

namespace Nop.Services.Customers
{
    public partial interface ICustomerService
    {
        Task<Customer> GetCustomerByIdAsync(int customerId);

        Task<Customer> GetCustomerByGuidAsync(Guid customerGuid);

        Task<Address> GetCustomerBillingAddressAsync(Customer customer);

        Task<bool> IsGuestAsync(Customer customer, bool onlyActiveCustomerRoles = true);

        Task<Address> GetCustomerShippingAddressAsync(Customer customer);

        Task<Customer> InsertGuestCustomerAsync();
    }
}

namespace Nop.Services.Directory
{
    public partial interface ICurrencyService
    {
        Task<Currency> GetCurrencyByIdAsync(int currencyId);

        Task<Currency> GetCurrencyByCodeAsync(string currencyCode);

        Task<IList<Currency>> GetAllCurrenciesAsync(bool showHidden = false, int storeId = 0);

        Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency);

        Task<decimal> ConvertToPrimaryStoreCurrencyAsync(decimal amount, Currency sourceCurrency);

        Task<decimal> ConvertCurrencyAsync(decimal amount, Currency sourceCurrencyCode, Currency targetCurrencyCode);

        decimal ConvertCurrency(decimal amount, decimal exchangeRate);
    }

    public partial interface ICountryService
    {
        Task<Country> GetCountryByIdAsync(int countryId);

        Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode);

        Task<IList<Country>> GetAllCountriesAsync(int languageId = 0, bool showHidden = false);
    }
}

namespace Nop.Services.Discounts
{
    public partial interface IDiscountService
    {
    }
}

namespace Nop.Services.Events
{
    public partial interface IConsumer<T>
    {
        Task HandleEventAsync(T eventMessage);
    }
}

namespace Nop.Services.Helpers
{
    public partial interface IWebHelper
    {
        string GetCurrentIpAddress();

        string GetCurrentRequestProtocol();

        string GetStoreLocation(bool? useSsl = null);

        string GetThisPageUrl(bool includeQueryString, bool? useSsl = null, bool lowercaseUrl = false);

        bool IsCurrentConnectionSecured();

        bool IsLocalRequest(HttpRequest req);

        string GetUrlReferrer();
    }
}

namespace Nop.Services.Html
{
    public partial interface IHtmlFormatter
    {
    }
}

namespace Nop.Services.Localization
{
    public partial interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);

        Task<string> GetResourceAsync(string resourceKey, int languageId, bool logIfNotFound = true, string defaultValue = "", bool returnEmptyIfNotFound = false);

        Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector,
            int? languageId = null, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true) where TEntity : BaseEntity;

        Task<string> GetLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector,
            int languageId, int storeId, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true) where TSettings : ISettings, new();

        Task SaveLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector,
            int languageId, string value) where TSettings : ISettings, new();

        Task AddOrUpdateLocaleResourceAsync(Dictionary<string, string> resources, int? languageId = null);

        Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null);
    }

    public partial interface ILanguageService
    {
        Task<Language> GetLanguageByIdAsync(int languageId);

        Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0);
    }
}

namespace Nop.Services.Logging
{
    public partial interface ILogger
    {
        Task InsertLogAsync(LogLevel logLevel, string shortMessage, string fullMessage = "", Customer customer = null);

        Task InformationAsync(string message, Exception exception = null, Customer customer = null);

        Task WarningAsync(string message, Exception exception = null, Customer customer = null);

        Task ErrorAsync(string message, Exception exception = null, Customer customer = null);
    }
}

namespace Nop.Services.Media
{
    public partial interface IPictureService
    {
    }
}

namespace Nop.Services.Messages
{
    public partial interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);

        void WarningNotification(string message, bool encode = true);

        void ErrorNotification(string message, bool encode = true);
    }
}

namespace Nop.Services.Orders
{
    public partial interface IOrderService
    {
        Task<Order> GetOrderByIdAsync(int orderId);

        Task<Order> GetOrderByGuidAsync(Guid orderGuid);

        Task UpdateOrderAsync(Order order);

        Task<IList<OrderItem>> GetOrderItemsAsync(int orderId, bool? isNotReturnable = null, bool? isShipEnabled = null, int vendorId = 0);

        Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId, bool? displayToCustomer = null);

        Task InsertOrderNoteAsync(OrderNote orderNote);

        Task InsertOrderAsync(Order order);

        Task InsertOrderItemAsync(OrderItem orderItem);

        Task<IList<Order>> SearchOrdersAsync(int storeId = 0, int customerId = 0);
    }

    public partial interface IOrderProcessingService
    {
        Task<PlaceOrderResult> PlaceOrderAsync(ProcessPaymentRequest processPaymentRequest);

        bool CanMarkOrderAsAuthorized(Order order);

        Task MarkAsAuthorizedAsync(Order order);

        bool CanMarkOrderAsPaid(Order order);

        Task MarkOrderAsPaidAsync(Order order);

        bool CanRefundOffline(Order order);

        Task RefundOfflineAsync(Order order);

        bool CanPartiallyRefundOffline(Order order, decimal amountToRefund);

        Task PartiallyRefundOfflineAsync(Order order, decimal amountToRefund);

        bool CanVoidOffline(Order order);

        Task VoidOfflineAsync(Order order);

        Task SetProcessPaymentRequestAsync(ProcessPaymentRequest processPaymentRequest, bool useNewOrderGuid = false);

        Task<bool> ValidateMinOrderSubtotalAmountAsync(IList<ShoppingCartItem> cart);

        Task<bool> ValidateMinOrderTotalAmountAsync(IList<ShoppingCartItem> cart);

        Task<ProcessPaymentRequest> GetProcessPaymentRequestAsync();

        Task CheckOrderStatusAsync(Order order);

        bool CanCancelOrder(Order order);

        Task CancelOrderAsync(Order order, bool notifyCustomer);

        Task<bool> CanCaptureAsync(Order order);

        Task<IList<string>> CaptureAsync(Order order);

        Task<bool> CanRefundAsync(Order order);

        Task<IList<string>> RefundAsync(Order order);

        Task<bool> CanPartiallyRefundAsync(Order order, decimal amountToRefund);

        Task<IList<string>> PartiallyRefundAsync(Order order, decimal amountToRefund);

        Task<bool> CanVoidAsync(Order order);

        Task<IList<string>> VoidAsync(Order order);
    }

    public partial interface IShoppingCartService
    {
        Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null,
            int storeId = 0, int? productId = null, DateTime? createdFromUtc = null, DateTime? createdToUtc = null);

        Task<bool> ShoppingCartIsRecurringAsync(IList<ShoppingCartItem> shoppingCart);

        Task<IList<string>> GetShoppingCartWarningsAsync(IList<ShoppingCartItem> shoppingCart, string checkoutAttributesXml,
            bool validateCheckoutAttributes);

        Task<IList<string>> GetShoppingCartItemWarningsAsync(Customer customer, ShoppingCartType shoppingCartType, Product product,
            int storeId, string attributesXml, decimal customerEnteredPrice, DateTime? rentalStartDate = null, DateTime? rentalEndDate = null,
            int quantity = 1, bool addRequiredProducts = true, int shoppingCartItemId = 0);

        Task<(decimal unitPrice, decimal discountAmount, List<Discount> appliedDiscounts)> GetUnitPriceAsync(ShoppingCartItem shoppingCartItem,
            bool includeDiscounts);

        Task<(decimal subTotal, decimal discountAmount, List<Discount> appliedDiscounts, int? maximumDiscountQty)> GetSubTotalAsync(ShoppingCartItem shoppingCartItem,
            bool includeDiscounts);

        Task<IList<string>> AddToCartAsync(Customer customer, Product product, ShoppingCartType shoppingCartType, int storeId, string attributesXml = null,
            decimal customerEnteredPrice = decimal.Zero, DateTime? rentalStartDate = null, DateTime? rentalEndDate = null, int quantity = 1, bool addRequiredProducts = true);

        Task<IList<string>> UpdateShoppingCartItemAsync(Customer customer, int shoppingCartItemId, string attributesXml, decimal customerEnteredPrice,
            DateTime? rentalStartDate = null, DateTime? rentalEndDate = null, int quantity = 1, bool resetCheckoutData = true);

        Task DeleteShoppingCartItemAsync(ShoppingCartItem shoppingCartItem, bool resetCheckoutData = true, bool ensureOnlyActiveCheckoutAttributes = false);
    }

    public partial interface IOrderTotalCalculationService
    {
        Task<(decimal discountAmountInclTax, decimal discountAmountExclTax, List<Discount> appliedDiscounts, decimal subTotalWithoutDiscountInclTax,
            decimal subTotalWithoutDiscountExclTax, decimal subTotalWithDiscountInclTax, decimal subTotalWithDiscountExclTax, SortedDictionary<decimal, decimal> taxRates)>
            GetShoppingCartSubTotalsAsync(IList<ShoppingCartItem> cart);

        Task<(decimal? shippingTotalInclTax, decimal? shippingTotalExclTax, decimal taxRate, List<Discount> appliedDiscounts)>
            GetShoppingCartShippingTotalsAsync(IList<ShoppingCartItem> cart);

        Task<(decimal taxTotal, SortedDictionary<decimal, decimal> taxRates)> GetTaxTotalAsync(IList<ShoppingCartItem> cart, bool usePaymentMethodAdditionalFee = true);

        Task<(decimal? shoppingCartTotal, decimal discountAmount, List<Discount> appliedDiscounts, List<AppliedGiftCard> appliedGiftCards,
            int redeemedRewardPoints, decimal redeemedRewardPointsAmount)> GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart,
            bool? useRewardPoints = null, bool usePaymentMethodAdditionalFee = true);

        Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage);
    }

    public partial interface IGiftCardService
    {
        Task<IList<GiftCardUsageHistory>> GetGiftCardUsageHistoryAsync(Order order);
    }

    public partial interface IRewardPointService
    {
        Task<RewardPointsHistory> GetRewardPointsHistoryEntryByIdAsync(int rewardPointsHistoryEntryId);
    }

    public partial class AppliedGiftCard
    {
        public decimal AmountCanBeUsed { get; set; }
    }

    public partial class PlaceOrderResult
    {
        public IList<string> Errors { get; set; } = new List<string>();

        public bool Success => !Errors.Any();

        public void AddError(string error) => Errors.Add(error);

        public Order PlacedOrder { get; set; }
    }
}

namespace Nop.Services.Payments
{
    public enum PaymentMethodType
    {
        Unknown = 0,
        Standard = 10,
        Redirection = 15,
        Button = 20
    }

    public enum RecurringPaymentType
    {
        NotSupported = 0,
        Manual = 10,
        Automatic = 20
    }

    public partial interface IPaymentMethod : IPlugin
    {
        Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest);

        Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest);

        Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart);

        Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart);

        Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest);

        Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);

        Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest);

        Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest);

        Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest);

        Task<bool> CanRePostProcessPaymentAsync(Order order);

        Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form);

        Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form);

        Type GetPublicViewComponent();

        Task<string> GetPaymentMethodDescriptionAsync();

        bool SupportCapture { get; }

        bool SupportPartiallyRefund { get; }

        bool SupportRefund { get; }

        bool SupportVoid { get; }

        RecurringPaymentType RecurringPaymentType { get; }

        PaymentMethodType PaymentMethodType { get; }

        bool SkipPaymentInfo { get; }
    }

    public partial interface IPaymentPluginManager
    {
        Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0);

        bool IsPluginActive(IPaymentMethod paymentMethod);

        Task<bool> IsPluginActiveAsync(string systemName, Customer customer = null, int storeId = 0);

        Task<IList<IPaymentMethod>> LoadAllPluginsAsync(Customer customer = null, int storeId = 0);

        Task<IList<IPaymentMethod>> LoadActivePluginsAsync(Customer customer = null, int storeId = 0, int filterByCountryId = 0);
    }

    public partial interface IPaymentService
    {
        Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart, string paymentMethodSystemName);

        Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest);

        Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest);

        Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest);

        Task<bool> CanRePostProcessPaymentAsync(Order order);

        Task<bool> SupportCaptureAsync(string paymentMethodSystemName);

        Task<bool> SupportPartiallyRefundAsync(string paymentMethodSystemName);

        Task<bool> SupportRefundAsync(string paymentMethodSystemName);

        Task<bool> SupportVoidAsync(string paymentMethodSystemName);

        Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest);

        Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);

        Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest);
    }

    public partial class ProcessPaymentRequest
    {
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public Guid OrderGuid { get; set; }
        public DateTime? OrderGuidGeneratedOnUtc { get; set; }
        public decimal OrderTotal { get; set; }
        public string PaymentMethodSystemName { get; set; }
        public Order InitialOrder { get; set; }
        public CustomValues CustomValues { get; set; } = new();
    }

    public partial class ProcessPaymentResult
    {
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => !Errors.Any();
        public void AddError(string error) => Errors.Add(error);
        public string AuthorizationTransactionId { get; set; }
        public string AuthorizationTransactionCode { get; set; }
        public string AuthorizationTransactionResult { get; set; }
        public string CaptureTransactionId { get; set; }
        public string CaptureTransactionResult { get; set; }
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public partial class PostProcessPaymentRequest
    {
        public Order Order { get; set; }
    }

    public partial class CapturePaymentRequest
    {
        public Order Order { get; set; }
    }

    public partial class CapturePaymentResult
    {
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => !Errors.Any();
        public void AddError(string error) => Errors.Add(error);
        public string CaptureTransactionId { get; set; }
        public string CaptureTransactionResult { get; set; }
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public partial class RefundPaymentRequest
    {
        public Order Order { get; set; }
        public decimal AmountToRefund { get; set; }
        public bool IsPartialRefund { get; set; }
    }

    public partial class RefundPaymentResult
    {
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => !Errors.Any();
        public void AddError(string error) => Errors.Add(error);
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public partial class VoidPaymentRequest
    {
        public Order Order { get; set; }
    }

    public partial class VoidPaymentResult
    {
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => !Errors.Any();
        public void AddError(string error) => Errors.Add(error);
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public partial class CancelRecurringPaymentRequest
    {
        public Order Order { get; set; }
    }

    public partial class CancelRecurringPaymentResult
    {
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => !Errors.Any();
        public void AddError(string error) => Errors.Add(error);
    }
}

namespace Nop.Services.Plugins
{
    public partial class PluginDescriptor
    {
        public string SystemName { get; set; }
        public string FriendlyName { get; set; }
        public string Group { get; set; }
        public string Version { get; set; }

        /// <summary>The plug-in's class (the payment processor), set by the host when it registers the descriptor.</summary>
        public Type PluginType { get; set; }
    }

    public partial interface IPlugin
    {
        string GetConfigurationPageUrl();

        PluginDescriptor PluginDescriptor { get; set; }

        Task InstallAsync();

        Task UninstallAsync();

        Task UpdateAsync(string currentVersion, string targetVersion);
    }

    public abstract partial class BasePlugin : IPlugin
    {
        public virtual string GetConfigurationPageUrl() => null;

        public virtual PluginDescriptor PluginDescriptor { get; set; }

        public virtual Task InstallAsync() => Task.CompletedTask;

        public virtual Task UninstallAsync() => Task.CompletedTask;

        public virtual Task UpdateAsync(string currentVersion, string targetVersion) => Task.CompletedTask;
    }
}

namespace Nop.Services.ScheduleTasks
{
    public partial interface IScheduleTaskService
    {
    }
}

namespace Nop.Services.Security
{
    public static partial class StandardPermission
    {
        public static partial class Configuration
        {
            public const string MANAGE_PAYMENT_METHODS = "Configuration.ManagePaymentMethods";
        }
    }
}

namespace Nop.Services.Seo
{
    public partial interface IUrlRecordService
    {
    }
}

namespace Nop.Services.Shipping
{
    public partial interface IShippingService
    {
    }
}

namespace Nop.Services.Shipping.Pickup
{
    public partial interface IPickupPluginManager
    {
    }
}

namespace Nop.Services.Stores
{
    public partial interface IStoreMappingService
    {
        Task<bool> AuthorizeAsync<TEntity>(TEntity entity, int storeId = 0) where TEntity : BaseEntity;
    }
}

namespace Nop.Services.Tax
{
    public partial interface ITaxService
    {
        Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, decimal price, bool includingTax, Customer customer);

        Task<(decimal price, decimal taxRate)> GetPaymentMethodAdditionalFeeAsync(decimal price, bool includingTax, Customer customer);
    }
}

namespace Nop.Services.Themes
{
    public partial interface IThemeContext
    {
        Task<string> GetWorkingThemeNameAsync();
    }
}
