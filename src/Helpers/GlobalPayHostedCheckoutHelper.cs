/*
 * Builds the signed request that sends a shopper to the Global Payments hosted payment page, using
 * customer, address and amount data taken from nopCommerce. CreateHppJsonAsync is the main path:
 * it checks the addresses, gets a cached HostedService, converts the billing and shipping
 * addresses and the customer contact data, chooses authorize or charge, and serializes the request
 * under invariant culture. A configuration name made from the merchant settings and a short hash
 * of the secrets links the SDK registration to the later Serialize call, so both must come from
 * the same settings. The signed order GUID helpers bind a random order attempt to its amount,
 * currency and customer with an HMAC, so a returning order can be checked against them.
 * GetHppFingerprint hashes a serialized request with its volatile fields removed, so two requests
 * can be compared.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Extentions;
using MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Models;
using GlobalPayments.Api;
using GlobalPayments.Api.Builders;
using GlobalPayments.Api.Entities;
using GlobalPayments.Api.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Http.Extensions;
using Nop.Core.Infrastructure;
using Nop.Services;
using Nop.Services.Catalog;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Factories;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Framework.Mvc.Routing;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using System.Security.Cryptography;

namespace MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Helpers
{
    /// <summary>
    /// Global Pay hosted checkout helper
    /// </summary>
    public class GlobalPayHostedCheckoutHelper
    {
        /// <summary>
        /// Serializes access to the HostedServices cache and to ServicesContainer registration, so
        /// two requests with the same settings do not configure or create services at the same
        /// moment.
        /// </summary>
        private static readonly object ConfigurationLock = new();
        /// <summary>
        /// Holds one HostedService per configuration name; a plain Dictionary is not thread-safe,
        /// so every read and write goes through ConfigurationLock.
        /// </summary>
        private static readonly Dictionary<string, HostedService> HostedServices = [];
        /// <summary>
        /// Maps a two-letter ISO country code, matched case-insensitively, to the dialing code
        /// without a plus sign and a local trunk prefix; NormalizeGlobalPhoneNumber strips the
        /// trunk prefix from the start of a national number, and an empty prefix means nothing is
        /// stripped.
        /// </summary>
        private static readonly Dictionary<string, (string Phone, string LocalPrefix)> CountryPhoneByIso = new(StringComparer.OrdinalIgnoreCase)
        {
            ["AL"] = ("355", ""), // Albania
            ["AD"] = ("376", ""), // Andorra
            ["AM"] = ("374", ""), // Armenia
            ["AT"] = ("43", ""), // Austria
            ["AZ"] = ("994", ""), // Azerbaijan
            ["BY"] = ("375", ""), // Belarus
            ["BE"] = ("32", ""), // Belgium
            ["BA"] = ("387", ""), // Bosnia and Herzegovina
            ["BR"] = ("55", ""), // Brazil
            ["BG"] = ("359", ""), // Bulgaria
            ["HR"] = ("385", ""), // Croatia
            ["CY"] = ("357", ""), // Cyprus
            ["CZ"] = ("420", ""), // Czechia
            ["DK"] = ("45", ""), // Denmark
            ["EE"] = ("372", ""), // Estonia
            ["FI"] = ("358", ""), // Finland
            ["FR"] = ("33", ""), // France
            ["GE"] = ("995", ""), // Georgia
            ["GB"] = ("44", ""), // Great Britain
            ["GR"] = ("30", ""), // Greece
            ["HU"] = ("36", ""), // Hungary
            ["IS"] = ("354", ""), // Iceland
            ["IE"] = ("353", ""), // Ireland
            ["IT"] = ("39", ""), // Italy
            ["KZ"] = ("7", ""), // Kazakhstan
            ["XK"] = ("383", ""), // Kosovo
            ["LV"] = ("371", ""), // Latvia
            ["LI"] = ("423", ""), // Liechtenstein
            ["LT"] = ("370", ""), // Lithuania
            ["LU"] = ("352", ""), // Luxembourg
            ["MT"] = ("356", ""), // Malta
            ["MD"] = ("373", ""), // Moldova
            ["MC"] = ("377", ""), // Monaco
            ["ME"] = ("382", ""), // Montenegro
            ["NL"] = ("31", ""), // Netherlands
            ["MK"] = ("389", ""), // North Macedonia
            ["NO"] = ("47", ""), // Norway
            ["PL"] = ("48", ""), // Poland
            ["PT"] = ("351", ""), // Portugal
            ["RO"] = ("40", ""), // Romania
            ["RU"] = ("7", ""), // Russian Federation
            ["SM"] = ("378", ""), // San Marino
            ["RS"] = ("381", ""), // Serbia
            ["SK"] = ("421", ""), // Slovakia
            ["SI"] = ("386", ""), // Slovenia
            ["ES"] = ("34", ""), // Spain
            ["SE"] = ("46", ""), // Sweden
            ["CH"] = ("41", ""), // Switzerland
            ["TR"] = ("90", ""), // Turkey
            ["UA"] = ("380", ""), // Ukraine
            ["AU"] = ("61", ""), // Australia
            ["KH"] = ("855", ""), // Cambodia
            ["CN"] = ("86", ""), // China
            ["FJ"] = ("679", ""), // Fiji
            ["PF"] = ("689", ""), // French Polynesia
            ["GU"] = ("671", ""), // Guam
            ["ID"] = ("62", ""), // Indonesia
            ["JP"] = ("81", ""), // Japan
            ["MY"] = ("60", ""), // Malaysia
            ["MN"] = ("976", ""), // Mongolia
            ["MP"] = ("670", ""), // Northern Mariana Islands
            ["NZ"] = ("64", ""), // New Zealand
            ["PH"] = ("63", ""), // Philippines
            ["SG"] = ("65", ""), // Singapore
            ["LK"] = ("94", ""), // Sri Lanka
            ["TW"] = ("886", ""), // Taiwan
            ["TH"] = ("66", ""), // Thailand
            ["VN"] = ("84", ""), // Viet Nam
            ["BS"] = ("1", ""), // Bahamas
            ["BB"] = ("1", ""), // Barbados
            ["BM"] = ("1", ""), // Bermuda
            ["CA"] = ("1", ""), // Canada
            ["CU"] = ("53", ""), // Cuba
            ["KY"] = ("1", ""), // Cayman Islands
            ["DM"] = ("1", ""), // Dominica
            ["DO"] = ("1", ""), // Dominican Republic
            ["SV"] = ("503", ""), // El Salvador
            ["GF"] = ("594", ""), // French Guyana
            ["GL"] = ("299", ""), // Greenland
            ["GD"] = ("1", ""), // Grenada
            ["GT"] = ("502", ""), // Guatemala
            ["GY"] = ("592", ""), // Guyana
            ["HT"] = ("509", ""), // Haiti
            ["JM"] = ("1", ""), // Jamaica
            ["MX"] = ("52", ""), // Mexico
            ["AN"] = ("599", ""), // Netherlands Antilles
            ["NI"] = ("505", ""), // Nicaragua
            ["PA"] = ("507", ""), // Panama
            ["PY"] = ("595", ""), // Paraguay
            ["PE"] = ("51", ""), // Peru
            ["KN"] = ("1", ""), // Saint Kitts and Nevis.
            ["BL"] = ("590", ""), // Saint Barthelemy.
            ["LC"] = ("1", ""), // Saint Lucia.
            ["PM"] = ("508", ""), // Saint Pierre and Miquelon.
            ["VC"] = ("1", ""), // Saint Vincent and the Grenadines.
            ["TT"] = ("1", ""), // Trinidad and Tobago.
            ["US"] = ("1", ""), // USA.
            ["VI"] = ("1", ""), // United States Virgin Islands.
            ["UY"] = ("598", ""), // Uruguay.
            ["VE"] = ("58", ""), // Venezuela.
            ["DZ"] = ("213", "0"), // Algeria.
            ["AO"] = ("244", ""), // Angola.
            ["MZ"] = ("258", ""), // Mozambique.
            ["BJ"] = ("229", ""), // Benin.
            ["BW"] = ("267", ""), // Botswana.
            ["BF"] = ("226", ""), // Burkina Faso.
            ["BI"] = ("257", ""), // Burundi.
            ["CM"] = ("237", ""), // Cameroon.
            ["CV"] = ("238", ""), // Cape Verde.
            ["CF"] = ("236", ""), // Central African Republic.
            ["TD"] = ("235", ""), // Chad.
            ["CK"] = ("682", ""), // Cook Islands.
            ["CI"] = ("225", ""), // Cote d'Ivoire.
            ["DJ"] = ("253", "0"), // Djibouti.
            ["GQ"] = ("240", ""), // Equatorial Guinea.
            ["ER"] = ("291", "0"), // Eritrea.
            ["ET"] = ("251", "0"), // Ethiopia.
            ["EG"] = ("20", "0"), // Egypt.
            ["FK"] = ("500", ""), // Falkland Islands (Malvinas).
            ["GA"] = ("241", ""), // Gabon.
            ["GM"] = ("220", ""), // Gambia.
            ["GH"] = ("233", ""), // Ghana.
            ["GN"] = ("224", ""), // Guinea.
            ["GW"] = ("245", ""), // Guinea-Bissau.
            ["KE"] = ("254", "0"), // Kenya
            ["LS"] = ("266", ""), // Lesotho.
            ["LR"] = ("231", ""), // Liberia.
            ["LY"] = ("218", "0"), // Libyan Arab Jamahiriya.
            ["MG"] = ("261", ""), // Madagascar.
            ["MW"] = ("265", ""), // Malawi.
            ["MV"] = ("960", ""), // Maldives.
            ["ML"] = ("223", ""), // Mali.
            ["MU"] = ("230", ""), // Mauritius
            ["MA"] = ("212", "0"), // Morocco.
            ["MR"] = ("222", ""), // Mauritania.
            ["NA"] = ("264", ""), // Namibia.
            ["NE"] = ("227", ""), // Niger.
            ["NG"] = ("234", ""), // Nigeria.
            ["RE"] = ("262", ""), // Reunion.
            ["RW"] = ("250", ""), // Rwanda.
            ["SH"] = ("290", ""), // Saint Helena.
            ["ST"] = ("239", ""), // Sao Tome and Principe.
            ["SN"] = ("221", ""), // Senegal.
            ["SC"] = ("248", ""), // Seychelles.
            ["SL"] = ("232", ""), // Sierra Leone.
            ["SO"] = ("252", "0"), // Somalia.
            ["ZA"] = ("27", "0"), // South Africa.
            ["SD"] = ("249", "0"), // Sudan.
            ["SZ"] = ("268", ""), // Swaziland.
            ["TZ"] = ("255", ""), // Tanzania.
            ["TG"] = ("228", ""), // Togo.
            ["TN"] = ("216", "0"), // Tunisia.
            ["UG"] = ("256", ""), // Uganda.
            ["EH"] = ("212", "0"), // Western Sahara.
            ["YE"] = ("967", ""), // Yemen.
            ["ZM"] = ("260", ""), // Zambia.
            ["ZW"] = ("263", ""), // Zimbabwe.
            ["AI"] = ("1", ""), // Anguilla.
            ["AW"] = ("297", ""), // Aruba.
            ["BZ"] = ("501", ""), // Belize.
            ["IO"] = ("246", ""), // British Indian Ocean Territory.
            ["BN"] = ("673", ""), // Brunei Darussalam.
            ["MM"] = ("95", ""), // Myanmar.
            ["CX"] = ("61", ""), // Christmas Island.
            ["CC"] = ("61", ""), // Cocos (Keeling) Islands.
            ["KM"] = ("269", ""), // Comoros.
            ["CG"] = ("242", ""), // Congo.
            ["CD"] = ("243", ""), // Congo, The Democratic Republic of the.
            ["CW"] = ("599", ""), // Curacao.
            ["TP"] = ("670", "0"), // East Timor.
            ["GP"] = ("590", ""), // Guadeloupe.
            ["IN"] = ("91", "0"), // India.
            ["IR"] = ("98", "0"), // Iran, Islamic Republic of.
            ["IQ"] = ("964", "0"), // Iraq.
            ["IL"] = ("972", ""), // Israel, State of.
            ["JO"] = ("962", "0"), // Jordan.
            ["KR"] = ("82", "0"), // Korea, Republic of.
            ["KP"] = ("850", "0"), // Korea, Democratic People's Republic of.
            ["KW"] = ("965", ""), // Kuwait.
            ["LA"] = ("856", "0"), // Laos.
            ["LB"] = ("961", ""), // Lebanon.
            ["MO"] = ("853", ""), // Macao.
            ["FM"] = ("691", "9320"), // Micronesia, Federated States of.
            ["MH"] = ("692", ""), // Marshall Islands.
            ["MQ"] = ("596", ""), // Martinique.
            ["YT"] = ("269", ""), // Mayotte.
            ["NR"] = ("674", ""), // Nauru.
            ["NC"] = ("687", ""), // New Caledonia.
            ["NP"] = ("977", ""), // Nepal.
            ["NU"] = ("683", ""), // Niue.
            ["NF"] = ("6723", ""), // Norfolk Island.
            ["OM"] = ("968", ""), // Oman.
            ["PK"] = ("92", "0"), // Pakistan
            ["PW"] = ("680", ""), // Palau
            ["PG"] = ("675", ""), // Papua New Guinea.
            ["PN"] = ("872", ""), // Pitcairn Islands.
            ["PR"] = ("1", ""), // Puerto Rico.
            ["QA"] = ("974", ""), // Qatar.
            ["MF"] = ("590", ""), // Saint Martin.
            ["WS"] = ("685", ""), // Samoa.
            ["SR"] = ("597", ""), // Suriname.
            ["SJ"] = ("4779", ""), // Svalbard and Jan Mayen.
            ["SY"] = ("963", ""), // Syrian Arab Republic.
            ["TK"] = ("690", ""), // Tokelau.
            ["TO"] = ("676", ""), // Tonga.
            ["TV"] = ("688", ""), // Tuvalu.
            ["TM"] = ("993", "8"), // Turkmenistan.
            ["AE"] = ("971", ""), // United Arab Emirates.
            ["UZ"] = ("998", ""), // Uzbekistan.
            ["WF"] = ("681", ""), // Wallis and Futuna.
            ["VG"] = ("1", "") // Virgin Islands, British.
        };

        /// <summary>
        /// Gets a plugin configuration key.
        /// </summary>
        /// <remarks>
        /// This intentionally does not return or expose the shared secret to callers.
        /// </remarks>
        public static string GetConfigName(GlobalPayHostedCheckoutSettings globalPayPaymentSettings, string purpose)
        {
            // Hashes the shared secret and rebate password together, so the name changes whenever
            // either secret changes and a cached service built with old credentials is not reused.
            byte[] secretHash = SHA256.HashData(Encoding.UTF8.GetBytes(globalPayPaymentSettings.SharedSecret + ":" + globalPayPaymentSettings.RebatePassword));
            // Only the first 4 bytes of the hash go into the name, as 8 uppercase hex characters;
            // the rest of the name separates merchant, account, purpose and sandbox or live mode.
            return $"GlobalPayHPP:{purpose}:{globalPayPaymentSettings.MerchantId}:{globalPayPaymentSettings.AccountId}:{(globalPayPaymentSettings.UseSandbox ? "SANDBOX" : "LIVE")}:{Convert.ToHexString(secretHash, 0, 4)}";
        }

        /// <summary>
        /// Registers a GpEcomConfig with the SDK ServicesContainer under the settings-derived name
        /// and returns that name, which later SDK calls use to find this configuration; unlike
        /// CreateHostedService it also sets the rebate password and does no caching.
        /// </summary>
        public static string CreateServicesContainer(GlobalPayHostedCheckoutSettings globalPayPaymentSettings)
        {
            string configName = GetConfigName(globalPayPaymentSettings, GlobalPayHostedCheckoutDefaults.GatewayUrlDataTypeRequest);
            lock (ConfigurationLock)
            {
                var config = new GpEcomConfig
                {
                    MerchantId = globalPayPaymentSettings.MerchantId,
                    AccountId = globalPayPaymentSettings.AccountId,
                    SharedSecret = globalPayPaymentSettings.SharedSecret,
                    RebatePassword = globalPayPaymentSettings.RebatePassword,
                    ServiceUrl = globalPayPaymentSettings.UseSandbox ? GlobalPayHostedCheckoutDefaults.SandboxServerUrl : GlobalPayHostedCheckoutDefaults.LiveServerUrl,
                    HostedPaymentConfig = new HostedPaymentConfig
                    {
                        Version = GlobalPayHostedCheckoutDefaults.HostedPaymentConfigVersion
                    }
                };
                // Runs on every call, so repeated calls register the configuration again under the
                // same name instead of skipping it.
                ServicesContainer.ConfigureService(config, configName);
            }
            return configName;
        }

        /// <summary>
        /// Runs an SDK call with CultureInfo.CurrentCulture set to the invariant culture, so
        /// culture-sensitive number and date formatting inside the call uses a dot as decimal
        /// separator, for example 10.50 rather than 10,50.
        /// </summary>
        public static T WithInvariantCulture<T>(Func<T> sdkCall)
        {
            var originalCulture = CultureInfo.CurrentCulture;
            // Only the current culture is switched; the call must be synchronous, because the
            // finally block restores the culture as soon as the delegate returns.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                return sdkCall();
            }
            finally
            {
                // Restores the caller's culture even if the SDK call throws, so the rest of the
                // request keeps its own formatting.
                CultureInfo.CurrentCulture = originalCulture;
            }
        }

        /// <summary>
        /// Returns the sandbox or live gateway URL by the UseSandbox flag; CreateHostedService
        /// relies on it for the service URL.
        /// </summary>
        public static string GetAPIUrl(GlobalPayHostedCheckoutSettings globalPayPaymentSettings)
        {
            return globalPayPaymentSettings.UseSandbox ? GlobalPayHostedCheckoutDefaults.SandboxServerUrl : GlobalPayHostedCheckoutDefaults.LiveServerUrl;
        }

        /// <summary>
        /// A zero or negative configured height means not set, so the legacy default height is used
        /// instead.
        /// </summary>
        public static int GetEmbeddedIframeHeight(GlobalPayHostedCheckoutSettings globalPayPaymentSettings)
        {
            return globalPayPaymentSettings.EmbeddedIframeHeight > 0
                ? globalPayPaymentSettings.EmbeddedIframeHeight
                : GlobalPayHostedCheckoutDefaults.LegacyEmbeddedIframeHeight;
        }

        /// <summary>
        /// Returns the cached HostedService for the current settings or creates one; the lookup and
        /// the insert sit in one lock, so concurrent callers with the same settings get a single
        /// shared instance.
        /// </summary>
        public static HostedService CreateHostedService(GlobalPayHostedCheckoutSettings globalPayPaymentSettings)
        {
            string configName = GetConfigName(globalPayPaymentSettings, GlobalPayHostedCheckoutDefaults.GatewayUrlDataTypeRequest);
            lock (ConfigurationLock)
            {
                // A hit returns the existing service, so settings changes take effect only through
                // a new configuration name, which GetConfigName derives from the credentials and
                // mode.
                if (HostedServices.TryGetValue(configName, out var existingService))
                    return existingService;

                var config = new GpEcomConfig
                {
                    MerchantId = globalPayPaymentSettings.MerchantId,
                    AccountId = globalPayPaymentSettings.AccountId,
                    SharedSecret = globalPayPaymentSettings.SharedSecret,
                    ServiceUrl = GetAPIUrl(globalPayPaymentSettings),
                    HostedPaymentConfig = new HostedPaymentConfig
                    {
                        Version = GlobalPayHostedCheckoutDefaults.HostedPaymentConfigVersion
                    }
                };

                // The service is created with the same configuration name that CreateHppJsonAsync
                // later passes to Serialize, so the two names must be computed from the same
                // settings and purpose.
                var service = new HostedService(config, configName);
                HostedServices[configName] = service;
                return service;
            }
        }

        /// <summary>
        /// Converts the order total into the checkout currency, applies store price rounding when
        /// the cart settings enable it, and always ends with two-decimal rounding away from zero,
        /// for example 12.345 becomes 12.35.
        /// </summary>
        public static async Task<decimal> GetHppAmountAsync(decimal orderTotal, Currency currency)
        {
            decimal amount = await CurrecyExtensions.ConvertAmountToCurrencyAsync(currency, orderTotal);
            // Settings and the price service are resolved from the engine container at each call,
            // so the method has no constructor dependencies and can stay static.
            if (EngineContext.Current.Resolve<ShoppingCartSettings>().RoundPricesDuringCalculation)
                amount = await EngineContext.Current.Resolve<IPriceCalculationService>().RoundPriceAsync(amount, currency);

            // Use the exact order total, converted to the checkout currency, so Nop order total equals HPP amount.
            return Math.Round(amount, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Creates a signed merchant order GUID.
        /// </summary>
        /// <remarks>
        /// The first eight bytes are random order-attempt entropy; the last eight bytes are an HMAC fingerprint over
        /// first bytes + amount + currency + customer GUID.
        /// </remarks>
        public static Guid CreateSignedOrderGuid(GlobalPayHostedCheckoutSettings globalPayPaymentSettings, decimal amount, string currencyCode, Guid customerGuid)
        {
            // A Guid is 16 bytes; bytes 8 to 15 stay zero here until the fingerprint is copied in,
            // which does not matter because the fingerprint reads only bytes 0 to 7.
            byte[] orderGuid = new byte[16];
            // Fills only the first half with cryptographic random bytes, so each order attempt
            // gets distinct entropy even for the same cart, amount and customer.
            RandomNumberGenerator.Fill(orderGuid.AsSpan(0, 8));
            // The fingerprint covers the random half, the amount, the currency and the customer,
            // so changing any of them after the GUID is issued makes validation fail.
            byte[] fingerprint = ComputePendingOrderFingerprint(globalPayPaymentSettings, orderGuid, amount, currencyCode, customerGuid);
            // Keeps only the first 8 of the 32 HMAC bytes, which fill the second half of the GUID.
            Array.Copy(fingerprint, 0, orderGuid, 8, 8);
            // new Guid(byte[]) and ToByteArray are exact inverses, so IsSignedOrderGuid gets back
            // the same byte layout that was signed here.
            return new Guid(orderGuid);
        }

        /// <summary>
        /// Validates the signed pending-order GUID.
        /// </summary>
        public static bool IsSignedOrderGuid(GlobalPayHostedCheckoutSettings globalPayPaymentSettings, Guid orderGuid, decimal amount, string currencyCode, Guid customerGuid)
        {
            // Uses the raw byte layout and not the string form, whose first groups show the bytes
            // in a different order.
            byte[] orderGuidBytes = orderGuid.ToByteArray();
            // Recomputes the HMAC from the GUID's first 8 bytes; its own signature bytes are
            // ignored by the fingerprint, so the result matches what CreateSignedOrderGuid
            // produced for the same inputs.
            byte[] expected = ComputePendingOrderFingerprint(globalPayPaymentSettings, orderGuidBytes, amount, currencyCode, customerGuid);
            // Compares the expected 8 bytes with the stored 8 bytes in time that does not depend
            // on where they differ; any change to amount, currency, customer or secret gives
            // false.
            return CryptographicOperations.FixedTimeEquals(expected.AsSpan(0, 8), orderGuidBytes.AsSpan(8, 8));
        }

        /// <summary>
        /// Builds an HMAC-SHA256 over a pipe-joined text of the entropy, amount, currency and
        /// customer, keyed by the signature salt plus the shared secret.
        /// </summary>
        private static byte[] ComputePendingOrderFingerprint(GlobalPayHostedCheckoutSettings globalPayPaymentSettings, byte[] orderGuid, decimal amount, string currencyCode, Guid customerGuid)
        {
            // The parts are fixed in order: uppercase hex of bytes 0 to 7, the amount rounded to
            // two places in invariant culture, the uppercased currency code with null as empty,
            // and the customer GUID in default format; for example the amount 12.345 appears as
            // 12.35.
            string fingerprintSource = string.Join('|',
                Convert.ToHexString(orderGuid, 0, 8),
                Math.Round(amount, 2, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture),
                (currencyCode ?? string.Empty).ToUpperInvariant(),
                customerGuid.ToString());
            // The key depends on the shared secret, so changing the secret invalidates every
            // pending order GUID signed before the change.
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(GlobalPayHostedCheckoutDefaults.PendingOrderSignatureSalt + globalPayPaymentSettings.SharedSecret));
            return hmac.ComputeHash(Encoding.UTF8.GetBytes(fingerprintSource));
        }

        /// <summary>
        /// Encodes a string as an HTML-safe JavaScript string literal.
        /// </summary>
        public static string ToJavaScriptString(string value)
        {
            // The result includes the surrounding double quotes, so it can be written straight
            // into a script as a literal; null becomes an empty literal, and HTML-sensitive
            // characters are written as unicode escapes.
            return JsonConvert.ToString(value ?? string.Empty, '"', StringEscapeHandling.EscapeHtml);
        }

        /// <summary>
        /// Removes seven characters from customer text before it goes into the hosted payment
        /// request, for example "Flat (2)" becomes "Flat 2".
        /// </summary>
        private static string CleanGlobalAddressText(string value)
        {
            // Null, empty and whitespace-only values are returned unchanged rather than cleaned.
            if (string.IsNullOrWhiteSpace(value))
                return value;

            // Each Replace deletes every occurrence of that character, and letters, digits, spaces
            // and other punctuation pass through.
            return value
                .Replace("<", string.Empty)
                .Replace(">", string.Empty)
                .Replace("'", string.Empty)
                .Replace("%", string.Empty)
                .Replace("~", string.Empty)
                .Replace("(", string.Empty)
                .Replace(")", string.Empty);
        }

        /// <summary>
        /// Converts a nopCommerce address into a Global Payments address with cleaned street, city
        /// and postal code, the country as its numeric ISO code text, and a state only for the US
        /// and Canada; null input gives null.
        /// </summary>
        public static async Task<GlobalPayments.Api.Entities.Address> PrepareGlobalPaymentAddressAsync(Nop.Core.Domain.Common.Address address)
        {
            if (address == null)
                return null;

            var countryService = EngineContext.Current.Resolve<ICountryService>();
            var stateProvinceService = EngineContext.Current.Resolve<IStateProvinceService>();
            // The country may be missing, so later steps use null-conditional access and leave
            // Country null.
            var country = await countryService.GetCountryByAddressAsync(address);
            string state = null;
            // For all other countries State stays null even when the address has a state or
            // province.
            if (string.Equals(country?.TwoLetterIsoCode, "US", StringComparison.OrdinalIgnoreCase)
                || string.Equals(country?.TwoLetterIsoCode, "CA", StringComparison.OrdinalIgnoreCase))
            {
                var stateProvince = await stateProvinceService.GetStateProvinceByAddressAsync(address);
                state = stateProvince?.Abbreviation;
            }

            // Country is the numeric ISO code as digits, not the two-letter code that the phone
            // table uses.
            return new GlobalPayments.Api.Entities.Address
            {
                StreetAddress1 = CleanGlobalAddressText(address.Address1),
                StreetAddress2 = CleanGlobalAddressText(address.Address2),
                City = CleanGlobalAddressText(address.City),
                PostalCode = CleanGlobalAddressText(address.ZipPostalCode),
                State = state,
                Country = country?.NumericIsoCode.ToString()
            };
        }

        /// <summary>
        /// Rewrites a national phone number into the form dialing code, space, subscriber number;
        /// for example with the rule ("213", "0") the number 0551234567 becomes "213 551234567".
        /// </summary>
        private static string NormalizeGlobalPhoneNumber(string phoneNumber, Country country = null)
        {
            // Empty or whitespace input is returned as is.
            if (string.IsNullOrWhiteSpace(phoneNumber))
                return phoneNumber;

            // Without a known country no rule can be chosen, so the number stays unchanged.
            if (country == null || string.IsNullOrWhiteSpace(country.TwoLetterIsoCode))
                return phoneNumber;

            // Countries missing from CountryPhoneByIso keep their number unchanged.
            if (!CountryPhoneByIso.TryGetValue(country.TwoLetterIsoCode, out var phoneRule))
                return phoneNumber;

            // The prefix carries a trailing space, which is what separates the dialing code from
            // the rest in every rewritten result.
            var prefix = phoneRule.Phone + " ";
            // Already normalized input is returned unchanged; the caller shown here strips spaces
            // first, so for its input this branch does not fire.
            if (phoneNumber.StartsWith(prefix, StringComparison.Ordinal))
                return phoneNumber;
            
            // Checked before the trunk prefix, so a number that starts with the dialing code
            // digits is taken as already international and only gets a space, for example
            // 447700900123 becomes "44 7700900123".
            if (phoneNumber.StartsWith(phoneRule.Phone, StringComparison.Ordinal))
                return phoneNumber.Insert(phoneRule.Phone.Length, " ");
            
            // Only rules with a trunk prefix reach the strip; the slice removes exactly the prefix
            // length, so the rule ("993", "8") turns 812345678 into "993 12345678".
            if (!string.IsNullOrEmpty(phoneRule.LocalPrefix) && phoneNumber.StartsWith(phoneRule.LocalPrefix, StringComparison.Ordinal))
                return prefix + phoneNumber[phoneRule.LocalPrefix.Length..];

            // Any other number is treated as national and gets the dialing code and space in
            // front.
            return prefix + phoneNumber;
        }

        /// <summary>
        /// Builds the customer contact block from the billing address, falling back to the shipping
        /// address, and returns null when both are null.
        /// </summary>
        public static async Task<HostedPaymentData> PrepareHostedPaymentDataAsync(Nop.Core.Domain.Common.Address billingAddress, Nop.Core.Domain.Common.Address shippingAddress)
        {
            // Name, email and phone all come from this one chosen address, even when both
            // addresses are given.
            var address = billingAddress ?? shippingAddress;
            if (address == null)
                return null;
            var phonenumber = "";
            if (address != null)
            {
                // Removes plus signs, dots, dashes, brackets and spaces before normalizing, so
                // "+44 (0) 7700-900123" becomes "4407700900123" and then matches the "44" dialing
                // code branch.
                phonenumber = (address.PhoneNumber ?? "")
                    .Replace("+", "")
                    .Replace(".", "")
                    .Replace("-", "")
                    .Replace("(", "")
                    .Replace(")", "")
                    .Replace(" ", "")
                    .Trim();
                var countryService = EngineContext.Current.Resolve<ICountryService>();
                var country = await countryService.GetCountryByAddressAsync(address);
                // The phone is normalized only when the country is known and something is left
                // after stripping.
                if (country != null && !string.IsNullOrWhiteSpace(phonenumber))
                {
                    phonenumber = NormalizeGlobalPhoneNumber(phonenumber, country);
                }
            }

            // Email is passed without cleaning, unlike names and phone, and AddressesMatch is
            // always false, so billing and shipping go as separate addresses.
            return new HostedPaymentData
            {
                CustomerFirstName = CleanGlobalAddressText(address.FirstName),
                CustomerLastName = CleanGlobalAddressText(address.LastName),
                CustomerEmail = address?.Email,
                CustomerPhoneMobile = CleanGlobalAddressText(phonenumber),
                AddressesMatch = false
            };
        }

        /// <summary>
        /// Returns an uppercase hex SHA-256 of a hosted payment JSON object with volatile fields
        /// removed and top-level properties sorted, so two serializations of the same request
        /// differing only in those fields give the same value; empty input gives an empty string.
        /// </summary>
        public static string GetHppFingerprint(string hppJson)
        {
            if (string.IsNullOrWhiteSpace(hppJson))
                return string.Empty;

            // JObject.Parse throws on invalid JSON and on JSON that is not an object, so callers
            // get an exception rather than an empty fingerprint.
            var payload = JObject.Parse(hppJson);
            // These fields are dropped before hashing because they can differ between two requests
            // for the same payment; a missing field is simply not removed.
            string[] ignoredProperties = new[]
            {
                "TIMESTAMP",
                "CUST_NUM",
                "HPP_SELECT_STORED_CARD"
            };
            foreach (var ignoredProperty in ignoredProperties)
                payload.Remove(ignoredProperty);

            // Sorts only top-level properties by ordinal name, so property order in the input does
            // not change the hash; nested objects keep their order.
            var canonicalPayload = new JObject(payload.Properties().OrderBy(p => p.Name, StringComparer.Ordinal));
            // Serializes without indentation, so whitespace in the input does not affect the hash.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonicalPayload.ToString(Formatting.None))));
        }

        /// <summary>
        /// Creates signed JSON that the storefront posts to GlobalPay's hosted-payment-page endpoint.
        /// </summary>
        public static async Task<string> CreateHppJsonAsync(GlobalPayHostedCheckoutSettings globalPayPaymentSettings, Nop.Core.Domain.Common.Address billingAddress, Nop.Core.Domain.Common.Address shippingAddress, decimal amount, Currency currency, Guid guid)
        {
            
            // A billing address with a country is required; a null address, a missing CountryId or
            // a CountryId of zero stops the request with a localized message.
            if (billingAddress == null || !billingAddress.CountryId.HasValue || billingAddress.CountryId.Value == 0)
                throw new NopException(await EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync("Would.Be.Like.One.Address.Info"));

            if (string.IsNullOrWhiteSpace(billingAddress.City))
                throw new NopException(await EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync("Would.Be.Like.One.Address.CityInfo"));

            // A shipping address is optional, but one that is given must have a country, with the
            // same message as for billing.
            if (shippingAddress != null && (!shippingAddress.CountryId.HasValue || shippingAddress.CountryId.Value == 0))
                throw new NopException(await EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync("Would.Be.Like.One.Address.Info"));

            // Gets the cached service, which also makes the configuration name available for
            // Serialize below.
            var service = CreateHostedService(globalPayPaymentSettings);
            var hostedPaymentData = await PrepareHostedPaymentDataAsync(billingAddress, shippingAddress);
            var gpbillingAddress = await PrepareGlobalPaymentAddressAsync(billingAddress);
            var gpshippingAddress = await PrepareGlobalPaymentAddressAsync(shippingAddress);
           
            AuthorizationBuilder authorizationBuilder;
            // The TransactMode setting decides whether the hosted page only authorizes the amount
            // or charges it.
            if (globalPayPaymentSettings.TransactMode == TransactMode.Authorize)
                authorizationBuilder = service.Authorize(amount);
            else
                authorizationBuilder = service.Charge(amount);

            // The currency code is uppercased so a lowercase code in the store currency record
            // still reaches the gateway in the expected form.
            authorizationBuilder = authorizationBuilder
                .WithCurrency(currency.CurrencyCode.ToUpper())
                .WithHostedPaymentData(hostedPaymentData);

            // Billing passed the checks above and PrepareGlobalPaymentAddressAsync returns null
            // only for null input, so the billing address is always attached here; shipping is
            // attached only when given.
            if (gpbillingAddress != null)
                authorizationBuilder = authorizationBuilder.WithAddress(gpbillingAddress, AddressType.Billing);

            if (gpshippingAddress != null)
                authorizationBuilder = authorizationBuilder.WithAddress(gpshippingAddress, AddressType.Shipping);

            // The order id is the GUID in default format; when the GUID comes from
            // CreateSignedOrderGuid it can later be parsed and checked with IsSignedOrderGuid.
            authorizationBuilder = authorizationBuilder.WithOrderId(guid.ToString());
          
            // Recomputed with the same settings and purpose as in CreateHostedService, so
            // Serialize finds the configuration under the same name.
            string configName = GetConfigName(globalPayPaymentSettings, GlobalPayHostedCheckoutDefaults.GatewayUrlDataTypeRequest);

            // Serialization formats the amount and timestamps, so it runs under invariant culture
            // to avoid decimal commas and local date formats in the signed request.
            return WithInvariantCulture(() =>
            {
                return authorizationBuilder.Serialize(configName);
            });

         }
    }
}
