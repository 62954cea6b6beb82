/*
 * Picks the warning page after order creation fails: the first non-blank warning in the result, or
 * else a localized failure text with the Svea order id. A different customer gets no back link;
 * otherwise the page links back to one-page checkout.
 */
using MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.SveaCheckout.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.SveaCheckout.Controllers;

public partial class SveaCheckoutController : BasePaymentController
{
    private async Task<IActionResult> HandleFailedOrderAsync(SveaCreateOrderResult result, SveaCheckoutOrder? checkoutOrder, bool differentCustomer)
    {
        var message = result.Warnings.FirstOrDefault(w => !string.IsNullOrWhiteSpace(w))
            ?? string.Format(await _localizationService.GetResourceAsync($"{SveaCheckoutDefaults.LocalizationPrefix}Checkout.Sveacheckout.Order.Failed.Order"), checkoutOrder!.OrderId);

        if (differentCustomer)
            return await RenderWarningAsync(message, null, null);

        if (result.Transient)
            return await RenderWarningAsync(message, BuildOnePageCheckoutUrl(), await GetCheckoutTextAsync());

        return await RenderWarningAsync(message, BuildOnePageCheckoutUrl(), await GetCheckoutTextAsync());
    }
}
