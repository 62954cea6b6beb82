// Stand-in for nopCommerce: products, shopping carts, tax, price formatting and store mapping over MemoryStore.
using System.Globalization;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Orders;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace Nop.StandIn
{
    public class ProductService : IProductService
    {
        private readonly MemoryStore _store;

        public ProductService(MemoryStore store)
        {
            _store = store;
        }

        public Task<Product> GetProductByIdAsync(int productId)
        {
            lock (_store.Sync)
                return Task.FromResult(productId == 0 ? null : _store.Products.FirstOrDefault(product => product.Id == productId));
        }
    }

    public class ShoppingCartService : IShoppingCartService
    {
        private readonly MemoryStore _store;
        private readonly IProductService _productService;

        public ShoppingCartService(MemoryStore store, IProductService productService)
        {
            _store = store;
            _productService = productService;
        }

        public Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null,
            int storeId = 0, int? productId = null, DateTime? createdFromUtc = null, DateTime? createdToUtc = null)
        {
            if (customer is null)
                return Task.FromResult<IList<ShoppingCartItem>>(new List<ShoppingCartItem>());

            lock (_store.Sync)
                return Task.FromResult<IList<ShoppingCartItem>>(_store.ShoppingCartItems
                    .Where(item => item.CustomerId == customer.Id
                        && (shoppingCartType is null || item.ShoppingCartType == shoppingCartType)
                        && (storeId == 0 || item.StoreId == storeId)
                        && (productId is null || item.ProductId == productId)
                        && (createdFromUtc is null || item.CreatedOnUtc >= createdFromUtc)
                        && (createdToUtc is null || item.CreatedOnUtc <= createdToUtc))
                    .OrderBy(item => item.Id).ToList());
        }

        public async Task<bool> ShoppingCartIsRecurringAsync(IList<ShoppingCartItem> shoppingCart)
        {
            foreach (var item in shoppingCart)
                if ((await _productService.GetProductByIdAsync(item.ProductId))?.IsRecurring == true)
                    return true;

            return false;
        }

        /// <summary>
        /// checkoutAttributesXml and validateCheckoutAttributes are ignored here, so the only
        /// warning is for a cart that mixes recurring and standard products. nopCommerce also
        /// validates the checkout attributes.
        /// </summary>
        public async Task<IList<string>> GetShoppingCartWarningsAsync(IList<ShoppingCartItem> shoppingCart, string checkoutAttributesXml,
            bool validateCheckoutAttributes)
        {
            var warnings = new List<string>();
            var products = new List<Product>();
            foreach (var item in shoppingCart)
                products.Add(await _productService.GetProductByIdAsync(item.ProductId));

            if (products.Any(product => product?.IsRecurring == true) && products.Any(product => product?.IsRecurring == false))
                warnings.Add("Your cart has standard and recurring items. Only one product type is allowed per order.");

            return warnings;
        }

        /// <summary>
        /// This stub reports only deleted or unpublished products and a non-positive quantity, and
        /// it ignores the attribute, price, rental and shoppingCartItemId arguments. nopCommerce
        /// also checks things such as quantity limits, stock and attributes.
        /// </summary>
        public Task<IList<string>> GetShoppingCartItemWarningsAsync(Customer customer, ShoppingCartType shoppingCartType, Product product,
            int storeId, string attributesXml, decimal customerEnteredPrice, DateTime? rentalStartDate = null, DateTime? rentalEndDate = null,
            int quantity = 1, bool addRequiredProducts = true, int shoppingCartItemId = 0)
        {
            ArgumentNullException.ThrowIfNull(product);

            var warnings = new List<string>();
            if (product.Deleted)
                warnings.Add("Product is deleted");
            if (!product.Published)
                warnings.Add("Product is not published");
            if (quantity <= 0)
                warnings.Add("Quantity should be positive");

            return Task.FromResult<IList<string>>(warnings);
        }

        /// <summary>
        /// The result is the product's stored Price with no discount, whatever includeDiscounts
        /// says. nopCommerce also adds attribute price adjustments, tier prices and discounts.
        /// </summary>
        public async Task<(decimal unitPrice, decimal discountAmount, List<Discount> appliedDiscounts)> GetUnitPriceAsync(ShoppingCartItem shoppingCartItem,
            bool includeDiscounts)
        {
            var product = await _productService.GetProductByIdAsync(shoppingCartItem.ProductId);
            return (product?.Price ?? decimal.Zero, decimal.Zero, new List<Discount>());
        }

        public async Task<(decimal subTotal, decimal discountAmount, List<Discount> appliedDiscounts, int? maximumDiscountQty)> GetSubTotalAsync(ShoppingCartItem shoppingCartItem,
            bool includeDiscounts)
        {
            var (unitPrice, _, _) = await GetUnitPriceAsync(shoppingCartItem, includeDiscounts);
            return (unitPrice * shoppingCartItem.Quantity, decimal.Zero, new List<Discount>(), null);
        }

        public async Task<IList<string>> AddToCartAsync(Customer customer, Product product, ShoppingCartType shoppingCartType, int storeId, string attributesXml = null,
            decimal customerEnteredPrice = decimal.Zero, DateTime? rentalStartDate = null, DateTime? rentalEndDate = null, int quantity = 1, bool addRequiredProducts = true)
        {
            var cart = await GetShoppingCartAsync(customer, shoppingCartType, storeId, product.Id);
            var item = cart.FirstOrDefault(i => (i.AttributesXml ?? string.Empty) == (attributesXml ?? string.Empty));
            if (item is not null)
                return await UpdateShoppingCartItemAsync(customer, item.Id, attributesXml, customerEnteredPrice, rentalStartDate, rentalEndDate, item.Quantity + quantity);

            var warnings = await GetShoppingCartItemWarningsAsync(customer, shoppingCartType, product, storeId, attributesXml, customerEnteredPrice,
                rentalStartDate, rentalEndDate, quantity, addRequiredProducts);
            if (warnings.Any())
                return warnings;

            _store.Insert(_store.ShoppingCartItems, new ShoppingCartItem
            {
                CustomerId = customer.Id,
                StoreId = storeId,
                ShoppingCartType = shoppingCartType,
                ProductId = product.Id,
                AttributesXml = attributesXml,
                CustomerEnteredPrice = customerEnteredPrice,
                Quantity = quantity,
                RentalStartDateUtc = rentalStartDate,
                RentalEndDateUtc = rentalEndDate,
                CreatedOnUtc = DateTime.UtcNow,
                UpdatedOnUtc = DateTime.UtcNow
            });

            return warnings;
        }

        public async Task<IList<string>> UpdateShoppingCartItemAsync(Customer customer, int shoppingCartItemId, string attributesXml, decimal customerEnteredPrice,
            DateTime? rentalStartDate = null, DateTime? rentalEndDate = null, int quantity = 1, bool resetCheckoutData = true)
        {
            var item = (await GetShoppingCartAsync(customer)).FirstOrDefault(i => i.Id == shoppingCartItemId);
            if (item is null)
                return new List<string>();

            if (quantity <= 0)
            {
                await DeleteShoppingCartItemAsync(item, resetCheckoutData);
                return new List<string>();
            }

            var warnings = await GetShoppingCartItemWarningsAsync(customer, item.ShoppingCartType, await _productService.GetProductByIdAsync(item.ProductId),
                item.StoreId, attributesXml, customerEnteredPrice, rentalStartDate, rentalEndDate, quantity, false, shoppingCartItemId);
            if (warnings.Any())
                return warnings;

            item.AttributesXml = attributesXml;
            item.CustomerEnteredPrice = customerEnteredPrice;
            item.RentalStartDateUtc = rentalStartDate;
            item.RentalEndDateUtc = rentalEndDate;
            item.Quantity = quantity;
            item.UpdatedOnUtc = DateTime.UtcNow;

            return warnings;
        }

        public Task DeleteShoppingCartItemAsync(ShoppingCartItem shoppingCartItem, bool resetCheckoutData = true, bool ensureOnlyActiveCheckoutAttributes = false)
        {
            lock (_store.Sync)
                _store.ShoppingCartItems.RemoveAll(item => item.Id == shoppingCartItem.Id);

            return Task.CompletedTask;
        }
    }

    /// <summary>Product prices are stored excluding tax; the rate is the product's TaxRate (0 when none).</summary>
    public class TaxService : ITaxService
    {
        /// <summary>
        /// The rate is read from the product and the customer is ignored, so no tax exemption
        /// applies. nopCommerce gets the rate from its tax provider by tax category and customer.
        /// </summary>
        public Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, decimal price, bool includingTax, Customer customer)
        {
            var taxRate = product?.TaxRate ?? decimal.Zero;
            if (includingTax && taxRate > decimal.Zero)
                price = Math.Round(price * (100 + taxRate) / 100, 2);

            return Task.FromResult((price, taxRate));
        }

        public Task<(decimal price, decimal taxRate)> GetPaymentMethodAdditionalFeeAsync(decimal price, bool includingTax, Customer customer) =>
            Task.FromResult((price, decimal.Zero));
    }

    /// <summary>Formats with the currency's CustomFormatting, else its DisplayLocale ("1 234,00 kr"), else "{amount:N2} {code}".</summary>
    public class PriceFormatter : IPriceFormatter
    {
        private readonly IWorkContext _workContext;

        public PriceFormatter(IWorkContext workContext)
        {
            _workContext = workContext;
        }

        /// <summary>
        /// showTax is ignored, so no tax suffix is ever added. nopCommerce can append one,
        /// depending on its tax settings.
        /// </summary>
        public async Task<string> FormatPriceAsync(decimal price, bool showCurrency, bool showTax) =>
            await FormatPriceAsync(price, showCurrency, await _workContext.GetWorkingCurrencyAsync());

        public Task<string> FormatPriceAsync(decimal price, bool showCurrency, Currency targetCurrency)
        {
            if (!string.IsNullOrEmpty(targetCurrency?.CustomFormatting))
                return Task.FromResult(price.ToString(targetCurrency.CustomFormatting, CultureInfo.InvariantCulture));

            if (!string.IsNullOrEmpty(targetCurrency?.DisplayLocale))
                return Task.FromResult(price.ToString(showCurrency ? "C" : "N", new CultureInfo(targetCurrency.DisplayLocale)));

            var amount = price.ToString("N2", CultureInfo.InvariantCulture);
            return Task.FromResult(showCurrency && targetCurrency is not null ? $"{amount} {targetCurrency.CurrencyCode}" : amount);
        }
    }

    /// <summary>Every entity is available in every store.</summary>
    public class StoreMappingService : IStoreMappingService
    {
        /// <summary>
        /// entity and storeId are ignored. nopCommerce returns false for an entity limited to other
        /// stores.
        /// </summary>
        public Task<bool> AuthorizeAsync<TEntity>(TEntity entity, int storeId = 0) where TEntity : BaseEntity => Task.FromResult(true);
    }
}
