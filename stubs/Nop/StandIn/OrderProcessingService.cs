// Stand-in for nopCommerce: IOrderProcessingService (placing orders from the cart; capture, refund and void through the payment method).
using System.Globalization;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Tax;

namespace Nop.StandIn
{
    public class OrderProcessingService : IOrderProcessingService
    {
        private readonly MemoryStore _store;
        private readonly IOrderService _orderService;
        private readonly ICustomerService _customerService;
        private readonly IAddressService _addressService;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly IProductService _productService;
        private readonly ITaxService _taxService;
        private readonly ICurrencyService _currencyService;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly IPaymentService _paymentService;
        private readonly IPaymentPluginManager _paymentPluginManager;
        private readonly IWorkContext _workContext;
        private readonly ILogger _logger;
        private readonly OrderSettings _orderSettings;

        public OrderProcessingService(MemoryStore store, IOrderService orderService, ICustomerService customerService, IAddressService addressService,
            IShoppingCartService shoppingCartService, IOrderTotalCalculationService orderTotalCalculationService, IProductService productService,
            ITaxService taxService, ICurrencyService currencyService, IGenericAttributeService genericAttributeService, IPaymentService paymentService,
            IPaymentPluginManager paymentPluginManager, IWorkContext workContext, ILogger logger, OrderSettings orderSettings)
        {
            _store = store;
            _orderService = orderService;
            _customerService = customerService;
            _addressService = addressService;
            _shoppingCartService = shoppingCartService;
            _orderTotalCalculationService = orderTotalCalculationService;
            _productService = productService;
            _taxService = taxService;
            _currencyService = currencyService;
            _genericAttributeService = genericAttributeService;
            _paymentService = paymentService;
            _paymentPluginManager = paymentPluginManager;
            _workContext = workContext;
            _logger = logger;
            _orderSettings = orderSettings;
        }

        #region Utilities

        private static string Amount(decimal amount) => amount.ToString("0.00", CultureInfo.InvariantCulture);

        private async Task AddOrderNoteAsync(Order order, string note) =>
            await _orderService.InsertOrderNoteAsync(new OrderNote { OrderId = order.Id, Note = note, DisplayToCustomer = false, CreatedOnUtc = DateTime.UtcNow });

        /// <summary>
        /// Only the status, an update and a note happen here, while nopCommerce's own status change
        /// can also send customer notifications and award reward points when an order becomes
        /// Complete.
        /// </summary>
        private async Task SetOrderStatusAsync(Order order, OrderStatus status)
        {
            if (order.OrderStatus == status)
                return;

            order.OrderStatus = status;
            await _orderService.UpdateOrderAsync(order);
            await AddOrderNoteAsync(order, $"Order status has been changed to {status}");
        }

        private async Task<int?> CopyAddressAsync(Address address)
        {
            if (address is null)
                return null;

            var copy = new Address
            {
                FirstName = address.FirstName,
                LastName = address.LastName,
                Email = address.Email,
                Company = address.Company,
                CountryId = address.CountryId,
                City = address.City,
                Address1 = address.Address1,
                ZipPostalCode = address.ZipPostalCode,
                PhoneNumber = address.PhoneNumber,
                CreatedOnUtc = DateTime.UtcNow
            };
            await _addressService.InsertAddressAsync(copy);

            return copy.Id;
        }

        /// <summary>Adds a note with the errors and logs them when an online payment operation failed.</summary>
        private async Task<IList<string>> ReportErrorsAsync(Order order, IList<string> errors, string operation)
        {
            var error = string.Join(". ", errors);
            if (string.IsNullOrEmpty(error))
                return errors;

            await AddOrderNoteAsync(order, $"Unable to {operation} order. {error}");
            await _logger.ErrorAsync($"Error {operation} order #{order.Id}. Error: {error}");

            return errors;
        }

        #endregion

        #region Placing orders

        /// <summary>
        /// Makes an order from the customer's cart, has the payment method process the payment and clears the cart.
        /// PostProcessPaymentAsync is left to the caller (IPaymentService), as nopCommerce's checkout does.
        /// </summary>
        public async Task<PlaceOrderResult> PlaceOrderAsync(ProcessPaymentRequest processPaymentRequest)
        {
            ArgumentNullException.ThrowIfNull(processPaymentRequest);

            var result = new PlaceOrderResult();
            Customer customer = null;
            try
            {
                if (processPaymentRequest.OrderGuid == Guid.Empty)
                    throw new NopException("Order GUID is not generated");

                customer = await _customerService.GetCustomerByIdAsync(processPaymentRequest.CustomerId)
                    ?? throw new NopException("Customer is not set");

                if (await _customerService.IsGuestAsync(customer) && !_orderSettings.AnonymousCheckoutAllowed)
                    throw new NopException("Anonymous checkout is not allowed");

                var storeId = processPaymentRequest.StoreId;
                // Unlike nopCommerce, this stub always builds the order from the customer's
                // current cart and does not look at the request's IsRecurringPayment or
                // InitialOrder, so it cannot place the next order of a recurring payment from an
                // initial order.
                var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, storeId);
                if (!cart.Any())
                    throw new NopException("Cart is empty");

                var checkoutAttributesXml = await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.CheckoutAttributes, storeId);
                var warnings = (await _shoppingCartService.GetShoppingCartWarningsAsync(cart, checkoutAttributesXml, true)).ToList();
                foreach (var item in cart)
                    warnings.AddRange(await _shoppingCartService.GetShoppingCartItemWarningsAsync(customer, item.ShoppingCartType,
                        await _productService.GetProductByIdAsync(item.ProductId), storeId, item.AttributesXml, item.CustomerEnteredPrice,
                        item.RentalStartDateUtc, item.RentalEndDateUtc, item.Quantity, false, item.Id));
                if (warnings.Any())
                    throw new NopException(string.Join(";", warnings));

                if (!await ValidateMinOrderSubtotalAmountAsync(cart))
                    throw new NopException($"Minimum order sub-total amount is {Amount(_orderSettings.MinOrderSubtotalAmount)}");

                if (!await ValidateMinOrderTotalAmountAsync(cart))
                    throw new NopException($"Minimum order total amount is {Amount(_orderSettings.MinOrderTotalAmount)}");

                var billingAddress = await _customerService.GetCustomerBillingAddressAsync(customer)
                    ?? throw new NopException("Billing address is not provided");

                var shippingOption = await _genericAttributeService.GetAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, storeId);

                //totals
                var (subTotalDiscountInclTax, subTotalDiscountExclTax, _, subTotalInclTax, subTotalExclTax, _, _, taxRates) =
                    await _orderTotalCalculationService.GetShoppingCartSubTotalsAsync(cart);
                var (shippingInclTax, shippingExclTax, _, _) = await _orderTotalCalculationService.GetShoppingCartShippingTotalsAsync(cart);
                var paymentFee = await _paymentService.GetAdditionalHandlingFeeAsync(cart, processPaymentRequest.PaymentMethodSystemName);
                var (paymentFeeInclTax, _) = await _taxService.GetPaymentMethodAdditionalFeeAsync(paymentFee, true, customer);
                var (paymentFeeExclTax, _) = await _taxService.GetPaymentMethodAdditionalFeeAsync(paymentFee, false, customer);
                var (orderTotal, orderDiscount, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart);
                if (!orderTotal.HasValue)
                    throw new NopException("Order total couldn't be calculated");

                processPaymentRequest.OrderTotal = orderTotal.Value;

                //process the payment (nothing to pay: paid)
                ProcessPaymentResult processPaymentResult;
                if (orderTotal.Value == decimal.Zero)
                    processPaymentResult = new ProcessPaymentResult { NewPaymentStatus = PaymentStatus.Paid };
                else
                {
                    var paymentMethod = await _paymentPluginManager.LoadPluginBySystemNameAsync(processPaymentRequest.PaymentMethodSystemName, customer, storeId)
                        ?? throw new NopException("Payment method couldn't be loaded");
                    if (!_paymentPluginManager.IsPluginActive(paymentMethod))
                        throw new NopException("Payment method is not active");

                    if (!await _shoppingCartService.ShoppingCartIsRecurringAsync(cart))
                        processPaymentResult = await _paymentService.ProcessPaymentAsync(processPaymentRequest);
                    else if (paymentMethod.RecurringPaymentType == RecurringPaymentType.NotSupported)
                        throw new NopException("Recurring payments are not supported by selected payment method");
                    else
                        processPaymentResult = await _paymentService.ProcessRecurringPaymentAsync(processPaymentRequest);
                }

                if (!processPaymentResult.Success)
                {
                    foreach (var error in processPaymentResult.Errors)
                        result.AddError($"Payment error: {error}");
                }
                else
                {
                    var currency = await _currencyService.GetCurrencyByIdAsync(customer.CurrencyId ?? 0) is { Published: true } customerCurrency
                        ? customerCurrency
                        : await _workContext.GetWorkingCurrencyAsync();
                    var language = await _workContext.GetWorkingLanguageAsync();

                    var order = new Order
                    {
                        OrderGuid = processPaymentRequest.OrderGuid,
                        StoreId = storeId,
                        CustomerId = customer.Id,
                        CustomerLanguageId = language?.Id ?? 0,
                        BillingAddressId = (await CopyAddressAsync(billingAddress)).Value,
                        ShippingAddressId = shippingOption is null ? null : await CopyAddressAsync(await _customerService.GetCustomerShippingAddressAsync(customer) ?? billingAddress),
                        OrderStatus = OrderStatus.Pending,
                        PaymentStatus = processPaymentResult.NewPaymentStatus,
                        ShippingStatus = shippingOption is null ? ShippingStatus.ShippingNotRequired : ShippingStatus.NotYetShipped,
                        ShippingMethod = shippingOption?.Name,
                        PaymentMethodSystemName = processPaymentRequest.PaymentMethodSystemName,
                        CustomerCurrencyCode = currency?.CurrencyCode,
                        CurrencyRate = currency is null ? 1 : await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(1, currency),
                        OrderSubtotalInclTax = subTotalInclTax,
                        OrderSubtotalExclTax = subTotalExclTax,
                        OrderSubTotalDiscountInclTax = subTotalDiscountInclTax,
                        OrderSubTotalDiscountExclTax = subTotalDiscountExclTax,
                        OrderShippingInclTax = shippingInclTax ?? decimal.Zero,
                        OrderShippingExclTax = shippingExclTax ?? decimal.Zero,
                        PaymentMethodAdditionalFeeInclTax = paymentFeeInclTax,
                        PaymentMethodAdditionalFeeExclTax = paymentFeeExclTax,
                        TaxRates = string.Concat(taxRates.Select(rate => $"{rate.Key.ToString(CultureInfo.InvariantCulture)}:{Amount(rate.Value)};   ")),
                        OrderDiscount = orderDiscount,
                        OrderTotal = orderTotal.Value,
                        CheckoutAttributesXml = checkoutAttributesXml,
                        AuthorizationTransactionId = processPaymentResult.AuthorizationTransactionId,
                        AuthorizationTransactionCode = processPaymentResult.AuthorizationTransactionCode,
                        AuthorizationTransactionResult = processPaymentResult.AuthorizationTransactionResult,
                        CaptureTransactionId = processPaymentResult.CaptureTransactionId,
                        CaptureTransactionResult = processPaymentResult.CaptureTransactionResult,
                        CustomValuesXml = processPaymentRequest.CustomValues?.SerializeToXml(),
                        CreatedOnUtc = DateTime.UtcNow
                    };
                    await _orderService.InsertOrderAsync(order);
                    // The custom order number is simply the id here, whereas nopCommerce builds it
                    // through its custom number formatter from the CustomOrderNumberMask order
                    // setting.
                    order.CustomOrderNumber = order.Id.ToString(CultureInfo.InvariantCulture);

                    foreach (var item in cart)
                    {
                        var product = await _productService.GetProductByIdAsync(item.ProductId);
                        var (unitPrice, _, _) = await _shoppingCartService.GetUnitPriceAsync(item, true);
                        var (subTotal, _, _, _) = await _shoppingCartService.GetSubTotalAsync(item, true);
                        await _orderService.InsertOrderItemAsync(new OrderItem
                        {
                            OrderId = order.Id,
                            ProductId = item.ProductId,
                            Quantity = item.Quantity,
                            AttributesXml = item.AttributesXml,
                            UnitPriceInclTax = (await _taxService.GetProductPriceAsync(product, unitPrice, true, customer)).price,
                            PriceInclTax = (await _taxService.GetProductPriceAsync(product, subTotal, true, customer)).price,
                            PriceExclTax = (await _taxService.GetProductPriceAsync(product, subTotal, false, customer)).price
                        });
                    }

                    foreach (var item in cart)
                        await _shoppingCartService.DeleteShoppingCartItemAsync(item);

                    // At this point nopCommerce also adjusts product inventory, records discount
                    // usage, gift card and reward point use, sends the order placed notifications
                    // and publishes an order placed event; this stub does none of these, so stock
                    // and discount data are not changed by placing an order.
                    await AddOrderNoteAsync(order, "Order placed");
                    await CheckOrderStatusAsync(order);

                    result.PlacedOrder = order;
                }
            }
            catch (Exception exception)
            {
                await _logger.ErrorAsync(exception.Message, exception);
                result.AddError(exception.Message);
            }

            if (!result.Success)
                await _logger.ErrorAsync("Error while placing order. " + string.Join(" ", result.Errors.Select((error, index) => $"Error {index + 1}: {error}")), null, customer);

            return result;
        }

        public async Task SetProcessPaymentRequestAsync(ProcessPaymentRequest processPaymentRequest, bool useNewOrderGuid = false)
        {
            var customer = await _workContext.GetCurrentCustomerAsync();
            if (processPaymentRequest is not null && (useNewOrderGuid || processPaymentRequest.OrderGuid == Guid.Empty))
            {
                processPaymentRequest.OrderGuid = Guid.NewGuid();
                processPaymentRequest.OrderGuidGeneratedOnUtc = DateTime.UtcNow;
            }

            lock (_store.Sync)
            {
                if (processPaymentRequest is null)
                    _store.ProcessPaymentRequests.Remove(customer.Id);
                else
                    _store.ProcessPaymentRequests[customer.Id] = processPaymentRequest;
            }
        }

        public async Task<ProcessPaymentRequest> GetProcessPaymentRequestAsync()
        {
            var customer = await _workContext.GetCurrentCustomerAsync();
            lock (_store.Sync)
                return _store.ProcessPaymentRequests.GetValueOrDefault(customer.Id);
        }

        /// <summary>
        /// This stub always compares the subtotal without tax, ignoring
        /// OrderSettings.MinOrderSubtotalAmountIncludingTax, which nopCommerce uses to pick the
        /// subtotal with or without tax. A null cart fails here on Any instead of with an
        /// ArgumentNullException.
        /// </summary>
        public async Task<bool> ValidateMinOrderSubtotalAmountAsync(IList<ShoppingCartItem> cart)
        {
            if (!cart.Any() || _orderSettings.MinOrderSubtotalAmount <= decimal.Zero)
                return true;

            var (_, _, _, _, subTotalWithoutDiscountExclTax, _, _, _) = await _orderTotalCalculationService.GetShoppingCartSubTotalsAsync(cart);
            return subTotalWithoutDiscountExclTax >= _orderSettings.MinOrderSubtotalAmount;
        }

        public async Task<bool> ValidateMinOrderTotalAmountAsync(IList<ShoppingCartItem> cart)
        {
            if (!cart.Any() || _orderSettings.MinOrderTotalAmount <= decimal.Zero)
                return true;

            var (shoppingCartTotal, _, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart);
            return !shoppingCartTotal.HasValue || shoppingCartTotal.Value >= _orderSettings.MinOrderTotalAmount;
        }

        /// <summary>Pending becomes Processing once authorized or paid; a paid order that needs no shipping (or is delivered) becomes Complete.</summary>
        public async Task CheckOrderStatusAsync(Order order)
        {
            ArgumentNullException.ThrowIfNull(order);

            if (order.PaymentStatus == PaymentStatus.Paid && !order.PaidDateUtc.HasValue)
            {
                order.PaidDateUtc = DateTime.UtcNow;
                await _orderService.UpdateOrderAsync(order);
            }

            // nopCommerce also moves a Pending order to Processing when its shipping status is
            // PartiallyShipped, Shipped or Delivered; this stub moves it only on an Authorized or
            // Paid payment status.
            if (order.OrderStatus == OrderStatus.Pending && order.PaymentStatus is PaymentStatus.Authorized or PaymentStatus.Paid)
                await SetOrderStatusAsync(order, OrderStatus.Processing);

            // A paid order that is Shipped never becomes Complete here, while nopCommerce
            // completes it when OrderSettings.CompleteOrderWhenDelivered is off.
            if (order.OrderStatus is not OrderStatus.Cancelled and not OrderStatus.Complete && order.PaymentStatus == PaymentStatus.Paid
                && order.ShippingStatus is ShippingStatus.ShippingNotRequired or ShippingStatus.Delivered)
                await SetOrderStatusAsync(order, OrderStatus.Complete);
        }

        /// <summary>
        /// There is no null check, so a null order gives a NullReferenceException instead of the
        /// ArgumentNullException nopCommerce throws.
        /// </summary>
        public bool CanCancelOrder(Order order) => order.OrderStatus != OrderStatus.Cancelled;

        /// <summary>
        /// notifyCustomer is ignored in this stub, and cancelling does not return stock for the
        /// order items, while nopCommerce sends the cancellation notification on request and
        /// adjusts inventory back.
        /// </summary>
        public async Task CancelOrderAsync(Order order, bool notifyCustomer)
        {
            if (!CanCancelOrder(order))
                throw new NopException("Cannot do cancel for order.");

            await SetOrderStatusAsync(order, OrderStatus.Cancelled);
            await AddOrderNoteAsync(order, "Order has been cancelled");
        }

        #endregion

        #region Payment status

        public bool CanMarkOrderAsAuthorized(Order order) =>
            order.OrderStatus != OrderStatus.Cancelled && order.PaymentStatus == PaymentStatus.Pending;

        public async Task MarkAsAuthorizedAsync(Order order)
        {
            order.PaymentStatus = PaymentStatus.Authorized;
            await _orderService.UpdateOrderAsync(order);
            await AddOrderNoteAsync(order, "Order has been marked as authorized");
            await CheckOrderStatusAsync(order);
        }

        public bool CanMarkOrderAsPaid(Order order) =>
            order.OrderStatus != OrderStatus.Cancelled && order.PaymentStatus is not (PaymentStatus.Paid or PaymentStatus.Refunded or PaymentStatus.Voided);

        public async Task MarkOrderAsPaidAsync(Order order)
        {
            if (!CanMarkOrderAsPaid(order))
                throw new NopException("You can't mark this order as paid");

            order.PaymentStatus = PaymentStatus.Paid;
            order.PaidDateUtc = DateTime.UtcNow;
            await _orderService.UpdateOrderAsync(order);
            await AddOrderNoteAsync(order, "Order has been marked as paid");
            // nopCommerce follows a paid order with its order paid processing (an order paid
            // event, notifications, reward points); this stub only checks the order status.
            await CheckOrderStatusAsync(order);
        }

        #endregion

        #region Capture

        public async Task<bool> CanCaptureAsync(Order order)
        {
            ArgumentNullException.ThrowIfNull(order);

            if (order.OrderStatus is OrderStatus.Cancelled or OrderStatus.Pending)
                return false;

            return order.PaymentStatus == PaymentStatus.Authorized && await _paymentService.SupportCaptureAsync(order.PaymentMethodSystemName);
        }

        public async Task<IList<string>> CaptureAsync(Order order)
        {
            if (!await CanCaptureAsync(order))
                throw new NopException("Cannot do capture for order.");

            var result = new CapturePaymentResult();
            try
            {
                result = await _paymentService.CaptureAsync(new CapturePaymentRequest { Order = order });
                if (result.Success)
                {
                    order.CaptureTransactionId = result.CaptureTransactionId;
                    order.CaptureTransactionResult = result.CaptureTransactionResult;
                    order.PaymentStatus = result.NewPaymentStatus;
                    if (result.NewPaymentStatus == PaymentStatus.Paid)
                        order.PaidDateUtc = DateTime.UtcNow;
                    await _orderService.UpdateOrderAsync(order);
                    await AddOrderNoteAsync(order, "Order has been captured");
                    // As with marking an order paid, a capture that leaves the order Paid skips
                    // nopCommerce's order paid processing in this stub.
                    await CheckOrderStatusAsync(order);
                }
            }
            catch (Exception exception)
            {
                result.AddError($"Error: {exception.Message}. Full exception: {exception}");
            }

            return await ReportErrorsAsync(order, result.Errors, "capture");
        }

        #endregion

        #region Refund

        public async Task<bool> CanRefundAsync(Order order)
        {
            ArgumentNullException.ThrowIfNull(order);

            //after a partial refund only further partial refunds can be made
            if (order.OrderTotal == decimal.Zero || order.RefundedAmount > decimal.Zero)
                return false;

            return order.PaymentStatus == PaymentStatus.Paid && await _paymentService.SupportRefundAsync(order.PaymentMethodSystemName);
        }

        public async Task<IList<string>> RefundAsync(Order order)
        {
            if (!await CanRefundAsync(order))
                throw new NopException("Cannot do refund for order.");

            return await RefundAsync(order, order.OrderTotal, false);
        }

        /// <summary>Refunds the amount through the payment method; refunded in parts up to the order total, the order is Refunded.</summary>
        private async Task<IList<string>> RefundAsync(Order order, decimal amountToRefund, bool isPartialRefund)
        {
            var result = new RefundPaymentResult();
            try
            {
                result = await _paymentService.RefundAsync(new RefundPaymentRequest { Order = order, AmountToRefund = amountToRefund, IsPartialRefund = isPartialRefund });
                if (result.Success)
                {
                    order.RefundedAmount += amountToRefund;
                    order.PaymentStatus = order.RefundedAmount == order.OrderTotal && result.NewPaymentStatus == PaymentStatus.PartiallyRefunded
                        ? PaymentStatus.Refunded
                        : result.NewPaymentStatus;
                    await _orderService.UpdateOrderAsync(order);
                    await AddOrderNoteAsync(order, $"Order has been {(isPartialRefund ? "partially " : "")}refunded. Amount = {Amount(amountToRefund)}");
                    await CheckOrderStatusAsync(order);
                }
            }
            catch (Exception exception)
            {
                result.AddError($"Error: {exception.Message}. Full exception: {exception}");
            }

            return await ReportErrorsAsync(order, result.Errors, isPartialRefund ? "partially refund" : "refund");
        }

        public bool CanRefundOffline(Order order) =>
            order.OrderTotal != decimal.Zero && order.RefundedAmount == decimal.Zero && order.PaymentStatus == PaymentStatus.Paid;

        public async Task RefundOfflineAsync(Order order)
        {
            if (!CanRefundOffline(order))
                throw new NopException("You can't refund this order");

            var amountToRefund = order.OrderTotal;
            order.RefundedAmount += amountToRefund;
            order.PaymentStatus = PaymentStatus.Refunded;
            await _orderService.UpdateOrderAsync(order);
            await AddOrderNoteAsync(order, $"Order has been marked as refunded. Amount = {Amount(amountToRefund)}");
            await CheckOrderStatusAsync(order);
        }

        private static bool CanPartiallyRefund(Order order, decimal amountToRefund)
        {
            var canBeRefunded = order.OrderTotal - order.RefundedAmount;
            return order.OrderTotal != decimal.Zero && canBeRefunded > decimal.Zero && amountToRefund <= canBeRefunded
                && order.PaymentStatus is PaymentStatus.Paid or PaymentStatus.PartiallyRefunded;
        }

        public async Task<bool> CanPartiallyRefundAsync(Order order, decimal amountToRefund)
        {
            ArgumentNullException.ThrowIfNull(order);

            return CanPartiallyRefund(order, amountToRefund) && await _paymentService.SupportPartiallyRefundAsync(order.PaymentMethodSystemName);
        }

        public async Task<IList<string>> PartiallyRefundAsync(Order order, decimal amountToRefund)
        {
            if (!await CanPartiallyRefundAsync(order, amountToRefund))
                throw new NopException("Cannot do partial refund for order.");

            return await RefundAsync(order, amountToRefund, true);
        }

        public bool CanPartiallyRefundOffline(Order order, decimal amountToRefund) => CanPartiallyRefund(order, amountToRefund);

        public async Task PartiallyRefundOfflineAsync(Order order, decimal amountToRefund)
        {
            if (!CanPartiallyRefundOffline(order, amountToRefund))
                throw new NopException("You can't partially refund (offline) this order");

            order.RefundedAmount += amountToRefund;
            order.PaymentStatus = PaymentStatus.PartiallyRefunded;
            await _orderService.UpdateOrderAsync(order);
            await AddOrderNoteAsync(order, $"Order has been marked as partially refunded. Amount = {Amount(amountToRefund)}");
            await CheckOrderStatusAsync(order);
        }

        #endregion

        #region Void

        public async Task<bool> CanVoidAsync(Order order)
        {
            ArgumentNullException.ThrowIfNull(order);

            return order.OrderTotal != decimal.Zero && order.PaymentStatus == PaymentStatus.Authorized
                && await _paymentService.SupportVoidAsync(order.PaymentMethodSystemName);
        }

        public async Task<IList<string>> VoidAsync(Order order)
        {
            if (!await CanVoidAsync(order))
                throw new NopException("Cannot do void for order.");

            var result = new VoidPaymentResult();
            try
            {
                result = await _paymentService.VoidAsync(new VoidPaymentRequest { Order = order });
                if (result.Success)
                {
                    order.PaymentStatus = result.NewPaymentStatus;
                    await _orderService.UpdateOrderAsync(order);
                    await AddOrderNoteAsync(order, "Order has been voided");
                    await CheckOrderStatusAsync(order);
                }
            }
            catch (Exception exception)
            {
                result.AddError($"Error: {exception.Message}. Full exception: {exception}");
            }

            return await ReportErrorsAsync(order, result.Errors, "void");
        }

        public bool CanVoidOffline(Order order) => order.OrderTotal != decimal.Zero && order.PaymentStatus == PaymentStatus.Authorized;

        public async Task VoidOfflineAsync(Order order)
        {
            if (!CanVoidOffline(order))
                throw new NopException("You can't void this order");

            order.PaymentStatus = PaymentStatus.Voided;
            await _orderService.UpdateOrderAsync(order);
            await AddOrderNoteAsync(order, "Order has been marked as voided");
            await CheckOrderStatusAsync(order);
        }

        #endregion
    }
}
