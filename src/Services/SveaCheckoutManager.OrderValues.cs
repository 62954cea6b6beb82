using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.SveaCheckout.Helpers;
using MelveVo.Plugin.Payments.SveaCheckout.Infrastructure.Cache;
using MelveVo.Plugin.Payments.SveaCheckout.Models;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Core.Http.Extensions;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.ScheduleTasks;
using Nop.Services.Shipping;
using Nop.Services.Shipping.Pickup;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Payments.SveaCheckout.Services
{
    /// <summary>
    /// Implements the Svea checkout domain manager functionality.
    /// </summary>
    public partial class SveaCheckoutManager : ISveaCheckoutManager
    {
        #region Methods

        /// <summary>
        /// Adds an order note if one with the same message text doesn't already exist.
        /// </summary>
        /// <param name="order">The order to annotate.</param>
        /// <param name="note">The note text.</param>
        /// <param name="error">Whether the note describes an error.</param>
        public virtual async Task AddUniqueOrderNoteAsync(Order order, string note, bool error)
        {
            var notes = await orderService.GetOrderNotesByOrderIdAsync(order.Id);
            if(notes.Any(n => string.Equals(n.Note, note, StringComparison.Ordinal)))
                return;
            await SaveOrderNoteAsync(order, note, error, false);
        }

        /// <summary>
        /// Records previous payment attempts under the configured attribute.
        /// </summary>
        /// <param name="order">The order.</param>
        /// <param name="attempts">The previous attempts.</param>
        public virtual async Task SavePreviousOrdersAsync(Order order, IEnumerable<SveaPaymentAttempt> attempts)
        {
            var serialized = string.Join(";", attempts
                .Where(a => a != null && a.SveaOrderId > 0)
                .Take(SveaCheckoutDefaults.PreviousOrdersMax)
                .Select(SveaPaymentAttempt.Serialize));
            await genericAttributeService.SaveAttributeAsync(order, SveaCheckoutDefaults.PreviousOrdersAttribute, serialized);
        }

        /// <summary>
        /// Stores the PayBy value for the Svea Checkout payment in the order's custom values.
        /// </summary>
        /// <param name="order">The order.</param>
        /// <param name="paymentType">The chosen payment type.</param>
        public virtual async Task SetPayByForOrderAsync(Order order, string paymentType)
        {
            if(string.IsNullOrWhiteSpace(paymentType))
                return;
            var payBy = SveaCheckoutDefaults.PayByPrefix + paymentType.Trim();
            order = await orderService.GetOrderByIdAsync(order.Id);
            var cv = new CustomValues();
            cv.FillByXml(order.CustomValuesXml, false);
            var key = await localizationService.GetResourceAsync("MelveVo.SveaCheckout.PayByKey");
            if(string.IsNullOrWhiteSpace(key))
                key = "PayBy";
            if(cv.TryGetValue(key, out var current) && string.Equals(current.Value, payBy, StringComparison.Ordinal))
                return;
            cv[key] = new CustomValue { Name = key, Value = payBy };
            order.CustomValuesXml = cv.SerializeToXml();
            await orderService.UpdateOrderAsync(order);
        }
        #endregion
    }
}
