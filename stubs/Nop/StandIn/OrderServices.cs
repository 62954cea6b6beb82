// Stand-in for nopCommerce: orders, order items and notes, order totals, gift cards and reward points (none) over MemoryStore.
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Tax;

namespace Nop.StandIn
{
    /// <summary>
    /// GetOrderItemsAsync ignores isNotReturnable, isShipEnabled and vendorId and returns every
    /// item of the order, sorted by Id. nopCommerce filters these items on the product's returnable
    /// and shipping flags and on its vendor.
    /// </summary>
    public class OrderService : IOrderService
    {
        private readonly MemoryStore _store;

        public OrderService(MemoryStore store)
        {
            _store = store;
        }

        public Task<Order> GetOrderByIdAsync(int orderId)
        {
            lock (_store.Sync)
                return Task.FromResult(orderId == 0 ? null : _store.Orders.FirstOrDefault(order => order.Id == orderId));
        }

        public Task<Order> GetOrderByGuidAsync(Guid orderGuid)
        {
            lock (_store.Sync)
                return Task.FromResult(orderGuid == Guid.Empty ? null : _store.Orders.FirstOrDefault(order => order.OrderGuid == orderGuid));
        }

        /// <summary>
        /// No entity-updated event is published when the order is replaced. nopCommerce's
        /// repository publishes one on every update by default.
        /// </summary>
        public Task UpdateOrderAsync(Order order)
        {
            lock (_store.Sync)
            {
                var index = _store.Orders.FindIndex(o => o.Id == order.Id);
                if (index >= 0)
                    _store.Orders[index] = order;
            }

            return Task.CompletedTask;
        }

        public Task<IList<OrderItem>> GetOrderItemsAsync(int orderId, bool? isNotReturnable = null, bool? isShipEnabled = null, int vendorId = 0)
        {
            lock (_store.Sync)
                return Task.FromResult<IList<OrderItem>>(_store.OrderItems.Where(item => item.OrderId == orderId).OrderBy(item => item.Id).ToList());
        }

        public Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId, bool? displayToCustomer = null)
        {
            lock (_store.Sync)
                return Task.FromResult<IList<OrderNote>>(_store.OrderNotes
                    .Where(note => note.OrderId == orderId && (displayToCustomer is null || note.DisplayToCustomer == displayToCustomer))
                    .OrderBy(note => note.CreatedOnUtc).ThenBy(note => note.Id).ToList());
        }

        public Task InsertOrderNoteAsync(OrderNote orderNote)
        {
            _store.Insert(_store.OrderNotes, orderNote);
            return Task.CompletedTask;
        }

        public Task InsertOrderAsync(Order order)
        {
            _store.Insert(_store.Orders, order);
            return Task.CompletedTask;
        }

        public Task InsertOrderItemAsync(OrderItem orderItem)
        {
            _store.Insert(_store.OrderItems, orderItem);
            return Task.CompletedTask;
        }

        public Task<IList<Order>> SearchOrdersAsync(int storeId = 0, int customerId = 0)
        {
            lock (_store.Sync)
                return Task.FromResult<IList<Order>>(_store.Orders
                    .Where(order => !order.Deleted && (storeId == 0 || order.StoreId == storeId) && (customerId == 0 || order.CustomerId == customerId))
                    .OrderByDescending(order => order.CreatedOnUtc).ToList());
        }
    }

    /// <summary>
    /// Sub-total = sum of unit price * quantity (tax from the products' rates); shipping = the rate of the customer's selected
    /// shipping option (generic attribute), else 0; total = sub-total + shipping + payment fee + tax - order total discount. The only discount is
    /// an order total discount: the amount in the customer's generic attribute <see cref="OrderTotalDiscountAttribute"/> (no discount rules,
    /// gift cards or reward points).
    /// </summary>
    public class OrderTotalCalculationService : IOrderTotalCalculationService
    {
        public const string OrderTotalDiscountAttribute = "StandIn.OrderTotalDiscount";

        private readonly IShoppingCartService _shoppingCartService;
        private readonly IProductService _productService;
        private readonly ICustomerService _customerService;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly ITaxService _taxService;
        private readonly IPaymentService _paymentService;

        public OrderTotalCalculationService(IShoppingCartService shoppingCartService, IProductService productService, ICustomerService customerService,
            IGenericAttributeService genericAttributeService, ITaxService taxService, IPaymentService paymentService)
        {
            _shoppingCartService = shoppingCartService;
            _productService = productService;
            _customerService = customerService;
            _genericAttributeService = genericAttributeService;
            _taxService = taxService;
            _paymentService = paymentService;
        }

        private async Task<Customer> GetCustomerAsync(IList<ShoppingCartItem> cart) =>
            cart.Any() ? await _customerService.GetCustomerByIdAsync(cart[0].CustomerId) : null;

        public async Task<(decimal discountAmountInclTax, decimal discountAmountExclTax, List<Discount> appliedDiscounts, decimal subTotalWithoutDiscountInclTax,
            decimal subTotalWithoutDiscountExclTax, decimal subTotalWithDiscountInclTax, decimal subTotalWithDiscountExclTax, SortedDictionary<decimal, decimal> taxRates)>
            GetShoppingCartSubTotalsAsync(IList<ShoppingCartItem> cart)
        {
            var customer = await GetCustomerAsync(cart);
            var taxRates = new SortedDictionary<decimal, decimal>();
            decimal subTotalInclTax = 0, subTotalExclTax = 0;
            foreach (var item in cart)
            {
                var product = await _productService.GetProductByIdAsync(item.ProductId);
                var (subTotal, _, _, _) = await _shoppingCartService.GetSubTotalAsync(item, true);
                var (priceExclTax, taxRate) = await _taxService.GetProductPriceAsync(product, subTotal, false, customer);
                var (priceInclTax, _) = await _taxService.GetProductPriceAsync(product, subTotal, true, customer);
                subTotalExclTax += priceExclTax;
                subTotalInclTax += priceInclTax;

                if (taxRate > decimal.Zero && priceInclTax > priceExclTax)
                    taxRates[taxRate] = taxRates.GetValueOrDefault(taxRate) + priceInclTax - priceExclTax;
            }

            return (decimal.Zero, decimal.Zero, new List<Discount>(), subTotalInclTax, subTotalExclTax, subTotalInclTax, subTotalExclTax, taxRates);
        }

        /// <summary>
        /// With no customer or no selected shipping option, this stub gives a shipping total of 0,
        /// so the order total below can still be worked out. It also charges the selected rate
        /// without checking whether the cart needs shipping. nopCommerce gives 0 for carts that
        /// need no shipping, and null when shipping is needed but no rate can be found, which in
        /// turn makes its order total null.
        /// </summary>
        public async Task<(decimal? shippingTotalInclTax, decimal? shippingTotalExclTax, decimal taxRate, List<Discount> appliedDiscounts)>
            GetShoppingCartShippingTotalsAsync(IList<ShoppingCartItem> cart)
        {
            var customer = await GetCustomerAsync(cart);
            var shippingOption = customer is null ? null
                : await _genericAttributeService.GetAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, cart[0].StoreId);
            var rate = shippingOption?.Rate ?? decimal.Zero;

            return (rate, rate, decimal.Zero, new List<Discount>());
        }

        /// <summary>
        /// Only the products' tax goes into this total and usePaymentMethodAdditionalFee is
        /// ignored. nopCommerce also adds the tax on shipping and, when that flag is set, the tax
        /// on the payment method's fee.
        /// </summary>
        public async Task<(decimal taxTotal, SortedDictionary<decimal, decimal> taxRates)> GetTaxTotalAsync(IList<ShoppingCartItem> cart, bool usePaymentMethodAdditionalFee = true)
        {
            var (_, _, _, _, _, _, _, taxRates) = await GetShoppingCartSubTotalsAsync(cart);
            return (taxRates.Values.Sum(), taxRates);
        }

        public async Task<(decimal? shoppingCartTotal, decimal discountAmount, List<Discount> appliedDiscounts, List<AppliedGiftCard> appliedGiftCards,
            int redeemedRewardPoints, decimal redeemedRewardPointsAmount)> GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart,
            bool? useRewardPoints = null, bool usePaymentMethodAdditionalFee = true)
        {
            var customer = await GetCustomerAsync(cart);
            var (_, _, _, _, _, _, subTotalExclTax, _) = await GetShoppingCartSubTotalsAsync(cart);
            var (_, shippingExclTax, _, _) = await GetShoppingCartShippingTotalsAsync(cart);
            var (taxTotal, _) = await GetTaxTotalAsync(cart, usePaymentMethodAdditionalFee);

            var paymentFeeExclTax = decimal.Zero;
            if (usePaymentMethodAdditionalFee && customer is not null)
            {
                var paymentMethodSystemName = await _genericAttributeService.GetAttributeAsync<string>(customer,
                    NopCustomerDefaults.SelectedPaymentMethodAttribute, cart[0].StoreId);
                var fee = await _paymentService.GetAdditionalHandlingFeeAsync(cart, paymentMethodSystemName);
                (paymentFeeExclTax, _) = await _taxService.GetPaymentMethodAdditionalFeeAsync(fee, false, customer);
            }

            var total = Math.Max(decimal.Zero, Math.Round(subTotalExclTax + (shippingExclTax ?? decimal.Zero) + paymentFeeExclTax + taxTotal, 2));
            var discount = customer is null ? decimal.Zero
                : Math.Min(total, await _genericAttributeService.GetAttributeAsync<decimal>(customer, OrderTotalDiscountAttribute, cart[0].StoreId));

            return (total - discount, discount, new List<Discount>(), new List<AppliedGiftCard>(), 0, decimal.Zero);
        }

        public async Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage)
        {
            if (!usePercentage || fee <= decimal.Zero)
                return fee;

            var (orderTotalWithoutPaymentFee, _, _, _, _, _) = await GetShoppingCartTotalAsync(cart, usePaymentMethodAdditionalFee: false);
            return Math.Round((orderTotalWithoutPaymentFee ?? decimal.Zero) * fee / 100, 2);
        }
    }

    /// <summary>No gift cards are used.</summary>
    public class GiftCardService : IGiftCardService
    {
        public Task<IList<GiftCardUsageHistory>> GetGiftCardUsageHistoryAsync(Order order) =>
            Task.FromResult<IList<GiftCardUsageHistory>>(new List<GiftCardUsageHistory>());
    }

    /// <summary>No reward points are redeemed.</summary>
    public class RewardPointService : IRewardPointService
    {
        public Task<RewardPointsHistory> GetRewardPointsHistoryEntryByIdAsync(int rewardPointsHistoryEntryId) => Task.FromResult<RewardPointsHistory>(null);
    }
}
