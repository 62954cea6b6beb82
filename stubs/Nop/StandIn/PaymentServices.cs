// Stand-in for nopCommerce: the payment service and the payment plug-in manager (payment methods from the host's container).
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using Nop.Services.Payments;
using Nop.Services.Plugins;

namespace Nop.StandIn
{
    /// <summary>
    /// Loads the IPaymentMethod services registered in the container and gives each the registered PluginDescriptor whose
    /// PluginType is its class. A method is active when its system name is in PaymentSettings.ActivePaymentMethodSystemNames.
    /// </summary>
    public class PaymentPluginManager : IPaymentPluginManager
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ISettingService _settingService;
        private readonly PaymentSettings _paymentSettings;

        public PaymentPluginManager(IServiceProvider serviceProvider, ISettingService settingService, PaymentSettings paymentSettings)
        {
            _serviceProvider = serviceProvider;
            _settingService = settingService;
            _paymentSettings = paymentSettings;
        }

        /// <summary>
        /// customer and storeId are ignored, so every registered payment method that has a
        /// descriptor is returned. nopCommerce leaves out plug-ins limited to other customer roles
        /// or other stores.
        /// </summary>
        public Task<IList<IPaymentMethod>> LoadAllPluginsAsync(Customer customer = null, int storeId = 0)
        {
            var descriptors = _serviceProvider.GetServices<PluginDescriptor>().ToList();
            var paymentMethods = _serviceProvider.GetServices<IPaymentMethod>().ToList();
            foreach (var paymentMethod in paymentMethods)
                paymentMethod.PluginDescriptor = descriptors.FirstOrDefault(descriptor => descriptor.PluginType == paymentMethod.GetType()) ?? paymentMethod.PluginDescriptor;

            return Task.FromResult<IList<IPaymentMethod>>(paymentMethods.Where(paymentMethod => paymentMethod.PluginDescriptor is not null).ToList());
        }

        public async Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0) =>
            string.IsNullOrEmpty(systemName) ? null : (await LoadAllPluginsAsync(customer, storeId))
                .FirstOrDefault(paymentMethod => paymentMethod.PluginDescriptor.SystemName.Equals(systemName, StringComparison.InvariantCultureIgnoreCase));

        private static bool IsActive(IPaymentMethod paymentMethod, PaymentSettings paymentSettings) =>
            paymentMethod?.PluginDescriptor is not null && paymentSettings.ActivePaymentMethodSystemNames
                .Contains(paymentMethod.PluginDescriptor.SystemName, StringComparer.InvariantCultureIgnoreCase);

        public bool IsPluginActive(IPaymentMethod paymentMethod) => IsActive(paymentMethod, _paymentSettings);

        private async Task<PaymentSettings> GetPaymentSettingsAsync(int storeId) =>
            storeId == 0 ? _paymentSettings : await _settingService.LoadSettingAsync<PaymentSettings>(storeId);

        public async Task<bool> IsPluginActiveAsync(string systemName, Customer customer = null, int storeId = 0) =>
            IsActive(await LoadPluginBySystemNameAsync(systemName, customer, storeId), await GetPaymentSettingsAsync(storeId));

        /// <summary>
        /// filterByCountryId is ignored here. nopCommerce also drops methods that are restricted
        /// for the given country.
        /// </summary>
        public async Task<IList<IPaymentMethod>> LoadActivePluginsAsync(Customer customer = null, int storeId = 0, int filterByCountryId = 0)
        {
            var paymentSettings = await GetPaymentSettingsAsync(storeId);
            return (await LoadAllPluginsAsync(customer, storeId)).Where(paymentMethod => IsActive(paymentMethod, paymentSettings)).ToList();
        }
    }

    public class PaymentService : IPaymentService
    {
        private readonly IPaymentPluginManager _paymentPluginManager;
        private readonly PaymentSettings _paymentSettings;

        public PaymentService(IPaymentPluginManager paymentPluginManager, PaymentSettings paymentSettings)
        {
            _paymentPluginManager = paymentPluginManager;
            _paymentSettings = paymentSettings;
        }

        private async Task<IPaymentMethod> LoadPaymentMethodAsync(string systemName) =>
            await _paymentPluginManager.LoadPluginBySystemNameAsync(systemName) ?? throw new NopException("Payment method couldn't be loaded");

        public async Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest)
        {
            //nothing to pay
            if (processPaymentRequest.OrderTotal == decimal.Zero)
                return new ProcessPaymentResult { NewPaymentStatus = PaymentStatus.Paid };

            return await (await LoadPaymentMethodAsync(processPaymentRequest.PaymentMethodSystemName)).ProcessPaymentAsync(processPaymentRequest);
        }

        public async Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest)
        {
            if (processPaymentRequest.OrderTotal == decimal.Zero)
                return new ProcessPaymentResult { NewPaymentStatus = PaymentStatus.Paid };

            return await (await LoadPaymentMethodAsync(processPaymentRequest.PaymentMethodSystemName)).ProcessRecurringPaymentAsync(processPaymentRequest);
        }

        public async Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest)
        {
            //already paid or nothing to pay
            if (postProcessPaymentRequest.Order.PaymentStatus == PaymentStatus.Paid)
                return;

            await (await LoadPaymentMethodAsync(postProcessPaymentRequest.Order.PaymentMethodSystemName)).PostProcessPaymentAsync(postProcessPaymentRequest);
        }

        public async Task<bool> CanRePostProcessPaymentAsync(Order order)
        {
            ArgumentNullException.ThrowIfNull(order);

            if (!_paymentSettings.AllowRePostingPayments)
                return false;

            var paymentMethod = await _paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);
            if (paymentMethod is null || paymentMethod.PaymentMethodType != PaymentMethodType.Redirection)
                return false;

            if (order.Deleted || order.OrderStatus == OrderStatus.Cancelled || order.PaymentStatus != PaymentStatus.Pending)
                return false;

            return await paymentMethod.CanRePostProcessPaymentAsync(order);
        }

        /// <summary>
        /// The fee is always rounded to two decimal places here. nopCommerce rounds it only when
        /// the shopping cart setting RoundPricesDuringCalculation is on.
        /// </summary>
        public async Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart, string paymentMethodSystemName)
        {
            var paymentMethod = await _paymentPluginManager.LoadPluginBySystemNameAsync(paymentMethodSystemName);
            if (paymentMethod is null)
                return decimal.Zero;

            return Math.Round(Math.Max(decimal.Zero, await paymentMethod.GetAdditionalHandlingFeeAsync(cart)), 2);
        }

        public async Task<bool> SupportCaptureAsync(string paymentMethodSystemName) =>
            (await _paymentPluginManager.LoadPluginBySystemNameAsync(paymentMethodSystemName))?.SupportCapture ?? false;

        public async Task<bool> SupportPartiallyRefundAsync(string paymentMethodSystemName) =>
            (await _paymentPluginManager.LoadPluginBySystemNameAsync(paymentMethodSystemName))?.SupportPartiallyRefund ?? false;

        public async Task<bool> SupportRefundAsync(string paymentMethodSystemName) =>
            (await _paymentPluginManager.LoadPluginBySystemNameAsync(paymentMethodSystemName))?.SupportRefund ?? false;

        public async Task<bool> SupportVoidAsync(string paymentMethodSystemName) =>
            (await _paymentPluginManager.LoadPluginBySystemNameAsync(paymentMethodSystemName))?.SupportVoid ?? false;

        public async Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest) =>
            await (await LoadPaymentMethodAsync(capturePaymentRequest.Order.PaymentMethodSystemName)).CaptureAsync(capturePaymentRequest);

        public async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest) =>
            await (await LoadPaymentMethodAsync(refundPaymentRequest.Order.PaymentMethodSystemName)).RefundAsync(refundPaymentRequest);

        public async Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest) =>
            await (await LoadPaymentMethodAsync(voidPaymentRequest.Order.PaymentMethodSystemName)).VoidAsync(voidPaymentRequest);
    }
}
