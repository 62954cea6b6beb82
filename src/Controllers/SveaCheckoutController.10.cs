using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.SveaCheckout.Helpers;
using MelveVo.Plugin.Payments.SveaCheckout.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.SveaCheckout.Controllers;

public partial class SveaCheckoutController : BasePaymentController
{
    private async Task<IActionResult> CreateSveaCheckoutOrder(Customer customer, Guid orderGuid, Guid customerGuid, bool differentCustomer)
    {
        var previousCustomer = differentCustomer ? await SwitchCustomerAsync(customer) : null;
        SveaCheckoutOrder order = null;
        try
        {
            var store = await storeContext.GetCurrentStoreAsync();
            var currentPendingAttempt = await sveaCheckoutOrderService.GetPendingCheckoutAsync(customer, store.Id);

            if (currentPendingAttempt == null || currentPendingAttempt.OrderGuid != orderGuid)
            {
                var localNopOrder = await sveaCheckoutOrderService.GetNopOrderAsync(orderGuid);
                if (localNopOrder != null)
                    return await CheckConfirmationObservedAsync(localNopOrder, customer, differentCustomer, customerGuid, orderGuid);

                var genericBackMessage = await localizationService.GetResourceAsync("Plugins.MelveVo.SveaCheckout.AdminOrderCreation.Error.Generic");
                var redirectToCustomer = differentCustomer ? null : GetCustomerDetailsUrl();
                var redirectToOrders = await GetOrdersUrl();
                return await RenderResultMessageView(genericBackMessage, redirectToCustomer, redirectToOrders);
            }

            var currentAttempt = currentPendingAttempt.Current;
            if (currentAttempt == null)
            {
                var noAttemptMessage = await localizationService.GetResourceAsync("Plugins.MelveVo.SveaCheckout.AdminOrderCreation.Error.Generic");
                var redirectToCustomer = differentCustomer ? null : GetCustomerEditUrl();
                var redirectToOrders = await GetOrderListUrl();
                return await RenderResultMessageView(noAttemptMessage, redirectToCustomer, redirectToOrders);
            }

            EnsureAdminContext();
            for (var attempt = 0; attempt < SveaCheckoutDefaults.ConfirmationStatusRetries; attempt++)
            {
                order = await sveaCheckoutOrderService.GetCheckoutOrderAsync(currentAttempt.SveaOrderId, store.Id);

                if (order is not { IsCreated: true })
                    break;

                if (attempt < SveaCheckoutDefaults.ConfirmationStatusRetries - 1)
                    await Task.Delay(SveaCheckoutDefaults.ConfirmationStatusDelayMs);
            }

            if (order == null || !order.IsFinal)
            {
                foreach (var previousAttempt in currentPendingAttempt.Previous)
                {
                    var previousOrder = await sveaCheckoutOrderService.GetCheckoutOrderAsync(previousAttempt.SveaOrderId, store.Id);

                    if (previousOrder is not { IsFinal: true })
                        continue;

                    var merchantData = SveaMerchantData.Parse(previousOrder.MerchantData);
                    if (merchantData == null || merchantData.OrderGuid != orderGuid)
                        continue;

                    currentAttempt = previousAttempt;
                    order = previousOrder;
                    break;
                }
            }

            if (order == null)
            {
                var noResultMessage = await localizationService.GetResourceAsync("Plugins.MelveVo.SveaCheckout.AdminOrderCreation.Error.Generic");
                var redirectToCustomer = differentCustomer ? null : GetCustomerEditUrl();
                var redirectToOrders = await GetOrderListUrl();

                return await RenderResultMessageView(noResultMessage, redirectToCustomer, redirectToOrders);
            }

            if (debugLoggingEnabled)
                await AddToLogAsync($"CreateSveaCheckoutOrder: CustomerId={customer.Id}, orderGuid={orderGuid}, sveaOrderId={order.OrderId}, sveaStatus={order.Status}, differentCustomer={differentCustomer}");

            if (order.IsCreated)
                return RedirectToRoute(SveaCheckoutDefaults.CheckoutRoute, new { customerGuid, orderGuid });

            if (order.IsCancelled)
            {
                var resultMessage = await GetStateLocalizedAsync(SveaPaymentState.CheckoutCancelled);
                var redirectToCustomer = differentCustomer ? null : GetCustomerEditUrl();
                var redirectToOrders = await GetOrderListUrl();

                return await RenderResultMessageView(resultMessage, redirectToCustomer, redirectToOrders);
            }

            if (!order.IsFinal)
            {
                var resultMessage = await GetStateLocalizedAsync(SveaPaymentState.Pending);
                var redirectToCustomer = differentCustomer ? null : GetCustomerEditUrl();
                var redirectToOrders = await GetOrderListUrl();
                return await RenderResultMessageView(resultMessage, redirectToCustomer, redirectToOrders);
            }

            //  Create the order in nopCommerce
            var checkoutOrderResult = await CreateOrderAsync(customer, store, currentPendingAttempt, currentAttempt, order);

            if (checkoutOrderResult.Order == null)
                return await HandleUnsuccessfulOrderCreation(checkoutOrderResult, order, differentCustomer);

            await ActivateOrderAfterCheckoutAsync(checkoutOrderResult, order, store, false);
            var localOrder = await orderService.GetOrderByIdAsync(checkoutOrderResult.Order.Id);

            return await RenderCompletionMessageAsync(localOrder, order, checkoutOrderResult.AdminOrder, differentCustomer);
        }
        catch (SveaException exception)
        {
            await logger.ErrorAsync($"CreateSveaCheckoutOrder: Svea API error. orderGuid={orderGuid}, CustomerId={customer.Id}, Message={exception.Message}", exception, null);

            var errorMessage = string.Format(await localizationService.GetResourceAsync("Plugins.MelveVo.SveaCheckout.AdminOrderCreation.Error.Api"), exception.Message);
            var redirectToCustomer = differentCustomer ? null : GetCustomerEditUrl();
            var redirectToOrders = await GetOrderListUrl();

            return await RenderResultMessageView(errorMessage, redirectToCustomer, redirectToOrders);
        }
        catch (Exception exception)
        {
            await logger.ErrorAsync($"CreateSveaCheckoutOrder: unexpected error. sveaOrderId={order?.OrderId}, orderGuid={orderGuid}, CustomerId={customer.Id}, Message={exception.Message}", exception, null);

            var errorMessage = string.Format(await localizationService.GetResourceAsync("Plugins.MelveVo.SveaCheckout.AdminOrderCreation.Error.Unexpected"), exception.Message);
            var redirectToCustomer = differentCustomer ? null : GetCustomerEditUrl();
            var redirectToOrders = await GetOrderListUrl();

            return await RenderResultMessageView(errorMessage, redirectToCustomer, redirectToOrders);
        }
        finally
        {
            await ActivateCheckoutAsync(previousCustomer);
        }
    }
}
