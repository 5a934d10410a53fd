// Stand-in for nopCommerce's setting, localization, encryption, logging, cache and notification services:
// in memory, with their real (small) behaviour.
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Logging;
using Nop.Data;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Security;

namespace Nop.Services.Configuration
{
    /// <summary>Settings kept per store; a store without its own value reads the one for all stores (store 0).</summary>
    public class SettingService : ISettingService
    {
        private readonly NopData _data;
        public SettingService(NopData data) { _data = data; }

        private static string Key(Type type, string property) => $"{type.Name}.{property}".ToLowerInvariant();
        private static string Key<T, TProp>(Expression<Func<T, TProp>> selector) => Key(typeof(T), ((MemberExpression)selector.Body).Member.Name);

        private static string ToText(object value) => value switch
        {
            null => null,
            IEnumerable<string> list => string.Join(",", list),
            _ => TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value)
        };

        private static object FromText(string text, Type type) => type == typeof(List<string>)
            ? text.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList()
            : TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);

        private string Read(string key, int storeId, bool fallBackToAllStores = true) =>
            _data.SettingValues.TryGetValue((key, storeId), out var value) || (fallBackToAllStores && storeId > 0 && _data.SettingValues.TryGetValue((key, 0), out value)) ? value : null;

        public async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new() => (T)await LoadSettingAsync(typeof(T), storeId);

        public Task<ISettings> LoadSettingAsync(Type type, int storeId = 0)
        {
            var settings = (ISettings)Activator.CreateInstance(type);
            foreach (var property in type.GetProperties().Where(p => p.CanWrite))
            {
                var text = Read(Key(type, property.Name), storeId);
                // A stored text that the property's converter cannot read throws here, while
                // nopCommerce checks the converter first and skips such a property, keeping its
                // default.
                if (text != null)
                    property.SetValue(settings, FromText(text, property.PropertyType));
            }
            return Task.FromResult(settings);
        }

        public Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var property in typeof(T).GetProperties().Where(p => p.CanWrite))
                _data.SettingValues[(Key(typeof(T), property.Name), storeId)] = ToText(property.GetValue(settings));
            return Task.CompletedTask;
        }

        public Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            _data.SettingValues[(Key(keySelector), storeId)] = ToText(keySelector.Compile()(settings));
            return Task.CompletedTask;
        }

        public Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            if (overrideForStore || storeId == 0)
                return SaveSettingAsync(settings, keySelector, storeId, clearCache);
            _data.SettingValues.TryRemove((Key(keySelector), storeId), out _);
            return Task.CompletedTask;
        }

        public Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new() =>
            Task.FromResult(_data.SettingValues.ContainsKey((Key(keySelector), storeId)));

        public Task DeleteSettingAsync<T>() where T : ISettings, new()
        {
            var prefix = typeof(T).Name.ToLowerInvariant() + ".";
            foreach (var key in _data.SettingValues.Keys.Where(k => k.Key.StartsWith(prefix)))
                _data.SettingValues.TryRemove(key, out _);
            return Task.CompletedTask;
        }

        public Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false)
        {
            // A null key throws here at Trim; nopCommerce returns the default value for a null or
            // empty key.
            var text = Read(key.Trim().ToLowerInvariant(), storeId, loadSharedValueIfNotFound);
            return Task.FromResult(text == null ? defaultValue : (T)FromText(text, typeof(T)));
        }

        public Task SetSettingAsync<T>(string key, T value, int storeId = 0, bool clearCache = true)
        {
            _data.SettingValues[(key.Trim().ToLowerInvariant(), storeId)] = ToText(value);
            return Task.CompletedTask;
        }

        /// <summary>The settings are read from memory on every load, so there is no cache to clear.</summary>
        public Task ClearCacheAsync() => Task.CompletedTask;
    }
}

namespace Nop.Services.Localization
{
    public class LocalizationService : ILocalizationService
    {
        private readonly NopData _data;
        public LocalizationService(NopData data) { _data = data; }

        /// <summary>
        /// The key is trimmed but not lowercased, and one set of resources serves every language;
        /// nopCommerce lowercases the key and keeps resources per language.
        /// </summary>
        public Task<string> GetResourceAsync(string resourceKey) =>
            Task.FromResult(_data.LocaleResources.TryGetValue(resourceKey.Trim(), out var value) ? value : resourceKey);

        public Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources)
        {
            foreach (var (key, value) in resources)
                _data.LocaleResources[key] = value;
            return Task.CompletedTask;
        }

        public Task DeleteLocaleResourcesAsync(string resourceNamePrefix) =>
            DeleteLocaleResourcesAsync(_data.LocaleResources.Keys.Where(k => k.StartsWith(resourceNamePrefix, StringComparison.OrdinalIgnoreCase)).ToList());

        public Task DeleteLocaleResourcesAsync(IList<string> resourceNames)
        {
            foreach (var name in resourceNames)
                _data.LocaleResources.TryRemove(name, out _);
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Services.Security
{
    /// <summary>AES-256-CBC with a random IV before the cipher text; the key is derived from the host's encryption key.</summary>
    public class EncryptionService : IEncryptionService
    {
        private readonly NopData _data;
        public EncryptionService(NopData data) { _data = data; }

        private Aes Create(string key)
        {
            var aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(string.IsNullOrEmpty(key) ? _data.EncryptionKey : key));
            return aes;
        }

        public string EncryptText(string plainText, string encryptionPrivateKey = "")
        {
            using var aes = Create(encryptionPrivateKey);
            // A null or empty plain text is encrypted here as an empty text, while nopCommerce
            // returns it unchanged.
            var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText ?? ""), aes.IV);
            return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
        }

        public string DecryptText(string cipherText, string encryptionPrivateKey = "")
        {
            if (string.IsNullOrEmpty(cipherText))
                return cipherText;
            using var aes = Create(encryptionPrivateKey);
            var bytes = Convert.FromBase64String(cipherText);
            return Encoding.UTF8.GetString(aes.DecryptCbc(bytes[16..], bytes[..16]));
        }
    }
}

namespace Nop.Services.Logging
{
    public class DefaultLogger : ILogger
    {
        private readonly NopData _data;
        public DefaultLogger(NopData data) { _data = data; }

        /// <summary>
        /// Only the level, the messages and the time are kept; nopCommerce's log entry also records
        /// the customer, the IP address and the page URLs.
        /// </summary>
        private Task InsertAsync(string level, string message, Exception exception)
        {
            lock (_data.Sync)
                _data.Logs.Add(new Log { Id = _data.NextId(_data.Logs), Level = level, ShortMessage = message, FullMessage = exception?.ToString(), CreatedOnUtc = DateTime.UtcNow });
            return Task.CompletedTask;
        }

        public Task WarningAsync(string message, Exception exception = null) => InsertAsync("Warning", message, exception);
        public Task ErrorAsync(string message, Exception exception = null) => InsertAsync("Error", message, exception);
    }
}

namespace Nop.Services.Caching
{
    public class MemoryCacheManager : IStaticCacheManager
    {
        private readonly Microsoft.Extensions.Caching.Memory.IMemoryCache _cache;
        public MemoryCacheManager(Microsoft.Extensions.Caching.Memory.IMemoryCache cache) { _cache = cache; }
        /// <summary>
        /// Only removal exists here; nopCommerce's static cache manager also gets and sets entries
        /// and removes them by prefix, and it keys them with a CacheKey rather than a plain string.
        /// </summary>
        public Task RemoveAsync(string key) { _cache.Remove(key); return Task.CompletedTask; }
    }
}

namespace Nop.Services.Messages
{
    public record NotifyData(string Type, string Message);

    /// <summary>Notifications for the layouts: kept in TempData for the next request, or in the current request only.</summary>
    public class NotificationService : INotificationService
    {
        private const string Key = "nop.notifications";
        private readonly IHttpContextAccessor _accessor;
        private readonly ITempDataDictionaryFactory _tempDataFactory;

        public NotificationService(IHttpContextAccessor accessor, ITempDataDictionaryFactory tempDataFactory)
        {
            _accessor = accessor;
            _tempDataFactory = tempDataFactory;
        }

        private void Add(string type, string message, bool persist)
        {
            var context = _accessor.HttpContext;
            if (context == null)
                return;
            if (persist)
            {
                var tempData = _tempDataFactory.GetTempData(context);
                var list = tempData.Peek(Key) is string json ? JsonSerializer.Deserialize<List<NotifyData>>(json) : new();
                list.Add(new NotifyData(type, message));
                tempData[Key] = JsonSerializer.Serialize(list);
            }
            else
            {
                var list = context.Items[Key] as List<NotifyData> ?? new();
                list.Add(new NotifyData(type, message));
                context.Items[Key] = list;
            }
        }

        /// <summary>
        /// Only success and error notifications exist here; nopCommerce's service also has warning
        /// notifications and an error notification built from an exception.
        /// </summary>
        public void SuccessNotification(string message, bool persistForTheNextRequest = true) => Add("success", message, persistForTheNextRequest);
        public void ErrorNotification(string message, bool persistForTheNextRequest = true) => Add("error", message, persistForTheNextRequest);

        /// <summary>Takes the notifications to show on this page.</summary>
        public static IList<NotifyData> Take(HttpContext context, ITempDataDictionary tempData)
        {
            var list = tempData[Key] is string json ? JsonSerializer.Deserialize<List<NotifyData>>(json) : new();
            return list.Concat(context.Items[Key] as List<NotifyData> ?? new()).ToList();
        }
    }
}
