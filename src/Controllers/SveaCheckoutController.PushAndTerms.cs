/*
 * Handles the server-to-server push notification and the terms link, plus two localized text
 * helpers. Push validates the id and finds the store order and the matching attempt. It then
 * passes the checkout order, plus the admin order when final, to CheckOrderAsync. It answers 400
 * for a non-positive id, 500 for unexpected errors, and 200 otherwise, including when there is
 * nothing to act on. Terms redirects to a configured absolute http(s) URL, or else to the terms
 * topic or the store root.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.SveaCheckout.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Payments.SveaCheckout.Controllers
{
    public partial class SveaCheckoutController : BasePaymentController
    {
        [HttpPost]
        public async Task<IActionResult> Push(Guid orderGuid, long sveaOrderId)
        {
            if (_debugLoggingEnabled)
            {
                string bodyContent;

                try
                {
                    // The body is read only for debug logging and cut to 2000 characters plus
                    // "...". A read failure is logged in its place instead of failing the push.
                    using (var reader = new StreamReader(Request.Body))
                    {
                        bodyContent = await reader.ReadToEndAsync();

                        if (bodyContent.Length > 2000)
                        {
                            bodyContent = bodyContent.Substring(0, 2000) + "...";
                        }
                    }
                }
                catch (Exception ex)
                {
                    bodyContent = $"(Body reading error: {ex.Message})";
                }

                await LogMessageAsync(
                        $"Received push request. Order guid: {orderGuid}, Svea order id: {sveaOrderId}" +
                        $"IP: {_webHelper.GetCurrentIpAddress()}" +
                        $"Headers: {Request.Headers.UserAgent}{Environment.NewLine}" +
                        $"{bodyContent}");
            }

            if (sveaOrderId <= 0)
                return BadRequest();

            // An inactive plugin still answers 200 but leaves the order untouched.
            if (!await IsPluginActiveAsync())
                return Ok();

            try
            {
                //find order                
                var order = await _sveaCheckoutManager.GetNopOrderAsync(orderGuid);

                if (order == null)
                {
                    await LogMessageAsync($"Order with guid {orderGuid} was not found");
                    return Ok();
                }

                // Ignored unless the order is current and sveaOrderId is one of its attempts, so a
                // push only acts on the order it belongs to.
                if (!IsCurrentOrder(order)
                    || !await _sveaCheckoutManager.IsAttemptOfOrderAsync(order, sveaOrderId))
                {
                    await LogMessageAsync($"Svea order id {sveaOrderId} does not belong to order {order.Id}");
                    return Ok();
                }

                var checkoutOrder = await _sveaCheckoutManager.GetCheckoutOrderAsync(sveaOrderId, order.StoreId);

                if (checkoutOrder == null)
                {
                    await LogMessageAsync($"Svea Checkout order with id {sveaOrderId} was not found");
                    return Ok();
                }

                // Only final checkouts get an admin order, fetched with retry. Otherwise
                // CheckOrderAsync receives null.
                var adminOrder = checkoutOrder.IsFinal
                    ? await _sveaCheckoutManager.GetAdminOrderAsync(checkoutOrder.OrderId, order.StoreId, true)
                    : null;

                await _sveaCheckoutManager.CheckOrderAsync(order, checkoutOrder, adminOrder);

                return Ok();
            }
            catch (NoFoundOrderException ex)
            {
                // A missing order is logged and acknowledged with 200, unlike other exceptions,
                // which return 500.
                await LogMessageAsync("Error: " + ex.Message);
                return Ok();
            }
            catch (Exception exc)
            {
                await _logger.ErrorAsync($"Order {sveaOrderId} push exception: {exc.Message}", exc);
                await LogMessageAsync("Push exception: " + exc.Message);
                return StatusCode(500);
            }
        }

        public async Task<IActionResult> Terms()
        {
            var store = await _storeContext.GetCurrentStoreAsync();
            var settings = await _sveaCheckoutManager.LoadSettingsAsync(store.Id);

            var termsUrl = settings.TermsUrl?.Trim();
            // Only absolute http or https URLs are followed. Relative, malformed or other-scheme
            // values fall through to the topic page.
            if (!string.IsNullOrWhiteSpace(termsUrl) && Uri.TryCreate(termsUrl, UriKind.Absolute, out var absoluteTermsUri))
            {
                if (absoluteTermsUri.Scheme == Uri.UriSchemeHttps || absoluteTermsUri.Scheme == Uri.UriSchemeHttp)
                    return Redirect(absoluteTermsUri.ToString());
            }

            var url = Url.RouteUrl(NopRoutingDefaults.RouteName.Generic.Topic, new { SeName = SveaCheckoutDefaults.TermsTopicSeName });

            // When no topic URL can be generated, the redirect goes to the store root.
            return !string.IsNullOrWhiteSpace(url)
                ? Redirect(url)
                : Redirect(_webHelper.GetStoreLocation());
        }

        private async Task<string> GetErrorRouteNameAsync()
        {
            return await _localizationService.GetResourceAsync("MelveVo.Plugin.Payments.SveaCheckout.Data.ErrorRouteName");
        }

        private async Task<string> GetCheckoutTextAsync()
        {
            // Supplies the caption for the links back to one-page checkout used by Index and
            // HandleFailedOrderAsync.
            return await _localizationService.GetResourceAsync("MelveVo.Plugin.Payments.SveaCheckout.Data.ErrorRouteText");
        }
    }
}
