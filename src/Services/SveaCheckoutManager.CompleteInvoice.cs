/*
 * Delivers a Svea invoice order through the admin API and records the resulting delivery on the
 * nopCommerce order. An order that is already delivered is reported as success after saving its
 * first delivery. Otherwise the order must offer the deliver action; delivery is started, its task
 * awaited, and the admin order re-read up to a retry limit until a delivery appears. When setFlag
 * is true, a capture-in-progress cache entry brackets the work and is removed on each failure path
 * but left set on success.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Xml.Serialization;
using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.SveaCheckout.Helpers;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Core.Http.Extensions;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Infrastructure;
using Nop.Services.Catalog;
using Nop.Web.Framework.Infrastructure.Extensions;
using MelveVo.Plugin.Payments.SveaCheckout.Models;
using Microsoft.AspNetCore.Routing;
using Nop.Core.Domain.Customers;
using Nop.Services.Html;
using Nop.Services.Localization;
using Nop.Services.Stores;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Nop.Services.Seo;

namespace MelveVo.Plugin.Payments.SveaCheckout.Services
{
    /// <summary>
    /// Svea Checkout manager
    /// </summary>
    public partial class SveaCheckoutManager : ISveaCheckoutManager
    {
        /// <summary>
        /// Complete an embedded Svea Invoice purchase by delivering the Svea order.
        /// </summary>
        /// <param name="order">The nopCommerce order</param>
        /// <param name="adminOrder">The Svea admin order</param>
        /// <param name="settings">Plugin settings (optional)</param>
        /// <param name="setFlag">Whether to set and release the invoice lock</param>
        /// <param name="lockHeld">Whether the invoice lock is held by the caller</param>
        /// <param name="maxSeconds">Maximum time to wait for the delivery task</param>
        /// <returns>Success flag and a status message</returns>
        public async Task<(bool Success, string Message)> CompleteInvoiceAsync(Order order, SveaAdminOrder adminOrder, SveaCheckoutSettings settings, bool setFlag, bool lockHeld, int maxSeconds)
        {
            // A null order throws, while a null admin order returns a failure message.
            ArgumentNullException.ThrowIfNull(order);

            if (adminOrder == null)
                return (false, $"No Svea Invoice order found for transaction {order.AuthorizationTransactionId}.");

            // Settings are loaded only when the caller passes none.
            settings ??= await LoadSettingsAsync(order.StoreId);

            var sveaOrderId = adminOrder.Id;
            var currency = adminOrder.Currency;

            var cacheKey = CaptureInProgressCacheKey(order);

            // The flag is set before any API call, and only when the caller asks for it.
            if (setFlag)
                await staticCacheManager.SetAsync(cacheKey, true);

            try
            {
                if (SveaAdminOrderStatus.Is(adminOrder.OrderStatus, SveaAdminOrderStatus.Delivered))
                {
                    // The first delivery with a positive Id is used. With none, the result is
                    // still success and the message shows N/A.
                    var alreadyDelivered = adminOrder.Deliveries?.FirstOrDefault(d => d?.Id > 0);

                    if (alreadyDelivered != null)
                        await SaveDeliveryDetailsAsync(order, adminOrder, alreadyDelivered, lockHeld);

                    return (true,
                        $"Svea Invoice transaction {sveaOrderId} is already paid. Already delivered, Delivery Number: {alreadyDelivered?.Id.ToString(CultureInfo.InvariantCulture) ?? "N/A"}).");
                }

                // Without the deliver action no API call is made, and the flag is cleared before
                // returning failure.
                if (!adminOrder.HasAction(SveaOrderAction.CanDeliverOrder))
                {
                    if (setFlag)
                        await staticCacheManager.RemoveAsync(cacheKey);

                    return (false,
                        $"Svea Invoice transaction {sveaOrderId} can not be delivered (status: {adminOrder.OrderStatus}, system: {adminOrder.SystemStatus ?? "N/A"}, actions: {SveaActions.ToText(adminOrder.Actions)}).");
                }

                // Delivery is requested with an empty row id list.
                var deliveryTask = await apiClient.DeliverOrderAsync(sveaOrderId, new SveaDeliveryRequest { OrderRowIds = [] }, settings);

                var task = await apiClient.WaitForTaskAsync(deliveryTask, settings, maxSeconds);

                adminOrder = await GetAdminOrderAsync(sveaOrderId, order.StoreId, false);

                var delivery = adminOrder?.Deliveries?.FirstOrDefault(d => d?.Id > 0);

                // The admin order is polled again only while no delivery is found and the task is
                // not reported in progress, at most DeliveryLookupRetries times with
                // DeliveryLookupDelayMs between reads. A null re-read keeps the previous admin
                // order.
                for (var i = 0; delivery == null && task?.IsInProgress != true && i < SveaCheckoutDefaults.DeliveryLookupRetries; i++)
                {
                    await Task.Delay(SveaCheckoutDefaults.DeliveryLookupDelayMs);

                    adminOrder = await GetAdminOrderAsync(sveaOrderId, order.StoreId, false) ?? adminOrder;

                    delivery = adminOrder?.Deliveries?.FirstOrDefault(d => d?.Id > 0);
                }

                if (showDebugInfo)
                    await Log($"CompleteInvoiceAsync: Order {order.Id}, {sveaOrderId}; task: {task}, status: {adminOrder?.OrderStatus}, delivery: {delivery?.Id}");

                if (delivery != null)
                {
                    // On this success path the cache flag stays set.
                    await SaveDeliveryDetailsAsync(order, adminOrder, delivery, lockHeld);

                    await SaveOrderNoteAsync(order, $"Delivery {delivery.Id} ({SveaAmount.Format(delivery.DeliveryAmount, adminOrder.Currency ?? currency)}) completed, task {task}.");

                    return (true, $"Delivery {delivery.Id} is now paid.");
                }

                // No delivery found after polling clears the flag, adds a note and returns
                // failure, even though delivery was started.
                if (setFlag)
                    await staticCacheManager.RemoveAsync(cacheKey);

                var note = $"Delivery initiated for Svea Invoice order {sveaOrderId}, task {task}, delivery pending verification with Svea.";

                await SaveOrderNoteAsync(order, note);

                return (false, note);
            }
            catch (SveaException ex)
            {
                // A SveaException becomes a failure message, while any other exception is rethrown
                // after the flag is cleared.
                if (setFlag)
                    await staticCacheManager.RemoveAsync(cacheKey);

                if (showDebugInfo)
                    await Log($"CompleteInvoice failed for order {order.Id}, {sveaOrderId}: {ex.Message}");

                return (false, ex.Message);
            }
            catch (Exception)
            {
                if (setFlag)
                    await staticCacheManager.RemoveAsync(cacheKey);

                throw;
            }
        }
    }
}
