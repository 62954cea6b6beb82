/*
 * License states the plugin can report; numbering skips 2, so stored values must keep these
 * numbers.
 */
namespace MelveVo.Plugin.Payments.SveaCheckout
{
    public enum LicenseStatus
    {
        Unregistered = 0,

        Registered = 1,

        Expired = 3,

        BadProof = 4,

        BadSerialNumber = 5,

        Development = 6,

        ContactToSupport = 7,

        TrialExpired = 8
    }
}
