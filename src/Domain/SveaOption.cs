namespace MelveVo.Plugin.Payments.SveaCheckout.Domain;

/// <summary>
/// Names of the optional data of a Svea Checkout cart.
/// </summary>
public enum SveaOption
{
    CustomerData = 0
}
