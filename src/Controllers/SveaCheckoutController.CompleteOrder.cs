/*
 * Completes a paid checkout: an existing shop order is checked against the provider's admin order,
 * or a pending order is created and processed, with failure handling when none results. Successful
 * paths redirect to confirmation.
 */
using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.SveaCheckout.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.SveaCheckout.Controllers
{
    public partial class SveaCheckoutController : BasePaymentController
    {
        #region Utilities

        private async Task<IActionResult> CompleteExistingOrderAsync(SveaCheckoutOrder checkoutOrder, Order order, Guid customerGuid)
        {
            // Looks up the admin order by the checkout's order id in the existing order's store,
            // for the check below.
            var adminOrder = await _sveaCheckoutManager.GetAdminOrderAsync(checkoutOrder.OrderId, order.StoreId, true);
            await _sveaCheckoutManager.CheckOrderAsync(order, checkoutOrder, adminOrder);

            return RedirectToRoute(SveaCheckoutDefaults.ConfirmationRoute, new { customerGuid, orderGuid = order.OrderGuid });
        }

        private async Task<IActionResult> CreateAndCompleteOrderAsync(Customer customer, Store store, SveaPendingCheckout? pending, SveaPendingAttempt? attempt, SveaCheckoutOrder checkoutOrder, bool differentCustomer, Guid customerGuid, Guid orderGuid)
        {
            var createOrderResult = await CreateOrderFromPendingWithFallbackAsync(customer, store, pending, attempt, checkoutOrder);
            // No order means creation failed, so the failure handler builds the response and
            // nothing is processed.
            if (createOrderResult.Order == null)
                return await HandleFailedOrderAsync(createOrderResult, checkoutOrder, differentCustomer);

            await FinishCheckoutAsync(createOrderResult, checkoutOrder, store, false);

            // Uses the orderGuid argument, not a guid read from the created order.
            return RedirectToRoute(SveaCheckoutDefaults.ConfirmationRoute, new { customerGuid, orderGuid });
        }

        #endregion
    }
}
