// Example host: the cart / checkout page's model.
using Nop.Core.Domain.Catalog;
using Nop.Services.Payments;

namespace ExampleHost.Models;

public class CartModel
{
    public List<Product> Products { get; set; } = new();
    public List<CartLineModel> Lines { get; } = new();
    public decimal SubTotal { get; set; }
    public decimal? Total { get; set; }
    public IPaymentMethod PaymentMethod { get; set; }
    public string PaymentMethodName { get; set; }
    public string PaymentMethodDescription { get; set; }
    public decimal PaymentMethodFee { get; set; }
    public List<string> Errors { get; } = new();
}

public class CartLineModel
{
    public int ItemId { get; set; }
    public string Name { get; set; }
    public int Quantity { get; set; }
    public decimal SubTotal { get; set; }
}
