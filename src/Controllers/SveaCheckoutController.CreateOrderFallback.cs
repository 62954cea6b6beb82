/*
 * Shared helpers for the partial controller. One creates a store order from a pending checkout
 * together with the admin order, fetched with retry. One renders the error-message view with a
 * single warning and an optional back link. One turns a payment state into a localized
 * cancellation text.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.SveaCheckout.Helpers;
using MelveVo.Plugin.Payments.SveaCheckout.Models;
using MelveVo.Plugin.Payments.SveaCheckout.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;

using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Shipping;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;

using Microsoft.Extensions.Configuration;


namespace MelveVo.Plugin.Payments.SveaCheckout.Controllers
{
    public partial class SveaCheckoutController : BasePaymentController
    {
        #region Utilities

        /// <summary>
        /// Logical view name that ResolveViewPathHelper turns into the path rendered by
        /// InvalidSecureAsync.
        /// </summary>
        private const string InvalidSecureViewPath = "ErrorMessage";

        private async Task<SveaCreateOrderResult> CreateOrderFromPendingWithFallbackAsync(Customer customer, Store store,
    SveaPendingCheckout pending, SveaPendingAttempt attempt, SveaCheckoutOrder checkoutOrder)
        {
            // Fetched first because CreateOrderFromPendingAsync takes the admin order as input.
            var adminOrder = await _sveaCheckoutManager.GetAdminOrderAsync(checkoutOrder.OrderId, store.Id, retry: true);
            var result = await _sveaCheckoutManager.CreateOrderFromPendingAsync(customer, store, pending, attempt, checkoutOrder, adminOrder);

            // Attached to the result so callers can use the admin order without fetching it again.
            result.AdminOrder = adminOrder;
            return result;
        }

        private async Task<IActionResult> InvalidSecureAsync(
    string returnUrl = null,
    string returnText = null,
    string warning = null)
        {
            var model = new ErrorMessageModel
            {
                ReturnUrl = returnUrl,
                ReturnText = returnText
            };

            // Added even when warning is null, so the model carries exactly one warning entry.
            model.Warnings.Add(warning);

            var viewPath = await ResolveViewPathHelper.GetViewPathAsync(InvalidSecureViewPath);

            return View(viewPath, model);
        }
        private async Task<string> GetCancelledMessageAsync(SveaPaymentState state)
        {
            // CheckoutCancelled and Cancelled share the checkout-specific text. Any other state,
            // such as Failed, gets the generic cancelled resource.
            switch (state)
            {
                case SveaPaymentState.CheckoutCancelled:
                case SveaPaymentState.Cancelled:
                    return await _localizationService.GetResourceAsync("Payment.Svea.Checkout.Cancelled");
                default:
                    return await _localizationService.GetResourceAsync("Payment.Svea.Cancelled");
            }
        }

        #endregion
    }
}
