using MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.SveaCheckout.Services
{
    /// <summary>
    /// Client for all Svea Checkout API operations.
    /// </summary>
    public interface ISveaApiClient
    {
        /// <summary>
        /// Creates a new Svea Checkout order.
        /// </summary>
        Task<SveaCheckoutOrder> CreateOrderAsync(SveaCreateOrderRequest request, SveaCheckoutSettings settings);

        /// <summary>
        /// Retrieves a Svea Checkout order.
        /// </summary>
        /// <param name="sveaOrderId">The Svea Checkout order id.</param>
        /// <param name="settings">The Svea configuration settings.</param>
        Task<SveaCheckoutOrder> GetCheckoutOrderAsync(long sveaOrderId, SveaCheckoutSettings settings);

        /// <summary>
        /// Updates an existing Svea Checkout order, for example after the nopCommerce cart has changed.
        /// </summary>
        /// <param name="sveaOrderId">The Svea Checkout order id.</param>
        /// <param name="request">Order rows, amounts and metadata to send.</param>
        /// <param name="settings">The Svea configuration settings.</param>
        Task<SveaCheckoutOrder> UpdateOrderAsync(long sveaOrderId, SveaUpdateOrderRequest request, SveaCheckoutSettings settings);

        /// <summary>
        /// Retrieves a Svea Admin order. Only available after succesfully registering the nopCommerce order number via the Svea Admin order.
        /// </summary>
        /// <param name="sveaOrderId">The Svea Admin order id.</param>
        /// <param name="settings">The Svea configuration settings.</param>
        Task<SveaAdminOrder> GetAdminOrderAsync(long sveaOrderId, SveaCheckoutSettings settings);

        /// <summary>
        /// Delivers an order, if delivery.isNotAuthorized is false - the payment will also be authorized. 
        /// Please note that the delivery is made asynchronously due to possible fraud screening and it is recommended to used webhook-based logic or polling to see if it was successful and thereafter update your internal systems and generate receipts and similar documents.
        /// </summary>
        /// <param name="sveaOrderId">The Svea order id</param>
        /// <param name="request">Delivery request</param>
        /// <param name="settings">The svea settings</param>
        Task<SveaTask> DeliverOrderAsync(long sveaOrderId, SveaDeliveryRequest request, SveaCheckoutSettings settings);

        /// <summary>
        /// Cancels undelivered authorized payment.
        /// </summary>
        /// <param name="sveaOrderId">The Svea order id.</param>
        /// <param name="settings">The Svea configuration settings.</param>
        Task CancelOrderAsync(long sveaOrderId, SveaCheckoutSettings settings);

        /// <summary>
        /// Credits an order with a specified amount.
        /// If the amount to credit is larger than the remaining amount not credited, it will be capped to the maximum remain creditable amount.
        /// </summary>
        /// <param name="sveaOrderId">The order id.</param>
        /// <param name="deliveryId">The delivery id returned from a previous deliver call.</param>
        /// <param name="creditedAmountTotal">The discounted, taxed and rounded amount to credit in minor unit.</param>
        /// <param name="settings">The svea settings.</param>
        Task<SveaCreditResponse> CreditAmountAsync(long sveaOrderId, long deliveryId, long creditedAmountTotal, SveaCheckoutSettings settings);

        /// <summary>
        /// Creates a new write-off row and credits it.
        /// </summary>
        /// <param name="sveaOrderId">The order id.</param>
        /// <param name="deliveryId">The delivery id returned from a previous deliver call.</param>
        /// <param name="row">The row to credit.</param>
        /// <param name="settings">The svea settings.</param>
        Task<SveaTask> CreditNewRowAsync(long sveaOrderId, long deliveryId, SveaCreditOrderRow row, SveaCheckoutSettings settings);

        /// <summary>
        /// Creates a new write-off rows and credits them.
        /// </summary>
        /// <param name="sveaOrderId">The order id</param>
        /// <param name="deliveryId">The delivery id returned from a previous deliver call.</param>
        /// <param name="rows">The rows to credit.</param>
        /// <param name="settings">The svea settings.</param>
        Task<SveaTask> CreditNewRowsAsync(long sveaOrderId, long deliveryId, IList<SveaCreditOrderRow> rows, SveaCheckoutSettings settings);

        /// <summary>
        /// Credit the full row of specified orderRows.
        /// </summary>
        /// <param name="sveaOrderId">The order id.</param>
        /// <param name="deliveryId">The delivery id returned from a previous deliver call.</param>
        /// <param name="orderRowIds">The row of the existing order to credit.</param>
        /// <param name="settings">The svea settings.</param>
        Task<SveaTask> CreditOrderRowsAsync(long sveaOrderId, long deliveryId, IList<long> orderRowIds, SveaCheckoutSettings settings);

        /// <summary>
        /// Updates metadata for an existing Svea order.
        /// Existing keys are updated, removed keys are deleted, and new keys are added.
        /// </summary>
        /// <param name="sveaOrderId">The Svea Checkout order id.</param>
        /// <param name="values">The metadata key-value pairs to update.</param>
        /// <param name="settings">The Svea configuration settings.</param>
        Task UpdateOrderMetadataAsync(long sveaOrderId, IDictionary<string, string> values, SveaCheckoutSettings settings);

        /// <summary>
        /// Retrieves a task at a given URI, typically from a Svea create/update/deliver etc response.
        /// </summary>
        Task<SveaTask> GetTaskAsync(Uri taskUri, SveaCheckoutSettings settings);

        /// <summary>
        /// Waits for a Svea task to complete before continuing.
        /// Polls up to <paramref name="maxSeconds"/>, waiting
        /// <see cref="SveaCheckoutDefaults.TaskPollIntervalMs"/> (at least 250ms) before each poll.
        /// </summary>
        /// <param name="task">The task to wait for, typically from a deliver response.</param>
        /// <param name="settings">The Svea configuration settings.</param>
        /// <param name="maxSeconds">Maximum seconds to wait before giving up.</param>
        /// <returns>The last known state of the task; still in progress if it did not complete within <paramref name="maxSeconds"/>.</returns>
        Task<SveaTask> WaitForTaskAsync(SveaTask task, SveaCheckoutSettings settings, int maxSeconds);

        /// <summary>
        /// Tests Svea Checkout credentials.
        /// Returns a short description of the handled test request.
        /// Throws a <see cref="SveaException"/> when the credentials are refused or the request fails.
        /// </summary>
        Task<string> TestCredentialsAsync(SveaCheckoutSettings settings);
    }
}
