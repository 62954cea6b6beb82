namespace MelveVo.Plugin.Payments.SveaCheckout.Domain;

public static class SveaStateExtensions
{
    /// <summary>
    /// Parses a payment state name; an unknown state is Pending (not determined).
    /// </summary>
    public static SveaPaymentState ToSveaPaymentState(this string value)
        => Enum.TryParse(value, true, out SveaPaymentState state) ? state : SveaPaymentState.Pending;

    /// <summary>
    /// Parses a fraud control state name; an unknown state is None.
    /// </summary>
    public static SveaFraudControlState ToSveaFcState(this string value)
        => Enum.TryParse(value, true, out SveaFraudControlState state) ? state : SveaFraudControlState.None;
}
