// Stand-in for nopCommerce's Nop.Services library: the service interfaces and payment types the plug-in and the
// host stand-in use, written from their callers. Their in-memory implementations are in Memory/.
using System.Linq.Expressions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Payments;

namespace Nop.Services
{
    public static class EnumExtensions
    {
        /// <summary>A select list of an enum's values (value = number, text = name), the current one selected.</summary>
        public static Task<SelectList> ToSelectListAsync<TEnum>(this TEnum value) where TEnum : struct, Enum
        {
            // Item texts are the raw enum names here; nopCommerce's version reads them from the
            // locale resources by default and can leave chosen values out.
            var items = Enum.GetValues<TEnum>().Select(e => new { Id = Convert.ToInt32(e), Name = e.ToString() });
            return Task.FromResult(new SelectList(items, "Id", "Name", Convert.ToInt32(value)));
        }
    }
}

namespace Nop.Services.Catalog
{
    public interface IPriceCalculationService { Task<decimal> RoundPriceAsync(decimal value, Currency currency = null); }
    public interface IPriceFormatter { Task<string> FormatPriceAsync(decimal price, bool showCurrency, bool showTax); }
    public interface IProductService
    {
        Task<Product> GetProductByIdAsync(int productId);
        Task<IList<Product>> GetProductsByIdsAsync(int[] productIds);
    }
}

namespace Nop.Services.Cms
{
    public interface IWidgetPlugin : Plugins.IPlugin
    {
        Task<IList<string>> GetWidgetZonesAsync();
        Type GetWidgetViewComponent(string widgetZone);
    }
}

namespace Nop.Services.Common
{
    public interface IGenericAttributeService
    {
        Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
        Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0);
    }
    public interface IAddressService { Task<Address> GetAddressByIdAsync(int addressId); }
}

namespace Nop.Services.Configuration
{
    public static class NopSettingsDefaults { public static string SettingsAllAsDictionaryCacheKey => "Nop.setting.all.dictionary"; }

    public interface ISettingService
    {
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
        Task<ISettings> LoadSettingAsync(Type type, int storeId = 0);
        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        Task DeleteSettingAsync<T>() where T : ISettings, new();
        Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false);
        Task SetSettingAsync<T>(string key, T value, int storeId = 0, bool clearCache = true);
        Task ClearCacheAsync();
    }
}

namespace Nop.Services.Customers
{
    public interface ICustomerService
    {
        Task<Customer> GetCustomerByIdAsync(int customerId);
        Task<Customer> GetCustomerByGuidAsync(Guid customerGuid);
        Task<Address> GetCustomerBillingAddressAsync(Customer customer);
        Task<Address> GetCustomerShippingAddressAsync(Customer customer);
    }
}

namespace Nop.Services.Directory
{
    public interface ICurrencyService
    {
        Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency);
        Task<Currency> GetCurrencyByIdAsync(int currencyId);
        Task<Currency> GetCurrencyByCodeAsync(string currencyCode);
    }
    public interface ICountryService { Task<Country> GetCountryByAddressAsync(Address address); }
    public interface IStateProvinceService { Task<StateProvince> GetStateProvinceByAddressAsync(Address address); }
}

namespace Nop.Services.Events
{
    public interface IConsumer<T> { Task HandleEventAsync(T eventMessage); }
    public interface IEventPublisher { Task PublishAsync<TEvent>(TEvent @event); }
}

namespace Nop.Services.Localization
{
    public interface ILocalizationService
    {
        /// <summary>The resource's text; a missing resource reads as its key.</summary>
        Task<string> GetResourceAsync(string resourceKey);
        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources);
        Task DeleteLocaleResourcesAsync(string resourceNamePrefix);
        Task DeleteLocaleResourcesAsync(IList<string> resourceNames);
    }
}

namespace Nop.Services.Logging
{
    /// <summary>
    /// nopCommerce's logger also has information logging, IsEnabled, and direct insert and delete
    /// of log entries; only warning and error exist here.
    /// </summary>
    public interface ILogger
    {
        Task WarningAsync(string message, Exception exception = null);
        Task ErrorAsync(string message, Exception exception = null);
    }
}

namespace Nop.Services.Messages
{
    public interface INotificationService
    {
        void SuccessNotification(string message, bool persistForTheNextRequest = true);
        void ErrorNotification(string message, bool persistForTheNextRequest = true);
    }
}

namespace Nop.Services.Orders
{
    public interface IOrderService
    {
        Task<Order> GetOrderByIdAsync(int orderId);
        Task<Order> GetOrderByGuidAsync(Guid orderGuid);
        Task<IList<OrderItem>> GetOrderItemsAsync(int orderId);
        Task InsertOrderNoteAsync(OrderNote orderNote);
        Task UpdateOrderAsync(Order order);
    }

    public interface IShoppingCartService
    {
        Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0);
    }

    public interface IOrderTotalCalculationService
    {
        /// <summary>
        /// Returns one decimal from the cart alone here; nopCommerce's method also takes whether to
        /// include tax and returns a tuple of discount and subtotal amounts.
        /// </summary>
        Task<decimal> GetShoppingCartSubTotalAsync(IList<ShoppingCartItem> cart);
        Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage);
        Task<(decimal? shoppingCartTotal, decimal discountAmount, IList<string> appliedDiscounts, IList<string> appliedGiftCards, int redeemedRewardPoints, decimal redeemedRewardPointsAmount)>
            GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart, bool? useRewardPoints = null, bool usePaymentMethodAdditionalFee = true);
    }

    public class PlaceOrderResult
    {
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => !Errors.Any();
        public Order PlacedOrder { get; set; }
    }

    public interface IOrderProcessingService
    {
        Task<bool> ValidateMinOrderSubtotalAmountAsync(IList<ShoppingCartItem> cart);
        Task<bool> ValidateMinOrderTotalAmountAsync(IList<ShoppingCartItem> cart);
        Task<PlaceOrderResult> PlaceOrderAsync(ProcessPaymentRequest processPaymentRequest);
        Task SetProcessPaymentRequestAsync(ProcessPaymentRequest processPaymentRequest);
        Task<ProcessPaymentRequest> GetProcessPaymentRequestAsync();
        bool CanMarkOrderAsPaid(Order order);
        Task MarkAsAuthorizedAsync(Order order);
        Task MarkOrderAsPaidAsync(Order order);
        Task CheckOrderStatusAsync(Order order);
        Task<IList<string>> CaptureAsync(Order order);
        Task<IList<string>> RefundAsync(Order order);
        Task<IList<string>> PartiallyRefundAsync(Order order, decimal amountToRefund);
        Task<IList<string>> VoidAsync(Order order);
    }
}

namespace Nop.Services.Payments
{
    /// <summary>
    /// nopCommerce also has Unknown (0) and Button (20); only Standard and Redirection exist here.
    /// </summary>
    public enum PaymentMethodType { Standard = 10, Redirection = 15 }
    public enum RecurringPaymentType { NotSupported = 0, Manual = 10, Automatic = 20 }

    public abstract class PaymentResult
    {
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => !Errors.Any();
        public void AddError(string error) => Errors.Add(error);
    }

    /// <summary>
    /// Four fields only; nopCommerce's request also carries the order total and credit card
    /// details.
    /// </summary>
    public class ProcessPaymentRequest
    {
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public Guid OrderGuid { get; set; }
        public string PaymentMethodSystemName { get; set; }
    }

    public class ProcessPaymentResult : PaymentResult { public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending; }
    public class PostProcessPaymentRequest { public Order Order { get; set; } }
    public class CapturePaymentRequest { public Order Order { get; set; } }
    public class CapturePaymentResult : PaymentResult
    {
        public string CaptureTransactionId { get; set; }
        public string CaptureTransactionResult { get; set; }
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }
    public class RefundPaymentRequest
    {
        public Order Order { get; set; }
        public decimal AmountToRefund { get; set; }
        public bool IsPartialRefund { get; set; }
    }
    public class RefundPaymentResult : PaymentResult { public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending; }
    public class VoidPaymentRequest { public Order Order { get; set; } }
    public class VoidPaymentResult : PaymentResult { public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending; }
    public class CancelRecurringPaymentRequest { public Order Order { get; set; } }
    public class CancelRecurringPaymentResult : PaymentResult { }

    /// <summary>
    /// nopCommerce's payment method interface also declares the SupportCapture, SupportRefund,
    /// SupportPartiallyRefund and SupportVoid flags, HidePaymentMethodAsync,
    /// ValidatePaymentFormAsync and CancelRecurringPaymentAsync, none of which exist here.
    /// </summary>
    public interface IPaymentMethod : Plugins.IPlugin
    {
        Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest);
        Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest);
        Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart);
        Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest);
        Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);
        Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest);
        Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest);
        Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form);
        Task<string> GetPaymentMethodDescriptionAsync();
        Type GetPublicViewComponent();
        Task<bool> CanRePostProcessPaymentAsync(Order order);
        PaymentMethodType PaymentMethodType { get; }
        RecurringPaymentType RecurringPaymentType { get; }
        bool SkipPaymentInfo { get; }
    }

    public interface IPaymentPluginManager
    {
        Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName);
        bool IsPluginActive(IPaymentMethod paymentMethod);
    }
}

namespace Nop.Services.Plugins
{
    /// <summary>What nopCommerce reads from a plug-in's plugin.json.</summary>
    public class PluginDescriptor
    {
        /// <summary>
        /// The descriptor holds only these properties here; nopCommerce's also carries the author,
        /// description, display order and supported versions.
        /// </summary>
        public string SystemName { get; set; }
        public string FriendlyName { get; set; }
        public string Group { get; set; }
        public string Version { get; set; }
        public string FileName { get; set; }
        public Type PluginType { get; set; }
        public bool Installed { get; set; }
    }

    public interface IPlugin
    {
        PluginDescriptor PluginDescriptor { get; set; }
        string GetConfigurationPageUrl();
        Task InstallAsync();
        Task UninstallAsync();
        Task UpdateAsync(string currentVersion, string targetVersion);
    }

    public abstract class BasePlugin : IPlugin
    {
        public PluginDescriptor PluginDescriptor { get; set; }
        public virtual string GetConfigurationPageUrl() => null;
        public virtual Task InstallAsync() => Task.CompletedTask;
        public virtual Task UninstallAsync() => Task.CompletedTask;
        public virtual Task UpdateAsync(string currentVersion, string targetVersion) => Task.CompletedTask;
    }
}

namespace Nop.Services.Security
{
    public interface IEncryptionService
    {
        string EncryptText(string plainText, string encryptionPrivateKey = "");
        string DecryptText(string cipherText, string encryptionPrivateKey = "");
    }

    public static class StandardPermission
    {
        public static class Configuration { public const string MANAGE_PAYMENT_METHODS = "Configuration.ManagePaymentMethods"; }
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService { Task<Core.Domain.Stores.Store> GetStoreByIdAsync(int storeId); }
}
