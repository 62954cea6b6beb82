/*
 * Makes an order's authorization transaction ID point at the Svea order of a given payment
 * attempt, recovering that attempt from the order's stored list of previous attempts when needed.
 * It returns true when the ID already matches or was recovered, and false when the attempt is not
 * among the previous attempts. On recovery the recovered attempt and the current attempt swap
 * places: the previous list is rewritten, the order's authorization fields are replaced, the
 * recovered attempt is saved and a note records both IDs.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using MelveVo.Plugin.Payments.SveaCheckout.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Discounts;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Payments.SveaCheckout.Services
{
    /// <summary>
    /// Represents SveaCheckout manager
    /// </summary>
    public partial class SveaCheckoutManager : ISveaCheckoutManager
    {
        public async Task<bool> EnsureOrderIdAsync(Order order, SveaPaymentAttempt attempt)
        {
            // Reloads the order so the check and the update below work on the stored state rather
            // than the caller's copy.
            order = await orderService.GetOrderByIdAsync(order.Id);
            var transactionId = order.AuthorizationTransactionId;
            if (IsTransactionIdOf(transactionId, attempt.SveaOrderId))
                return true;

            var previousAttempts = await GetPreviousAttemptsAsync(order);
            var stored = previousAttempts.FirstOrDefault(x => x.SveaOrderId == attempt.SveaOrderId);
            // Only an attempt the order has already recorded can be recovered; an unknown Svea
            // order ID changes nothing.
            if (stored is null)
                return false;

            // Drops the recovered attempt and puts the current one first, so the two trade places;
            // for example current A with previous [B, C], recovering C, gives previous [A, B].
            var otherAttempts = previousAttempts.Where(x => x.SveaOrderId != attempt.SveaOrderId).ToList();
            var currentAttempt = await GetCurrentAttemptAsync(order);
            if (currentAttempt is not null)
                otherAttempts.Insert(0, currentAttempt);
            await SavePreviousOrdersAsync(order, otherAttempts);

            order.AuthorizationTransactionId = FormatOrderId(stored.SveaOrderId);
            // The result and code belonged to the replaced Svea order, so they are cleared along
            // with the ID.
            order.AuthorizationTransactionResult = "";
            order.AuthorizationTransactionCode = "";
            await orderService.UpdateOrderAsync(order);

            // transactionId still holds the value read before the update, so the note names the ID
            // that was replaced.
            await SaveOrUpdatePaymentAttemptAsync(order, stored);
            await SaveOrderNoteAsync(
                order,
                $"Recovered Svea order ID {stored.SveaOrderId} from previous attempt. " +
                $"Replaced previous order ID {transactionId}.",
                false,
                false);
            return true;
        }
    }
}
