// Replacement for the Global Payments .NET SDK: only the members the plug-in calls, doing the real work
// (request JSON for the hosted payment page with its SHA-256 hash, response parsing and hash check, and signed XML
// requests for settle, rebate and void posted to the configured service URL).
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using GlobalPayments.Api.Builders;
using GlobalPayments.Api.Entities;
using GlobalPayments.Api.Utils;
using Newtonsoft.Json.Linq;

namespace GlobalPayments.Api
{
    public class HostedPaymentConfig { public string Version { get; set; } }

    public class GpEcomConfig
    {
        public string MerchantId { get; set; }
        public string AccountId { get; set; }
        public string SharedSecret { get; set; }
        public string RebatePassword { get; set; }
        public string ServiceUrl { get; set; }
        public HostedPaymentConfig HostedPaymentConfig { get; set; }
    }

    public static class ServicesContainer
    {
        private static readonly ConcurrentDictionary<string, GpEcomConfig> Configs = new();

        public static void ConfigureService(GpEcomConfig config, string configName = "default") => Configs[configName] = config;

        internal static GpEcomConfig GetConfig(string configName) =>
            Configs.TryGetValue(configName, out var config) ? config : throw new ApiException($"The config {configName} was not found.");
    }
}

namespace GlobalPayments.Api.Entities
{
    public enum AddressType { Billing, Shipping }

    public enum PaymentMethodType { Credit }

    public class ApiException : Exception
    {
        public ApiException(string message, Exception innerException = null) : base(message, innerException) { }
    }

    public class Address
    {
        public string StreetAddress1 { get; set; }
        public string StreetAddress2 { get; set; }
        public string City { get; set; }
        public string PostalCode { get; set; }
        public string State { get; set; }
        public string Country { get; set; }
    }

    public class HostedPaymentData
    {
        public string CustomerFirstName { get; set; }
        public string CustomerLastName { get; set; }
        public string CustomerEmail { get; set; }
        public string CustomerPhoneMobile { get; set; }
        public bool? AddressesMatch { get; set; }
    }

    public class Transaction
    {
        public string TransactionId { get; set; }
        public string OrderId { get; set; }
        public string AuthorizationCode { get; set; }
        public decimal? AuthorizedAmount { get; set; }
        public string ResponseCode { get; set; }
        public string ResponseMessage { get; set; }
        public string Timestamp { get; set; }
        public Dictionary<string, string> ResponseValues { get; set; }

        /// <summary>
        /// The payment method type argument is ignored and not kept, whereas the SDK's FromId
        /// records it on the transaction reference.
        /// </summary>
        public static Transaction FromId(string transactionId, string orderId = null, PaymentMethodType paymentMethodType = PaymentMethodType.Credit) =>
            new() { TransactionId = transactionId, OrderId = orderId };

        public ManagementBuilder Capture(decimal? amount = null) => new("settle", this, amount);
        public ManagementBuilder Refund(decimal? amount = null) => new("rebate", this, amount);
        public ManagementBuilder Void() => new("void", this, null);
    }
}

namespace GlobalPayments.Api.Utils
{
    public static class GenerationUtils
    {
        private static string Sha256Hex(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

        /// <summary>SHA-256 of (SHA-256 of the values joined by ".") + "." + secret, as lower-case hex.</summary>
        public static string GenerateHash(string secret, params string[] values) => Sha256Hex(Sha256Hex(string.Join(".", values)) + "." + secret);

        public static string GenerateTimestamp() => DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);

        internal static string ToMinorUnits(decimal amount) => ((long)Math.Round(amount * 100, MidpointRounding.AwayFromZero)).ToString(CultureInfo.InvariantCulture);
    }
}

namespace GlobalPayments.Api.Services
{
    public class HostedService
    {
        private readonly GpEcomConfig _config;

        public HostedService(GpEcomConfig config, string configName = "default")
        {
            _config = config;
            ServicesContainer.ConfigureService(config, configName);
        }

        public AuthorizationBuilder Authorize(decimal? amount = null) => new(amount, false);
        public AuthorizationBuilder Charge(decimal? amount = null) => new(amount, true);

        /// <summary>Reads the hosted page's response (values base64-encoded when <paramref name="encoded"/>) and checks its hash.</summary>
        public Transaction ParseResponse(string json, bool encoded = false)
        {
            var values = JObject.Parse(json).Properties().ToDictionary(p => p.Name,
                p => encoded ? Encoding.UTF8.GetString(Convert.FromBase64String(p.Value.ToString())) : p.Value.ToString());
            string value(string key) => values.TryGetValue(key, out var v) ? v : null;

            var hash = GenerationUtils.GenerateHash(_config.SharedSecret, value("TIMESTAMP"), value("MERCHANT_ID"), value("ORDER_ID"),
                value("RESULT"), value("MESSAGE"), value("PASREF"), value("AUTHCODE"));
            if (hash != value("SHA256HASH"))
                throw new ApiException("Incorrect hash. Please check your code and the Developers Documentation.");

            return new Transaction
            {
                ResponseCode = value("RESULT"),
                ResponseMessage = value("MESSAGE"),
                TransactionId = value("PASREF"),
                AuthorizationCode = value("AUTHCODE"),
                OrderId = value("ORDER_ID"),
                Timestamp = value("TIMESTAMP"),
                AuthorizedAmount = value("AMOUNT") is string amount ? decimal.Parse(amount, CultureInfo.InvariantCulture) : null,
                ResponseValues = values
            };
        }
    }
}

namespace GlobalPayments.Api.Builders
{
    public class AuthorizationBuilder
    {
        private readonly decimal? _amount;
        private readonly bool _autoSettle;
        private string _currency, _orderId;
        private HostedPaymentData _data;
        private readonly Dictionary<AddressType, Address> _addresses = new();

        internal AuthorizationBuilder(decimal? amount, bool autoSettle) { _amount = amount; _autoSettle = autoSettle; }

        public AuthorizationBuilder WithCurrency(string currency) { _currency = currency; return this; }
        public AuthorizationBuilder WithHostedPaymentData(HostedPaymentData data) { _data = data; return this; }
        public AuthorizationBuilder WithAddress(Address address, AddressType type = AddressType.Billing) { _addresses[type] = address; return this; }
        public AuthorizationBuilder WithOrderId(string orderId) { _orderId = orderId; return this; }

        /// <summary>The signed JSON request for the hosted payment page.</summary>
        public string Serialize(string configName = "default")
        {
            var config = ServicesContainer.GetConfig(configName);
            var fields = new Dictionary<string, string>
            {
                ["MERCHANT_ID"] = config.MerchantId,
                ["ACCOUNT"] = config.AccountId,
                ["ORDER_ID"] = _orderId ?? Guid.NewGuid().ToString("N"),
                ["AMOUNT"] = GenerationUtils.ToMinorUnits(_amount ?? 0),
                ["CURRENCY"] = _currency,
                ["TIMESTAMP"] = GenerationUtils.GenerateTimestamp(),
                ["AUTO_SETTLE_FLAG"] = _autoSettle ? "1" : "0",
                ["HPP_VERSION"] = (config.HostedPaymentConfig ?? throw new ApiException("The config has no hosted payment config.")).Version,
                ["HPP_CUSTOMER_FIRSTNAME"] = _data?.CustomerFirstName,
                ["HPP_CUSTOMER_LASTNAME"] = _data?.CustomerLastName,
                ["HPP_CUSTOMER_EMAIL"] = _data?.CustomerEmail,
                ["HPP_CUSTOMER_PHONENUMBER_MOBILE"] = _data?.CustomerPhoneMobile,
                ["HPP_ADDRESS_MATCH_INDICATOR"] = _data?.AddressesMatch is bool match ? (match ? "TRUE" : "FALSE") : null
            };
            foreach (var (type, address) in _addresses)
            {
                var prefix = type == AddressType.Billing ? "HPP_BILLING_" : "HPP_SHIPPING_";
                fields[prefix + "STREET1"] = address.StreetAddress1;
                fields[prefix + "STREET2"] = address.StreetAddress2;
                fields[prefix + "CITY"] = address.City;
                fields[prefix + "POSTALCODE"] = address.PostalCode;
                fields[prefix + "STATE"] = address.State;
                fields[prefix + "COUNTRY"] = address.Country;
            }
            fields["SHA256HASH"] = GenerationUtils.GenerateHash(config.SharedSecret, fields["TIMESTAMP"], fields["MERCHANT_ID"], fields["ORDER_ID"], fields["AMOUNT"], fields["CURRENCY"]);
            return new JObject(fields.Where(f => f.Value != null).Select(f => new JProperty(f.Key, f.Value))).ToString(Newtonsoft.Json.Formatting.None);
        }
    }

    public class ManagementBuilder
    {
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
        private readonly string _type;
        private readonly Transaction _transaction;
        private readonly decimal? _amount;
        private string _currency;

        internal ManagementBuilder(string type, Transaction transaction, decimal? amount) { _type = type; _transaction = transaction; _amount = amount; }

        public ManagementBuilder WithCurrency(string currency) { _currency = currency; return this; }

        /// <summary>Posts the signed XML request to the config's service URL and reads the signed XML response.</summary>
        public Transaction Execute(string configName = "default")
        {
            var config = ServicesContainer.GetConfig(configName);
            var timestamp = GenerationUtils.GenerateTimestamp();
            var amount = _amount.HasValue ? GenerationUtils.ToMinorUnits(_amount.Value) : "";
            var request = new XElement("request", new XAttribute("type", _type), new XAttribute("timestamp", timestamp),
                new XElement("merchantid", config.MerchantId), new XElement("account", config.AccountId),
                new XElement("orderid", _transaction.OrderId), new XElement("pasref", _transaction.TransactionId),
                new XElement("authcode", _transaction.AuthorizationCode));
            if (_amount.HasValue)
                request.Add(new XElement("amount", new XAttribute("currency", _currency ?? ""), amount));
            if (_type == "rebate")
                request.Add(new XElement("refundhash", Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(config.RebatePassword ?? ""))).ToLowerInvariant()));
            request.Add(new XElement("sha256hash", GenerationUtils.GenerateHash(config.SharedSecret, timestamp, config.MerchantId, _transaction.OrderId, amount, _amount.HasValue ? _currency ?? "" : "")));

            XElement response;
            try
            {
                using var message = new HttpRequestMessage(HttpMethod.Post, config.ServiceUrl) { Content = new StringContent(request.ToString(), Encoding.UTF8, "text/xml") };
                using var reply = Http.Send(message);
                reply.EnsureSuccessStatusCode();
                response = XElement.Parse(reply.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            }
            catch (Exception ex)
            {
                throw new ApiException("Error occurred while communicating with gateway.", ex);
            }

            string value(string name) => (string)response.Element(name) ?? "";
            var hash = GenerationUtils.GenerateHash(config.SharedSecret, (string)response.Attribute("timestamp"), value("merchantid"), value("orderid"),
                value("result"), value("message"), value("pasref"), value("authcode"));
            if (hash != value("sha256hash"))
                throw new ApiException("Incorrect hash. Please check your code and the Developers Documentation.");

            return new Transaction
            {
                ResponseCode = value("result") == "00" ? "SUCCESS" : value("result"),
                ResponseMessage = value("message"),
                TransactionId = value("pasref"),
                AuthorizationCode = value("authcode"),
                OrderId = value("orderid"),
                Timestamp = (string)response.Attribute("timestamp"),
                ResponseValues = response.Elements().ToDictionary(e => e.Name.LocalName, e => e.Value)
            };
        }
    }
}
