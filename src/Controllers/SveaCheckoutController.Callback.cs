/*
 * Handles the provider's server-to-server callback for a checkout order, identified by the
 * provider order id plus the shop customer and order guids. The request runs as the order's
 * customer and then splits. A saved shop order is checked against the provider's checkout and
 * admin orders. An unsaved one is created from the customer's pending checkout once the provider
 * reports it final. Outcomes that cannot change on a repeat answer 200, while transient or
 * unexpected failures answer 500, which the log text ties to the provider retrying.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.SveaCheckout.Helpers;
using MelveVo.Plugin.Payments.SveaCheckout.Models;
using MelveVo.Plugin.Payments.SveaCheckout.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Factories;
using Nop.Web.Framework.Controllers;
using Nop.Web.Models.ShoppingCart;
using Nop.Web.Models.Checkout;


namespace MelveVo.Plugin.Payments.SveaCheckout.Controllers
{
    public partial class SveaCheckoutController : BasePaymentController
    {
        public async Task<IActionResult> Callback(long sveaOrderId, Guid customerGuid, Guid orderGuid)
        {
            if (_debugLoggingEnabled)
            {
                var bodyRaw = string.Empty;
                try
                {
                    // The body is read only under debug logging, and a read failure is logged in
                    // its place instead of aborting the callback.
                    using var reader = new StreamReader(Request.Body);
                    bodyRaw = await reader.ReadToEndAsync();
                    // A 5000-character body is logged as its first 2000 characters followed by the
                    // truncation marker.
                    if (bodyRaw.Length > 2000)
                    {
                        bodyRaw = bodyRaw[..2000] + " ... [TRUNCATED]";
                    }
                }
                catch (Exception ex)
                {
                    bodyRaw = "[FAILED TO READ BODY: " + ex.Message + "]";
                }

                await LogMessageAsync("SveaCheckout callback hit. customerGuid=" + customerGuid + ", orderGuid=" + orderGuid + ", sveaOrderId=" + sveaOrderId + ", ip=" + _webHelper.GetCurrentIpAddress() + ", userAgent=" + Request.Headers.UserAgent + Environment.NewLine + bodyRaw);
            }

            // Zero or negative provider ids are rejected with 400 before any lookup.
            if (sveaOrderId <= 0)
            {
                return BadRequest();
            }

            // An inactive plugin acknowledges with 200 without doing anything.
            if (!await IsPluginActiveAsync())
            {
                return Ok();
            }

            try
            {
                var customer = await _customerService.GetCustomerByGuidAsync(customerGuid);
                // An unknown customer guid is logged as a warning and acknowledged with 200.
                if (customer == null)
                {
                    await _logger.WarningAsync($"SveaCheckout callback for order {sveaOrderId}, orderGuid={orderGuid}: customer {customerGuid} not found. Skipping.");
                    return Ok();
                }

                // Impersonate the order's customer for the rest of this request.
                if (!customer.Deleted && customer.Active)
                {
                    // Deleted or inactive customers are not made current, yet the same customer
                    // object is still used below for the pending-checkout lookup and order
                    // creation.
                    await _workContext.SetCurrentCustomerAsync(customer);
                }

                var store = await _storeContext.GetCurrentStoreAsync();

                var order = await _orderService.GetOrderByGuidAsync(orderGuid);
                if (order != null)
                {
                    // A callback for a saved order that fails either check is acknowledged without
                    // touching the order; the log line treats it as covered by an earlier attempt.
                    if (!IsCurrentOrder(order) || !await _sveaCheckoutManager.IsAttemptOfOrderAsync(order, sveaOrderId))
                    {
                        await LogMessageAsync($"SveaCheckout callback handled indirectly by previous attempt. sveaOrderId={sveaOrderId}, orderId={order.Id}");

                        return Ok();
                    }

                    var sveaOrder = await _sveaCheckoutManager.GetCheckoutOrderAsync(sveaOrderId, order.StoreId);
                    if (sveaOrder is null)
                    {
                        await LogMessageAsync($"SveaCheckout callback could not retrieve checkout order for snapshot. sveaOrderId={sveaOrderId}");
                        return Ok();
                    }

                    // The admin order is fetched only for a final checkout order; otherwise null
                    // is passed to the check.
                    var sveaAdminOrder = sveaOrder.IsFinal ? await _sveaCheckoutManager.GetAdminOrderAsync(sveaOrder.OrderId, order.StoreId, true) : null;
                    await _sveaCheckoutManager.CheckOrderAsync(order, sveaOrder, sveaAdminOrder);
                    return Ok();
                }
                else // The order is not yet saved in the database
                {
                    // With no saved order, the current store supplies the store id, and the
                    // merchant data on the provider's order must name the same order and customer
                    // guids.
                    var sveaOrder = await _sveaCheckoutManager.GetCheckoutOrderAsync(sveaOrderId, store.Id);
                    if (sveaOrder is null)
                    {
                        await LogMessageAsync($"SveaCheckout callback could not retrieve checkout order for snapshot. sveaOrderId={sveaOrderId}");
                        return Ok();
                    }
                    var merchantData = SveaMerchantData.Parse(sveaOrder.MerchantData);

                    if (merchantData is null || merchantData.OrderGuid != orderGuid || merchantData.CustomerGuid != customerGuid)
                    {
                        await LogMessageAsync($"SveaCheckout callback could not match persisted checkout snapshot. sveaOrderId={sveaOrderId}, merchantData={sveaOrder.MerchantData}, orderGuid={orderGuid}, customerGuid={customerGuid}");
                        return Ok();
                    }

                    // A merchant-data store id of zero or less skips this check; a positive id
                    // that differs from the current store is logged as an error and acknowledged.
                    if (merchantData.StoreId > 0 && merchantData.StoreId != store.Id)
                    {
                        await _logger.ErrorAsync($"SveaCheckout callback store mismatch for order {sveaOrderId}. MerchantData store={merchantData.StoreId}, current store={store.Id}, url={_webHelper.GetStoreLocation()}");
                        return Ok();
                    }

                    // A checkout that is not yet final is only logged and acknowledged, and no
                    // order is created from it.
                    if (!sveaOrder.IsFinal)
                    {
                        await LogMessageAsync($"SveaCheckout callback while Svea order is not final. sveaOrderId={sveaOrderId}, orderGuid={orderGuid}, status={sveaOrder.Status}");
                        return Ok();
                    }

                    var pendingCheckout = await _sveaCheckoutManager.GetPendingCheckoutAsync(customer, store.Id);
                    // An attempt is chosen only when the pending checkout belongs to this order
                    // guid: the current attempt if its id matches, else the first previous attempt
                    // with that id. For example, current id 7, previous ids 5 and 6, and a
                    // callback for 6 yields previous attempt 6; a callback for 9 yields null.
                    var attempt = pendingCheckout is null || pendingCheckout.OrderGuid != orderGuid
                        ? null
                        : pendingCheckout.Current?.SveaOrderId == sveaOrderId
                            ? pendingCheckout.Current
                            : pendingCheckout.Previous.FirstOrDefault(m => m.SveaOrderId == sveaOrderId);

                    if (attempt is null)
                    {
                        await _logger.WarningAsync($"SveaCheckout callback final order did not match stored SveaPendingCheckout.Attempt.SveaOrderId. sveaOrderId={sveaOrderId}, customerId={customer.Id}");
                        return Ok();
                    }

                    var result = await ApproveAfterPaymentCheckoutAsync(customer, store, pendingCheckout, attempt, sveaOrder);
                    if (result.Order is not null)
                    {
                        await FinishCheckoutAsync(result, sveaOrder, store, true);
                        return Ok();
                    }

                    // A creation result without an order answers 500 when it is marked transient,
                    // and 200 otherwise.
                    return result.Transient ? StatusCode(500) : Ok();
                }
            }
            catch (NoFoundOrderException ex)
            {
                // An unresolved order is logged and answered with 200; this catch must stay before
                // the general one to take effect.
                await LogMessageAsync($"SveaCheckout callback could not resolve order: {ex.Message}");

                return Ok();
            }
            catch (Exception ex)
            {
                // Any other exception is logged as an error and answered with 500.
                await _logger.ErrorAsync($"SveaCheckout callback failed for payment {sveaOrderId}, order {orderGuid}: {ex.Message}", ex);

                await LogMessageAsync($"SveaCheckout callback soft failure. Returning 5xx so Svea retries. error={ex.Message}");

                return StatusCode(500);
            }
        }
    }
}
