/*
 * Keeps a created Svea checkout order in step with its nopCommerce order, and stores the
 * customer's pending checkout per store in a generic attribute. RefreshCartAsync converts the
 * order total into minor units and sends a new cart only when that amount differs from the Svea
 * cart or the attempt. Under a per-order lock it then records the new amount, but only if the
 * order still points at that Svea order. Helpers read, write and clear the pending checkout JSON,
 * detect the after-payment order mode, build cart client order numbers and copy pending checkout
 * state between instances.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.SveaCheckout.Helpers;
using MelveVo.Plugin.Payments.SveaCheckout.Models;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Discounts;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Shipping;
using Nop.Services.Tax;
using OrderStatus = Nop.Core.Domain.Orders.OrderStatus;
using ShippingOption = Nop.Core.Domain.Shipping.ShippingOption;
using Nop.Services.Customers;

namespace MelveVo.Plugin.Payments.SveaCheckout.Services;

/// <summary>
/// Svea Checkout processing orchestration.
/// </summary>
public partial class SveaCheckoutManager : ISveaCheckoutManager
{
    #region Refresh checkout order

    /// <summary>
    /// Synchronises the cart with the current nopCommerce order total.
    /// Unchanged totals cause no Checkout API call.
    /// </summary>
    public virtual async Task<SveaCheckoutOrder> RefreshCartAsync(
        Order order,
        SveaCheckoutOrder checkoutOrder,
        SveaPaymentAttempt attempt)
    {
        // Missing input, or a checkout order not yet created at Svea, is returned unchanged with
        // no API call.
        if (order == null || checkoutOrder == null || attempt == null || !checkoutOrder.IsCreated)
            return checkoutOrder;

        var settings = await LoadSettingsAsync(order.StoreId);
        // The attempt's stored rate is used when positive, so a refresh keeps the exchange rate
        // the attempt started with.
        var multiplier = await CalculateRateByAttemptAsync(order, settings, attempt);
        var expectedMinor = SveaAmount.ToMinor(order.OrderTotal * multiplier);
        var cartTotalMinor = checkoutOrder.CartTotalMinor();

        // A zero or negative expected amount is never sent; the checkout order is returned as is.
        if (expectedMinor <= 0)
            return checkoutOrder;

        // Both amounts must match to skip the update; for example expected 12500, cart 12500 and
        // attempt 12000 still sends a new cart.
        if (expectedMinor == cartTotalMinor && expectedMinor == attempt.AmountMinor)
            return checkoutOrder;

        var currency = string.IsNullOrWhiteSpace(attempt.Currency)
            ? GetSveaCurrencyCode(settings)
            : attempt.Currency;

        var cartRows = await BuildCartRowsAsync(order, multiplier, expectedMinor);
        // Existing merchant data is kept as is. Before-payment merchant data is only built when it
        // is blank, with an empty customer GUID if the customer is not found.
        var merchantData = string.IsNullOrWhiteSpace(checkoutOrder.MerchantData)
            ? SveaMerchantData.Serialize(
                order.OrderGuid,
                (await customerService.GetCustomerByIdAsync(order.CustomerId))?.CustomerGuid ?? Guid.Empty,
                order.StoreId,
                SveaCheckoutDefaults.MerchantDataModeBeforePayment)
            : checkoutOrder.MerchantData;

        var updateRequest = new SveaUpdateOrderRequest
        {
            Cart = new SveaCart { Items = cartRows },
            MerchantData = merchantData
        };

        // A null update result falls back to fetching the checkout order, so the mismatch check
        // below can still compare amounts.
        var updated = await apiClient.UpdateOrderAsync(checkoutOrder.OrderId, updateRequest, settings);
        if (updated == null)
            updated = await GetCheckoutOrderAsync(checkoutOrder.OrderId, order.StoreId);

        // The order is reloaded under a lock on its GUID. The amount and note are written only if
        // its transaction ID still refers to this Svea order, so a concurrent switch to another
        // attempt is not overwritten.
        using (await SveaOrderLock.LockAsync(order.OrderGuid, 30000))
        {
            var stored = await orderService.GetOrderByIdAsync(order.Id);
            if (IsTransactionIdOf(stored.AuthorizationTransactionId, checkoutOrder.OrderId))
            {
                await genericAttributeService.SaveAttributeAsync(
                    stored,
                    SveaCheckoutDefaults.AmountMinorAttribute,
                    expectedMinor.ToString(CultureInfo.InvariantCulture));

                await AddUniqueOrderNoteAsync(
                    stored,
                    $"Svea cart refreshed. oldOrderId={checkoutOrder.OrderId}; oldCartTotal={SveaAmount.Format(cartTotalMinor, currency)}; newCartTotal={SveaAmount.Format(expectedMinor, currency)}.",
                    false);
            }
        }

        // A total that still differs after the update is only logged; the caller receives the
        // order as Svea returned it.
        if (updated != null && updated.CartTotalMinor() != expectedMinor)
        {
            await Log(
                $"Svea cart amount mismatch. Order {order.Id}; Svea cart.total.amount={updated.CartTotalMinor()}; nop={expectedMinor}.");
        }

        // When both the update and the fetch return null, the original checkout order is returned.
        return updated ?? checkoutOrder;
    }

    #endregion

    #region Pending checkout

    /// <summary>
    /// Reads the customer's stored Svea checkout.
    /// </summary>
    public virtual async Task<SveaPendingCheckout> GetPendingCheckoutAsync(Customer customer, int storeId)
    {
        if (customer == null)
            return null;

        var raw = await genericAttributeService.GetAttributeAsync<string>(
            customer,
            SveaCheckoutDefaults.PendingCheckoutAttribute,
            storeId);

        if (string.IsNullOrWhiteSpace(raw))
            return null;

        // An unparseable value is logged, truncated to 300 characters, and then cleared, so later
        // reads return null without logging again. The method still returns null here.
        var pending = SveaPendingCheckout.Parse(raw);
        if (pending == null)
        {
            await Log(
                $"Invalid Svea pending checkout JSON cleared. customerId={customer.Id}; storeId={storeId}; raw=\"{Truncate(raw, 300)}");
            await genericAttributeService.SaveAttributeAsync<string>(
                customer,
                SveaCheckoutDefaults.PendingCheckoutAttribute,
                null,
                storeId);
        }

        return pending;
    }

    /// <summary>
    /// Saves the pending Svea checkout (null removes it).
    /// </summary>
    public virtual async Task SavePendingCheckoutAsync(Customer customer, int storeId, SveaPendingCheckout pending)
    {
        if (customer == null)
            return;

        // A null pending checkout is saved as a null value, which removes the stored checkout for
        // that store.
        await genericAttributeService.SaveAttributeAsync(
            customer,
            SveaCheckoutDefaults.PendingCheckoutAttribute,
            pending == null ? null : SveaPendingCheckout.Serialize(pending),
            storeId);
    }

    #endregion

    #region After payment order

    /// <summary>
    /// Whether the order was created in after-payment mode.
    /// </summary>
    public virtual async Task<bool> IsAfterPaymentOrderAsync(Order order)
    {
        if (order == null)
            return false;

        var modeValue = await GetAttributeAsync(
            order,
            SveaCheckoutDefaults.OrderModeAttribute);

        // The stored mode is trimmed and compared case-insensitively; a missing attribute gives
        // false.
        return string.Equals(
            modeValue?.Trim(),
            SveaCheckoutDefaults.MerchantDataModeAfterPayment,
            StringComparison.OrdinalIgnoreCase);
    }

    #endregion

    #region Cart update marker

    /// <summary>
    /// Builds a Svea order number for existing carts (a GUID fragment of the nopCommerce order).
    /// </summary>
    public static string BuildCartClientOrderNumber(Guid orderGuid, int attemptNumber)
    {
        // The first ten hex digits of the order GUID, uppercased, follow the prefix.
        var suffix = orderGuid.ToString("N").Substring(0, 10).ToUpperInvariant();
        var number = SveaCheckoutDefaults.CartClientOrderNumberPrefix + suffix;
        // The first attempt, or a number of zero or less, gets the bare number. Later attempts add
        // the separator and six random characters from SuffixAlphabet, so each retry sends a
        // different number.
        if (attemptNumber <= 1)
            return number;

        var random = new string(
            Enumerable.Range(0, 6)
                .Select(_ => SuffixAlphabet[Random.Shared.Next(SuffixAlphabet.Length)])
                .ToArray());

        return number + SveaCheckoutDefaults.ClientOrderNumberSeparator + random;
    }

    #endregion

    #region Utilities

    private static void CopyPendingCheckoutState(SveaPendingCheckout source, SveaPendingCheckout target)
    {
        // Null arguments or the same instance make this a no-op.
        if (source == null || target == null || source == target)
            return;

        target.Current = source.Current;
        target.Previous = source.Previous;
        target.CreatedOnUtc = source.CreatedOnUtc;
        target.UpdatedOnUtc = source.UpdatedOnUtc;
        target.FailedPlaceOrderAttempts = source.FailedPlaceOrderAttempts;
    }

    #endregion
}
