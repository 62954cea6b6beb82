/*
 * Creates a Svea checkout order for an existing nop order and records it on that order. It
 * resolves the charged minor amount and rate, then builds cart rows through BuildCartRowsAsync so
 * they sum to that amount. It posts the request at most twice, retrying only when the first reply
 * is cancelled or not linked to the order. Under the per-order lock it reloads the order, stores
 * the Svea id as AuthorizationTransactionId, saves the payment attempt and adds a note.
 * GetCustomerCurrencyAsync separately picks the currency a cart is priced in.
 */
using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.SveaCheckout.Helpers;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Payments.SveaCheckout.Services;

public partial class SveaCheckoutManager : ISveaCheckoutManager
{
    /// <summary>
    /// Snapshots the order and lets SveaRowBuilder turn it into rows that add up to
    /// targetTotalMinor; whatever correction it had to apply comes back in cartSumDelta.
    /// </summary>
    public virtual async Task<List<SveaOrderRow>> BuildCartRowsAsync(Order order, decimal rate, long targetTotalMinor)
    {
        ArgumentNullException.ThrowIfNull(order);

        var snapshot = await BuildSnapshotFromOrderAsync(order);
        var rows = SveaRowBuilder.Build(snapshot, rate, targetTotalMinor, out var cartSumDelta);

        // Logs only with debug output on and only when the correction is larger than 100 minor
        // units in either direction, so a delta of -150 is logged and one of 80 is not.
        if (showDebugInfo && Math.Abs(cartSumDelta) > 100)
            await Log(
                $"Snabbfaktura för order {order.Id}: belopps-korrigering på {cartSumDelta} minor units för kvarvarande skillnad mot totalen {targetTotalMinor} minor units.");

        return rows;
    }

    public virtual async Task<Currency> GetCustomerCurrencyAsync(Customer customer, Currency workingCurrency)
    {
        // Use the customer's CURRENT currency so Svea's cart is in the
        // same currency as nop's. Fallback to the store's working currency when unset/inactive/inaccessible
        var currency = await currencyService.GetCurrencyByIdAsync(customer?.CurrencyId ?? 0);
        // The customer's currency is used only when it exists, is published and passes store
        // mapping; otherwise workingCurrency is returned as given, which is null when a caller
        // passes null.
        return currency is { Published: true }
            && await storeMappingService.AuthorizeAsync(currency)
                ? currency
                : workingCurrency;
    }

    public virtual async Task<SveaCheckoutOrder> CreateCheckoutOrderAsync(
        Order order, Customer customer, Store store, string checkoutUrl, string confirmationUrl, string termsUrl)
    {
        ArgumentNullException.ThrowIfNull(order);

        var settings = await LoadSettingsAsync(order.StoreId);
        var currency = GetSveaCurrencyCode(settings);

        // Falls back to the order's customer when none is passed; the result can still be null,
        // which is why the later uses of customer are null-conditional.
        customer ??= await customerService.GetCustomerByIdAsync(order.CustomerId);

        // The amount and the rate come from one call so the rows built later are converted with
        // the same rate as the charged total.
        var (amountMinor, rate) = await ResolveAmountMinorAndRateAsync(order.OrderTotal, order, settings, null, true);

        if (amountMinor <= 0)
            throw new NopException($"Cannot create Svea order for order {order.CustomOrderNumber}: non-positive total {SveaAmount.Format(amountMinor, currency)}.");

        var currentAttempt = await GetCurrentAttemptAsync(order);
        var previousAttempts = await GetPreviousAttemptsAsync(order);
        // Numbering continues after the known attempts: two previous attempts plus a current one
        // give attempt 4, which goes into the client order number.
        var attemptNumber = 1 + previousAttempts.Count + (currentAttempt != null ? 1 : 0);
        var countryCode = await GetCountryCodeAsync(order, settings);
        var locale = await GetLocaleAsync(order.CustomerLanguageId);
        var rows = await BuildCartRowsAsync(order, rate, amountMinor);

        var presetValues = settings.SendPresetValues
            ? await PreparePresetValuesAsync(settings, await addressService.GetAddressByIdAsync(order.BillingAddressId), customer)
            : null;
        var merchantData = SveaMerchantData.Serialize(
            order.OrderGuid, customer?.CustomerGuid ?? Guid.Empty, order.StoreId, SveaCheckoutDefaults.MerchantDataModeBeforePayment);

        // Only send the checkout validation callback URL to Svea when it is a public URL.
        var validationUrl = GetValidationUrl(order.OrderGuid);
        if (!IsPublicUrl(validationUrl))
        {
            await Log($"Skipping Svea checkout-validation callback: '{validationUrl}' is not a public URL (would leak an internal address to Svea).");
            validationUrl = null;
        }

        SveaCheckoutOrder checkoutOrder = null;
        string clientOrderNumber = null;

        // The second pass runs only when the first reply is cancelled or not linked to this order;
        // attemptNumber is raised so a new client order number is built.
        for (var postAttempt = 0; postAttempt < 2; postAttempt++)
        {
            clientOrderNumber = await BuildClientOrderNumberAsync(order, attemptNumber);

            var request = new SveaCreateOrderRequest
            {
                PartnerKey = Guid.TryParse(settings.PartnerKey?.Trim(), out var partnerKey) ? partnerKey : null,
                CountryCode = countryCode,
                Currency = currency,
                ClientOrderNumber = clientOrderNumber,
                Locale = locale,
                MerchantSettings = new SveaMerchantSettings
                {
                    TermsUri = termsUrl,
                    CheckoutUri = checkoutUrl,
                    ConfirmationUri = confirmationUrl,
                    PushUri = GetPushUrl(order.OrderGuid),
                    CheckoutValidationCallBackUri = validationUrl
                },
                Cart = new SveaCart { Items = rows },
                PresetValues = presetValues is { Count: > 0 } ? presetValues : null,
                RequireElectronicIdAuthentication = settings.RequireElectronicIdAuthentication,
                MerchantData = merchantData
            };
            if (showDebugInfo)
                await Log($"Creating Svea checkout for order {order.Id} attempt {attemptNumber}: " +
                    $"clientOrderNumber={clientOrderNumber}, amount={SveaAmount.Format(amountMinor, currency)}, rate={rate}, rows={rows.Count}, country={countryCode}, locale={locale}, " +
                    $"UseSandbox={settings.UseSandbox}, MerchantIdPrefix={settings.MerchantId?.Trim()}, " +
                    $"PresetValues={request.PresetValues?.Count ?? 0}, ValidationCallback={(validationUrl != null ? "set" : "skipped")}");

            checkoutOrder = await apiClient.CreateOrderAsync(request, settings);

            // A missing reply or a non-positive Svea order id aborts on either pass; there is no
            // retry for this case.
            if (checkoutOrder == null || checkoutOrder.OrderId <= 0)
                throw new SveaException($"Svea returned no checkout order for nop order {order.CustomOrderNumber}.", null);

            if (postAttempt == 0 && (checkoutOrder.IsCancelled || !IsLinkedToOrder(checkoutOrder, order)))
            {
                await Log($"Creating Svea checkout for order {order.Id}: Svea returned a terminal sibling (svea={checkoutOrder.OrderId}, status={checkoutOrder.Status}, cno={clientOrderNumber}); retrying once with a fresh attempt number.");
                attemptNumber++;
                continue;
            }

            break;
        }

        // The second pass is never retried, so an unlinked reply there ends the call; a cancelled
        // but linked reply from the second pass is accepted.
        if (!IsLinkedToOrder(checkoutOrder, order))
            throw new SveaException($"Svea supplied only an expired order-reference (svea={checkoutOrder.OrderId}, cno={clientOrderNumber}); no valid checkout order returned.", null);

        // Lock before writing AuthorizationTransactionId: the push callback can run concurrently
        // and ends by writing its result fields to the same order; without the lock its save
        // could finish last and wipe the just‑written transaction id, stranding the order.
        using (await SveaOrderLock.LockAsync(order.OrderGuid, 30000))
        {
            // Reloads the order inside the lock so the save below starts from fields a concurrent
            // push may have just written, not from the caller's stale copy.
            order = await orderService.GetOrderByIdAsync(order.Id);

            var previousId = order.AuthorizationTransactionId;
            // Counts as a replacement only when the stored id parses as a positive number and
            // differs; a first checkout has no usable id, and the same id again is a re-save.
            var replaced = TryParsePositiveLong(previousId, out var previousSveaId)
                && previousSveaId != checkoutOrder.OrderId;

            // Runs while the order still carries the previous Svea id, before the new id
            // overwrites it.
            if (replaced) await RefreshAttemptsAsync(order);

            order.AuthorizationTransactionId = FormatOrderId(checkoutOrder.OrderId);
            order.AuthorizationTransactionResult = DescribeSveaStatus(checkoutOrder, null);
            order.AuthorizationTransactionCode = "";

            await orderService.UpdateOrderAsync(order);

            // Prefers the client order number Svea echoes back and falls back to the one that was
            // sent.
            await SaveOrUpdatePaymentAttemptAsync(order, new SveaPaymentAttempt
            {
                SveaOrderId = checkoutOrder.OrderId,
                ClientOrderNumber = checkoutOrder.ClientOrderNumber ?? clientOrderNumber,
                AmountMinor = amountMinor,
                Rate = rate,
                Currency = currency
            });

            var note = $"Svea order {checkoutOrder.OrderId} created ({SveaAmount.Format(amountMinor, currency)}, cno={checkoutOrder.ClientOrderNumber ?? clientOrderNumber}, {countryCode}/{locale}, status={checkoutOrder.Status}).";
            if (replaced) note += $" Replaced expired Svea order {previousId}.";
            await SaveOrderNoteAsync(order, note, false, false);
        }

        return checkoutOrder;
    }
}
