// Stand-in for nopCommerce's database: the host's data, in memory, seeded from the host's appsettings.json.
using System.Collections.Concurrent;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Plugins;

namespace Nop.Data
{
    public class NopData
    {
        public List<Store> Stores { get; set; } = new();
        public List<Currency> Currencies { get; set; } = new();
        public List<Country> Countries { get; set; } = new();
        public List<StateProvince> StateProvinces { get; set; } = new();
        public List<Address> Addresses { get; set; } = new();
        public List<Customer> Customers { get; set; } = new();
        public List<Product> Products { get; set; } = new();
        public List<ShoppingCartItem> CartItems { get; set; } = new();
        /// <summary>The shop's stored settings for all stores, by key: the host applies them after the start-up install.</summary>
        public Dictionary<string, string> Settings { get; set; } = new();
        public string EncryptionKey { get; set; }

        public List<Order> Orders { get; } = new();
        public List<OrderItem> OrderItems { get; } = new();
        public List<OrderNote> OrderNotes { get; } = new();
        public List<Log> Logs { get; } = new();
        public List<PluginDescriptor> Plugins { get; } = new();
        /// <summary>Settings by lower-case key, then by store id (0 = all stores).</summary>
        public ConcurrentDictionary<(string Key, int StoreId), string> SettingValues { get; } = new();
        public ConcurrentDictionary<string, string> LocaleResources { get; } = new(StringComparer.OrdinalIgnoreCase);
        public ConcurrentDictionary<(string Entity, int Id, string Key, int StoreId), string> Attributes { get; } = new();

        /// <summary>A lock for the lists above.</summary>
        public object Sync { get; } = new();

        public int NextId<T>(List<T> list) where T : Core.BaseEntity => list.Count == 0 ? 1 : list.Max(e => e.Id) + 1;
    }
}
