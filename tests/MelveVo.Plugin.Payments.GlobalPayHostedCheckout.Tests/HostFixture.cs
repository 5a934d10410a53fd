/*
 * Starts one in-process shop host that the "host" test collection shares, and gives tests its
 * data, settings and service scopes, plus a cookie-keeping HTTP client that walks the hosted
 * payment flow. InitializeAsync picks a free loopback port and points the gateway and
 * licence-server environment variables back at that same host. It then builds and starts the host
 * with credential encryption seeded on, and records whether encryption is on. ResetAsync puts the
 * plug-in settings, order minimum, trial start, addresses, currencies and carts back to their
 * seeded state, and each test class constructor calls it. Browser pulls forms out of returned HTML
 * with regular expressions and replays them, posting first to the gateway and then to the shop's
 * callback.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Domain;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Security;
using Nop.Web;
using Xunit;

namespace MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Tests;

/// <summary>The host stand-in with the plug-in, started once on a loopback port with the credentials stored encrypted, as the README says.</summary>
public sealed class HostFixture : IAsyncLifetime
{
    /// <summary>
    /// Read once after start-up. ResetAsync uses it to decide whether the seeded secrets are stored
    /// encrypted, and writes it back so that a test which flips EncryptCredentials does not affect
    /// later tests.
    /// </summary>
    private bool _encryptCredentials;

    public WebApplication App { get; private set; }
    public string BaseUrl { get; private set; }
    public NopData Data { get; private set; }

    public async Task InitializeAsync()
    {
        // Binding to port 0 lets the OS choose a free loopback port. The listener is stopped
        // straight away so the host can bind that port through --urls.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        // Set before Build so the host reads them at start-up. Both URLs are served by this same
        // host, under /globalpay/pay and /license.
        Environment.SetEnvironmentVariable("GLOBALPAY_SANDBOX_URL", BaseUrl + "/globalpay/pay");
        Environment.SetEnvironmentVariable(TestDataPlugin.LicenseServerVariable, BaseUrl + "/license");
        // The Seed:Settings argument stores the plug-in's EncryptCredentials setting as True when
        // the host starts.
        App = NopHost.Build(new[] { "--urls", BaseUrl, "--Seed:Settings:globalpayhostedcheckoutsettings.encryptcredentials=True" });
        await App.StartAsync();
        Data = App.Services.GetRequiredService<NopData>();
        // Read back from the settings service rather than assumed, so ResetAsync follows whatever
        // the host actually stored.
        _encryptCredentials = (await SettingsAsync()).EncryptCredentials;
    }

    public async Task DisposeAsync() => await App.DisposeAsync();

    /// <summary>
    /// Runs the action in a new DI scope, which is disposed once the action's task completes, so
    /// scoped services are resolved fresh on every call.
    /// </summary>
    public async Task<T> WithScopeAsync<T>(Func<IServiceProvider, Task<T>> action)
    {
        using var scope = App.Services.CreateScope();
        return await action(scope.ServiceProvider);
    }

    /// <summary>
    /// storeId 0 loads the values shared by all stores. Job05 passes 1 to read the values for store
    /// 1.
    /// </summary>
    public Task<GlobalPayHostedCheckoutSettings> SettingsAsync(int storeId = 0) =>
        WithScopeAsync(sp => sp.GetRequiredService<ISettingService>().LoadSettingAsync<GlobalPayHostedCheckoutSettings>(storeId));

    /// <summary>
    /// Loads and saves in two separate scopes. The save passes no store id, and the load uses the
    /// default of 0.
    /// </summary>
    public async Task ChangeSettingsAsync(Action<GlobalPayHostedCheckoutSettings> change)
    {
        var settings = await SettingsAsync();
        change(settings);
        await WithScopeAsync(async sp => { await sp.GetRequiredService<ISettingService>().SaveSettingAsync(settings); return 0; });
    }

    /// <summary>
    /// Writes a single raw setting key, used for keys outside the plug-in's settings class, such as
    /// the order minimum and the trial start.
    /// </summary>
    public Task SetSettingAsync<T>(string key, T value) =>
        WithScopeAsync(async sp => { await sp.GetRequiredService<ISettingService>().SetSettingAsync(key, value); return 0; });

    /// <summary>The day the stored trial start's trial ends.</summary>
    public string TrialEnd() => DateTime.Parse(Data.SettingValues[(TestDataPlugin.TrialStartKey, 0)], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
        .AddDays(TestDataPlugin.TrialDays).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>The seeded carts, addresses and order settings, the stand-in gateway's merchant stored as the host started, a trial that started today.</summary>
    public async Task ResetAsync()
    {
        // Removes every store-specific plug-in setting (any key with a non-zero StoreId), so a
        // store-scoped save in one test cannot change what another test loads. The all-stores
        // values are rewritten just below.
        foreach (var key in Data.SettingValues.Keys.Where(k => k.Key.StartsWith("globalpayhostedcheckoutsettings.") && k.StoreId != 0))
            Data.SettingValues.TryRemove(key, out _);
        // Gets the host's encryption service so that Stored can produce the seeded secrets in the
        // same form the host would store them.
        var encryption = await WithScopeAsync(sp => Task.FromResult(sp.GetRequiredService<IEncryptionService>()));
        // When encryption is on, the seeded secret and rebate password are stored encrypted;
        // otherwise they are stored as given.
        string Stored(string credential) => _encryptCredentials ? encryption.EncryptText(credential) : credential;
        await ChangeSettingsAsync(s =>
        {
            (s.MerchantId, s.AccountId, s.SharedSecret, s.RebatePassword, s.UseSandbox) = ("demomerchant", "internet", Stored("demosecret"), Stored("demorebate"), true);
            (s.TransactMode, s.PaymentMode, s.CreateOrderMode, s.EmbeddedIframeHeight, s.SkipPaymentInfo) = (TransactMode.Authorize, PaymentMode.Redirect, CreateOrderMode.AfterPayment, 550, false);
            (s.AdditionalFee, s.AdditionalFeePercentage, s.SupportMultiCurrency, s.showDebugInfo, s.SerialNumber, s.EncryptCredentials) = (0, false, false, false, "", _encryptCredentials);
        });
        // A zero minimum keeps checkout unblocked. Job09 raises it to 100 to make the warning
        // appear.
        await SetSettingAsync("ordersettings.minordertotalamount", 0m);
        // Uses the round-trip "o" format, which TrialEnd parses back with RoundtripKind so the
        // value stays UTC.
        await SetSettingAsync(TestDataPlugin.TrialStartKey, DateTime.UtcNow.ToString("o"));
        // Data.Sync guards the in-memory lists that the host's request handlers also read and
        // write.
        lock (Data.Sync)
        {
            Data.Addresses.Clear();
            Data.Addresses.AddRange(App.Configuration.GetSection("Seed:Addresses").Get<List<Address>>());
            // Clears each customer's chosen currency before the currency list is replaced, so no
            // customer keeps an id chosen through SetCurrency in an earlier test.
            Data.Customers.ForEach(c => c.CurrencyId = null);
            Data.Currencies.Clear();
            Data.Currencies.AddRange(App.Configuration.GetSection("Seed:Currencies").Get<List<Currency>>());
        }
        FillCarts();
    }

    /// <summary>
    /// Replaces every cart item with the seeded ones. Tests call it again before a second payment,
    /// because placing an order empties the cart.
    /// </summary>
    public void FillCarts()
    {
        lock (Data.Sync)
        {
            Data.CartItems.Clear();
            Data.CartItems.AddRange(App.Configuration.GetSection("Seed:CartItems").Get<List<ShoppingCartItem>>());
        }
    }
}

/// <summary>
/// Every class marked [Collection("host")] shares one HostFixture instance, and xUnit runs the
/// tests of one collection one at a time.
/// </summary>
[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<HostFixture> { }

/// <summary>A browser on the shop: keeps its cookies and follows redirects.</summary>
public class Browser
{
    /// <summary>
    /// The card that PayAsync and PayAtGatewayAsync send by default. Tests send a different number
    /// when they expect a decline.
    /// </summary>
    public const string GoodCard = "4263970000005262";
    private readonly string _baseUrl;

    public Browser(string baseUrl, bool followRedirects = true)
    {
        _baseUrl = baseUrl;
        // Each Browser has its own cookie container, so its session, chosen customer and currency
        // are kept apart from other Browser instances. Passing followRedirects false lets a test
        // inspect a 302 itself.
        Http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = followRedirects }) { BaseAddress = new Uri(baseUrl) };
    }

    public HttpClient Http { get; }

    /// <summary>
    /// GetStringAsync throws on a non-success status, so every test that uses it also requires the
    /// request to succeed.
    /// </summary>
    public Task<string> GetAsync(string url) => Http.GetStringAsync(url);

    /// <summary>
    /// Unlike GetAsync, returns the body whatever the status code is, so error pages can be
    /// asserted on.
    /// </summary>
    public async Task<string> PostAsync(string url, IDictionary<string, string> form)
    {
        using var response = await Http.PostAsync(url, new FormUrlEncodedContent(form));
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Returns the HTML-decoded first capture group of the first match. When nothing matches it
    /// returns an empty string, because a failed Match has empty groups.
    /// </summary>
    public static string Find(string page, string pattern) => WebUtility.HtmlDecode(Regex.Match(page, pattern, RegexOptions.Singleline).Groups[1].Value);

    public static (string Action, Dictionary<string, string> Fields) Form(string page, string id)
    {
        // Needs the action attribute to come after the id in the same tag. Singleline lets the
        // lazy body span lines, stopping at the first closing form tag.
        var form = Regex.Match(page, $"<form id=\"{id}\"[^>]*action=\"([^\"]*)\"[^>]*>(.*?)</form>", RegexOptions.Singleline);
        // Fails the test with the whole page in the message, which shows what was returned instead
        // of the form.
        Assert.True(form.Success, $"no form {id} in {page}");
        // Collects each input whose name attribute comes directly before its value attribute.
        // ToDictionary throws if two inputs share a name.
        return (WebUtility.HtmlDecode(form.Groups[1].Value), Regex.Matches(form.Groups[2].Value, "name=\"([^\"]+)\" value=\"([^\"]*)\"")
            .ToDictionary(m => WebUtility.HtmlDecode(m.Groups[1].Value), m => WebUtility.HtmlDecode(m.Groups[2].Value)));
    }

    /// <summary>Pays on the hosted payment page started by <paramref name="page"/> and returns the page the shopper lands on.</summary>
    public async Task<string> PayAsync(string page, string card = GoodCard, string postcode = "10021", string cvn = "123")
    {
        // A result containing "var response = " is the gateway's message to a parent window (frame
        // modes). Its JSON object is posted as GP-Json to the callback form of the original page,
        // as that page's script would.
        var result = await PayAtGatewayAsync(page, card, postcode, cvn);
        if (result.Contains("var response = "))
            return await PostAsync(Form(page, "gp-callback-form").Action, new Dictionary<string, string> { ["GP-Json"] = Find(result, "var response = (\\{.*?\\});") });
        // Otherwise the gateway answered with the merchant's callback page, and following its
        // gp-continue link gives the shopper's landing page.
        return await GetAsync(Find(result, "id=\"gp-continue\" href=\"([^\"]+)\""));
    }

    /// <summary>What the gateway answers to the card form: the merchant's callback page, or the message for the parent window.</summary>
    public async Task<string> PayAtGatewayAsync(string page, string card = GoodCard, string postcode = "10021", string cvn = "123")
    {
        // Two posts are needed: the hidden fields bring back the card form with a GP_SESSION
        // value, and the card details are then sent together with that session.
        var (action, fields) = Form(page, "gp-hpp-form");
        var cardForm = await PostAsync(action, fields);
        return await PostAsync(action, new Dictionary<string, string>
        {
            ["GP_SESSION"] = Find(cardForm, "name=\"GP_SESSION\" value=\"([^\"]+)\""),
            ["CARD_NUMBER"] = card,
            ["POSTCODE"] = postcode,
            ["CVN"] = cvn
        });
    }
}
