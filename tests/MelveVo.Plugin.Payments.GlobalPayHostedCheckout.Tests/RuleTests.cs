/*
 * Checks the rules the jobs rest on. It covers licence status from the stored trial start and
 * serial number, the callback's hash, amount and order-reference checks, the conditions for
 * placing an order, payment-details formatting, and the signed order GUID. Licence tests call
 * TestDataPlugin directly in a scope. Callback tests take ORDER_ID and MERCHANT_RESPONSE_URL from
 * the payment form and post their own signed gateway responses to that URL, skipping the gateway.
 * As in JobTests, the constructor resets the shared host before each test.
 */
using System.Security.Cryptography;
using System.Text;
using MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Domain;
using MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Helpers;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Payments;
using Xunit;

namespace MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Tests;

/// <summary>The rules the jobs rest on: the licence, the callback's checks, the payment checks and details.</summary>
[Collection("host")]
public class RuleTests
{
    private readonly HostFixture _host;
    private readonly Browser _browser;

    public RuleTests(HostFixture host)
    {
        _host = host;
        _host.ResetAsync().GetAwaiter().GetResult();
        _browser = new Browser(host.BaseUrl);
    }

    /// <summary>
    /// Resolves TestDataPlugin in a new scope on every call, so each check reads the settings as
    /// they are now.
    /// </summary>
    private Task<T> LicenceAsync<T>(Func<TestDataPlugin, Task<T>> action) => _host.WithScopeAsync(sp => action(sp.GetRequiredService<TestDataPlugin>()));

    /// <summary>
    /// Stores a trial start daysAgo days before now, in round-trip format.
    /// </summary>
    private Task StartTrialAsync(int daysAgo) => _host.SetSettingAsync(TestDataPlugin.TrialStartKey, DateTime.UtcNow.AddDays(-daysAgo).ToString("o"));

    /// <summary>
    /// Returns the lowercase hex SHA-256 of the UTF-8 bytes of the text.
    /// </summary>
    private static string Sha256(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    /// <summary>A gateway response signed with the merchant's secret, as the gateway would send it.</summary>
    private static Dictionary<string, string> SignedResponse(string orderId, string amount)
    {
        // PASREF is built from the first eight characters of the order id, so the id must be at
        // least that long, which a GUID string is.
        var response = new Dictionary<string, string> { ["TIMESTAMP"] = "20261218000000", ["MERCHANT_ID"] = "demomerchant", ["ORDER_ID"] = orderId,
            ["RESULT"] = "00", ["MESSAGE"] = "AUTHORISED", ["PASREF"] = "pasref-" + orderId[..8], ["AUTHCODE"] = "123456", ["AMOUNT"] = amount };
        // Hashes the first seven values in the order they were added (TIMESTAMP through AUTHCODE),
        // so AMOUNT stays out of the signature. That hex is hashed again with "." and the secret
        // the reset seeds.
        response["SHA256HASH"] = Sha256(Sha256(string.Join(".", response.Values.Take(7))) + ".demosecret");
        return response;
    }

    private async Task<(string OrderId, string CallbackUrl)> StartPaymentAsync()
    {
        // Opening the payment step creates the order reference and callback URL that the callback
        // tests reuse.
        var fields = Browser.Form(await _browser.GetAsync("/Shop/PaymentInfo"), "gp-hpp-form").Fields;
        return (fields["ORDER_ID"], fields["MERCHANT_RESPONSE_URL"]);
    }

    /// <summary>
    /// Posts the response to the callback, then follows the gp-continue link on the answer to reach
    /// the shopper's final page.
    /// </summary>
    private async Task<string> CallbackAsync(string url, Dictionary<string, string> response) =>
        await _browser.GetAsync(Browser.Find(await _browser.PostAsync(url, response), "id=\"gp-continue\" href=\"([^\"]+)\""));

    [Fact]
    public async Task Licence_FreshInstallIsATrialThatExpiresAfter30Days()
    {
        // Removing the trial start acts like a fresh install. TrialEnd on the next line reads that
        // key again, so the status check must have stored a new start.
        _host.Data.SettingValues.TryRemove((TestDataPlugin.TrialStartKey, 0), out _);

        Assert.Equal(LicenseStatus.Unregistered, await LicenceAsync(l => l.GetLicenseStatusAsync()));
        Assert.Contains($"the trial period ends on {_host.TrialEnd()}", await LicenceAsync(l => l.GetMessageAboutLicenceAsync()));

        await StartTrialAsync(31);
        Assert.Equal(LicenseStatus.TrialExpired, await LicenceAsync(l => l.GetLicenseStatusAsync()));
    }

    [Fact]
    public async Task Licence_RefusedSerialNumberIsBadInTheTrialAndNeverLengthensIt()
    {
        await StartTrialAsync(10);
        // The trial end is taken before the refused serial number is registered, so any
        // lengthening would show in the comparison below.
        var trialEnd = await LicenceAsync(l => Task.FromResult(l.GetTrialPeriodEnd()));
        await _host.ChangeSettingsAsync(s => s.SerialNumber = "SN-REFUSED");
        await LicenceAsync(async l => { await l.RefreshRegisterAsync(); return 0; });

        Assert.Equal(LicenseStatus.BadSerialNumber, await LicenceAsync(l => l.GetLicenseStatusAsync()));
        Assert.Contains("The serial number is not registered for this store", await LicenceAsync(l => l.GetMessageAboutLicenceAsync()));
        Assert.Equal(trialEnd, await LicenceAsync(l => Task.FromResult(l.GetTrialPeriodEnd())));

        // Once the trial runs out, the status becomes TrialExpired rather than BadSerialNumber.
        await StartTrialAsync(31);
        Assert.Equal(LicenseStatus.TrialExpired, await LicenceAsync(l => l.GetLicenseStatusAsync()));
    }

    [Fact]
    public async Task Licence_AFutureOrUnreadableTrialStartIsAnEndedTrial()
    {
        // A start in the future and a value that cannot be parsed must both read as an ended
        // trial.
        foreach (var start in new[] { DateTime.UtcNow.AddDays(1).ToString("o"), "not a date" })
        {
            await _host.SetSettingAsync(TestDataPlugin.TrialStartKey, start);
            Assert.Equal(LicenseStatus.TrialExpired, await LicenceAsync(l => l.GetLicenseStatusAsync()));
        }
    }

    [Fact]
    public async Task Licence_ReinstallingKeepsTheTrialsStart()
    {
        // The start is moved 31 days back before reinstalling, so an expired status afterwards
        // shows that reinstalling kept the old start.
        await StartTrialAsync(31);
        foreach (var command in new[] { "uninstall", "install" })
            await _browser.PostAsync("/Admin/Admin/Plugin", new Dictionary<string, string> { ["systemName"] = PluginLog.SystemName, ["command"] = command });

        Assert.Equal(LicenseStatus.TrialExpired, await LicenceAsync(l => l.GetLicenseStatusAsync()));
    }

    [Fact]
    public async Task Configure_ARefusedValueSavesNothingAndSaysWhy()
    {
        // "1,5x" cannot bind to AdditionalFee, so the whole post is refused and the valid
        // MerchantId is not saved either.
        var page = await _browser.PostAsync("/Admin/GlobalPayHostedCheckoutSettings/Configure", new Dictionary<string, string> { ["MerchantId"] = "changed", ["AdditionalFee"] = "1,5x" });

        Assert.Contains("<li>The value &#x27;1,5x&#x27; is not valid for Additional fee.</li>", page);
        Assert.Equal("demomerchant", (await _host.SettingsAsync()).MerchantId);
    }

    [Fact]
    public async Task Callback_RefusesATamperedResponse()
    {
        var (orderId, callbackUrl) = await StartPaymentAsync();
        var response = SignedResponse(orderId, "3600");
        // Changing a hashed value after signing must make the signature check fail.
        response["MESSAGE"] = "CHANGED";

        // Redirect mode reports the failed check only as an unsuccessful result carrying the
        // response's code.
        Assert.Contains("<li>The transaction was not successful (result 00)</li>", await CallbackAsync(callbackUrl, response));

        await _host.ChangeSettingsAsync(s => s.PaymentMode = PaymentMode.Lightbox);
        // The lightbox callback takes every value Base64-encoded inside one JSON object, and
        // reports the hash failure itself.
        var json = System.Text.Json.JsonSerializer.Serialize(response.ToDictionary(r => r.Key, r => Convert.ToBase64String(Encoding.UTF8.GetBytes(r.Value))));
        var page = await _browser.PostAsync("/plugins/globalpayhostedpaypagepayment/callbackhandlerlightbox", new Dictionary<string, string> { ["GP-Json"] = json });
        Assert.Contains("<li>Failed to unpack hosted response: Incorrect hash", page);
        Assert.DoesNotContain(_host.Data.Orders, o => o.OrderGuid.ToString() == orderId);
    }

    [Fact]
    public async Task Callback_RefusesAnotherAmountOrAnOrderReferenceItDidNotSign()
    {
        var (orderId, callbackUrl) = await StartPaymentAsync();

        // The amount is correctly signed but lower than the 36.00 total. The message shows 3500
        // minor units as 35.
        Assert.Contains("<li>The order amount 36.00 differs from the paid amount 35</li>", await CallbackAsync(callbackUrl, SignedResponse(orderId, "3500")));

        // Refills the cart so the second check runs against a live checkout.
        _host.FillCarts();
        // A GUID the checkout never issued is refused even though its response is correctly
        // signed.
        var foreign = Guid.NewGuid().ToString();
        Assert.Contains($"<li>Order reference {foreign} doesn&#x27;t belong to this checkout</li>", await CallbackAsync(callbackUrl, SignedResponse(foreign, "3600")));
        // Any order carrying either reference must still be Pending. When no such order exists,
        // Assert.All passes.
        Assert.All(_host.Data.Orders.Where(o => o.OrderGuid.ToString() is var g && (g == orderId || g == foreign)), o => Assert.Equal(PaymentStatus.Pending, o.PaymentStatus));
    }

    [Fact]
    public async Task Callback_DuplicateLeadsToTheSameOrder()
    {
        var (orderId, callbackUrl) = await StartPaymentAsync();
        var response = SignedResponse(orderId, "3600");

        // Posting the same signed response twice must not place a second order; both posts must
        // land on the one order.
        var first = await CallbackAsync(callbackUrl, response);
        var second = await CallbackAsync(callbackUrl, response);

        var orders = _host.Data.Orders.Where(o => o.OrderGuid.ToString() == orderId).ToList();
        Assert.Single(orders);
        Assert.Equal(PaymentStatus.Authorized, orders[0].PaymentStatus);
        Assert.Contains($"<h1>Order {orders[0].Id}</h1>", first);
        Assert.Contains($"<h1>Order {orders[0].Id}</h1>", second);
    }

    [Fact]
    public async Task Payment_PlacingTheOrderChecksTheModesConditions()
    {
        await _browser.GetAsync("/Shop/PaymentInfo");
        // In the seeded after-payment mode, confirming without a gateway result fails
        // verification.
        Assert.Contains("<li>The payment could not be verified</li>", await _browser.PostAsync("/Shop/Confirm", new Dictionary<string, string>()));

        await _host.ChangeSettingsAsync(s => s.CreateOrderMode = CreateOrderMode.BeforePayment);
        await _browser.PostAsync("/Shop/SetCustomer", new Dictionary<string, string> { ["customerId"] = "2" });
        await _browser.GetAsync("/Shop/PaymentInfo");
        // With orders placed before payment, customer 2's billing address without a city blocks
        // confirmation.
        Assert.Contains("<li>The billing address must have a city</li>", await _browser.PostAsync("/Shop/Confirm", new Dictionary<string, string>()));
        _host.Data.Addresses[2].CountryId = null;
        // With Addresses[2] lacking both city and country, the country message is the one
        // reported.
        Assert.Contains("<li>The billing address must have a country</li>", await _browser.PostAsync("/Shop/Confirm", new Dictionary<string, string>()));
    }

    [Fact]
    public void PaymentDetails_FormatsTheGatewaysValues()
    {
        // Only the postcode AVS result is given, so the AVS entry has just its Postcode part. ECI
        // "2" is shown as 02, and "pay-pal" as PayPal.
        var values = PaymentDetailsHelper.GetValues(PaymentDetailsHelper.GetData(new Dictionary<string, string>
            { ["AVSPOSTCODERESULT"] = "matched", ["CVNRESULT"] = "NOTCHECKED", ["PAYMENTMETHOD"] = "pay-pal", ["ECI"] = "2" }));

        Assert.Equal(new[]
        {
            new KeyValuePair<string, string>("AVS result", "Postcode: MATCHED - matched"),
            new KeyValuePair<string, string>("CVV2 result", "NOTCHECKED - security code not checked"),
            new KeyValuePair<string, string>("Paid with", "PayPal with ECI 02: Fully 3DS authenticated")
        }, values);
        // A response carrying none of the detail fields gives null rather than an empty set.
        Assert.Null(PaymentDetailsHelper.GetData(new Dictionary<string, string> { ["RESULT"] = "00" }));
    }

    [Fact]
    public void SignedOrderGuid_OnlyMatchesItsAmountCurrencyCustomerAndSecret()
    {
        var settings = new GlobalPayHostedCheckoutSettings { SharedSecret = "demosecret" };
        var customer = Guid.NewGuid();
        // The GUID is created with "usd" and checked with "USD", so the currency comparison
        // ignores case.
        var guid = GlobalPayHostedCheckoutHelper.CreateSignedOrderGuid(settings, 36.00m, "usd", customer);

        Assert.True(GlobalPayHostedCheckoutHelper.IsSignedOrderGuid(settings, guid, 36.00m, "USD", customer));
        // Changing the amount, currency, customer or secret each breaks the match, so a reference
        // cannot be reused for another checkout.
        Assert.False(GlobalPayHostedCheckoutHelper.IsSignedOrderGuid(settings, guid, 36.01m, "USD", customer));
        Assert.False(GlobalPayHostedCheckoutHelper.IsSignedOrderGuid(settings, guid, 36.00m, "EUR", customer));
        Assert.False(GlobalPayHostedCheckoutHelper.IsSignedOrderGuid(settings, guid, 36.00m, "USD", Guid.NewGuid()));
        Assert.False(GlobalPayHostedCheckoutHelper.IsSignedOrderGuid(new GlobalPayHostedCheckoutSettings { SharedSecret = "other" }, guid, 36.00m, "USD", customer));
    }
}
