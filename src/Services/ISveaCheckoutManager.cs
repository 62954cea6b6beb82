using System.Text.Json;
using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.SveaCheckout.Helpers;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Data.Migrations;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Tax;
using Nop.Web.Areas.Admin.Factories;

namespace MelveVo.Plugin.Payments.SveaCheckout.Services;

/// <summary>
/// Manager for Svea Checkout operations, responsible for orchestrating the flow of data between the plugin and Svea Checkout API, handling customer orders, shipping, and payment processing.
/// </summary>
public partial interface ISveaCheckoutManager
{
    /// <summary>
    /// Saves a customer-facing note on the order using the NopCommerce CustomerOrderNote system,
    /// which is displayed in the storefront Order Details page.
    /// </summary>
    /// <param name="order">The order to which the note should be added. Must have a valid CustomerId assigned.</param>
    /// <param name="message">The message to save as the customer note.</param>
    Task SaveCustomerMessageAsync(Order order, string message);

    /// <summary>Logs information-level messages to the NopCommerce admin log.</summary>
    /// <param name="message">Message to log.</param>
    Task LogAdminMessageAsync(string message);

    //-------------------------------------------------------------------------
    // Payment attempt
    //-------------------------------------------------------------------------

    /// <summary>Saves payment attempt metadata to the order's generic attributes for later retrieval (e.g. order mapping diagnostics).</summary>
    /// <param name="order">Order to attach the metadata to.</param>
    /// <param name="attempt">Payment attempt data to save.</param>
    Task SaveOrUpdatePaymentAttemptAsync(Order order, SveaPaymentAttempt attempt);

    /// <summary>
    /// Attempts to cancel an unpaid Svea order via the Admin API.
    /// Returns (false, reason) if the order is already paid or Svea cancel fails.
    /// </summary>
    /// <param name="storeId">Store attributed to (credentials).</param>
    /// <param name="sveaOrderId">Svea order id.</param>
    /// <param name="reason">Human-readable cancel reason for the accounting log.</param>
    Task<(bool Success, string Message)> TryCancelSveaOrderAsync(int storeId, long sveaOrderId, string reason);
}
