/*
 * Finishes the browser side of a confirmed payment and controls which customer the work context
 * acts as. FinalizeConfirmedOrderHtmlAsync turns the resolved payment state into a compensation
 * warning, a different-customer warning or a redirect to order details. SetCustomerForOrderAsync
 * and RestoreNopCustomerAsync work as a pair. The first swaps the current customer and returns the
 * one it replaced, and the second makes that one current again.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.SveaCheckout.Models;
using MelveVo.Plugin.Payments.SveaCheckout.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.SveaCheckout.Controllers
{
    public partial class SveaCheckoutController : BasePaymentController
    {
        #region Finalize

		private async Task<IActionResult> FinalizeConfirmedOrderHtmlAsync(
            SveaCheckoutOrder checkoutOrder,
            SveaAdminOrder adminOrder,
            Order order,
            bool differentCustomer)
        {
            var state = _sveaCheckoutManager.ResolveState(checkoutOrder, adminOrder);

            // Compensate for a cancelled payment
            if (state == SveaPaymentState.Cancelled)
            {
                // Reloaded so the payment status checked below is read fresh rather than from the
                // object passed in.
                order = await _orderService.GetOrderByIdAsync(order.Id);

                // Optional logging
                if (_debugLoggingEnabled)
                {
                    await LogMessageAsync(
                        $"FinalizeConfirmedOrder: Order={order.Id} OrderGuid={checkoutOrder.OrderId} " +
                        $"State={adminOrder.OrderStatus} System={adminOrder.SystemStatus} " +
                        $"PaymentStatus={order.PaymentStatus}");
                }

                // Only the order's own customer with a still Pending payment gets a details link.
                // A Paid order or a different customer gets a null link, so the warning has no
                // return button.
                var mustProcessPayment = order.PaymentStatus == PaymentStatus.Pending && !differentCustomer;
                var message = string.Format(
                    await _localizationService.GetResourceAsync(ResourceKeys.PaymentFlow.Compensated),
                    checkoutOrder.OrderId);
                var detailsUrl = mustProcessPayment
                    ? GetOrderDetailsUrl(order.Id)
                    : null;

                var buttonText = await GetOrderDetailsButtonTextAsync();

                return await RenderWarningAsync(
                    warning: message,
                    returnUrl: detailsUrl,
                    returnText: buttonText);
            }

            // For another customer's order, only a warning naming its custom order number is
            // shown, with no redirect to the details page.
            if (differentCustomer)
            {
                var message = string.Format(
                    await _localizationService.GetResourceAsync(ResourceKeys.PaymentFlow.DifferentCustomer),
                    order.CustomOrderNumber);

                return await RenderWarningAsync(
                    warning: message,
                    returnUrl: null,
                    returnText: null);
            }

            return RedirectToRoute(
                SveaCheckoutDefaults.OrderDetailsRoute,
                new { orderId = order.Id });
        }

        private async Task<(Nop.Core.Domain.Customers.Customer Customer, bool DifferentCustomer)> ResolveOrderAndCustomerAsync(
            Guid customerGuid)
        {
			// Stage 1: current nop customer
            Nop.Core.Domain.Customers.Customer customer = await _workContext.GetCurrentCustomerAsync();
            
            // The current customer already matches the guid, so no switch is needed.
            if (customer != null && customer.CustomerGuid == customerGuid)
            {
                return (customer, false);
            }

            // Stage 2: customer lookup by guid
            var orderCustomer = await _customerService.GetCustomerByGuidAsync(customerGuid);

            if (orderCustomer == null)
            {
                // No customer has that guid, so the current customer is returned and the flag
                // stays false.
                return (customer, false);
            }

            if (_debugLoggingEnabled)
            {
                await LogMessageAsync(
                    $"FinalizeConfirmedOrder: Compensate customer={customer?.Id} instead of order customer={orderCustomer.Id}");
            }

            // The flag set to true tells callers that the work context must be switched to this
            // customer.
            return (orderCustomer, true);
        }

        #endregion

        #region Restore nop customer

        private async Task RestoreNopCustomerAsync(Nop.Core.Domain.Customers.Customer original)
        {
            // Null means SetCustomerForOrderAsync made no switch, so there is nothing to restore.
            // Deleted or inactive customers are not made current again.
            if (original == null || original.Deleted || !original.Active)
            {
                return;
            }

            // Failures are logged and swallowed because this runs in Index's finally block, where
            // throwing would replace the response.
            try
            {
                await _workContext.SetCurrentCustomerAsync(original);
            }
            catch (Exception ex)
            {
                await _logger.WarningAsync(
                    $"Svea customer restore {original.Id}: {ex.Message}",
                    ex);
            }
        }

        private async Task<Nop.Core.Domain.Customers.Customer> SetCustomerForOrderAsync(
            Nop.Core.Domain.Customers.Customer customer)
        {
            var current = await _workContext.GetCurrentCustomerAsync();

            // Null here tells RestoreNopCustomerAsync later to do nothing. Otherwise the replaced
            // customer, possibly null, is returned.
            if (current?.Id == customer.Id)
            {
                return null;
            }

            await _workContext.SetCurrentCustomerAsync(customer);
            return current;
        }

        #endregion
    }
}
