/*
 * Serves the customer's return from the provider and the provider's validation request before
 * payment. Confirmation resolves the customer, then either creates the shop order when none exists
 * yet or processes the existing one. Validation answers whether a given provider attempt may still
 * be paid for a shop order.
 */
using MelveVo.Plugin.Payments.SveaCheckout.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Web.Controllers;
using Nop.Web.Framework.Controllers;
namespace MelveVo.Plugin.Payments.SveaCheckout.Controllers
{
    /// <summary>
    /// Svea Checkout confirmation and validation endpoints.
    /// </summary>
    public partial class SveaCheckoutController : BasePaymentController
    {
        #region Public methods
        /// <summary>
        /// Throws when the plugin is inactive, unlike Validation, which answers with a declining
        /// result.
        /// </summary>
        public async Task<IActionResult> Confirmation(Guid customerGuid, Guid orderGuid)
        {
            //check whether the plugin is configured
            if (!await IsPluginActiveAsync())
                throw new NopException("Plugins.Payment.SveaCheckout.NotConfigured");

            // As in Checkout, the creation path is taken only when the resolved customer is the
            // one named by customerGuid.
            var (customer, differentCustomer) = await ResolveOrderAndCustomerAsync(customerGuid);

            if (customer == null)
            {
                var resourceNotFoundCustomer = await _localizationService.GetResourceAsync("Plugins.Payment.SveaCheckout.CustomerNotFound");
                return await RenderWarningAsync(string.Format(resourceNotFoundCustomer, customerGuid), null, null);
            }

            if (_debugLoggingEnabled)
            {
                await _logger.InformationAsync($"Svea: Confirmation received - CustomerGuid: {customerGuid}, OrderGuid: {orderGuid}, DifferentCustomer: {differentCustomer}");
            }

            var order = await _orderService.GetOrderByGuidAsync(orderGuid);

            if (order == null && customer.CustomerGuid == customerGuid)
                return await CreateSveaCheckoutOrder(customer, orderGuid, customerGuid, differentCustomer);

            // order not found OR order was soft-deleted
            if (order == null || order.Deleted)
            {
                // A missing or soft-deleted order shows a warning that links to the order history.
                var resourceNotFoundOrder = await _localizationService.GetResourceAsync("Plugins.Payment.SveaCheckout.OrderNotFound");
                var historyUrl = Url.RouteUrl("CustomerOrders");
                var backToHistory = await _localizationService.GetResourceAsync("MelveVo.Plugin.Payments.SveaCheckout.General.BackToHistory");
                return await RenderWarningAsync(string.Format(resourceNotFoundOrder, orderGuid), historyUrl, backToHistory);
            }

            // An existing order is handed to ProcessCheckoutAsync together with the
            // different-customer flag.
            return await ProcessCheckoutAsync(order, customer, differentCustomer, customerGuid, orderGuid);
        }

        [HttpGet]
        public async Task<IActionResult> Validation(Guid orderGuid, long sveaOrderId)
        {
            if (_debugLoggingEnabled)
            {
                await _logger.InformationAsync($"Svea: Validation received - OrderGuid: {orderGuid}, SveaOrderId: {sveaOrderId}, RemoteIP: {_webHelper.GetCurrentIpAddress()}, HeadersUserAgent: {Request.Headers.UserAgent}");
            }
            try
            {
                // Every outcome, including an exception, is answered through the Json helper with
                // a success flag and a message instead of being thrown.
                if (!await IsPluginActiveAsync())
                    return Json(false, "Plugin not configured");

                var order = await _orderService.GetOrderByGuidAsync(orderGuid);
                if (order == null || order.Deleted)
                    return Json(false, "Missing order");

                var rejected = await _localizationService.GetResourceAsync("Plugins.Payment.SveaCheckout.Authorize.Rejected");

                // Approval needs all four conditions: the current-order check passes, payment is
                // pending, the order is not cancelled, and the provider id is an attempt of this
                // order. Any failure is logged with the order's payment details and declined with
                // the localized rejection text.
                if (!IsCurrentOrder(order)
                    || order.PaymentStatus != PaymentStatus.Pending
                    || order.OrderStatus == OrderStatus.Cancelled
                    || !await _sveaCheckoutManager.IsAttemptOfOrderAsync(order, sveaOrderId))
                {
                    await _logger.InformationAsync($"Svea: Declined validation - OrderId: {order.Id}, PaymentMethod: {order.PaymentMethodSystemName}, PaymentStatus: {order.PaymentStatus}, AuthTxId: {order.AuthorizationTransactionId}, SveaOrderId: {sveaOrderId}");
                    return Json(false, rejected);
                }

                return Json(true, null);
            }
            catch (Exception ex)
            {
                // Errors during the lookup also decline, so a failure never approves the payment.
                await _logger.ErrorAsync($"Svea: Validation FAILED for SveaOrderId {sveaOrderId} - {ex.Message}", ex, null);
                return Json(false, "Possible data tampering.");
            }
        }
        #endregion
    }
}
