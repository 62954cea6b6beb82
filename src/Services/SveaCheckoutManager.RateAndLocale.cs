using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using MelveVo.Plugin.Payments.SveaCheckout.Helpers;
using Nop.Core.Domain.Orders;
using Nop.Services.Common;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Payments.SveaCheckout.Services;

public partial class SveaCheckoutManager : ISveaCheckoutManager
{
    /// <summary>
    /// Gets the exchange rate stored on the payment attempt, or the rate calculated for the order.
    /// </summary>
    /// <param name="order">Order</param>
    /// <param name="settings">Svea Checkout settings</param>
    /// <param name="attempt">Payment attempt</param>
    /// <returns></returns>
    public virtual async Task<decimal> CalculateRateByAttemptAsync(
    Order order,
    SveaCheckoutSettings settings,
    SveaPaymentAttempt attempt)
    {
        if (attempt != null && attempt.Rate > 0)
            return attempt.Rate;

        var (_, exchangeRate) = await GetSveaAmountFromOrderAsync(order.OrderTotal, order, settings);
        return exchangeRate;
    }

    /// <summary>
    /// Gets the Svea locale for the culture of the specified language.
    /// </summary>
    public async Task<string> GetSveaLocaleAsync(int languageId)
    {
        var culture = languageId > 0
            ? (await languageService.GetLanguageByIdAsync(languageId))?.LanguageCulture
            : null;

        return SveaLocaleHelper.Map(culture);
    }

    public virtual async Task MarkAfterPaymentOrderAsync(Order order)
    {
        if (order is null)
            return;

        if (await IsAfterPaymentOrderAsync(order))
            return;

        await genericAttributeService.SaveAttributeAsync(
            order,
            SveaCheckoutDefaults.OrderModeAttribute,
            SveaCheckoutDefaults.MerchantDataModeAfterPayment);

        await logger.WarningAsync(
            $"$Svea.ORDER_MODE.Skipped$ orderId={order.Id}, orderGuid={order.OrderGuid}, mode={SveaCheckoutDefaults.OrderModeAttribute}");
    }

    #region Utilities

    protected virtual async Task<string> GetAttributeAsync(Order order, string key)
    {
        return await genericAttributeService.GetAttributeAsync<string>(
            order,
            key);
    }

    #endregion
}
