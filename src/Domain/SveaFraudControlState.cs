namespace MelveVo.Plugin.Payments.SveaCheckout.Domain;

/// <summary>
/// Fraud control state of a Svea Checkout order.
/// </summary>
public enum SveaFraudControlState
{
    None = 0,

    Blocked = 1
}
