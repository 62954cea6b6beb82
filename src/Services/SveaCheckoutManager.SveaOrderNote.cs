/*
 * Builds one plain-text order note that describes a Svea order from its checkout session and, when
 * there is one, its admin order. Labels come from DormeFen.SveaCheckout.SaveOrderNoteAsync, and
 * lines for optional values are left out when those values are blank or missing. Where both
 * sources have a value, such as currency, company flag or email, the admin order is preferred. The
 * note is stored as a non-error note that the customer cannot see.
 */
using MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.SveaCheckout.Helpers;
using Newtonsoft.Json;
using Nop.Core.Domain.Orders;
using System.Text;

namespace MelveVo.Plugin.Payments.SveaCheckout.Services;

/// <summary>
/// Implementation of the Svea Checkout manager
/// </summary>
public partial class SveaCheckoutManager : ISveaCheckoutManager
{
    #region Methods

    /// <summary>
    /// Saves a note with the Svea order details to the order
    /// </summary>
    /// <param name="adminOrder">Svea admin order, if any</param>
    /// <param name="checkoutOrder">Svea checkout order</param>
    /// <param name="order">Order</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public async Task SaveOrderNoteAsync(SveaAdminOrder adminOrder, SveaCheckoutOrder checkoutOrder, Order order)
    {
        // The admin order's currency is preferred and is used for every admin and delivery amount
        // below.
        var currency = adminOrder?.Currency ?? checkoutOrder.Currency;

        var sb = new StringBuilder();
        sb.AppendLine(DormeFen.SveaCheckout.SaveOrderNoteAsync.checkoutOrderLabel);
        sb.AppendLine($"{DormeFen.SveaCheckout.SaveOrderNoteAsync.nopPaymentStatus}: {order.PaymentStatus}");
        sb.AppendLine($"{DormeFen.SveaCheckout.SaveOrderNoteAsync.sveaOrderId}: {checkoutOrder.OrderId}");
        if (!string.IsNullOrWhiteSpace(checkoutOrder.ClientOrderNumber))
            sb.AppendLine($"{DormeFen.SveaCheckout.SaveOrderNoteAsync.clientReferenceBr}: {checkoutOrder.ClientOrderNumber}");
        sb.AppendLine($"{DormeFen.SveaCheckout.SaveOrderNoteAsync.statusLabel}: {checkoutOrder.Status}");
        // The cart total is formatted with the checkout order's own currency, not the
        // admin-preferred one.
        sb.AppendLine($"{DormeFen.SveaCheckout.SaveOrderNoteAsync.cartTotalLabel}: {SveaAmount.Format(checkoutOrder.CartTotalMinor(), checkoutOrder.Currency)}");
        if (!string.IsNullOrWhiteSpace(checkoutOrder.PaymentType))
            sb.AppendLine($"{DormeFen.SveaCheckout.SaveOrderNoteAsync.paymentTypeLabel}: {checkoutOrder.PaymentType}");
        if (!string.IsNullOrWhiteSpace(checkoutOrder.Payment?.PaymentMethodType))
            sb.AppendLine($"{DormeFen.SveaCheckout.SaveOrderNoteAsync.paymentMethodLabel}: {checkoutOrder.Payment.PaymentMethodType}");
        if (!string.IsNullOrWhiteSpace(checkoutOrder.Payment?.CampaignCode))
            sb.AppendLine($"{DormeFen.SveaCheckout.SaveOrderNoteAsync.campaignCodeLabel}: {checkoutOrder.Payment.CampaignCode}");
        // The boolean is written in lower case, so the note shows true or false.
        if (checkoutOrder.SveaWillBuyOrder.HasValue)
            sb.AppendLine($"{DormeFen.SveaCheckout.SaveOrderNoteAsync.sveaCreditingLabel}: {checkoutOrder.SveaWillBuyOrder.Value.ToString().ToLowerInvariant()}");
        // When there is no admin order, the company flag falls back to the checkout customer. If
        // neither is known, the line is left out.
        var isCompany = adminOrder?.IsCompany ?? checkoutOrder.Customer?.IsCompany;
        if (isCompany.HasValue)
            sb.AppendLine($"{DormeFen.SveaCheckout.SaveOrderNoteAsync.businessLabel}: {(isCompany.Value ? DormeFen.SveaCheckout.SaveOrderNoteAsync.yesWord : DormeFen.SveaCheckout.SaveOrderNoteAsync.noWord)}");
        var email = adminOrder?.EmailAddress ?? checkoutOrder.EmailAddress;
        if (!string.IsNullOrWhiteSpace(email)) sb.AppendLine($"{DormeFen.SveaCheckout.SaveOrderNoteAsync.emailLabelBr}: {email}");
        if (!string.IsNullOrWhiteSpace(checkoutOrder.CountryCode)) sb.AppendLine($"{DormeFen.SveaCheckout.SaveOrderNoteAsync.countryLabel}: {checkoutOrder.CountryCode}");
        if (!string.IsNullOrWhiteSpace(checkoutOrder.Locale)) sb.AppendLine($"{DormeFen.SveaCheckout.SaveOrderNoteAsync.localeLabel}: {checkoutOrder.Locale}");

        // The admin section is separated from the checkout details by a blank line.
        if (adminOrder is not null)
        {
            sb.AppendLine();
            // A missing system status is shown with the unknownStatus label, and the status
            // message is appended only when it is non-blank.
            sb.AppendLine($"{DormeFen.SveaCheckout.SaveOrderNoteAsync.orderStatusLabel}: {adminOrder.OrderStatus} / {adminOrder.SystemStatus ?? DormeFen.SveaCheckout.SaveOrderNoteAsync.unknownStatus}" +
                          (string.IsNullOrWhiteSpace(adminOrder.SystemStatusMessage) ? "" : $" - {adminOrder.SystemStatusMessage}{DormeFen.SveaCheckout.SaveOrderNoteAsync.systemStatusMessageSuffix}"));
            if (!string.IsNullOrWhiteSpace(adminOrder.PaymentType))
                sb.AppendLine($"{DormeFen.SveaCheckout.SaveOrderNoteAsync.adminPaymentLabel}: {adminOrder.PaymentType}");
            if (!string.IsNullOrWhiteSpace(adminOrder.PaymentCreditStatus))
                sb.AppendLine($"{DormeFen.SveaCheckout.SaveOrderNoteAsync.creditStatusLabel}: {adminOrder.PaymentCreditStatus}");
            sb.AppendLine($"{DormeFen.SveaCheckout.SaveOrderNoteAsync.sveaOrderTotalLabel}: {SveaAmount.Format(adminOrder.OrderAmount, currency)}");
            if (adminOrder.CancelledAmount > 0) sb.AppendLine($"{DormeFen.SveaCheckout.SaveOrderNoteAsync.cancelledLabel}: {SveaAmount.Format(adminOrder.CancelledAmount, currency)}");
            if (adminOrder.SveaWillBuy.HasValue) sb.AppendLine($"{DormeFen.SveaCheckout.SaveOrderNoteAsync.sveaCreditsCustomerLabel}: {adminOrder.SveaWillBuy.Value.ToString().ToLowerInvariant()}");
            if (adminOrder.ExpirationDate.HasValue) sb.AppendLine($"{DormeFen.SveaCheckout.SaveOrderNoteAsync.expiresLabel}: {FormatUtcDate(adminOrder.ExpirationDate)}");
            sb.AppendLine($"{DormeFen.SveaCheckout.SaveOrderNoteAsync.allowedActionsLabel}: {SveaActions.ToText(adminOrder.Actions)}");

            // Each non-null delivery gets one line with its total, credited amount, invoice (when
            // present) and allowed actions. A null delivery list adds no lines.
            foreach (var delivery in adminOrder.Deliveries?.Where(d => d is not null) ?? [])
                sb.AppendLine($"{DormeFen.SveaCheckout.SaveOrderNoteAsync.deliveryLabelBr} id {delivery.Id}, total {SveaAmount.Format(delivery.DeliveryAmount, currency)}, credited {SveaAmount.Format(delivery.CreditedAmount, currency)}" +
                              (delivery.InvoiceId is null ? "" : $", invoice {delivery.InvoiceId}") + $", actions {SveaActions.ToText(delivery.Actions)}");

            // The link is serialized compactly and its surrounding quotes are trimmed, so a JSON
            // string yields its bare text.
            var detailsLink = adminOrder.OrderLink?.ToString(Formatting.None).Trim('"');
            // The link is only added when it is non-blank and differs from nullOrderLink, and it
            // is cut to 500 characters.
            if (!string.IsNullOrWhiteSpace(detailsLink) && detailsLink != DormeFen.SveaCheckout.SaveOrderNoteAsync.nullOrderLink)
                sb.AppendLine($"{DormeFen.SveaCheckout.SaveOrderNoteAsync.adminConsoleLink}: {Truncate(detailsLink, 500)}");
        }

        // The note is saved without being logged as an error and is hidden from the customer.
        await SaveOrderNoteAsync(order, sb.ToString(), false, false);
    }

    #endregion
}
