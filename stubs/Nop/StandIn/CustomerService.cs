// Stand-in for nopCommerce: ICustomerService and IAddressService over MemoryStore (customers, their roles and addresses).
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Services.Common;
using Nop.Services.Customers;

namespace Nop.StandIn
{
    public class CustomerService : ICustomerService
    {
        private readonly MemoryStore _store;

        public CustomerService(MemoryStore store)
        {
            _store = store;
        }

        public Task<Customer> GetCustomerByIdAsync(int customerId)
        {
            lock (_store.Sync)
                return Task.FromResult(customerId == 0 ? null : _store.Customers.FirstOrDefault(customer => customer.Id == customerId));
        }

        public Task<Customer> GetCustomerByGuidAsync(Guid customerGuid)
        {
            lock (_store.Sync)
                return Task.FromResult(customerGuid == Guid.Empty ? null : _store.Customers.FirstOrDefault(customer => customer.CustomerGuid == customerGuid));
        }

        private Task<Address> GetAddressAsync(int? addressId)
        {
            lock (_store.Sync)
                return Task.FromResult(addressId is null ? null : _store.Addresses.FirstOrDefault(address => address.Id == addressId));
        }

        public Task<Address> GetCustomerBillingAddressAsync(Customer customer) => GetAddressAsync(customer?.BillingAddressId);

        public Task<Address> GetCustomerShippingAddressAsync(Customer customer) => GetAddressAsync(customer?.ShippingAddressId);

        /// <summary>
        /// onlyActiveCustomerRoles is ignored, because roles here are bare (customer id, role name)
        /// pairs with no active flag. nopCommerce skips a guest role that is not active when this
        /// flag is true.
        /// </summary>
        public Task<bool> IsGuestAsync(Customer customer, bool onlyActiveCustomerRoles = true)
        {
            ArgumentNullException.ThrowIfNull(customer);

            lock (_store.Sync)
                return Task.FromResult(_store.CustomerRoles.Contains((customer.Id, NopCustomerDefaults.GuestsRoleName)));
        }

        public Task<Customer> InsertGuestCustomerAsync()
        {
            var customer = new Customer { CustomerGuid = Guid.NewGuid(), Active = true, CreatedOnUtc = DateTime.UtcNow };
            lock (_store.Sync)
            {
                _store.Insert(_store.Customers, customer);
                _store.CustomerRoles.Add((customer.Id, NopCustomerDefaults.GuestsRoleName));
            }

            return Task.FromResult(customer);
        }
    }

    public class AddressService : IAddressService
    {
        private readonly MemoryStore _store;

        public AddressService(MemoryStore store)
        {
            _store = store;
        }

        public Task<Address> GetAddressByIdAsync(int addressId)
        {
            lock (_store.Sync)
                return Task.FromResult(_store.Addresses.FirstOrDefault(address => address.Id == addressId));
        }

        public Task InsertAddressAsync(Address address)
        {
            if (address.CreatedOnUtc == default)
                address.CreatedOnUtc = DateTime.UtcNow;

            _store.Insert(_store.Addresses, address);
            return Task.CompletedTask;
        }
    }
}
