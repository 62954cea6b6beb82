// Example host: the storefront pages that nopCommerce offers and the plug-in links to (home, cart with the payment
// method's payment info, checkout / place order, completed, the customer's orders, order details with Retry payment,
// topics).
using ExampleHost.Models;
using MelveVo.Plugin.Payments.SveaCheckout;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.StandIn;
using Nop.Web.Framework.Controllers;

namespace ExampleHost.Controllers;

public class ShopController : Controller
{
    private readonly MemoryStore _memory;
    private readonly IWorkContext _workContext;
    private readonly IStoreContext _storeContext;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly IProductService _productService;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    private readonly IPaymentPluginManager _paymentPluginManager;
    private readonly IPaymentService _paymentService;
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly IOrderService _orderService;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly ILocalizationService _localizationService;

    public ShopController(MemoryStore memory, IWorkContext workContext, IStoreContext storeContext,
        IShoppingCartService shoppingCartService, IProductService productService,
        IOrderTotalCalculationService orderTotalCalculationService, IPaymentPluginManager paymentPluginManager,
        IPaymentService paymentService, IOrderProcessingService orderProcessingService, IOrderService orderService,
        IGenericAttributeService genericAttributeService, ILocalizationService localizationService)
    {
        _memory = memory;
        _workContext = workContext;
        _storeContext = storeContext;
        _shoppingCartService = shoppingCartService;
        _productService = productService;
        _orderTotalCalculationService = orderTotalCalculationService;
        _paymentPluginManager = paymentPluginManager;
        _paymentService = paymentService;
        _orderProcessingService = orderProcessingService;
        _orderService = orderService;
        _genericAttributeService = genericAttributeService;
        _localizationService = localizationService;
    }

    public IActionResult Index()
    {
        lock (_memory.Sync)
            return View(_memory.Products.Where(product => product.Published && !product.Deleted).ToList());
    }

    [HttpPost]
    public async Task<IActionResult> AddToCart(int productId, int quantity = 1)
    {
        var customer = await _workContext.GetCurrentCustomerAsync();
        var store = await _storeContext.GetCurrentStoreAsync();
        // The item goes straight into memory without the warnings nopCommerce's cart service
        // checks, such as stock, quantity limits or an unpublished product.
        lock (_memory.Sync)
        {
            var item = _memory.ShoppingCartItems.FirstOrDefault(item => item.CustomerId == customer.Id && item.StoreId == store.Id
                && item.ProductId == productId && item.ShoppingCartType == ShoppingCartType.ShoppingCart);
            if (item != null)
                item.Quantity += quantity;
            else
                _memory.ShoppingCartItems.Add(new ShoppingCartItem
                {
                    Id = _memory.NextId(), CustomerId = customer.Id, StoreId = store.Id, ProductId = productId, Quantity = quantity,
                    ShoppingCartType = ShoppingCartType.ShoppingCart, CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow
                });
        }

        return RedirectToRoute("ShoppingCart");
    }

    [HttpPost]
    public IActionResult RemoveFromCart(int itemId)
    {
        lock (_memory.Sync)
            _memory.ShoppingCartItems.RemoveAll(item => item.Id == itemId);

        return RedirectToRoute("ShoppingCart");
    }

    public async Task<IActionResult> Cart() => View("Cart", await PrepareCartAsync());

    /// <summary>The checkout page (routes Checkout and OpcCheckout): the cart, the payment method with its payment info, place order.</summary>
    [HttpGet]
    public async Task<IActionResult> Checkout() => View("Cart", await PrepareCartAsync());

    /// <summary>Place order: PlaceOrderAsync, then PostProcessPaymentAsync, following its redirect.</summary>
    [HttpPost, ActionName("Checkout")]
    public async Task<IActionResult> PlaceOrder()
    {
        var model = await PrepareCartAsync();
        if (model.PaymentMethod == null)
            return View("Cart", model);

        var customer = await _workContext.GetCurrentCustomerAsync();
        var store = await _storeContext.GetCurrentStoreAsync();

        model.Errors.AddRange(await model.PaymentMethod.ValidatePaymentFormAsync(Request.Form));
        if (model.Errors.Any())
            return View("Cart", model);

        var processPaymentRequest = await model.PaymentMethod.GetPaymentInfoAsync(Request.Form) ?? new ProcessPaymentRequest();
        processPaymentRequest.StoreId = store.Id;
        processPaymentRequest.CustomerId = customer.Id;
        // The plug-in's system name is set directly, whereas nopCommerce takes the method the
        // customer chose in the payment methods step.
        processPaymentRequest.PaymentMethodSystemName = PluginLog.SystemName;
        processPaymentRequest.OrderGuid = Guid.NewGuid();
        processPaymentRequest.OrderGuidGeneratedOnUtc = DateTime.UtcNow;

        var placeOrderResult = await _orderProcessingService.PlaceOrderAsync(processPaymentRequest);
        if (!placeOrderResult.Success)
        {
            model.Errors.AddRange(placeOrderResult.Errors);
            return View("Cart", model);
        }

        if (await PostProcessPaymentRedirectsAsync(placeOrderResult.PlacedOrder))
            return new EmptyResult();

        return RedirectToRoute("CheckoutCompleted", new { orderId = placeOrderResult.PlacedOrder.Id });
    }

    /// <summary>The payment info step (route CheckoutPaymentInfo): the selected payment method's payment info, as nopCommerce shows it.</summary>
    public async Task<IActionResult> PaymentInfo()
    {
        var customer = await _workContext.GetCurrentCustomerAsync();
        var store = await _storeContext.GetCurrentStoreAsync();
        var systemName = await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, store.Id);
        var paymentMethod = string.IsNullOrEmpty(systemName) ? null : await _paymentPluginManager.LoadPluginBySystemNameAsync(systemName, customer, store.Id);
        if (paymentMethod == null)
            return RedirectToRoute("ShoppingCart");

        return View(paymentMethod);
    }

    public async Task<IActionResult> Completed(int orderId)
    {
        var order = await _orderService.GetOrderByIdAsync(orderId);
        if (order == null || order.CustomerId != (await _workContext.GetCurrentCustomerAsync()).Id)
            return RedirectToRoute("Homepage");

        return View(order);
    }

    [HttpGet]
    public async Task<IActionResult> OrderDetails(int orderId)
    {
        var order = await _orderService.GetOrderByIdAsync(orderId);
        // For another customer's order nopCommerce returns Challenge, but this stub returns
        // Unauthorized.
        if (order == null || order.Deleted || order.CustomerId != (await _workContext.GetCurrentCustomerAsync()).Id)
            return Unauthorized();

        ViewBag.Title = await _localizationService.GetResourceAsync("PageTitle.OrderDetails");
        ViewBag.Items = await _orderService.GetOrderItemsAsync(order.Id);
        ViewBag.Notes = await _orderService.GetOrderNotesByOrderIdAsync(order.Id, true);
        ViewBag.CanRePostProcessPayment = await _paymentService.CanRePostProcessPaymentAsync(order);

        return View(order);
    }

    /// <summary>Retry payment: PostProcessPaymentAsync for the order again, following its redirect.</summary>
    [HttpPost, ActionName("OrderDetails"), FormValueRequired("repost-payment")]
    public async Task<IActionResult> RePostPayment(int orderId)
    {
        var order = await _orderService.GetOrderByIdAsync(orderId);
        if (order == null || order.Deleted || order.CustomerId != (await _workContext.GetCurrentCustomerAsync()).Id)
            return Unauthorized();

        if (await _paymentService.CanRePostProcessPaymentAsync(order) && await PostProcessPaymentRedirectsAsync(order))
            return new EmptyResult();

        return RedirectToRoute("OrderDetails", new { orderId });
    }

    public async Task<IActionResult> Orders()
    {
        var customer = await _workContext.GetCurrentCustomerAsync();
        lock (_memory.Sync)
            return View(_memory.Orders.Where(order => order.CustomerId == customer.Id && !order.Deleted).OrderByDescending(order => order.Id).ToList());
    }

    /// <summary>
    /// The topic is not loaded, so the view gets only the name; nopCommerce turns the name into a
    /// stored topic and shows its body.
    /// </summary>
    public IActionResult Topic(string seName) => View("Topic", seName);

    /// <summary>PostProcessPaymentAsync for the order; true when the method redirected the browser (the response is then its own).</summary>
    private async Task<bool> PostProcessPaymentRedirectsAsync(Order order)
    {
        await _paymentService.PostProcessPaymentAsync(new PostProcessPaymentRequest { Order = order });

        // Any 3xx status counts as a redirect here. nopCommerce checks only 301 and 302, and also
        // stops when the payment method has already posted a form itself.
        return Response.StatusCode is >= 300 and < 400;
    }

    private async Task<CartModel> PrepareCartAsync()
    {
        var customer = await _workContext.GetCurrentCustomerAsync();
        var store = await _storeContext.GetCurrentStoreAsync();
        var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);

        var model = new CartModel();
        lock (_memory.Sync)
            model.Products = _memory.Products.Where(product => product.Published && !product.Deleted).ToList();

        foreach (var item in cart)
        {
            var product = await _productService.GetProductByIdAsync(item.ProductId);
            var (subTotal, _, _, _) = await _shoppingCartService.GetSubTotalAsync(item, true);
            model.Lines.Add(new CartLineModel { ItemId = item.Id, Name = product?.Name, Quantity = item.Quantity, SubTotal = subTotal });
        }

        if (!cart.Any())
            return model;

        // the payment methods step: the active method unless it hides itself for this cart, chosen as the only one (else none),
        // before the totals, which add the chosen method's fee
        var paymentMethod = await _paymentPluginManager.LoadPluginBySystemNameAsync(PluginLog.SystemName, customer, store.Id);
        // Only this plug-in is considered. nopCommerce offers every active method that passes its
        // country and store restrictions, and skips the choice only when exactly one remains and
        // the bypass setting is on.
        var offered = paymentMethod != null && _paymentPluginManager.IsPluginActive(paymentMethod) && !await paymentMethod.HidePaymentMethodAsync(cart);
        await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, offered ? PluginLog.SystemName : null, store.Id);

        model.SubTotal = (await _orderTotalCalculationService.GetShoppingCartSubTotalsAsync(cart)).subTotalWithDiscountInclTax;
        model.Total = (await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart)).shoppingCartTotal;
        if (!offered)
            return model;

        model.PaymentMethod = paymentMethod;
        model.PaymentMethodName = paymentMethod.PluginDescriptor?.FriendlyName;
        model.PaymentMethodDescription = await paymentMethod.GetPaymentMethodDescriptionAsync();
        model.PaymentMethodFee = await _paymentService.GetAdditionalHandlingFeeAsync(cart, PluginLog.SystemName);

        return model;
    }
}
