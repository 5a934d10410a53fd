// Stand-in for nopCommerce's service registration: the in-memory services behind the nopCommerce interfaces.
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Data;
using Nop.Services.Caching;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.Services.Extensions
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddNopServices(this IServiceCollection services, NopData data)
        {
            services.AddSingleton(data).AddHttpContextAccessor().AddMemoryCache();
            services.AddSingleton<IStaticCacheManager, MemoryCacheManager>();
            services.AddScoped<ISettingService, SettingService>().AddScoped<ILocalizationService, LocalizationService>();
            services.AddScoped<IEncryptionService, EncryptionService>().AddScoped<ILogger, DefaultLogger>();
            services.AddScoped<INotificationService, NotificationService>().AddScoped<IWebHelper, WebHelper>();
            // One in-memory class answers for several interfaces here, so within a request the
            // store context and the store service share one instance; nopCommerce registers a
            // separate service for each interface.
            services.AddScoped<StoreContext>().AddScoped<IStoreContext>(sp => sp.GetRequiredService<StoreContext>()).AddScoped<IStoreService>(sp => sp.GetRequiredService<StoreContext>());
            services.AddScoped<IWorkContext, WorkContext>();
            services.AddScoped<CustomerService>().AddScoped<ICustomerService>(sp => sp.GetRequiredService<CustomerService>())
                .AddScoped<IAddressService>(sp => sp.GetRequiredService<CustomerService>()).AddScoped<IGenericAttributeService>(sp => sp.GetRequiredService<CustomerService>());
            // Price calculation and price formatting resolve to the directory class here, unlike
            // nopCommerce, where they are catalog services of their own.
            services.AddScoped<DirectoryService>().AddScoped<ICurrencyService>(sp => sp.GetRequiredService<DirectoryService>())
                .AddScoped<ICountryService>(sp => sp.GetRequiredService<DirectoryService>()).AddScoped<IStateProvinceService>(sp => sp.GetRequiredService<DirectoryService>())
                .AddScoped<IPriceCalculationService>(sp => sp.GetRequiredService<DirectoryService>()).AddScoped<IPriceFormatter>(sp => sp.GetRequiredService<DirectoryService>());
            services.AddScoped<ProductService>().AddScoped<IProductService>(sp => sp.GetRequiredService<ProductService>())
                .AddScoped<IShoppingCartService>(sp => sp.GetRequiredService<ProductService>());
            services.AddScoped<IOrderService, OrderService>().AddScoped<IOrderTotalCalculationService, OrderTotalCalculationService>();
            services.AddScoped<IOrderProcessingService, OrderProcessingService>();
            services.AddScoped<PluginService>().AddScoped<IPaymentPluginManager, PaymentPluginManager>();
            services.AddScoped<IEventPublisher, EventPublisher>().AddScoped<INopUrlHelper, NopUrlHelper>();
            return services;
        }
    }
}
