using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Payments;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.SveaCheckout.Services
{
    /// <summary>
    /// Coordinates Svea Checkout operations between nopCommerce and the Svea API client.
    /// </summary>
    public partial interface ISveaCheckoutManager
    {
        #region Settings and URLs

        /// <summary>
        /// Loads Svea Checkout settings from nopCommerce settings and overlays constants from appsettings.json.
        /// </summary>
        Task<SveaCheckoutSettings> LoadSettingsAsync(int storeId);

        /// <summary>
        /// Returns true when the plugin has both API credentials configured.
        /// </summary>
        bool HasCredentials(SveaCheckoutSettings settings);

        /// <summary>
        /// Returns the Svea Checkout base URL for the configured country and mode.
        /// </summary>
        string GetCheckoutBaseUrl(SveaCheckoutSettings settings);

        /// <summary>
        /// Returns the Svea Admin API base URL for the configured country and mode.
        /// </summary>
        string GetAdminBaseUrl(SveaCheckoutSettings settings);

        /// <summary>
        /// Returns the public push callback URL for a nopCommerce order GUID.
        /// Svea uses this callback after checkout status changes.
        /// </summary>
        string GetPushUrl(Guid orderGuid);

        /// <summary>
        /// Returns the public validation callback URL for a nopCommerce order GUID.
        /// Svea can use this callback before payment completion.
        /// </summary>
        string GetValidationUrl(Guid orderGuid);

        /// <summary>
        /// Returns the public push callback URL for a customer's cart checkout.
        /// </summary>
        string GetPushCartUrl(Guid customerGuid, Guid orderGuid);

        /// <summary>
        /// Returns the public validation callback URL for a customer's cart checkout.
        /// </summary>
        string GetValidationCartUrl(Guid customerGuid, Guid orderGuid);

        /// <summary>
        /// Returns true when a URL is public and suitable for Svea merchantSettings.
        /// Svea requires publicly accessible push and validation URLs.
        /// </summary>
        bool IsPublicUrl(string url);

        #endregion

        #region Currency and country helpers

        /// <summary>
        /// Returns the configured Svea currency.
        /// </summary>
        Task<Currency> GetSveaCurrencyAsync(SveaCheckoutSettings settings);

        /// <summary>
        /// Converts and rounds an amount to Svea's minor unit using the exchange rate from a nopCommerce order.
        /// </summary>
        Task<(long Amount, decimal Rate)> GetSveaAmountFromOrderAsync(decimal amountInPrimaryCurrency, Order order, SveaCheckoutSettings settings, decimal? knownRate = null);

        /// <summary>
        /// Converts and rounds an amount to Svea's minor unit using the exchange rate from a cart snapshot.
        /// </summary>
        Task<(long Amount, decimal Rate)> GetSveaAmountFromSnapshotAsync(decimal amountInPrimaryCurrency, SveaCartSnapshot snapshot, SveaCheckoutSettings settings, decimal? knownRate = null);

        /// <summary>
        /// Returns the customer's currency, falling back to working currency or the primary store currency.
        /// </summary>
        Task<Currency> GetCustomerCurrencyAsync(Customer customer, Currency workingCurrency);

        /// <summary>
        /// Returns true when the billing country is allowed for the selected Svea country/provider.
        /// </summary>
        Task<bool> IsCountryAllowedAsync(Address billingAddress, SveaCheckoutSettings settings);

        /// <summary>
        /// Returns the Svea countryCode from the order billing address.
        /// </summary>
        Task<string> GetCountryCodeAsync(Order order, SveaCheckoutSettings settings);

        /// <summary>
        /// Returns the Svea countryCode from a nopCommerce billing address.
        /// Falls back to the configured default country when needed.
        /// </summary>
        Task<string> GetCountryCodeAsync(Address billingAddress, SveaCheckoutSettings settings);

        /// <summary>
        /// Returns the Svea locale for a nopCommerce language.
        /// </summary>
        Task<string> GetLocaleAsync(int languageId);

        #endregion

        #region Cart and checkout orders
        /// <summary>
        /// Builds the clientOrderNumber for a checkout attempt.
        /// The first attempt uses the nopCommerce order number. Later attempts append a suffix.
        /// This is only updated into the Svea order if it is not yet finalized order.
        /// </summary>
        Task<string> BuildClientOrderNumberAsync(Order order, int attemptNumber);

        /// <summary>
        /// Builds Svea order rows from a nopCommerce order. Order's own rows might not be the full cart items.
        /// </summary>
        Task<List<SveaOrderRow>> BuildCartRowsAsync(Order order, decimal rate, long targetTotalMinor);

        /// <summary>
        /// Creates a new Svea Checkout order from the nopCommerce cart/order.
        /// </summary>
        Task<SveaCheckoutOrder> CreateCheckoutOrderAsync(
            Order order,
            Customer customer,
            Store store,
            string checkoutUrl,
            string confirmationUrl,
            string termsUrl);

        /// <summary>
        /// Updates an existing Svea Checkout order after the nopCommerce cart has changed.
        /// </summary>
        /// <param name="order">The nopCommerce order whose current cart state is being synchronized.</param>
        /// <param name="checkoutOrder">The existing Svea Checkout order represented by the payment attempt.</param>
        /// <param name="attempt">The payment attempt to update in place.</param>
        Task<SveaCheckoutOrder> RefreshCartAsync(
            Order order,
            SveaCheckoutOrder checkoutOrder,
            SveaPaymentAttempt attempt);

        #endregion

        #region Pre-login cart support

        /// <summary>
        /// Builds a snapshot from a nopCommerce order.
        /// </summary>
        Task<SveaCartSnapshot> BuildSnapshotFromOrderAsync(Order order);

        /// <summary>
        /// Builds a snapshot from a customer's active nopCommerce shopping cart.
        /// </summary>
        Task<SveaCartSnapshot> BuildSnapshotFromCartAsync(
            IList<ShoppingCartItem> cart,
            Customer customer,
            Store store,
            int languageId,
            Currency customerCurrency);

        /// <summary>
        /// Returns the pending checkout/payment state for a customer.
        /// </summary>
        Task<SveaPendingCheckout> GetPendingCheckoutAsync(Customer customer, int storeId);

        /// <summary>
        /// Saves the pending checkout/payment state.
        /// </summary>
        Task SavePendingCheckoutAsync(Customer customer, int storeId, SveaPendingCheckout pending);

        /// <summary>
        /// For after payment checkouts, the order is already finalized in nopCommerce. Therefore saving values when redirecting to SVEA is not possible, use order cart instead.
        /// Determines if the provided nopCommerce order is after payment checkout.
        /// </summary>
        /// <param name="order">The order</param>
        Task<bool> IsAfterPaymentOrderAsync(Order order);

        /// <summary>
        /// Creates a new Svea Checkout order from the pending cart snapshot.
        /// </summary>
        Task<SveaCheckoutOrder> CreateCheckoutOrderFromCartAsync(
            SveaPendingCheckout pending,
            SveaCartSnapshot snapshot,
            Customer customer,
            Store store,
            string checkoutUrl,
            string confirmationUrl,
            string termsUrl);

        /// <summary>
        /// Refreshes an existing Svea Checkout order from the pending cart snapshot.
        /// </summary>
        Task<SveaCheckoutOrder> RefreshCartFromCartAsync(
            SveaPendingCheckout pending,
            SveaCheckoutOrder checkoutOrder,
            SveaCartSnapshot snapshot,
            Customer customer,
            Store store);

        /// <summary>
        /// Creates a nopCommerce order after Svea Admin has confirmed that the payment is final unregistered.
        /// </summary>
        Task<SveaCreateOrderResult> CreateOrderFromPendingAsync(
            Customer customer,
            Store store,
            SveaPendingCheckout pending,
            SveaPendingAttempt attempt,
            SveaCheckoutOrder checkoutOrder,
            SveaAdminOrder adminOrder);

        /// <summary>
        /// Saves the nopCommerce order number in Svea Admin so Svea can identify and reference the order.
        /// </summary>
        Task SaveOrderNumberInSveaAsync(Order order, long sveaOrderId);

        #endregion

        #region Svea order retrieval

        /// <summary>
        /// Gets the Svea Checkout order and stores the response on the matching nopCommerce order attempt.
        /// </summary>
        Task<SveaCheckoutOrder> GetCheckoutOrderAsync(long sveaOrderId, int storeId);

        /// <summary>
        /// Gets the Svea Admin order. 
        /// </summary>
        Task<SveaAdminOrder> GetAdminOrderAsync(long sveaOrderId, int storeId, bool retry);

        /// <summary>
        /// Checks the Svea Admin order of a paid checkout before the nopCommerce order is created.
        /// Returns "OK" when the checkout may finish, "Continue" when Svea has not registered the order yet,
        /// otherwise "reason|details".
        /// </summary>
        Task<string> CheckSveaFcAsync(long sveaOrderId, bool retry, SveaCheckoutOrder checkoutOrder, int storeId);

        #endregion

        #region Status handling

        /// <summary>
        /// Resolves the most reliable payment state from Svea Checkout and Svea Admin responses.
        /// </summary>
        SveaPaymentState ResolveState(SveaCheckoutOrder checkoutOrder, SveaAdminOrder adminOrder);

        /// <summary>
        /// Checks the local nopCommerce order against Svea status and applies any needed local updates.
        /// </summary>
        Task CheckOrderAsync(Order order, SveaCheckoutOrder checkoutOrder, SveaAdminOrder adminOrder);

        /// <summary>
        /// Returns the nopCommerce order for a GUID.
        /// </summary>
        Task<Order> GetNopOrderAsync(Guid orderGuid);

        #endregion

        #region Order attempts
        /// <summary>
        /// Returns the order's current checkout attempt. The first attempt is stored on the order itself, later attempts are stored in SveaPaymentAttempt.
        /// </summary>
        Task<SveaPaymentAttempt> GetCurrentAttemptAsync(Order order);

        /// <summary>
        /// Returns all previous checkout attempts for the nopOrder.
        /// </summary>
        Task<IList<SveaPaymentAttempt>> GetPreviousAttemptsAsync(Order order);

        /// <summary>
        /// Checks if the supplied Svea order is any of this order's current or previous attempts. Important in case webhook is triggered for a non existing or old attempt. 
        /// Also, the old attempts are deleted in Svea and if there is a push for them, then we will remove them from the SveaPaymentAttempts.
        /// </summary>
        /// <param name="order">The nopCommerce order.</param>
        /// <param name="sveaOrderId">The Svea order id from push.</param>
        Task<bool> IsAttemptOfOrderAsync(Order order, long sveaOrderId);

        /// <summary>
        /// Restores a previous attempt by making it the order's current attempt.
        /// </summary>
        Task<bool> RestoreAttemptAsync(Order order, SveaPaymentAttempt attempt);

        /// <summary>
        /// Finds a previous attempt whose Svea Admin payment is final unregistered and restores it.
        /// This is used when the customer clicks back in Svea Checkout instead of cancelling.
        /// </summary>
        /// <returns>The restored Svea checkout order and payment attempt, or null if no completed attempt exists.</returns>
        Task<(SveaCheckoutOrder checkoutOrder, SveaPaymentAttempt attempt)> FindCompletedPreviousAttemptAsync(Order order);

        #endregion

        #region Capture, refund, void, and delivery

        /// <summary>
        /// Captures a Svea Checkout payment by delivering the Svea order.
        /// Updates local authorization flags and returns the capture task ID when Svea reports that it is in progress.
        /// </summary>
        Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest);

        /// <summary>
        /// Refunds a Svea Checkout payment. Resolves the Svea order ID by querying Svea Checkout for the last payment attempt.
        /// </summary>
        Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);

        /// <summary>
        /// Voids a Svea Checkout payment by cancelling the authorized order.
        /// </summary>
        Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest);

        /// <summary>
        /// Delivers a nopCommerce order. If delivery is not ready, records Svea's wait ID for webhook completion.
        /// </summary>
        Task<(bool success, string description)> DeliverAsync(Order order, SveaAdminOrder adminOrder, SveaCheckoutSettings settings);

        #endregion

        #region Order notes

        /// <summary>
        /// Saves an order note in nopCommerce.
        /// </summary>
        Task SaveOrderNoteAsync(Order order, string note, bool error = false, bool displayToCustomer = false);

        #endregion

    }
}
