using System.Net;
using System.Security.Cryptography;
using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.SveaCheckout.Helpers;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Core.Http.Extensions;
using Nop.Data.Extensions;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Payments.SveaCheckout.Services;

/// <summary>
/// Implements the Svea Checkout workflow.
/// </summary>
public partial class SveaCheckoutManager : ISveaCheckoutManager
{
    #region Methods

    /// <summary>
    /// Creates the nopCommerce order from a made payment. If it fails, a new Svea checkout is created or, after too many failures, the Svea order may be refunded.
    /// </summary>
    /// <param name="customer">The checkout's customer.</param>
    /// <param name="store">The checkout's store.</param>
    /// <param name="pending">Cookie data for the checkout.</param>
    /// <param name="attempt">The attempt loaded from the cookie data.</param>
    /// <param name="checkoutOrder">The Svea order.</param>
    /// <param name="adminOrder">The Svea order loaded from the Svea admin API, or null when that check was skipped or failed (fail-open).</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public virtual async Task<SveaCreateOrderResult> CreateOrderFromPendingAsync(Customer customer,
        Store store, SveaPendingCheckout pending, SveaPendingAttempt attempt, SveaCheckoutOrder checkoutOrder,
        SveaAdminOrder? adminOrder)
    {
        if (customer == null)
            throw new ArgumentNullException(nameof(customer));

        if (store == null)
            throw new ArgumentNullException(nameof(store));

        if (pending == null)
            throw new ArgumentNullException(nameof(pending));

        if (attempt == null)
            throw new ArgumentNullException(nameof(attempt));

        if (checkoutOrder == null)
            throw new ArgumentNullException(nameof(checkoutOrder));

        var result = new SveaCreateOrderResult();

        //get the nopCommerce order guid and Svea order ID
        var orderGuid = pending.OrderGuid;
        var sveaOrderId = checkoutOrder.OrderId;

        //load settings
        var settings = await LoadSettingsAsync(store.Id);

        //get the currency and cart amount
        var currency = !string.IsNullOrWhiteSpace(attempt.Currency) ? attempt.Currency
            : checkoutOrder.Currency ?? GetSveaCurrencyCode(settings);
        var cartAmountMinor = checkoutOrder.CartTotalMinor();
        var generalError = string.Format(await localizationService.GetResourceAsync(SveaCheckoutDefaults.LocalePrefix + "GeneralError"),
            FormatOrderId(sveaOrderId));

        //only a final Svea order that belongs to this checkout can be used
        if (!checkoutOrder.IsFinal || sveaOrderId != attempt.SveaOrderId || !IsLinkedToOrderGuid(checkoutOrder, orderGuid))
        {
            await LogWarningAsync($"Svea order state could not be used to create an order. Order guid: {orderGuid}, Svea order ID: {sveaOrderId}, Svea order status: {checkoutOrder.Status}, pending order ID: {attempt.SveaOrderId}, MerchantData: {Truncate(checkoutOrder.MerchantData, 100)}");

            result.Warnings.Add(await localizationService.GetResourceAsync(SveaCheckoutDefaults.LocalePrefix + "InvalidCheckoutState"));
            return result;
        }

        //ignore admin data of another Svea order
        if (adminOrder?.Id > 0 && adminOrder.Id != sveaOrderId)
            adminOrder = null;

        if (adminOrder != null && SveaAdminOrderStatus.IsClosed(adminOrder.OrderStatus))
        {
            using (await SveaOrderLock.LockAsync(orderGuid, 30000))
            {
                var existingOrder = await orderService.GetOrderByGuidAsync(orderGuid);
                if (existingOrder != null)
                {
                    await MarkAfterPaymentOrderAsync(existingOrder);
                    result.Order = existingOrder;
                    return result;
                }

                var storedPending = await GetPendingCheckoutAsync(customer, store.Id);
                if (storedPending?.OrderGuid == orderGuid)
                    await SavePendingCheckoutAsync(customer, store.Id, null);
            }

            await logger.WarningAsync($"Closed Svea order {sveaOrderId} was missing nop order {orderGuid} for customer {customer.Id}. Admin order status: {adminOrder.OrderStatus}, system status: {adminOrder.SystemStatus ?? "n/a"}.", null, customer);

            result.Warnings.Add(await localizationService.GetResourceAsync(SveaCheckoutDefaults.LocalePrefix + "MissingOrderAtSvea"));
            return result;
        }

        //the order is placed for the checkout's customer
        var isCustomerValid = !customer.Deleted && customer.Active;
        var currentCustomer = await workContext.GetCurrentCustomerAsync();
        if (isCustomerValid && currentCustomer?.Id != customer.Id)
        {
            await LogWarningAsync($"Svea checkout for order guid {orderGuid}: the current customer {currentCustomer?.Id} is not the checkout customer {customer.Id}, so the checkout customer is set as current.");
            await workContext.SetCurrentCustomerAsync(customer);
        }

        var warnings = new List<string>();
        SveaPendingCheckout activePending;
        string refundReason;

        using (await SveaOrderLock.LockAsync(orderGuid, 30000))
        {
            //the order may already have been created by a concurrent request
            var existingOrder = await orderService.GetOrderByGuidAsync(orderGuid);
            if (existingOrder != null)
            {
                await MarkAfterPaymentOrderAsync(existingOrder);
                result.Order = existingOrder;
                return result;
            }

            activePending = await GetPendingCheckoutAsync(customer, store.Id);
            if (activePending == null || activePending.OrderGuid != orderGuid)
            {
                await LogWarningAsync($"Svea checkout for order guid {orderGuid} is no longer pending for Svea order {sveaOrderId}, so no order was created.");
                result.Warnings.Add(generalError);
                return result;
            }

            //load the selected attempt from the current and previous attempts
            var selectedAttempt = activePending.Current?.SveaOrderId == sveaOrderId
                ? activePending.Current
                : activePending.Previous.FirstOrDefault(previous => previous.SveaOrderId == sveaOrderId);
            if (selectedAttempt == null)
            {
                await LogWarningAsync($"Svea checkout for order guid {orderGuid}, Svea order ID: {sveaOrderId}: the payment was completed, but the matching pending attempt was not found.");
                result.Warnings.Add(generalError);
                return result;
            }

            attempt = selectedAttempt;

            //get the cart items required to create the nopCommerce order
            var cartItems = await shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);

            if (!isCustomerValid)
            {
                refundReason = "The customer account is deleted or inactive.";
                warnings.Add(refundReason);
            }
            else if (!cartItems.Any())
            {
                refundReason = "The shopping cart is empty.";
                warnings.Add(await localizationService.GetResourceAsync(SveaCheckoutDefaults.LocalePrefix + "EmptyCart"));
            }
            else
            {
                Order? placedOrder = null;
                var rate = attempt.Rate;
                var attemptChanged = false;
                SveaCartSnapshot snapshot;

                try
                {
                    //select this payment method for the customer
                    await genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, PluginLog.SystemName, store.Id);

                    //build the cart snapshot in the customer's currency
                    var checkoutCurrency = await GetCustomerCurrencyAsync(customer, null);
                    snapshot = await BuildSnapshotFromCartAsync(cartItems, customer, store, customer.LanguageId ?? 0, checkoutCurrency);

                    //get the exchange rate when the attempt has none
                    if (rate <= decimal.Zero)
                    {
                        var (_, exchangeRate) = await GetSveaAmountFromSnapshotAsync(snapshot.OrderTotal, snapshot, settings, null);
                        rate = exchangeRate;
                    }

                    var convertedOrderTotalMinor = SveaAmount.ToMinor(snapshot.OrderTotal * rate);

                    //check whether the cart changed since the attempt was created
                    attemptChanged = !string.Equals(snapshot.ComputeFingerprint(), attempt.Fingerprint, StringComparison.Ordinal);

                    if (showDebugInfo)
                        await LogWarningAsync($"Svea order prices for customer {customer.Id}. Nop order guid: {orderGuid}, Svea order ID: {sveaOrderId}, nop order total: {snapshot.OrderTotal}, exchange rate: {rate}, converted order total: {SveaAmount.Format(convertedOrderTotalMinor, currency)}, attempt total: {SveaAmount.Format(attempt.AmountMinor, currency)}, Svea cart total: {SveaAmount.Format(cartAmountMinor, currency)}, attempt changed: {attemptChanged}, failed attempts: {activePending.FailedPlaceOrderAttempts}");

                    var processPaymentRequest = new ProcessPaymentRequest
                    {
                        StoreId = store.Id,
                        CustomerId = customer.Id,
                        PaymentMethodSystemName = PluginLog.SystemName,
                        OrderGuid = orderGuid,
                        OrderGuidGeneratedOnUtc = activePending.CreatedOnUtc
                    };

                    //reserve the place order token while the order is placed
                    SveaPlaceOrderToken.Issue(orderGuid, sveaOrderId);
                    PlaceOrderResult placeOrderResult;
                    try
                    {
                        //create an order in nopCommerce
                        placeOrderResult = await orderProcessingService.PlaceOrderAsync(processPaymentRequest);
                    }
                    finally
                    {
                        SveaPlaceOrderToken.Revoke(orderGuid);
                    }

                    //set the placed order
                    placedOrder = placeOrderResult.PlacedOrder;
                    if (!placeOrderResult.Success)
                    {
                        warnings.AddRange(placeOrderResult.Errors);
                        if (placedOrder != null)
                            await logger.WarningAsync($"The nop order #{placedOrder.Id} was returned for Svea order {sveaOrderId} although placing it failed. Errors: {string.Join("; ", placeOrderResult.Errors)}", null, null);
                    }
                }
                catch (Exception exc)
                {
                    //store the error for the retry logic below
                    warnings.Add(exc.InnerException != null && exc is not NopException ? exc.InnerException.Message : exc.Message);
                }

                //no new order could be placed, so it may have been created in the meantime
                if (placedOrder == null)
                {
                    try
                    {
                        var recoveryOrder = await orderService.GetOrderByGuidAsync(orderGuid);
                        if (recoveryOrder != null)
                        {
                            placedOrder = recoveryOrder;
                            await logger.WarningAsync($"The nop order #{recoveryOrder.Id} was found after placing the order for Svea order {sveaOrderId} did not return it. Errors: {string.Join("; ", warnings)}", null, null);
                        }
                    }
                    catch (Exception exc)
                    {
                        warnings.Add(exc.Message);
                    }
                }

                if (placedOrder != null)
                {
                    result.Order = await AddPaymentAsync(checkoutOrder, placedOrder, rate, attempt, currency, activePending, attemptChanged, customer, store);

                    result.Created = true;
                    return result;
                }

                //the order could not be created, so increase the failed attempts counter
                activePending.FailedPlaceOrderAttempts++;
                activePending.UpdatedOnUtc = DateTime.UtcNow;

                if (activePending.FailedPlaceOrderAttempts <= SveaCheckoutDefaults.PlaceOrderMaxRetries)
                {
                    //store the updated counter
                    await SavePendingCheckoutAsync(customer, store.Id, activePending);

                    //create a new Svea checkout and start the payment flow again
                    await LogCheckoutFailureAsync(checkoutOrder, cartAmountMinor, currency, customer, store, activePending,
                        $"Placing the order failed (attempt {activePending.FailedPlaceOrderAttempts} of {SveaCheckoutDefaults.PlaceOrderMaxRetries + 1}), so a new Svea checkout is started.", warnings, null);

                    result.Transient = true;
                    result.Warnings.Add(generalError);
                    return result;
                }

                refundReason = $"Placing the order failed {activePending.FailedPlaceOrderAttempts} times.";
            }

            //the Svea order can't be used anymore, so clear the pending checkout
            await SavePendingCheckoutAsync(customer, store.Id, null);
        }

        string refundDescription;
        if (settings.RefundWhenOrderFails)
        {
            //refund the paid amount at Svea
            var (refundSuccess, refundMessageText) = await TryCancelSveaOrderAsync(store.Id, sveaOrderId, refundReason);
            result.SveaOrderReversed = refundSuccess;
            refundDescription = refundSuccess ? $"The Svea order was refunded. {refundMessageText}"
                : $"Refunding the Svea order failed: {refundMessageText}. Refund the payment manually.";
        }
        else
        {
            //refunding is disabled, so the payment must be handled manually
            refundDescription = "Refunding failed orders is disabled, the payment must be handled manually.";
        }

        await LogCheckoutFailureAsync(checkoutOrder, cartAmountMinor, currency, customer, store, activePending,
            $"The order could not be created: {refundReason}", warnings, refundDescription);

        result.Warnings.Add(result.SveaOrderReversed
            ? string.Format(await localizationService.GetResourceAsync(SveaCheckoutDefaults.LocalePrefix + "OrderReversed"), FormatOrderId(sveaOrderId))
            : generalError);
        return result;
    }

    #endregion
}
