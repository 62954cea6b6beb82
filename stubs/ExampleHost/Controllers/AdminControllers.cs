// Example host: the few admin pages of nopCommerce that drive the plug-in: the order page with capture / refund /
// partial refund / void, the payment methods list with install / uninstall and the configuration link, system warnings,
// All settings.
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Events;
using Nop.Services.Configuration;
using Nop.Services.Orders;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Framework.Controllers;

namespace ExampleHost.Controllers;

/// <summary>
/// Unlike nopCommerce's admin, these actions check no permission before capturing, refunding or
/// voiding.
/// </summary>
[Area("Admin")]
public class OrderController : Controller
{
    private readonly IOrderService _orderService;
    private readonly IOrderProcessingService _orderProcessingService;

    public OrderController(IOrderService orderService, IOrderProcessingService orderProcessingService)
    {
        _orderService = orderService;
        _orderProcessingService = orderProcessingService;
    }

    [HttpGet]
    public Task<IActionResult> Edit(int id) => ShowAsync(id, null);

    [HttpPost, ActionName("Edit"), FormValueRequired("captureorder")]
    public async Task<IActionResult> CaptureOrder(int id) =>
        await ShowAsync(id, await TryAsync(async () => await _orderProcessingService.CaptureAsync(await _orderService.GetOrderByIdAsync(id))));

    [HttpPost, ActionName("Edit"), FormValueRequired("refundorder")]
    public async Task<IActionResult> RefundOrder(int id) =>
        await ShowAsync(id, await TryAsync(async () => await _orderProcessingService.RefundAsync(await _orderService.GetOrderByIdAsync(id))));

    [HttpPost, ActionName("Edit"), FormValueRequired("partialrefundorder")]
    public async Task<IActionResult> PartiallyRefundOrder(int id, decimal amountToRefund) =>
        await ShowAsync(id, await TryAsync(async () => await _orderProcessingService.PartiallyRefundAsync(await _orderService.GetOrderByIdAsync(id), amountToRefund)));

    [HttpPost, ActionName("Edit"), FormValueRequired("voidorder")]
    public async Task<IActionResult> VoidOrder(int id) =>
        await ShowAsync(id, await TryAsync(async () => await _orderProcessingService.VoidAsync(await _orderService.GetOrderByIdAsync(id))));

    /// <summary>As nopCommerce's admin: an exception of the order processing service (e.g. "Cannot do capture for order.") is shown as an error.</summary>
    private static async Task<IList<string>> TryAsync(Func<Task<IList<string>>> operation)
    {
        try
        {
            return await operation();
        }
        catch (Exception exception)
        {
            return new List<string> { exception.Message };
        }
    }

    private async Task<IActionResult> ShowAsync(int id, IList<string> errors)
    {
        var order = await _orderService.GetOrderByIdAsync(id);
        // An unknown id gets NotFound here, whereas nopCommerce's admin redirects to the order
        // list.
        if (order == null)
            return NotFound();

        ViewBag.Errors = errors ?? new List<string>();
        ViewBag.Notes = await _orderService.GetOrderNotesByOrderIdAsync(order.Id);
        ViewBag.CanCapture = await _orderProcessingService.CanCaptureAsync(order);
        ViewBag.CanRefund = await _orderProcessingService.CanRefundAsync(order);
        ViewBag.CanPartiallyRefund = await _orderProcessingService.CanPartiallyRefundAsync(order, decimal.Zero);
        ViewBag.CanVoid = await _orderProcessingService.CanVoidAsync(order);

        return View("~/Views/Admin/OrderEdit.cshtml", order);
    }
}

[Area("Admin")]
public class PaymentController : Controller
{
    public async Task<IActionResult> Methods()
    {
        var paymentMethod = await HostSetup.LoadPluginAsync(HttpContext.RequestServices);
        ViewBag.Installed = await HostSetup.IsInstalledAsync(HttpContext.RequestServices);
        ViewBag.Active = HttpContext.RequestServices.GetRequiredService<Nop.Services.Payments.IPaymentPluginManager>().IsPluginActive(paymentMethod);

        return View("~/Views/Admin/PaymentMethods.cshtml", paymentMethod);
    }

    [HttpPost]
    public async Task<IActionResult> Install()
    {
        // The stub calls InstallAsync at once, while nopCommerce only marks the plug-in for
        // install and runs it when the application restarts.
        if (!await HostSetup.IsInstalledAsync(HttpContext.RequestServices))
            await (await HostSetup.LoadPluginAsync(HttpContext.RequestServices)).InstallAsync();

        return RedirectToAction(nameof(Methods));
    }

    [HttpPost]
    public async Task<IActionResult> Uninstall()
    {
        if (await HostSetup.IsInstalledAsync(HttpContext.RequestServices))
            await (await HostSetup.LoadPluginAsync(HttpContext.RequestServices)).UninstallAsync();

        return RedirectToAction(nameof(Methods));
    }
}

[Area("Admin")]
public class CommonController : Controller
{
    private readonly IEventPublisher _eventPublisher;

    public CommonController(IEventPublisher eventPublisher)
    {
        _eventPublisher = eventPublisher;
    }

    /// <summary>System warnings: the host's own list, then the consumers of SystemWarningCreatedEvent add theirs.</summary>
    public async Task<IActionResult> Warnings()
    {
        var systemWarningCreatedEvent = new SystemWarningCreatedEvent();
        systemWarningCreatedEvent.SystemWarnings.Add(new SystemWarningModel
        {
            Level = SystemWarningLevel.Pass,
            Text = "The example host is running (nopCommerce stand-in)."
        });
        await _eventPublisher.PublishAsync(systemWarningCreatedEvent);

        return View("~/Views/Admin/Warnings.cshtml", systemWarningCreatedEvent.SystemWarnings);
    }

    /// <summary>
    /// The system information page shows the warnings list here, whereas nopCommerce gives it a
    /// separate page with its own model.
    /// </summary>
    public Task<IActionResult> SystemInfo() => Warnings();
}

[Area("Admin")]
public class SettingController : Controller
{
    private readonly ISettingService _settingService;

    public SettingController(ISettingService settingService)
    {
        _settingService = settingService;
    }

    /// <summary>All settings: every stored setting (name, value, store id), and the form that adds one or changes its value.</summary>
    [HttpGet]
    public async Task<IActionResult> AllSettings() => View("~/Views/Admin/AllSettings.cshtml", await _settingService.GetAllSettingsAsync());

    [HttpPost, ActionName("AllSettings")]
    public async Task<IActionResult> SaveSetting(string name, string value, int storeId)
    {
        if (!string.IsNullOrWhiteSpace(name))
            await _settingService.SetSettingAsync(name, value, storeId);

        return await AllSettings();
    }
}
