/*
 * Runs each plug-in job end to end over HTTP against the shared host: the admin plug-in commands,
 * the configure, log and licence pages, the shopper's checkout through payment and callbacks, and
 * the admin order actions. The constructor resets the host, so every test starts from seeded
 * settings and carts and a trial that began today. Each test then changes only what it exercises,
 * through ChangeSettingsAsync, SetSettingAsync or the host's data lists. Orders are read from
 * Data.Orders, and the last one is taken as the one just placed, which depends on the collection
 * running tests one at a time. With the seeded cart the checkout total is 36.00 USD, sent to the
 * gateway as AMOUNT 3600, and most amounts below are worked from it.
 */
using System.Net;
using MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Domain;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Xunit;

namespace MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Tests;

/// <summary>One test a job, each run from the host as a shop owner or a shopper would.</summary>
[Collection("host")]
public class JobTests
{
    private const string Configure = "/Admin/GlobalPayHostedCheckoutSettings/Configure";
    private readonly HostFixture _host;
    private readonly Browser _browser;

    /// <summary>
    /// xUnit creates a new instance for every test, so this reset runs before each test.
    /// </summary>
    public JobTests(HostFixture host)
    {
        _host = host;
        // Constructors cannot await, so the reset is waited on synchronously.
        _host.ResetAsync().GetAwaiter().GetResult();
        _browser = new Browser(host.BaseUrl);
    }

    /// <summary>
    /// Posts an install, uninstall or update command for the plug-in's system name and returns the
    /// admin page that comes back.
    /// </summary>
    private Task<string> PluginCommandAsync(string command) => _browser.PostAsync("/Admin/Admin/Plugin",
        new Dictionary<string, string> { ["systemName"] = PluginLog.SystemName, ["command"] = command });

    /// <summary>
    /// The amount field only matters for "partialrefund". Other commands send "0".
    /// </summary>
    private Task<string> OrderCommandAsync(int orderId, string command, string amount = "0") => _browser.PostAsync($"/Admin/Admin/OrderAction/{orderId}",
        new Dictionary<string, string> { ["command"] = command, ["amount"] = amount });

    private Task<string> ResourceAsync(string key) => _host.WithScopeAsync(sp => sp.GetRequiredService<ILocalizationService>().GetResourceAsync(key));

    /// <summary>
    /// Reports, from one scope, whether the plug-in's system name is in the active payment methods
    /// and in the active widgets.
    /// </summary>
    private async Task<(bool Payment, bool Widget)> ActiveAsync() => await _host.WithScopeAsync(async sp =>
    {
        var settings = sp.GetRequiredService<ISettingService>();
        return ((await settings.LoadSettingAsync<PaymentSettings>()).ActivePaymentMethodSystemNames.Contains(PluginLog.SystemName),
            (await settings.LoadSettingAsync<WidgetSettings>()).ActiveWidgetSystemNames.Contains(PluginLog.SystemName));
    });

    /// <summary>
    /// Refills the cart, because an earlier payment in the same test empties it. Pays with the
    /// default card and requires the order page, so the last order is the one this call placed.
    /// </summary>
    private async Task<Nop.Core.Domain.Orders.Order> PayAsync(TransactMode mode = TransactMode.Authorize)
    {
        await _host.ChangeSettingsAsync(s => s.TransactMode = mode);
        _host.FillCarts();
        var page = await _browser.PayAsync(await _browser.GetAsync("/Shop/PaymentInfo"));
        Assert.Contains("<h1>Order", page);
        return _host.Data.Orders.Last();
    }

    [Fact]
    public async Task Job01_InstallPutsResourcesSettingsAndActivation()
    {
        // Uninstalling first means install runs on an uninstalled plug-in, whatever earlier tests
        // left.
        await PluginCommandAsync("uninstall");
        var page = await PluginCommandAsync("install");

        Assert.Contains("Installed", page);
        Assert.Equal("Merchant ID", await ResourceAsync("Admin.MelveVo.Plugin.Payments.GlobalPayHostedCheckout.MerchantId"));
        // ResetAsync had stored 550, so seeing the default height shows that install wrote the
        // settings.
        Assert.Equal(GlobalPayHostedCheckoutDefaults.DefaultEmbeddedIframeHeight, (await _host.SettingsAsync()).EmbeddedIframeHeight);
        Assert.Equal((true, true), await ActiveAsync());
    }

    [Fact]
    public async Task Job02_UninstallRemovesResourcesSettingsAndActivation()
    {
        // Setting Lightbox first means the Redirect read below shows that uninstall removed the
        // stored value.
        await _host.ChangeSettingsAsync(s => s.PaymentMode = PaymentMode.Lightbox);
        await PluginCommandAsync("uninstall");
        try
        {
            const string key = "FNS.Plugin.HostedCheckout.PaymentMethodDescription";
            // An equal key shows the resource is gone: the localization service answered with the
            // key itself instead of a text.
            Assert.Equal(key, await ResourceAsync(key));
            Assert.Equal(PaymentMode.Redirect, (await _host.SettingsAsync()).PaymentMode);
            Assert.Equal((false, false), await ActiveAsync());
        }
        finally
        {
            // Reinstalls even when an assertion fails, so later tests still find the plug-in
            // installed.
            await PluginCommandAsync("install");
        }
    }

    [Fact]
    public async Task Job03_UpdateRestoresResources()
    {
        const string key = "sdk.transaction.error.billing.city";
        // Deletes one resource so that the update command has to add it back.
        await _host.WithScopeAsync(async sp => { await sp.GetRequiredService<ILocalizationService>().DeleteLocaleResourcesAsync(key); return 0; });

        await PluginCommandAsync("update");

        Assert.Equal("Please enter a billing address with a city", await ResourceAsync(key));
    }

    [Fact]
    public async Task Job04_ConfigurePageShowsSettingsAndLicence()
    {
        await _host.ChangeSettingsAsync(s => (s.MerchantId, s.PaymentMode) = ("shown-merchant", PaymentMode.EmbeddedIframe));

        var page = await _browser.GetAsync(Configure);

        Assert.Contains("value=\"shown-merchant\"", page);
        // The select uses PaymentMode numbers as option values. EmbeddedIframe is 2, and Job05
        // posts 1 to get Lightbox.
        Assert.Contains("<option selected=\"selected\" value=\"2\">EmbeddedIframe</option>", page);
        // The secret field shows only the mask, and the next line checks that the seeded secret
        // appears nowhere on the page.
        Assert.Contains("id=\"SharedSecret\" name=\"SharedSecret\" value=\"********\"", page);
        Assert.DoesNotContain("demosecret", page);
        // A trial with no serial number reads Unregistered.
        Assert.Contains("id=\"gp-license-status\">Unregistered<", page);
        Assert.Contains($"id=\"gp-store-url\">{_host.BaseUrl}/<", page);
        // The expected date is the stored trial start plus TrialDays, as worked out by
        // HostFixture.TrialEnd.
        Assert.Contains($"class=\"notification-error\">Trial version: the trial period ends on {_host.TrialEnd()}", page);
    }

    [Fact]
    public async Task Job05_ConfigureSaveKeepsMaskedSecretStoreOverridesAndSendsSerialNumber()
    {
        // Saved at all-stores scope. With encryption seeded on, the stored secret then differs
        // from "demosecret", which the assertion below checks.
        await _browser.PostAsync(Configure, new Dictionary<string, string> { ["SharedSecret"] = "demosecret", ["MerchantId"] = "demomerchant", ["AccountId"] = "internet" });
        var storedSecret = (await _host.SettingsAsync()).SharedSecret;
        // Switches this browser's admin session to store 1, so the next save writes store
        // overrides.
        await _browser.PostAsync("/Admin/Admin/StoreScope", new Dictionary<string, string> { ["storeId"] = "1" });

        // Only fields posted with an _OverrideForStore flag are expected for store 1. The masked
        // secret must keep the stored secret rather than save the mask, and the serial number is
        // posted with spaces to check trimming.
        var page = await _browser.PostAsync(Configure, new Dictionary<string, string>
        {
            ["MerchantId"] = "store-merchant", ["MerchantId_OverrideForStore"] = "true", ["AccountId"] = "store-account",
            ["SharedSecret"] = GlobalPayHostedCheckoutDefaults.EncryptMask, ["SharedSecret_OverrideForStore"] = "true",
            ["PaymentModeId"] = "1", ["PaymentModeId_OverrideForStore"] = "true", ["AdditionalFee"] = "1.5", ["SerialNumber"] = " SN-1 "
        });

        var (all, store) = (await _host.SettingsAsync(), await _host.SettingsAsync(1));
        Assert.Equal(("demomerchant", "store-merchant", "internet"), (all.MerchantId, store.MerchantId, store.AccountId));
        // AdditionalFee was posted without an override flag, so store 1 still reads 0 while its
        // PaymentMode, posted with a flag as 1, reads Lightbox.
        Assert.Equal((PaymentMode.Redirect, PaymentMode.Lightbox, 0m), (all.PaymentMode, store.PaymentMode, store.AdditionalFee));
        Assert.NotEqual("demosecret", storedSecret);
        Assert.Equal(storedSecret, store.SharedSecret);
        // Trimmed, and stored for all stores even though the session was scoped to store 1.
        Assert.Equal("SN-1", all.SerialNumber);
        Assert.Contains("id=\"MerchantId_OverrideForStore\"", page);
        // Saving a serial number makes the page check it with the licence endpoint, which does not
        // register "SN-1" for this store.
        Assert.Contains("id=\"gp-license-status\">BadSerialNumber<", page);
        Assert.Contains("The serial number is not registered for this store", page);
    }

    [Fact]
    public async Task Job06_DebugLogDownloadAndClear()
    {
        // With debug info on, opening the payment step writes the created payment request to the
        // log file.
        await _host.ChangeSettingsAsync(s => s.showDebugInfo = true);
        await _browser.GetAsync("/Shop/PaymentInfo");

        var log = await _browser.Http.GetAsync("/Admin/GlobalPayHostedCheckoutSettings/GetLogFile");
        Assert.Equal("text/plain", log.Content.Headers.ContentType.MediaType);
        Assert.Contains("Created HPPJSON", await log.Content.ReadAsStringAsync());

        await _browser.GetAsync("/Admin/GlobalPayHostedCheckoutSettings/ClearLogFile");
        // After the clear, GetLogFile redirects to the configure page. Since this client follows
        // redirects, the final request path is Configure.
        var cleared = await _browser.Http.GetAsync("/Admin/GlobalPayHostedCheckoutSettings/GetLogFile");
        Assert.Equal(Configure, cleared.RequestMessage.RequestUri.AbsolutePath);
    }

    [Fact]
    public async Task Job07_ExtendTrialShowsTheServersRefusal()
    {
        // A start 31 days back is read as expired, as the licence-status assertion below shows.
        await _host.SetSettingAsync(TestDataPlugin.TrialStartKey, DateTime.UtcNow.AddDays(-31).ToString("o"));
        // Debug info is turned on so the request sent to the licence server is logged. The "renew"
        // action is checked in that log below.
        await _host.ChangeSettingsAsync(s => s.showDebugInfo = true);

        var page = await _browser.GetAsync("/Admin/GlobalPayHostedCheckoutSettings/ExtendTrial");

        Assert.Contains("class=\"notification-error\">The trial period can&#x27;t be extended<", page);
        Assert.Contains("id=\"gp-license-status\">TrialExpired<", page);
        Assert.Contains("\"action\":\"renew\"", await _browser.GetAsync("/Admin/GlobalPayHostedCheckoutSettings/GetLogFile"));
    }

    [Fact]
    public async Task Job08_SystemWarningsShowTheLicenceMessage()
    {
        var page = await _browser.GetAsync("/Admin/Admin/SystemWarnings");

        Assert.Contains("CopyrightRemovalKey: Payments.GlobalPayHostedCheckout: Trial version: the trial period ends on", page);
    }

    [Theory]
    [InlineData(PaymentMode.Redirect, "target=\"_self\"", "name=\"MERCHANT_RESPONSE_URL\"")]
    [InlineData(PaymentMode.Lightbox, "target=\"gp-hpp-frame\"", "display:none;position:fixed")]
    [InlineData(PaymentMode.EmbeddedIframe, "target=\"gp-hpp-frame\"", "height:480px")]
    public async Task Job09_PaymentInfoStepBuildsTheHostedPaymentPage(PaymentMode mode, string target, string part)
    {
        // Height 480 differs from the seeded 550, so the embedded case can only match the
        // height:480px part if the setting is used.
        await _host.ChangeSettingsAsync(s => (s.PaymentMode, s.EmbeddedIframeHeight) = (mode, 480));

        var page = await _browser.GetAsync("/Shop/PaymentInfo");

        var (action, fields) = Browser.Form(page, "gp-hpp-form");
        // The form posts to the sandbox URL that InitializeAsync put in the environment.
        Assert.Equal(_host.BaseUrl + "/globalpay/pay", action);
        // The amount is in minor units, so 36.00 becomes "3600". AUTO_SETTLE_FLAG is "0" because
        // the reset stores TransactMode.Authorize.
        Assert.Equal(("demomerchant", "3600", "USD", "0"), (fields["MERCHANT_ID"], fields["AMOUNT"], fields["CURRENCY"], fields["AUTO_SETTLE_FLAG"]));
        Assert.Contains(target, page);
        Assert.Contains(part, page);
    }

    [Fact]
    public async Task Job09_PaymentInfoStepShowsWarningsInsteadOfThePaymentPage()
    {
        // Every case needs the warning list item and no payment form, so the page never reaches
        // the gateway.
        async Task AssertWarningAsync(string warning)
        {
            var page = await _browser.GetAsync("/Shop/PaymentInfo");
            Assert.Contains($"<li>{warning}", page);
            Assert.DoesNotContain("gp-hpp-form", page);
        }

        // A minimum of 100 is above the 36.00 total.
        await _host.SetSettingAsync("ordersettings.minordertotalamount", 100m);
        await AssertWarningAsync("Minimum order total amount is 100.00 USD");
        // A reset between cases makes each warning come from a single cause.
        await _host.ResetAsync();
        await _host.SetSettingAsync(TestDataPlugin.TrialStartKey, DateTime.UtcNow.AddDays(-31).ToString("o"));
        await AssertWarningAsync("The trial period ended on");
        await _host.ResetAsync();
        // Addresses[1] is the shipping address here; with its country removed, the shipping
        // warning appears.
        _host.Data.Addresses[1].CountryId = null;
        await AssertWarningAsync("Please enter a shipping address with a country");
        // With both addresses lacking a country, the billing warning is the one shown.
        _host.Data.Addresses[0].CountryId = null;
        await AssertWarningAsync("Please enter a billing address with a country");
        // Customer 2's billing address lacks a city, as RuleTests also relies on.
        await _browser.PostAsync("/Shop/SetCustomer", new Dictionary<string, string> { ["customerId"] = "2" });
        await AssertWarningAsync("Please enter a billing address with a city");
    }

    [Fact]
    public async Task Job10_RedirectCallbackPlacesTheOrderOrDeclines()
    {
        var paymentInfo = await _browser.GetAsync("/Shop/PaymentInfo");
        // A card other than GoodCard is declined by the gateway, and the shopper gets a warning
        // instead of an order.
        var declined = await _browser.PayAsync(paymentInfo, card: "4263970000005263");
        Assert.Contains("<li>The transaction was declined</li>", declined);
        // Counted after the decline, so the +1 below shows that the successful payment placed
        // exactly one order.
        var orders = _host.Data.Orders.Count;

        // Postcode 99999 and an empty CVN make the gateway report NOTMATCHED and NOTPROVIDED,
        // which the order page must show as payment details.
        var page = await _browser.PayAsync(await _browser.GetAsync("/Shop/PaymentInfo"), postcode: "99999", cvn: "");

        var order = _host.Data.Orders.Last();
        Assert.Equal(orders + 1, _host.Data.Orders.Count);
        Assert.Contains($"<h1>Order {order.Id}</h1>", page);
        // Authorize mode leaves the order Authorized, at the 36.00 total.
        Assert.Equal((PaymentStatus.Authorized, 36m), (order.PaymentStatus, order.OrderTotal));
        Assert.False(string.IsNullOrEmpty(order.AuthorizationTransactionId));
        Assert.Contains("<dd>Address: NOTMATCHED - not matched; Postcode: NOTMATCHED - not matched</dd>", page);
        Assert.Contains("<dd>NOTPROVIDED - security code not provided</dd>", page);
        Assert.Contains("<dt>Paid with</dt><dd>Card</dd>", page);
        // Placing the order must empty the first customer's cart.
        Assert.Empty(await _host.WithScopeAsync(sp => sp.GetRequiredService<Nop.Services.Orders.IShoppingCartService>().GetShoppingCartAsync(_host.Data.Customers[0])));
    }

    [Fact]
    public async Task Job11_FrameCallbackPlacesThePaidOrder()
    {
        await _host.ChangeSettingsAsync(s => s.PaymentMode = PaymentMode.Lightbox);

        // Lightbox makes PayAsync take the frame path, posting GP-Json to the callback form.
        // AuthorizeAndCapture should then leave the order Paid, with a capture id.
        var order = await PayAsync(TransactMode.AuthorizeAndCapture);

        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
        Assert.False(string.IsNullOrEmpty(order.CaptureTransactionId));
    }

    [Fact]
    public async Task Job12_BeforePaymentPlacesThePendingOrderThenPaysIt()
    {
        await _host.ChangeSettingsAsync(s => (s.CreateOrderMode, s.TransactMode) = (CreateOrderMode.BeforePayment, TransactMode.AuthorizeAndCapture));
        // With orders placed before payment, the payment step shows no hosted form; the form only
        // comes after confirmation.
        Assert.DoesNotContain("gp-hpp-form", await _browser.GetAsync("/Shop/PaymentInfo"));
        await _host.ChangeSettingsAsync(s => s.SkipPaymentInfo = true);
        // SkipPaymentInfo sends the payment step straight to the confirm page.
        Assert.Contains("<h1>Confirm order</h1>", await _browser.GetAsync("/Shop/PaymentInfo"));

        // Confirming places the order as Pending and returns the redirect handler page, whose
        // ORDER_ID is the order's GUID.
        var redirectHandler = await _browser.PostAsync("/Shop/Confirm", new Dictionary<string, string>());
        var order = _host.Data.Orders.Last();
        Assert.Equal(PaymentStatus.Pending, order.PaymentStatus);
        Assert.Equal(order.OrderGuid.ToString(), Browser.Form(redirectHandler, "gp-hpp-form").Fields["ORDER_ID"]);

        var page = await _browser.PayAsync(redirectHandler);

        Assert.Contains($"<h1>Order {order.Id}</h1>", page);
        // order is the same object held in Data.Orders, so the status set by the callback is
        // visible here.
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
    }

    [Fact]
    public async Task Job13_RedirectHandlerRefusesAnotherCustomersOrAPaidOrder()
    {
        await _host.ChangeSettingsAsync(s => s.CreateOrderMode = CreateOrderMode.BeforePayment);
        await _browser.PostAsync("/Shop/Confirm", new Dictionary<string, string>());
        var order = _host.Data.Orders.Last();
        var url = $"/plugins/globalpayhostedpaypagepayment/redirecthandler/{order.Id}";

        // A second browser with its own cookies, switched to customer 2, does not follow
        // redirects, so the login challenge's 302 can be checked.
        var stranger = new Browser(_host.BaseUrl, followRedirects: false);
        await stranger.PostAsync("/Shop/SetCustomer", new Dictionary<string, string> { ["customerId"] = "2" });
        var challenge = await stranger.Http.GetAsync(url);
        Assert.Equal(HttpStatusCode.Redirect, challenge.StatusCode);
        Assert.StartsWith("/?ReturnUrl=", challenge.Headers.Location.PathAndQuery);

        // The status is changed directly on the in-memory order, so the handler sees a paid order
        // on the next request.
        order.PaymentStatus = PaymentStatus.Paid;
        Assert.Contains($"<li>Order {order.Id} can&#x27;t be paid: its payment status is Paid</li>", await _browser.GetAsync(url));
    }

    [Fact]
    public async Task Job14_DeclinePageShowsTheReason()
    {
        // The reason comes URL-encoded in the path and is shown decoded as a list item.
        var page = await _browser.GetAsync("/plugins/globalpayhostedpaypagepayment/declinehandler/Card%20expired");

        Assert.Contains("<h1>Your payment was not completed</h1>", page);
        Assert.Contains("<li>Card expired</li>", page);
    }

    [Fact]
    public async Task Job15_CaptureMarksPaidAndTheGatewayRefusesASecond()
    {
        var order = await PayAsync();

        Assert.Contains("id=\"payment-status\">Paid<", await OrderCommandAsync(order.Id, "capture"));
        // Capturing reuses the authorization's transaction id as the capture id.
        Assert.Equal(order.AuthorizationTransactionId, order.CaptureTransactionId);
        // A second capture reaches the gateway, which refuses it, and the refusal is shown as an
        // error notification.
        Assert.Contains("class=\"notification-error\">The payment is already settled<", await OrderCommandAsync(order.Id, "capture"));
    }

    [Fact]
    public async Task Job16_RefundPartlyThenFully()
    {
        var order = await PayAsync(TransactMode.AuthorizeAndCapture);

        // Refunding 10 of 36.00 leaves 26.00, so 26.01 is refused and 26 refunds the rest.
        Assert.Contains("id=\"payment-status\">PartiallyRefunded<", await OrderCommandAsync(order.Id, "partialrefund", "10"));
        Assert.Contains("The amount is more than is left to refund", await OrderCommandAsync(order.Id, "partialrefund", "26.01"));
        Assert.Contains("id=\"payment-status\">Refunded<", await OrderCommandAsync(order.Id, "partialrefund", "26"));
        // 10 + 26 = 36, the full order total.
        Assert.Equal(36m, order.RefundedAmount);

        var other = await PayAsync(TransactMode.AuthorizeAndCapture);
        // A full refund of a second captured order goes straight to Refunded.
        Assert.Contains("id=\"payment-status\">Refunded<", await OrderCommandAsync(other.Id, "refund"));
    }

    [Fact]
    public async Task Job17_VoidOfAnAuthorisedOrder()
    {
        var order = await PayAsync();

        Assert.Contains("id=\"payment-status\">Voided<", await OrderCommandAsync(order.Id, "void"));
        // Capturing after a void is refused with the void message.
        Assert.Contains("The payment is voided", await OrderCommandAsync(order.Id, "capture"));
    }

    [Theory]
    [InlineData(false, "38.00", "3800")]
    [InlineData(true, "36.72", "3672")]
    public async Task Job18_AdditionalFee(bool percentage, string total, string amount)
    {
        // A fee of 2 is either a fixed amount (36 + 2 = 38.00) or a percentage (36 × 1.02 =
        // 36.72), sent to the gateway as 3800 and 3672.
        await _host.ChangeSettingsAsync(s => (s.AdditionalFee, s.AdditionalFeePercentage) = (2, percentage));

        var page = await _browser.GetAsync("/Shop/PaymentInfo");

        Assert.Contains($"id=\"total\">{total}<", page);
        Assert.Equal(amount, Browser.Form(page, "gp-hpp-form").Fields["AMOUNT"]);
        await _browser.PayAsync(page);
        // The placed order's total must match the total shown on the payment step.
        Assert.Equal(decimal.Parse(total, System.Globalization.CultureInfo.InvariantCulture), _host.Data.Orders.Last().OrderTotal);
    }

    [Fact]
    public async Task Job19_MultiCurrencyPaysCapturesAndRefundsInTheCustomersCurrencyAtTheOrdersRate()
    {
        await _host.ChangeSettingsAsync(s => s.SupportMultiCurrency = true);
        // Selects currency id 2 for this browser's customer. With SupportMultiCurrency on, the
        // gateway is asked in that currency.
        await _browser.PostAsync("/Shop/SetCurrency", new Dictionary<string, string> { ["currencyId"] = "2" });
        var page = await _browser.GetAsync("/Shop/PaymentInfo");
        var fields = Browser.Form(page, "gp-hpp-form").Fields;
        // 36.00 USD is sent as 3240 EUR, which is 32.40 at the seeded rate.
        Assert.Equal(("3240", "EUR"), (fields["AMOUNT"], fields["CURRENCY"]));

        await _browser.PayAsync(page);
        var order = _host.Data.Orders.Last();
        // Changes the live rate after the order is placed, so the capture and refund below run
        // while the current rate differs from the one the order was paid at.
        _host.Data.Currencies[1].Rate = 1m;

        Assert.Equal(("EUR", PaymentStatus.Authorized), (order.CustomerCurrencyCode, order.PaymentStatus));
        Assert.Contains("id=\"payment-status\">Paid<", await OrderCommandAsync(order.Id, "capture"));
        Assert.Contains("id=\"payment-status\">Refunded<", await OrderCommandAsync(order.Id, "refund"));
    }

    [Fact]
    public async Task Job20_RecurringPaymentsAreNotSupported()
    {
        await _browser.GetAsync("/Shop/PaymentInfo");
        // After product 3 is added, confirming is refused with the recurring message, and the
        // payment step offers no method and no hosted form.
        await _browser.PostAsync("/Shop/AddToCart", new Dictionary<string, string> { ["productId"] = "3" });

        Assert.Contains("<li>Recurring payment not supported</li>", await _browser.PostAsync("/Shop/Confirm", new Dictionary<string, string>()));
        var page = await _browser.GetAsync("/Shop/PaymentInfo");
        Assert.Contains("No payment method", page);
        Assert.DoesNotContain("gp-hpp-form", page);
    }

    [Fact]
    public async Task Job21_LibraryWidgetRendersNothing()
    {
        Assert.True((await ActiveAsync()).Widget);

        var page = await _browser.GetAsync("/Shop/PaymentInfo");

        // The widget is active, but its zone must stay empty.
        Assert.Contains("<div id=\"widget-zone-body_end_html_tag_before\"></div>", page);
    }

    [Fact]
    public async Task Job22_RetryPaymentPaysADeclinedPendingOrder()
    {
        await _host.ChangeSettingsAsync(s => (s.CreateOrderMode, s.TransactMode) = (CreateOrderMode.BeforePayment, TransactMode.AuthorizeAndCapture));
        await _browser.GetAsync("/Shop/PaymentInfo");
        // The shopper confirms (which places a Pending order) and pays with the declining card, so
        // the order stays unpaid.
        var declined = await _browser.PayAsync(await _browser.PostAsync("/Shop/Confirm", new Dictionary<string, string>()), card: "4263970000005263");
        var order = _host.Data.Orders.Last();
        Assert.Contains("<li>The transaction was declined</li>", declined);
        // The unpaid order's detail page offers a retry.
        Assert.Contains("id=\"retry-payment\"", await _browser.GetAsync($"/orderdetails/{order.Id}"));

        // RetryPayment returns the redirect handler page for that same order, and paying it must
        // mark it Paid and remove the retry link.
        var page = await _browser.PayAsync(await _browser.PostAsync($"/Shop/RetryPayment?orderId={order.Id}", new Dictionary<string, string>()));

        Assert.Contains($"<h1>Order {order.Id}</h1>", page);
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
        Assert.DoesNotContain("retry-payment", page);
    }
}
