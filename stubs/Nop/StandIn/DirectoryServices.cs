// Stand-in for nopCommerce: currencies (rates relative to the exchange-rate currency) and countries over MemoryStore.
using Nop.Core;
using Nop.Core.Domain.Directory;
using Nop.Services.Directory;

namespace Nop.StandIn
{
    public class CurrencyService : ICurrencyService
    {
        private readonly MemoryStore _store;
        private readonly CurrencySettings _currencySettings;

        public CurrencyService(MemoryStore store, CurrencySettings currencySettings)
        {
            _store = store;
            _currencySettings = currencySettings;
        }

        public Task<Currency> GetCurrencyByIdAsync(int currencyId)
        {
            lock (_store.Sync)
                return Task.FromResult(_store.Currencies.FirstOrDefault(currency => currency.Id == currencyId));
        }

        public Task<Currency> GetCurrencyByCodeAsync(string currencyCode)
        {
            lock (_store.Sync)
                return Task.FromResult(string.IsNullOrEmpty(currencyCode) ? null
                    : _store.Currencies.FirstOrDefault(currency => currency.CurrencyCode.Equals(currencyCode, StringComparison.InvariantCultureIgnoreCase)));
        }

        /// <summary>
        /// storeId is ignored. nopCommerce then keeps only the currencies mapped to that store.
        /// </summary>
        public Task<IList<Currency>> GetAllCurrenciesAsync(bool showHidden = false, int storeId = 0)
        {
            lock (_store.Sync)
                return Task.FromResult<IList<Currency>>(_store.Currencies.Where(currency => showHidden || currency.Published)
                    .OrderBy(currency => currency.DisplayOrder).ThenBy(currency => currency.Id).ToList());
        }

        /// <summary>The currency of CurrencySettings.PrimaryStoreCurrencyId; the first currency while that setting names none.</summary>
        private async Task<Currency> GetPrimaryStoreCurrencyAsync() =>
            await GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId) ?? (await GetAllCurrenciesAsync(true)).FirstOrDefault()
            ?? throw new NopException("Primary store currency cannot be loaded");

        public decimal ConvertCurrency(decimal amount, decimal exchangeRate) =>
            amount != decimal.Zero && exchangeRate != decimal.Zero ? amount * exchangeRate : decimal.Zero;

        public Task<decimal> ConvertCurrencyAsync(decimal amount, Currency sourceCurrencyCode, Currency targetCurrencyCode)
        {
            ArgumentNullException.ThrowIfNull(sourceCurrencyCode);
            ArgumentNullException.ThrowIfNull(targetCurrencyCode);

            if (sourceCurrencyCode.Id == targetCurrencyCode.Id || amount == decimal.Zero)
                return Task.FromResult(amount);

            if (sourceCurrencyCode.Rate == decimal.Zero)
                throw new NopException($"Exchange rate not found for currency [{sourceCurrencyCode.Name}]");

            return Task.FromResult(amount / sourceCurrencyCode.Rate * targetCurrencyCode.Rate);
        }

        public async Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency) =>
            await ConvertCurrencyAsync(amount, await GetPrimaryStoreCurrencyAsync(), targetCurrency);

        public async Task<decimal> ConvertToPrimaryStoreCurrencyAsync(decimal amount, Currency sourceCurrency) =>
            await ConvertCurrencyAsync(amount, sourceCurrency, await GetPrimaryStoreCurrencyAsync());
    }

    public class CountryService : ICountryService
    {
        private readonly MemoryStore _store;

        public CountryService(MemoryStore store)
        {
            _store = store;
        }

        public Task<Country> GetCountryByIdAsync(int countryId)
        {
            lock (_store.Sync)
                return Task.FromResult(_store.Countries.FirstOrDefault(country => country.Id == countryId));
        }

        public Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode)
        {
            lock (_store.Sync)
                return Task.FromResult(string.IsNullOrEmpty(twoLetterIsoCode) ? null
                    : _store.Countries.FirstOrDefault(country => country.TwoLetterIsoCode.Equals(twoLetterIsoCode, StringComparison.InvariantCultureIgnoreCase)));
        }

        /// <summary>
        /// languageId is ignored, so the second sort key is the stored Name. nopCommerce sorts by
        /// the name localized to that language.
        /// </summary>
        public Task<IList<Country>> GetAllCountriesAsync(int languageId = 0, bool showHidden = false)
        {
            lock (_store.Sync)
                return Task.FromResult<IList<Country>>(_store.Countries.Where(country => showHidden || country.Published)
                    .OrderBy(country => country.DisplayOrder).ThenBy(country => country.Name).ToList());
        }
    }
}
