/*
 * Handles nopCommerce's system-warning event by asking TestDataPlugin for a licence message and,
 * when one exists, adding it as an admin warning prefixed with PluginLog.SystemName.
 */
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;

namespace MelveVo.Plugin.Payments.SveaCheckout;

public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
{
    private readonly TestDataPlugin _testDataPlugin;

    public SystemWarningCreatedEventConsumer(TestDataPlugin  testDataPlugin)
    {
        _testDataPlugin = testDataPlugin;
    }

    public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
    {
        var message = await _testDataPlugin.GetMessageAboutLicenceAsync();

        // A null or empty message means nothing is added.
        if (string.IsNullOrEmpty(message))
            return;

        eventMessage.SystemWarnings.Add(new SystemWarningModel
        {
            Level = SystemWarningLevel.CopyrightRemovalKey,
            Text = $"{PluginLog.SystemName} > {message}",
            DontEncode = true
        });
    }
}
