namespace MelveVo.Plugin.Payments.SveaCheckout.Controllers;

public static class SveaConnection
{
    /// <summary>
    /// Whether unpaid orders are left pending for a clean-up; no setting turns it on.
    /// </summary>
    public static bool UseCleanUpUnpaidOrders(SveaCheckoutSettings settings) => false;
}
