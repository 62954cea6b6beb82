/*
 * Stand-in for the plug-in's licence component (TestDataPlugin) and its licence server, which
 * cannot be had. It always refuses: no serial number is accepted, no trial was granted or is renewed,
 * so it answers that the trial is over (TrialExpired) and the plug-in's block stays in force. There is
 * no trial end, and it makes no key. No setting, date or start lets it pass.
 */
using Nop.Core;
using Nop.Services.Configuration;
using Nop.Services.Helpers;

namespace MelveVo.Plugin.Payments.SveaCheckout;

public class TestDataPlugin
{
    private const string RefusedMessage = "The licence server cannot be reached: the licence cannot be checked or renewed.";

    private readonly ISettingService _settingService;
    private readonly IStoreContext _storeContext;
    private readonly IWebHelper _webHelper;
    private readonly List<string> _errors = new();
    private readonly List<string> _debug = new();

    public TestDataPlugin(ISettingService settingService, IStoreContext storeContext, IWebHelper webHelper)
    {
        _settingService = settingService;
        _storeContext = storeContext;
        _webHelper = webHelper;
    }

    /// <summary>No trial was granted and no serial number is accepted: the trial is over, whatever the settings hold.</summary>
    public Task<LicenseStatus> GetLicenseStatusAsync() => Task.FromResult(LicenseStatus.TrialExpired);

    public async Task<string> GetMessageAboutLicenceAsync()
    {
        var settings = await _settingService.LoadSettingAsync<SveaCheckoutSettings>();

        return string.IsNullOrWhiteSpace(settings.SerialNumber)
            ? "The trial period of the plug-in is over."
            : "The trial period of the plug-in is over, and the serial number is not accepted.";
    }

    public Task<bool> RefreshRegisterAsync() => Task.FromResult(Refuse(nameof(RefreshRegisterAsync)));

    public Task<bool> RenewTrialPeriodAsync() => Task.FromResult(Refuse(nameof(RenewTrialPeriodAsync)));

    /// <summary>There is no trial period.</summary>
    public string GetTrialPeriodEnd() => string.Empty;

    public async Task<string> GetStoreUrlAsync()
    {
        var store = await _storeContext.GetCurrentStoreAsync();

        return !string.IsNullOrWhiteSpace(store?.Url) ? store.Url : _webHelper.GetStoreLocation();
    }

    public bool HasErrors() => _errors.Count > 0;

    public IList<string> GetErrors() => _errors.ToList();

    public string GetDebug() => string.Join(Environment.NewLine, _debug);

    private bool Refuse(string action)
    {
        _errors.Clear();
        _errors.Add(RefusedMessage);
        _debug.Add($"{DateTime.UtcNow:u} {action}: refused, the licence server is not available.");

        return false;
    }
}
