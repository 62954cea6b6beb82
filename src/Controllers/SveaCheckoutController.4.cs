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
        public async Task<IActionResult> Confirmation(Guid customerGuid, Guid orderGuid)
        {
            //check whether the plugin is configured
            if (!await IsConfiguredAsync())
                throw new NopException("Plugins.Payment.SveaCheckout.NotConfigured");

            var (customer, differentCustomer) = await GetCustomerByGuidAsync(customerGuid);

            if (customer == null)
            {
                var resourceNotFoundCustomer = await bef.GetResourceAsync("Plugins.Payment.SveaCheckout.CustomerNotFound");
                return await RedirectPageAsync(string.Format(resourceNotFoundCustomer, customerGuid), null, null);
            }

            if (bem)
            {
                await LogInformationAsync($"Svea: Confirmation received - CustomerGuid: {customerGuid}, OrderGuid: {orderGuid}, DifferentCustomer: {differentCustomer}");
            }

            var order = await bdx.GetOrderByGuidAsync(orderGuid);

            if (order == null && customer.CustomerGuid == customerGuid)
                return await RenderPendingCheckoutPageAsync(customer, differentCustomer, customerGuid, orderGuid);

            // order not found OR order was soft-deleted
            if (order == null || order.Deleted)
            {
                var resourceNotFoundOrder = await bef.GetResourceAsync("Plugins.Payment.SveaCheckout.OrderNotFound");
                var historyUrl = Url.RouteUrl("CustomerOrders");
                var backToHistory = await bef.GetResourceAsync("MelveVo.Plugin.Payments.SveaCheckout.General.BackToHistory");
                return await RedirectPageAsync(string.Format(resourceNotFoundOrder, orderGuid), historyUrl, backToHistory);
            }

            return await RenderVerificationPageAsync(order, customer, differentCustomer, customerGuid, orderGuid);
        }

        [HttpGet]
        public async Task<IActionResult> Validation(Guid orderGuid, long sveaOrderId)
        {
            if (bem)
            {
                await LogInformationAsync($"Svea: Validation received - OrderGuid: {orderGuid}, SveaOrderId: {sveaOrderId}, RemoteIP: {bei.GetCurrentIpAddress()}, HeadersUserAgent: {Request.Headers.UserAgent}");
            }
            try
            {
                if (!await IsConfiguredAsync())
                    return Validated(false, "Plugin not configured");

                var order = await bdx.GetOrderByGuidAsync(orderGuid);
                if (order == null || order.Deleted)
                    return Validated(false, "Missing order");

                var rejected = await bef.GetResourceAsync("Plugins.Payment.SveaCheckout.Authorize.Rejected");

                if (!IsSveaPaymentMethod(order)
                    || order.PaymentStatus != PaymentStatus.Pending
                    || order.OrderStatus == OrderStatus.Cancelled
                    || !await bdv.IsAttemptOfOrderAsync(order, sveaOrderId))
                {
                    await LogInformationAsync($"Svea: Declined validation - OrderId: {order.Id}, PaymentMethod: {order.PaymentMethodSystemName}, PaymentStatus: {order.PaymentStatus}, AuthTxId: {order.AuthorizationTransactionId}, SveaOrderId: {sveaOrderId}");
                    return Validated(false, rejected);
                }

                return Validated(true, null);
            }
            catch (Exception ex)
            {
                await bej.ErrorAsync($"Svea: Validation FAILED for SveaOrderId {sveaOrderId} - {ex.Message}", ex, null);
                return Validated(false, "Possible data tampering.");
            }
        }
        #endregion
    }
}
