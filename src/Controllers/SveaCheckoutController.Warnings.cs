using Nop.Core.Domain.Orders;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.SveaCheckout.Controllers;

public partial class SveaCheckoutController : BasePaymentController
{
    #region Methods

    #region Payment

    protected async Task<IList<string>> GetWarningsAsync(
        IList<ShoppingCartItem> cart)
    {
        var warnings = new List<string>();
        var currency = await _workContext.GetWorkingCurrencyAsync();

        //validate the entire shopping cart
        if (!await _orderProcessingService.ValidateMinOrderSubtotalAmountAsync(cart))
        {
            var minOrderSubtotalAmount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(_orderSettings.MinOrderSubtotalAmount, currency);
            warnings.Add(string.Format(await _localizationService.GetResourceAsync("MelveVo.Plugin.Payments.SveaCheckout.MinOrderSubtotalAmount"), await _priceFormatter.FormatPriceAsync(minOrderSubtotalAmount, true, false)));
        }

        //validate the entire shopping cart
        if (!await _orderProcessingService.ValidateMinOrderTotalAmountAsync(cart))
        {
            var minOrderTotalAmount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(_orderSettings.MinOrderTotalAmount, currency);
            warnings.Add(string.Format(await _localizationService.GetResourceAsync("MelveVo.Plugin.Payments.SveaCheckout.MinOrderTotalAmount"), await _priceFormatter.FormatPriceAsync(minOrderTotalAmount, true, false)));
        }

        return warnings;
    }

    /// <summary>
    /// Check whether the payment workflow is implemented by this plugin and whether the plugin is active
    /// </summary>
    /// <returns>
    /// The task result indicates whether the payment workflow is implemented
    /// </returns>
    private async Task<bool> IsPluginActiveAsync()
    {
        var processor = await _paymentPluginManager.LoadPluginBySystemNameAsync(PluginLog.SystemName);
        return processor is SveaCheckoutProcessor && _paymentPluginManager.IsPluginActive(processor);
    }

    /// <summary>
    /// Log message
    /// </summary>
    /// <param name="message">Message</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    private async Task LogMessageAsync(string? message)
    {
        if (!_debugLoggingEnabled || _logger == null)
            return;

        await _logger.InformationAsync(message);
    }

    #endregion Payment 

    #endregion Methods

}
