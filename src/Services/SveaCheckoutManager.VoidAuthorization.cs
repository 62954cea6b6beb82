using MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Services.Common;
using Nop.Services.Discounts;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Logging;
using Nop.Services.Shipping;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Payments.SveaCheckout.Services
{
    public partial class SveaCheckoutManager : ISveaCheckoutManager
    {
        /// <summary>
        /// Reloads the nopCommerce order and voids its authorization only while the order is still
        /// authorized, its authorization transaction points to the matching Svea order and no capture
        /// is in progress.
        /// </summary>
        /// <param name="order">nopCommerce order; it is reloaded before the checks.</param>
        /// <param name="sveaOrderId">Svea order id being reversed.</param>
        /// <param name="captureInProgress">True when this request is currently capturing the order.</param>
        /// <param name="reason">Admin-facing reason stored in the order note.</param>
        private async Task VoidPluginOwnedAuthorizationAsync(Order order, long sveaOrderId,
            bool captureInProgress, string reason)
        {
            order = await orderService.GetOrderByIdAsync(order.Id);
            if (order.PaymentStatus != PaymentStatus.Authorized ||
                !IsTransactionIdOf(order.AuthorizationTransactionId, sveaOrderId) ||
                captureInProgress || !orderProcessingService.CanVoidOffline(order))
                return;

            await orderProcessingService.VoidOfflineAsync(order);
            await SaveOrderNoteAsync(order, $"SveaCheckout/{sveaOrderId}: {reason} nopCommerce authorization voided.", false, false);
        }
    }
}
