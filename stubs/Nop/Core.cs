// Stand-in for nopCommerce's Nop.Core library: only the types and members the plug-in and the host stand-in use,
// written from their callers.
using System.Xml.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Http;

namespace Nop.Core
{
    public abstract class BaseEntity { public int Id { get; set; } }

    public class NopException : Exception { public NopException(string message) : base(message) { } }

    public interface IWebHelper
    {
        string GetStoreLocation();
        string GetCurrentRequestProtocol();
        bool IsCurrentConnectionSecured();
    }

    public interface IStoreContext
    {
        Task<Domain.Stores.Store> GetCurrentStoreAsync();
        Task<int> GetActiveStoreScopeConfigurationAsync();
    }

    public interface IWorkContext
    {
        Task<Domain.Customers.Customer> GetCurrentCustomerAsync();
        Task<Domain.Directory.Currency> GetWorkingCurrencyAsync();
    }
}

namespace Nop.Core.Caching
{
    public interface IStaticCacheManager { Task RemoveAsync(string key); }
}

namespace Nop.Core.Configuration
{
    /// <summary>A settings class: loaded from and saved to the setting store property by property.</summary>
    public interface ISettings { }
}

namespace Nop.Core.Infrastructure
{
    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
        void Configure(IApplicationBuilder application);
        int Order { get; }
    }

    public class NopEngine
    {
        public IServiceProvider ServiceProvider { get; set; }

        /// <summary>Resolves from the current request's services, else from the application's.</summary>
        public T Resolve<T>() => (T)Resolve(typeof(T));

        public object Resolve(Type type)
        {
            var context = ServiceProvider.GetService<IHttpContextAccessor>()?.HttpContext;
            // Throws when the type is not registered, unlike nopCommerce's engine, which uses
            // GetService and gives null.
            return (context?.RequestServices ?? ServiceProvider).GetRequiredService(type);
        }
    }

    public static class EngineContext
    {
        public static NopEngine Current { get; } = new();
    }
}

namespace Nop.Core.Domain.Stores
{
    public class Store : BaseEntity
    {
        public string Name { get; set; }
        public string Url { get; set; }
    }
}

namespace Nop.Core.Domain.Catalog
{
    public enum RecurringProductCyclePeriod { Days = 0, Weeks = 10, Months = 20, Years = 30 }

    public class Product : BaseEntity
    {
        public string Name { get; set; }
        public decimal Price { get; set; }
        public bool IsRecurring { get; set; }
        public int RecurringCycleLength { get; set; }
        public RecurringProductCyclePeriod RecurringCyclePeriod { get; set; }
        public int RecurringTotalCycles { get; set; }
    }
}

namespace Nop.Core.Domain.Cms
{
    public class WidgetSettings : Configuration.ISettings { public List<string> ActiveWidgetSystemNames { get; set; } = new(); }
}

namespace Nop.Core.Domain.Common
{
    public class Address : BaseEntity
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public int? CountryId { get; set; }
        public int? StateProvinceId { get; set; }
        public string City { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string ZipPostalCode { get; set; }
        public string PhoneNumber { get; set; }
    }
}

namespace Nop.Core.Domain.Customers
{
    public class Customer : BaseEntity
    {
        public Guid CustomerGuid { get; set; }
        public string Email { get; set; }
        public int? BillingAddressId { get; set; }
        public int? ShippingAddressId { get; set; }
        public int? CurrencyId { get; set; }
    }

    public static class NopCustomerDefaults { public static string SelectedPaymentMethodAttribute => "SelectedPaymentMethod"; }
}

namespace Nop.Core.Domain.Directory
{
    public class Currency : BaseEntity
    {
        public string CurrencyCode { get; set; }
        public decimal Rate { get; set; }
    }

    public class CurrencySettings : Configuration.ISettings { public int PrimaryStoreCurrencyId { get; set; } }

    public class Country : BaseEntity
    {
        public string Name { get; set; }
        public string TwoLetterIsoCode { get; set; }
        public int NumericIsoCode { get; set; }
    }

    public class StateProvince : BaseEntity
    {
        public int CountryId { get; set; }
        public string Name { get; set; }
        public string Abbreviation { get; set; }
    }
}

namespace Nop.Core.Domain.Logging
{
    public class Log : BaseEntity
    {
        public string Level { get; set; }
        public string ShortMessage { get; set; }
        public string FullMessage { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }
}

namespace Nop.Core.Domain.Payments
{
    public enum PaymentStatus { Pending = 10, Authorized = 20, Paid = 30, PartiallyRefunded = 35, Refunded = 40, Voided = 50 }

    public class PaymentSettings : Configuration.ISettings { public List<string> ActivePaymentMethodSystemNames { get; set; } = new(); }
}

namespace Nop.Core.Domain.Orders
{
    using Nop.Core.Domain.Payments;

    public enum OrderStatus { Pending = 10, Processing = 20, Complete = 30, Cancelled = 40 }

    /// <summary>
    /// Only the cart type is defined; nopCommerce also has Wishlist = 2.
    /// </summary>
    public enum ShoppingCartType { ShoppingCart = 1 }

    public class Order : BaseEntity
    {
        public Guid OrderGuid { get; set; }
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public int BillingAddressId { get; set; }
        public int? ShippingAddressId { get; set; }
        public OrderStatus OrderStatus { get; set; }
        public PaymentStatus PaymentStatus { get; set; }
        public string PaymentMethodSystemName { get; set; }
        public string CustomerCurrencyCode { get; set; }
        public decimal CurrencyRate { get; set; }
        public decimal OrderSubtotal { get; set; }
        public decimal PaymentMethodAdditionalFee { get; set; }
        public decimal OrderTotal { get; set; }
        public decimal RefundedAmount { get; set; }
        public string AuthorizationTransactionId { get; set; }
        public string AuthorizationTransactionCode { get; set; }
        public string CaptureTransactionId { get; set; }
        public string CaptureTransactionResult { get; set; }
        public string SubscriptionTransactionId { get; set; }
        public string CustomValuesXml { get; set; }
        public DateTime? PaidDateUtc { get; set; }
        public bool Deleted { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class OrderItem : BaseEntity
    {
        public int OrderId { get; set; }
        public int ProductId { get; set; }
        public int Quantity { get; set; }
    }

    public class OrderNote : BaseEntity
    {
        public int OrderId { get; set; }
        public string Note { get; set; }
        public bool DisplayToCustomer { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class ShoppingCartItem : BaseEntity
    {
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public int ProductId { get; set; }
        public int Quantity { get; set; }
        public ShoppingCartType ShoppingCartType { get; set; } = ShoppingCartType.ShoppingCart;
    }

    public class ShoppingCartSettings : Configuration.ISettings { public bool RoundPricesDuringCalculation { get; set; } }

    public class OrderSettings : Configuration.ISettings
    {
        public decimal MinOrderSubtotalAmount { get; set; }
        public decimal MinOrderTotalAmount { get; set; }
    }

    public enum CustomValueDisplayLocation { Payment = 0, Shipping = 1, Order = 2 }

    public class CustomValue
    {
        public CustomValue(string name, string value, CustomValueDisplayLocation displayLocation = CustomValueDisplayLocation.Payment, bool isHidden = false)
        {
            Name = name; Value = value; DisplayLocation = displayLocation; IsHidden = isHidden;
        }
        public string Name { get; }
        public string Value { get; }
        public CustomValueDisplayLocation DisplayLocation { get; }
        public bool IsHidden { get; }
    }

    /// <summary>An order's custom values, kept in the order as XML.</summary>
    public class CustomValues : IEnumerable<CustomValue>
    {
        private readonly Dictionary<string, CustomValue> _values = new();

        public void Add(CustomValue value) => _values.Add(value.Name, value);
        public bool Remove(string name) => _values.Remove(name);
        public bool TryGetValue(string name, out CustomValue value) => _values.TryGetValue(name, out value);

        public void FillByXml(string xml, bool displayToCustomerOnly = false)
        {
            _values.Clear();
            if (string.IsNullOrWhiteSpace(xml))
                return;
            foreach (var item in XElement.Parse(xml).Elements("item"))
            {
                var value = new CustomValue((string)item.Attribute("name"), (string)item.Attribute("value"),
                    Enum.Parse<CustomValueDisplayLocation>((string)item.Attribute("location")), (bool)item.Attribute("hidden"));
                if (!displayToCustomerOnly || !value.IsHidden)
                    Add(value);
            }
        }

        public string SerializeToXml() => new XElement("values", _values.Values.Select(v => new XElement("item",
            new XAttribute("name", v.Name), new XAttribute("value", v.Value ?? ""),
            new XAttribute("location", v.DisplayLocation), new XAttribute("hidden", v.IsHidden)))).ToString(SaveOptions.DisableFormatting);

        public IEnumerator<CustomValue> GetEnumerator() => _values.Values.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
