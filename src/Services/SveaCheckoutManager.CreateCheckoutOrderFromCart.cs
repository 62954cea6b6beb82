/*
 * Creates a Svea checkout for a cart snapshot before any nop order exists, keyed by the pending
 * checkout's OrderGuid instead of an order. The amount comes from the snapshot total, and rows are
 * built to match it. The create request is posted at most twice, and a created order whose cart
 * total differs is re-priced with an update. Under the per-guid lock the attempt is published to
 * the stored pending checkout only if the customer still owns it. The old current attempt moves
 * into a capped recovery list, and the saved state is copied back into the caller's pending
 * object.
 */
using System.Collections.Concurrent;
using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.SveaCheckout.Helpers;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Payments.SveaCheckout.Services;

public partial class SveaCheckoutManager : ISveaCheckoutManager
{
    /// <summary>
    /// Create a Svea checkout order for the snapshot and persist its attempt history.
    /// </summary>
    public virtual async Task<SveaCheckoutOrder> CreateCheckoutOrderFromCartAsync(SveaPendingCheckout pending, SveaCartSnapshot snapshot,
        Customer customer, Store store, string checkoutUrl, string confirmationUrl, string termsUrl)
    {
        // All four inputs are required; unlike the order-based path there is no fallback lookup
        // for a missing customer.
        if (pending == null)
            throw new ArgumentNullException(nameof(pending));
        if (snapshot == null)
            throw new ArgumentNullException(nameof(snapshot));
        if (customer == null)
            throw new ArgumentNullException(nameof(customer));
        if (store == null)
            throw new ArgumentNullException(nameof(store));

        var settings = await LoadSettingsAsync(store.Id);
        var currency = GetSveaCurrencyCode(settings);

        //amount: the snapshot total converted to the Svea currency - never live prices
        var (amountMinor, rate) = await GetSveaAmountFromSnapshotAsync(snapshot.OrderTotal, snapshot, settings);
        if (amountMinor <= 0)
            throw new NopException("Svea Checkout: order total is not positive - "
                + SveaAmount.Format(amountMinor, currency) + ". Check rate and currency code.");

        //numbering continues after the attempts already recorded
        var attemptNumber = 1 + pending.Previous.Count + (pending.Current != null ? 1 : 0);

        // The same billing address drives both the country code and the preset values.
        Address billingAddress = await customerService.GetCustomerBillingAddressAsync(customer);
        var countryCode = await GetCountryCodeAsync(billingAddress, settings);
        var locale = await GetLocaleAsync(snapshot.LanguageId);

        //cart rows from the snapshot, matched to the charged amount
        var rows = SveaRowBuilder.Build(snapshot, rate, amountMinor, out var roundingMinor);
        // Uses the same 100-minor-unit threshold as the order path; the logged discount value is
        // the correction SveaRowBuilder applied to reach amountMinor.
        if (showDebugInfo && Math.Abs(roundingMinor) > 100)
            await LogWarningAsync($"customerId={customer.Id} guid={pending.OrderGuid} discount={roundingMinor} snapshotTotal={amountMinor}: discount dominates cart");

        List<SveaPresetValue>? presetValues = null;
        if (settings.SendPresetValues)
            presetValues = await PreparePresetValuesAsync(settings, billingAddress, customer);

        // Marked with the after-payment mode, while the order-based path uses the before-payment
        // mode; both carry the guid, customer and store.
        var merchantData = SveaMerchantData.Serialize(pending.OrderGuid, customer.CustomerGuid, store.Id, SveaCheckoutDefaults.MerchantDataModeAfterPayment);

        //server-to-server validation callback + push endpoint
        var validationUrl = GetValidationCartUrl(customer.CustomerGuid, pending.OrderGuid);
        if (!IsPublicUrl(validationUrl))
        {
            await LogWarningAsync("Validation callback disabled: " + validationUrl + " is not an externally reachable URL (Svea posts to the URL as-is and needs HTTPS)");
            validationUrl = null;
        }

        // The push URL is keyed by customer and pending guid because no nop order id exists yet.
        var pushUrl = GetPushCartUrl(customer.CustomerGuid, pending.OrderGuid);

        //a first order that comes back cancelled or unusable is retried once with a new client order number
        SveaCheckoutOrder? checkoutOrder = null;
        string? clientOrderNumber = null;
        // Same two-pass rule as the order path: a cancelled or unlinked first reply is retried
        // once with the next attempt number.
        for (var i = 0; i < 2; i++)
        {
            // The client order number is derived from the pending guid, so each retry gets a
            // different one through attemptNumber.
            clientOrderNumber = BuildCartClientOrderNumber(pending.OrderGuid, attemptNumber);

            var request = new SveaCreateOrderRequest
            {
                CountryCode = countryCode,
                Currency = currency,
                Locale = locale,
                ClientOrderNumber = clientOrderNumber,
                MerchantSettings = new SveaMerchantSettings
                {
                    TermsUri = termsUrl,
                    CheckoutUri = checkoutUrl,
                    ConfirmationUri = confirmationUrl,
                    PushUri = pushUrl,
                    CheckoutValidationCallBackUri = validationUrl
                },
                Cart = new SveaCart { Items = rows },
                PresetValues = presetValues?.Any() == true ? presetValues : null,
                RequireElectronicIdAuthentication = settings.RequireElectronicIdAuthentication,
                PartnerKey = Guid.TryParse(settings.PartnerKey?.Trim(), out var partnerKey) ? partnerKey : null,
                MerchantData = merchantData
            };

            if (showDebugInfo)
            {
                await LogWarningAsync($"CreateOrder customerId={customer.Id} guid={pending.OrderGuid} attempt={attemptNumber} clientOrderNumber={clientOrderNumber} amount={SveaAmount.Format(amountMinor, currency)} snapshotTotal={snapshot.OrderTotal} rate={rate} rows={rows.Count} country={countryCode} locale={locale} sandbox={settings.UseSandbox} merchantId={settings.MerchantId?.Trim()} presetValues={request.PresetValues?.Count ?? 0} validationUri={(validationUrl != null ? "set" : "none")}");
            }

            checkoutOrder = await apiClient.CreateOrderAsync(request, settings);
            if (checkoutOrder == null || checkoutOrder.OrderId <= 0)
                throw new SveaException($"Svea Checkout: order creation failed for customer {customer.Id}.", null);

            //a cancelled or unusable first order - retry once
            if (i == 0 && (checkoutOrder.IsCancelled || !IsLinkedToOrderGuid(checkoutOrder, pending.OrderGuid)))
            {
                await LogWarningAsync($"CreateOrder guid={pending.OrderGuid}: Svea assigned svea-{checkoutOrder.OrderId} but status={checkoutOrder.Status} for {clientOrderNumber} - retrying with a new number");
                attemptNumber++;
                continue;
            }

            break;
        }

        // An unlinked reply after the retry is fatal; a cancelled but linked second reply passes
        // through.
        if (!IsLinkedToOrderGuid(checkoutOrder!, pending.OrderGuid))
            throw new SveaException($"Svea Checkout: created order svea-{checkoutOrder!.OrderId} cannot be resumed ({clientOrderNumber}) - the client order number retry failed.", null);

        //re-price check: create-time cart must total the charged minor amount
        if (checkoutOrder.IsCreated && checkoutOrder.CartTotalMinor() != amountMinor)
        {
            // A failed update only logs a warning and keeps the created order. A null reply also
            // keeps it, and Svea's own MerchantData is resent when it has one.
            try
            {
                checkoutOrder = await apiClient.UpdateOrderAsync(checkoutOrder.OrderId, new SveaUpdateOrderRequest
                {
                    Cart = new SveaCart { Items = rows },
                    MerchantData = !string.IsNullOrWhiteSpace(checkoutOrder.MerchantData) ? checkoutOrder.MerchantData : merchantData
                }, settings) ?? checkoutOrder;
            }
            catch (SveaException ex)
            {
                await logger.WarningAsync($"Svea Checkout: re-price Update of svea-{checkoutOrder.OrderId} (customer {customer.Id}) failed - {ex.Message}", ex);
            }
        }

        // The fingerprint is stored on the attempt; CreateOrderFromPendingAsync compares it with a
        // fresh snapshot to detect a changed cart.
        var fingerprint = snapshot.ComputeFingerprint();

        //publish only if the stored pending checkout is still this one - otherwise the created
        //order is returned unpublished
        using (await SveaOrderLock.LockAsync(pending.OrderGuid, 30000))
        {
            // Re-reads under the lock because another request may have replaced or cleared the
            // pending checkout meanwhile; then the Svea order is returned without being recorded.
            var stored = await GetPendingCheckoutAsync(customer, store.Id);
            if (stored == null || stored.OrderGuid != pending.OrderGuid)
            {
                await logger.WarningAsync($"CreateOrder created svea-{checkoutOrder.OrderId} for pending checkout {pending.OrderGuid} but customer {customer.Id} no longer owns it - order not published");
                return checkoutOrder;
            }

            //rotate the previous current attempt into the recovery list
            var replaced = stored.Current != null && stored.Current.SveaOrderId != checkoutOrder.OrderId ? stored.Current : null;
            if (replaced != null)
            {
                // Removing both ids first keeps the list free of duplicates. Previous [A,B] with
                // current C replaced by D becomes [C,A,B], newest first, then is cut to
                // PreviousOrdersMax entries.
                stored.Previous.RemoveAll(a => a.SveaOrderId == replaced.SveaOrderId || a.SveaOrderId == checkoutOrder.OrderId);
                stored.Previous.Insert(0, replaced);
                if (stored.Previous.Count > SveaCheckoutDefaults.PreviousOrdersMax)
                    stored.Previous = stored.Previous.Take(SveaCheckoutDefaults.PreviousOrdersMax).ToList();
            }

            stored.Current = new SveaPendingAttempt
            {
                SveaOrderId = checkoutOrder.OrderId,
                ClientOrderNumber = checkoutOrder.ClientOrderNumber ?? clientOrderNumber!,
                AmountMinor = amountMinor,
                Rate = rate,
                Currency = currency,
                Fingerprint = fingerprint,
                OrderTotal = snapshot.OrderTotal,
                CountryCode = countryCode
            };
            stored.UpdatedOnUtc = DateTime.UtcNow;
            // A new Svea order restarts the failure count that CreateOrderFromPendingAsync
            // compares against PlaceOrderMaxRetries.
            stored.FailedPlaceOrderAttempts = 0;
            await SavePendingCheckoutAsync(customer, store.Id, stored);

            // Copies the saved state into the caller's object so it sees the new Current and
            // Previous without reloading.
            CopyPendingCheckoutState(stored, pending);

            if (showDebugInfo)
            {
                await LogWarningAsync($"CreateOrder customerId={customer.Id} guid={pending.OrderGuid} sveaOrderId={checkoutOrder.OrderId} status={checkoutOrder.Status} clientOrderNumber={stored.Current.ClientOrderNumber} fingerprint={fingerprint}{(replaced != null ? $" prev=svea-{replaced.SveaOrderId}" : "")}");
            }
        }

        return checkoutOrder;
    }
}
