/*
 * Records a redeemed Svea payment on an existing nopCommerce order and then closes the customer's
 * pending checkout. The order is tagged as an after-payment order and reloaded, and the Svea order
 * id is stored as its authorization transaction id. Its current attempt is saved with the amount
 * expected from the order total. Attempts in the pending checkout that belong to other Svea orders
 * are kept as history. Notes tell the merchant about currency conversion and about amount or cart
 * differences, and the stored payment request and pending checkout are cleared last.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.SveaCheckout.Helpers;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Services.Attributes;
using Nop.Services.Cms;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Seo;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Payments.SveaCheckout.Services;

/// <summary>
/// Default implementation of <see cref="ISveaCheckoutManager"/>.
/// </summary>
public partial class SveaCheckoutManager : ISveaCheckoutManager
{
    #region Methods
    /// <summary>
    /// Record the completed Svea payment on the nop order.
    /// </summary>
    /// <param name="checkoutOrder">Completed Svea order.</param>
    /// <param name="order">nop order to update.</param>
    /// <param name="rate">Exchange rate between primary and customer currency.</param>
    /// <returns>The updated nop order.</returns>
    public async Task<Order> AddPaymentAsync(
        SveaCheckoutOrder checkoutOrder,
        Order order,
        decimal rate,
        SveaPendingAttempt attempt,
        string currency,
        SveaPendingCheckout pending,
        bool fingerprintChanged,
        Customer customer,
        Store store)
    {
        // The Svea order id serves as both the transaction id and the attempt key. The Svea cart
        // total is the amount the payment actually covered, taken from the completed checkout
        // order passed in.
        var sveaOrderId = checkoutOrder.OrderId;
        var sveaTotalMinor = checkoutOrder.CartTotalMinor();
        await genericAttributeService.SaveAttributeAsync(
            order,
            SveaCheckoutDefaults.OrderModeAttribute,
            SveaCheckoutDefaults.MerchantDataModeAfterPayment);

        // The order is read again after the attribute is saved, so the changes that follow work on
        // the stored record. This reloaded instance is the one returned.
        order = await orderService.GetOrderByIdAsync(order.Id);

        //Save authorization transaction Id, if required by nopCommerce
        if (!IsTransactionIdOf(order.AuthorizationTransactionId, sveaOrderId) ||
            !string.IsNullOrEmpty(order.AuthorizationTransactionResult) ||
            !string.IsNullOrEmpty(order.AuthorizationTransactionCode))
        {
            // These fields are rewritten only when the stored id does not already point at this
            // Svea order or a result or code is left over. A repeated call for the same Svea order
            // therefore makes no update here.
            order.AuthorizationTransactionId = FormatOrderId(sveaOrderId);
            order.AuthorizationTransactionResult = string.Empty;
            order.AuthorizationTransactionCode = string.Empty;
            await orderService.UpdateOrderAsync(order);
        }

        // Expected amount: the order total converted at the given rate,
        // rounded to minor units.
        var expected = SveaAmount.ToMinor(order.OrderTotal * (rate > decimal.Zero ? rate : SveaCheckoutDefaults.DefaultCurrencyExchangeRate));
        // The rate falls back to the default exchange rate when it is zero or negative. adjusted
        // is true whenever the minor-unit total Svea charged differs from the converted order
        // total, for example when Svea's total dropped after a voucher was revalidated.
        var adjusted = expected != sveaTotalMinor;

        //Save purchase data. Checkout order data from callback is stored as the current attempt.
        await SaveOrUpdatePaymentAttemptAsync(order, new SveaPaymentAttempt
        {
            SveaOrderId = sveaOrderId,
            ClientOrderNumber = attempt.ClientOrderNumber ?? checkoutOrder.ClientOrderNumber,
            AmountMinor = adjusted ? expected : sveaTotalMinor,
            Rate = rate,
            Currency = currency
        });

        // History gets the pending current attempt and the previous attempts, minus any with the
        // paid Svea order id. The redeemed order is therefore stored only as the current attempt,
        // never also as a previous one. pending.Previous must be non-null here.
        var history = new List<SveaPaymentAttempt>();
        if (pending.Current != null && pending.Current.SveaOrderId != sveaOrderId)
            history.Add(pending.Current);

        history.AddRange(pending.Previous.Where(a => a.SveaOrderId != sveaOrderId));
        await SavePreviousOrdersAsync(order, history);

        //Add order note
        await SaveOrderNoteAsync(order,
            $"Svea order {sveaOrderId} payment redeemed; order {order.CustomOrderNumber} marked as paid. " +
            $"Amount: {SveaAmount.Format(sveaTotalMinor, currency)}, client order number: {attempt.ClientOrderNumber ?? checkoutOrder.ClientOrderNumber}, " +
            $"country: {checkoutOrder.CountryCode ?? string.Empty}, locale: {checkoutOrder.Locale ?? string.Empty}.");

        // The currency note is written only when a real conversion happened: the rate is positive
        // and not 1, and the order's customer currency differs from the Svea payment currency.
        if (rate > decimal.Zero && rate != 1m && !IsSameCurrency(order.CustomerCurrencyCode, currency))
        {
            await SaveOrderNoteAsync(order,
                $"Svea payment currency: {currency}; " +
                $"order total: {FormatDecimal(order.OrderTotal)}; " +
                $"currency exchange rate at redeem: {rate.ToString(CultureInfo.InvariantCulture)}; " +
                $"Svea cart amount: {SveaAmount.Format(expected, currency)}.");
        }

        //Warn the merchant when the value really paid differs from the displayed
        //total, so the two do not go unnoticed:
        if (adjusted)
        {
            // An amount difference takes precedence. The fingerprint note below is written only
            // when the amounts match but the checkout changed after Svea was contacted.
            await SaveOrderNoteAsync(order,
                $"Svea payment amount for Svea order {sveaOrderId} ({SveaAmount.Format(sveaTotalMinor, currency)}) differs from the order total " +
                $"({SveaAmount.Format(expected, currency)}). " +
                $"The order total was recalculated during checkout, which can happen when a basket discount " +
                $"(e.g. a gift voucher or reward points) is revalidated. " +
                $"Order total: {FormatDecimal(order.OrderTotal)} for order {order.Id}.",
                error: true);
        }
        else if (fingerprintChanged)
        {
            await SaveOrderNoteAsync(order,
                $"Checkout changed after communication with Svea started. " +
                $"Svea amount was {SveaAmount.Format(sveaTotalMinor, currency)} for Svea order {sveaOrderId} while the nop order is {order.Id}.",
                error: true);
        }

        // The stored process payment request is reset to null before the pending checkout is
        // cleared.
        await orderProcessingService.SetProcessPaymentRequestAsync(null, false);

        //Save checkout status after payment has been marked paid:
        await SavePendingCheckoutAsync(customer, store.Id, null);

        // The debug log lists both minor-unit totals and both change flags, for tracing amount
        // differences.
        if (showDebugInfo)
        {
            await Log(
                $"Order {order.Id} ({order.CustomOrderNumber}, guid {order.OrderGuid}, total {order.OrderTotal}) " +
                $"created after Svea redeem. Svea order {sveaOrderId}, Svea amount {SveaAmount.Format(sveaTotalMinor, currency)}, " +
                $"nop amount {SveaAmount.Format(expected, currency)}, adjusted {adjusted}, checkout fingerprint changed {fingerprintChanged}");
        }
        // Returns the reloaded order, not the instance passed in.
        return order;
    }
    #endregion
}
