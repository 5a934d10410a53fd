// Stand-in for nopCommerce's store, customer, directory, catalog, cart, totals, order and plug-in services:
// in memory, with their real (small) behaviour.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Stores;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.Services.Common
{
    public class WebHelper : IWebHelper
    {
        private readonly IHttpContextAccessor _accessor;
        private readonly NopData _data;
        public WebHelper(IHttpContextAccessor accessor, NopData data) { _accessor = accessor; _data = data; }

        public string GetStoreLocation()
        {
            var request = _accessor.HttpContext?.Request;
            return request == null ? _data.Stores[0].Url : $"{request.Scheme}://{request.Host}{request.PathBase}/";
        }
        public bool IsCurrentConnectionSecured() => _accessor.HttpContext?.Request.IsHttps == true;
        public string GetCurrentRequestProtocol() => IsCurrentConnectionSecured() ? "https" : "http";
    }

    /// <summary>The shop has one store; the admin's store scope (0 = all stores) is kept in a cookie.</summary>
    public class StoreContext : IStoreContext, IStoreService
    {
        public const string ScopeCookie = "Nop.StoreScope";
        private readonly IHttpContextAccessor _accessor;
        private readonly NopData _data;
        public StoreContext(IHttpContextAccessor accessor, NopData data) { _accessor = accessor; _data = data; }

        /// <summary>
        /// Always the first store; nopCommerce picks the store whose host matches the request and
        /// falls back to the first.
        /// </summary>
        public Task<Store> GetCurrentStoreAsync() => Task.FromResult(_data.Stores[0]);
        public Task<Store> GetStoreByIdAsync(int storeId) => Task.FromResult(_data.Stores.FirstOrDefault(s => s.Id == storeId));
        /// <summary>
        /// Read from a cookie even with one store; nopCommerce reads it from a customer attribute
        /// and returns 0 while fewer than two stores exist.
        /// </summary>
        public Task<int> GetActiveStoreScopeConfigurationAsync()
        {
            var cookie = _accessor.HttpContext?.Request.Cookies[ScopeCookie];
            return Task.FromResult(int.TryParse(cookie, out var id) && _data.Stores.Any(s => s.Id == id) ? id : 0);
        }
    }

    /// <summary>The current customer is the one chosen in a cookie, else the first (seeded) shopper.</summary>
    public class WorkContext : IWorkContext
    {
        public const string CustomerCookie = "Nop.Customer";
        private readonly IHttpContextAccessor _accessor;
        private readonly NopData _data;
        private readonly ICurrencyService _currencyService;
        private readonly ISettingService _settingService;

        public WorkContext(IHttpContextAccessor accessor, NopData data, ICurrencyService currencyService, ISettingService settingService)
        {
            _accessor = accessor; _data = data; _currencyService = currencyService; _settingService = settingService;
        }

        public Task<Customer> GetCurrentCustomerAsync()
        {
            // The cookie holds a customer id and falls back to the first customer; nopCommerce's
            // cookie holds a GUID, and an unknown one gets a new guest.
            var cookie = _accessor.HttpContext?.Request.Cookies[CustomerCookie];
            return Task.FromResult(_data.Customers.FirstOrDefault(c => c.Id.ToString() == cookie) ?? _data.Customers[0]);
        }

        public async Task<Currency> GetWorkingCurrencyAsync()
        {
            var customer = await GetCurrentCustomerAsync();
            return await _currencyService.GetCurrencyByIdAsync(customer.CurrencyId
                ?? (await _settingService.LoadSettingAsync<CurrencySettings>()).PrimaryStoreCurrencyId);
        }
    }

    public class CustomerService : ICustomerService, IAddressService, IGenericAttributeService
    {
        private readonly NopData _data;
        public CustomerService(NopData data) { _data = data; }

        public Task<Customer> GetCustomerByIdAsync(int customerId) => Task.FromResult(_data.Customers.FirstOrDefault(c => c.Id == customerId));
        public Task<Customer> GetCustomerByGuidAsync(Guid customerGuid) => Task.FromResult(_data.Customers.FirstOrDefault(c => c.CustomerGuid == customerGuid));
        public Task<Address> GetAddressByIdAsync(int addressId) => Task.FromResult(_data.Addresses.FirstOrDefault(a => a.Id == addressId));
        public async Task<Address> GetCustomerBillingAddressAsync(Customer customer) => customer.BillingAddressId is int id ? await GetAddressByIdAsync(id) : null;
        public async Task<Address> GetCustomerShippingAddressAsync(Customer customer) => customer.ShippingAddressId is int id ? await GetAddressByIdAsync(id) : null;

        public Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
        {
            // A null value is stored as null; nopCommerce deletes the attribute when the value is
            // null or empty.
            _data.Attributes[(entity.GetType().Name, entity.Id, key, storeId)] = value?.ToString();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Converts with Convert.ChangeType, so a type it cannot reach from a string, such as an
        /// enum, throws here, whereas nopCommerce converts through type converters.
        /// </summary>
        public Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0) =>
            Task.FromResult(_data.Attributes.TryGetValue((entity.GetType().Name, entity.Id, key, storeId), out var value)
                ? (TPropType)Convert.ChangeType(value, typeof(TPropType), System.Globalization.CultureInfo.InvariantCulture) : default);
    }
}

namespace Nop.Services.Directory
{
    public class DirectoryService : ICurrencyService, ICountryService, IStateProvinceService, IPriceCalculationService, IPriceFormatter
    {
        private readonly NopData _data;
        private readonly IServiceProvider _services;
        public DirectoryService(NopData data, IServiceProvider services) { _data = data; _services = services; }

        /// <summary>
        /// Multiplies by the target rate alone, which matches nopCommerce only while the primary
        /// store currency has a rate of 1.
        /// </summary>
        public Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency) => Task.FromResult(amount * targetCurrency.Rate);
        public Task<Currency> GetCurrencyByIdAsync(int currencyId) => Task.FromResult(_data.Currencies.FirstOrDefault(c => c.Id == currencyId));
        public Task<Currency> GetCurrencyByCodeAsync(string currencyCode) =>
            Task.FromResult(_data.Currencies.FirstOrDefault(c => string.Equals(c.CurrencyCode, currencyCode, StringComparison.OrdinalIgnoreCase)));
        public Task<Country> GetCountryByAddressAsync(Address address) => Task.FromResult(_data.Countries.FirstOrDefault(c => c.Id == address?.CountryId));
        public Task<StateProvince> GetStateProvinceByAddressAsync(Address address) => Task.FromResult(_data.StateProvinces.FirstOrDefault(s => s.Id == address?.StateProvinceId));
        /// <summary>
        /// Ignores the currency and its rounding type; nopCommerce rounds by that rounding type.
        /// </summary>
        public Task<decimal> RoundPriceAsync(decimal value, Currency currency = null) => Task.FromResult(Math.Round(value, 2, MidpointRounding.AwayFromZero));

        /// <summary>A price in primary currency, shown in the current customer's currency.</summary>
        public async Task<string> FormatPriceAsync(decimal price, bool showCurrency, bool showTax)
        {
            // showTax is ignored here; nopCommerce can append a tax suffix for it.
            var currency = await _services.GetRequiredService<IWorkContext>().GetWorkingCurrencyAsync();
            return $"{price.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}{(showCurrency ? " " + currency.CurrencyCode : "")}";
        }
    }
}

namespace Nop.Services.Catalog
{
    public class ProductService : IProductService, IShoppingCartService
    {
        private readonly NopData _data;
        public ProductService(NopData data) { _data = data; }

        public Task<Product> GetProductByIdAsync(int productId) => Task.FromResult(_data.Products.FirstOrDefault(p => p.Id == productId));
        public Task<IList<Product>> GetProductsByIdsAsync(int[] productIds) => Task.FromResult<IList<Product>>(_data.Products.Where(p => productIds.Contains(p.Id)).ToList());

        public Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0)
        {
            lock (_data.Sync)
                return Task.FromResult<IList<ShoppingCartItem>>(_data.CartItems.Where(i => i.CustomerId == customer.Id
                    && (shoppingCartType == null || i.ShoppingCartType == shoppingCartType) && (storeId == 0 || i.StoreId == storeId)).ToList());
        }

        public void AddToCart(Customer customer, int productId, int quantity, int storeId)
        {
            lock (_data.Sync)
            {
                var item = _data.CartItems.FirstOrDefault(i => i.CustomerId == customer.Id && i.ProductId == productId);
                if (item != null)
                    item.Quantity += quantity;
                else
                    _data.CartItems.Add(new ShoppingCartItem { Id = _data.NextId(_data.CartItems), CustomerId = customer.Id, ProductId = productId, Quantity = quantity, StoreId = storeId });
            }
        }
    }
}

namespace Nop.Services.Orders
{
    public class OrderService : IOrderService
    {
        private readonly NopData _data;
        public OrderService(NopData data) { _data = data; }

        public Task<Order> GetOrderByIdAsync(int orderId) { lock (_data.Sync) return Task.FromResult(_data.Orders.FirstOrDefault(o => o.Id == orderId)); }
        public Task<Order> GetOrderByGuidAsync(Guid orderGuid) { lock (_data.Sync) return Task.FromResult(_data.Orders.FirstOrDefault(o => o.OrderGuid == orderGuid)); }
        public Task<IList<OrderItem>> GetOrderItemsAsync(int orderId) { lock (_data.Sync) return Task.FromResult<IList<OrderItem>>(_data.OrderItems.Where(i => i.OrderId == orderId).ToList()); }

        public Task InsertOrderNoteAsync(OrderNote orderNote)
        {
            lock (_data.Sync)
            {
                orderNote.Id = _data.NextId(_data.OrderNotes);
                _data.OrderNotes.Add(orderNote);
            }
            return Task.CompletedTask;
        }

        /// <summary>Orders are kept as objects in memory, so an update has nothing left to write.</summary>
        public Task UpdateOrderAsync(Order order) => Task.CompletedTask;

        public Task AddOrderNoteAsync(Order order, string note) =>
            InsertOrderNoteAsync(new OrderNote { OrderId = order.Id, Note = note, CreatedOnUtc = DateTime.UtcNow });
    }

    /// <summary>Sub-total = price × quantity; total = sub-total + the selected payment method's additional fee.</summary>
    public class OrderTotalCalculationService : IOrderTotalCalculationService
    {
        private readonly NopData _data;
        private readonly IServiceProvider _services;
        public OrderTotalCalculationService(NopData data, IServiceProvider services) { _data = data; _services = services; }

        public Task<decimal> GetShoppingCartSubTotalAsync(IList<ShoppingCartItem> cart) =>
            Task.FromResult(cart.Sum(i => _data.Products.First(p => p.Id == i.ProductId).Price * i.Quantity));

        public async Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage)
        {
            // Here a negative fee becomes 0 and a percentage fee is rounded to two places;
            // nopCommerce does neither.
            if (usePercentage && fee > 0)
                fee = Math.Round(await GetShoppingCartSubTotalAsync(cart) * fee / 100, 2, MidpointRounding.AwayFromZero);
            return Math.Max(fee, 0);
        }

        public async Task<decimal> GetPaymentMethodFeeAsync(IList<ShoppingCartItem> cart)
        {
            if (!cart.Any())
                return 0;
            var customer = _data.Customers.First(c => c.Id == cart[0].CustomerId);
            var systemName = await _services.GetRequiredService<IGenericAttributeService>()
                .GetAttributeAsync<string>(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, cart[0].StoreId);
            var method = string.IsNullOrEmpty(systemName) ? null : await _services.GetRequiredService<IPaymentPluginManager>().LoadPluginBySystemNameAsync(systemName);
            return method == null ? 0 : await method.GetAdditionalHandlingFeeAsync(cart);
        }

        public async Task<(decimal? shoppingCartTotal, decimal discountAmount, IList<string> appliedDiscounts, IList<string> appliedGiftCards, int redeemedRewardPoints, decimal redeemedRewardPointsAmount)>
            GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart, bool? useRewardPoints = null, bool usePaymentMethodAdditionalFee = true)
        {
            var total = await GetShoppingCartSubTotalAsync(cart) + (usePaymentMethodAdditionalFee ? await GetPaymentMethodFeeAsync(cart) : 0);
            // useRewardPoints is ignored; discounts, gift cards and reward points always come back
            // empty or zero.
            return (total, 0, new List<string>(), new List<string>(), 0, 0);
        }
    }
}

namespace Nop.Services.Payments
{
    public class PaymentPluginManager : IPaymentPluginManager
    {
        private readonly PluginService _pluginService;
        private readonly ISettingService _settingService;
        public PaymentPluginManager(PluginService pluginService, ISettingService settingService) { _pluginService = pluginService; _settingService = settingService; }

        public Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName) => Task.FromResult(_pluginService.GetPlugin(systemName, true) as IPaymentMethod);

        public bool IsPluginActive(IPaymentMethod paymentMethod) =>
            _settingService.LoadSettingAsync<PaymentSettings>().Result.ActivePaymentMethodSystemNames.Contains(paymentMethod.PluginDescriptor.SystemName);
    }
}

namespace Nop.Services.Plugins
{
    /// <summary>The plug-ins read from their plugin.json files, created from the request's services as nopCommerce does.</summary>
    public class PluginService
    {
        private readonly NopData _data;
        private readonly IServiceProvider _services;
        public PluginService(NopData data, IServiceProvider services) { _data = data; _services = services; }

        public IList<PluginDescriptor> Descriptors => _data.Plugins;

        public IPlugin GetPlugin(string systemName, bool installedOnly)
        {
            var descriptor = _data.Plugins.FirstOrDefault(d => d.SystemName == systemName && (d.Installed || !installedOnly));
            if (descriptor == null)
                return null;
            var plugin = (IPlugin)ActivatorUtilities.CreateInstance(_services, descriptor.PluginType);
            plugin.PluginDescriptor = descriptor;
            return plugin;
        }

        public async Task InstallAsync(string systemName)
        {
            // Installs at once; nopCommerce's plug-in service only marks the plug-in and installs
            // it at the next application start, and uninstall works the same way there.
            var plugin = GetPlugin(systemName, false);
            if (plugin.PluginDescriptor.Installed)
                return;
            await plugin.InstallAsync();
            plugin.PluginDescriptor.Installed = true;
        }

        public async Task UninstallAsync(string systemName)
        {
            var plugin = GetPlugin(systemName, true);
            if (plugin == null)
                return;
            await plugin.UninstallAsync();
            plugin.PluginDescriptor.Installed = false;
        }

        public Task UpdateAsync(string systemName) => GetPlugin(systemName, true)?.UpdateAsync(null, null) ?? Task.CompletedTask;
    }
}

namespace Nop.Services.Events
{
    public class EventPublisher : IEventPublisher
    {
        private readonly IServiceProvider _services;
        public EventPublisher(IServiceProvider services) { _services = services; }

        public async Task PublishAsync<TEvent>(TEvent @event)
        {
            // A consumer that throws stops the loop and the exception reaches the caller;
            // nopCommerce catches and logs each consumer's exception and goes on.
            foreach (var consumer in _services.GetServices<IConsumer<TEvent>>())
                await consumer.HandleEventAsync(@event);
        }
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    public class NopUrlHelper : INopUrlHelper
    {
        private readonly IHttpContextAccessor _accessor;
        private readonly LinkGenerator _linkGenerator;
        public NopUrlHelper(IHttpContextAccessor accessor, LinkGenerator linkGenerator) { _accessor = accessor; _linkGenerator = linkGenerator; }

        public string RouteUrl(string routeName, object values = null, string protocol = null) =>
            string.IsNullOrEmpty(protocol)
                ? _linkGenerator.GetPathByRouteValues(_accessor.HttpContext, routeName, values)
                : _linkGenerator.GetUriByRouteValues(_accessor.HttpContext, routeName, values, protocol);
    }
}
