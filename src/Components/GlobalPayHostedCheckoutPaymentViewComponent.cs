/*
 * Builds the model for the hosted-checkout payment-info view. When orders are created before
 * payment, it returns an empty model at once. Otherwise it loads the current customer's cart and
 * checks the total, the order minimums, the license and the addresses, adding warnings and
 * returning early once any exist. If every check passes, it asks the helper for the amount, a
 * signed customer guid and the HPP JSON, then sets the fingerprint, endpoint URL, mode, iframe
 * height and callback URL. The constructor decrypts the settings once, every step below shares
 * them, and debug logging depends on their debug flag.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Domain;
using MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Extentions;
using MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Helpers;
using MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Primitives;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Framework.Components;

namespace MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Components;

[ViewComponent(Name = "GlobalPayHostedCheckoutPayment")]
public class GlobalPayHostedCheckoutPaymentViewComponent : NopViewComponent
{
    #region Fields

    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly ICurrencyService _currencyService;
    private readonly ICustomerService _customerService;
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly ILocalizationService _localizationService;
    private readonly IPriceFormatter _priceFormatter;
    private readonly IWorkContext _workContext;
    private readonly IStoreContext _storeContext;
    private readonly IWebHelper _webHelper;
    private readonly OrderSettings _orderSettings;
    private readonly CurrencySettings _currencySettings;
    private readonly GlobalPayHostedCheckoutSettings _globalPayPaymentSettings;
    /// <summary>
    /// Supplies the license status and the license warning text used in InvokeAsync.
    /// </summary>
    private TestDataPlugin _vsn;
    /// <summary>
    /// Read once from the decrypted settings and then gates every debug log in this component.
    /// </summary>
    private readonly bool _showDebugInfo;
    private ZENDATRALogger _zendatraLogger;
    #endregion

    #region Ctor

    public GlobalPayHostedCheckoutPaymentViewComponent(IOrderTotalCalculationService orderTotalCalculationService,
        IShoppingCartService shoppingCartService,
        ICurrencyService currencyService,
        ICustomerService customerService,
        IOrderProcessingService orderProcessingService,
        ILocalizationService localizationService,
        IPriceFormatter priceFormatter,
        IWorkContext workContext,
        IStoreContext storeContext,
        IWebHelper webHelper,
        OrderSettings orderSettings,
        CurrencySettings currencySettings,
        GlobalPayHostedCheckoutSettings globalPayPaymentSettings,
        TestDataPlugin vsn,
        ZENDATRALogger zendatraLogger)
    {
        _orderTotalCalculationService = orderTotalCalculationService;
        _shoppingCartService = shoppingCartService;
        _currencyService = currencyService;
        _customerService = customerService;
        _orderProcessingService = orderProcessingService;
        _localizationService = localizationService;
        _priceFormatter = priceFormatter;
        _workContext = workContext;
        _storeContext = storeContext;
        _webHelper = webHelper;
        _orderSettings = orderSettings;
        _currencySettings = currencySettings;
        // The helper calls in InvokeAsync all receive this decrypted settings instance.
        _globalPayPaymentSettings = globalPayPaymentSettings.DecryptCredentials();
        _vsn = vsn;

        _showDebugInfo = _globalPayPaymentSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }
    #endregion

    #region Utilities

    /// <summary>
    /// Log a message for debugging purposes
    /// </summary>
    /// <param name="message">Message to log</param>
    private async Task LogMessageAsync(string message)
    {
        // Both the debug flag and a non-null logger are needed; otherwise the message is dropped
        // without error.
        if (_showDebugInfo && _zendatraLogger != null)
        {
            await _zendatraLogger.LogMessageAsync(message);
        }

    }

    /// <summary>
    /// For example, viewname "X" becomes "{VIEWPATH}/X.cshtml", with VIEWPATH taken from the
    /// defaults class.
    /// </summary>
    protected string GetViewName(string viewname)
    {
        return $"{GlobalPayHostedCheckoutDefaults.VIEWPATH}/{viewname}.cshtml";
    }
    #endregion

    #region Methods

    public async Task<IViewComponentResult> InvokeAsync()
    {
        PaymentInfoModel model = new PaymentInfoModel();

        // In BeforePayment mode no HPP data is built here, so the view gets a model with no
        // warnings and no HppJson.
        if (_globalPayPaymentSettings.CreateOrderMode == CreateOrderMode.BeforePayment)
            return await ViewAsync(GetViewName(GlobalPayHostedCheckoutDefaults.PAYMENT_INFO_VIEW), model);

        var customer = await _workContext.GetCurrentCustomerAsync();

        var cart = await _shoppingCartService.GetShoppingCartAsync(customer: customer,
            shoppingCartType: ShoppingCartType.ShoppingCart,
            storeId: (await _storeContext.GetCurrentStoreAsync()).Id);

        // An empty cart throws instead of producing a warning view.
        if (!cart.Any())
            throw new NopException("Your cart is empty!");

        var currency = await _workContext.GetWorkingCurrencyAsync();

        // Only the order total is kept; the other five tuple values are discarded.
        var (orderTotal, _, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart, null, true);

        if (!orderTotal.HasValue)
            throw new NopException("Order total couldn't be calculated. Please contact the administrator.");

        // The minimums are stored in the primary store currency and converted to the working
        // currency before formatting, so the message shows the customer's currency. Both checks
        // run, so both warnings can appear together.
        if (!await _orderProcessingService.ValidateMinOrderSubtotalAmountAsync(cart))
        {
            var minOrderSubTotalAmountOk = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(_orderSettings.MinOrderSubtotalAmount, currency);

            model.Warnings.Add(string.Format(await _localizationService.GetResourceAsync("Checkout.MinOrderSubtotalAmount"),
                await _priceFormatter.FormatPriceAsync(minOrderSubTotalAmountOk, true, false)));
        }

        if (!await _orderProcessingService.ValidateMinOrderTotalAmountAsync(cart))
        {
            var minOrderTotalAmountOk = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(_orderSettings.MinOrderTotalAmount, currency);
            model.Warnings.Add(string.Format(await _localizationService.GetResourceAsync("Checkout.MinOrderTotalAmount"),
                await _priceFormatter.FormatPriceAsync(minOrderTotalAmountOk, true, false)));
        }

        LicenseStatus licenseStatus;

        // If the license lookup throws, the error is logged and the status is set to Registered,
        // so checkout continues and no license warning is added.
        try
        {
            licenseStatus = await _vsn.GetLicenseStatusAsync();
        }
        catch (Exception e)
        {
            await LogMessageAsync($"ðŸ”¹DEBUG - GetHeader Action, DecryptLicenseKeyTestingFailed - {e.Message}");
            licenseStatus = LicenseStatus.Registered;
        }

        if (licenseStatus == LicenseStatus.Expired || licenseStatus == LicenseStatus.TrialExpired)
        {
            model.Warnings.Add(await _vsn.GetMessageAboutLicenceAsync());
        } 

        // Any warning gathered so far ends processing before the addresses are read or an HPP
        // payload is built.
        if (model.Warnings.Any())
            return await ViewAsync(GetViewName(GlobalPayHostedCheckoutDefaults.PAYMENT_INFO_VIEW), model);

        // The amount goes out in the primary store currency unless SupportMultiCurrency is on;
        // then the working currency is used.
        var mainCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);

        if (_globalPayPaymentSettings.SupportMultiCurrency)
        {
            mainCurrency = currency;
        }

        var billingAddress = await _customerService.GetCustomerBillingAddressAsync(customer);
        var shippingAddress = await _customerService.GetCustomerShippingAddressAsync(customer);

        // The billing address must exist with a nonzero country and a non-blank city. Each failed
        // check returns with exactly one warning.
        if (billingAddress == null || billingAddress.CountryId == null || billingAddress.CountryId == 0)
        {
            model.Warnings.Add(await _localizationService.GetResourceAsync("sdk.transaction.error.billing.address"));

            return await ViewAsync(GetViewName(GlobalPayHostedCheckoutDefaults.PAYMENT_INFO_VIEW), model);
        }

        if (string.IsNullOrWhiteSpace(billingAddress.City))
        {
            model.Warnings.Add(await _localizationService.GetResourceAsync("sdk.transaction.error.billing.city"));

            return await ViewAsync(GetViewName(GlobalPayHostedCheckoutDefaults.PAYMENT_INFO_VIEW), model);
        }

        // A missing shipping address is allowed, but one that is present must have a nonzero
        // country.
        if (shippingAddress != null && (shippingAddress.CountryId == null || shippingAddress.CountryId == 0))
        {
            model.Warnings.Add(await _localizationService.GetResourceAsync("sdk.transaction.error.delivery.country.missing"));

            return await ViewAsync(GetViewName(GlobalPayHostedCheckoutDefaults.PAYMENT_INFO_VIEW), model);
        }

        // The order matters: the signed guid is computed from the formatted amount and the
        // currency code, and the JSON then embeds the amount, the currency and that guid. Any
        // exception from these steps becomes a visible warning with its message instead of
        // propagating.
        try
        {
            var mainAmount = await GlobalPayHostedCheckoutHelper.GetHppAmountAsync(orderTotal.Value, mainCurrency);

            var customerGuid = GlobalPayHostedCheckoutHelper.CreateSignedOrderGuid(_globalPayPaymentSettings, mainAmount, mainCurrency.CurrencyCode, customer.CustomerGuid);

            model.HppJson = await GlobalPayHostedCheckoutHelper.CreateHppJsonAsync(_globalPayPaymentSettings, billingAddress, shippingAddress, mainAmount, mainCurrency, customerGuid);
        }
        catch (Exception ex)
        {
            if (_showDebugInfo)
            {
                await LogMessageAsync($"🔹DEBUG - GlobalPayHostedCheckoutPaymentInfo Action, Error: {ex.Message}.");
                await LogMessageAsync($"🔹DEBUG - GlobalPayHostedCheckoutPaymentInfo Action, Check customer ID: {customer.Id} billingAddress ID: {customer.BillingAddressId?.ToString() ?? "null"} City empty: {billingAddress == null || string.IsNullOrWhiteSpace(billingAddress.City)} CountryId: {billingAddress?.CountryId?.ToString() ?? "null"} ZipPostalCode empty: {billingAddress == null || string.IsNullOrWhiteSpace(billingAddress.ZipPostalCode)} - shippingAddress ID: {customer.ShippingAddressId?.ToString() ?? "null"}.");
            }
            // When an exception is caught, the warning makes the block below skip, so the
            // fingerprint, URL and mode stay unset.
            model.Warnings.Add(ex.Message);
        }


        if (!model.Warnings.Any())
        {

            // The fingerprint is computed from the final JSON string, so this step must come after
            // the JSON is built.
            model.HppFingerprint = GlobalPayHostedCheckoutHelper.GetHppFingerprint(model.HppJson);
            model.HppUrl = GlobalPayHostedCheckoutHelper.GetAPIUrl(_globalPayPaymentSettings);
            model.PaymentMode = _globalPayPaymentSettings.PaymentMode;
            model.EmbeddedIframeHeight = GlobalPayHostedCheckoutHelper.GetEmbeddedIframeHeight(_globalPayPaymentSettings);

            // Lightbox and EmbeddedIframe share the lightbox callback route, and any other mode
            // uses the redirect route. Passing a scheme, chosen by whether the current connection
            // is secured, makes RouteUrl produce an absolute URL. The customerguid route value
            // carries the customer's own CustomerGuid, not the signed value built above.
            if (_globalPayPaymentSettings.PaymentMode == PaymentMode.Lightbox || _globalPayPaymentSettings.PaymentMode == PaymentMode.EmbeddedIframe)
            {
                model.CallbackUrl = Url.RouteUrl(GlobalPayHostedCheckoutDefaults.CallbackHandlerLightbox, new { customerguid = customer.CustomerGuid }, _webHelper.IsCurrentConnectionSecured() ? Uri.UriSchemeHttps : Uri.UriSchemeHttp);
            }
            else
            {
                model.CallbackUrl = Url.RouteUrl(GlobalPayHostedCheckoutDefaults.CallbackHandlerRedirect, new { customerguid = customer.CustomerGuid }, _webHelper.IsCurrentConnectionSecured() ? Uri.UriSchemeHttps : Uri.UriSchemeHttp);
            }

            if (_showDebugInfo)
            {
                // The full HPP JSON is written to the log only when debug output is enabled.
                await LogMessageAsync($"🔹DEBUG - GlobalPayHostedCheckoutPaymentInfo Action, Created HPPJSON: {model.HppJson}");
            }
        }

        // Single exit for both the success path and the path where building the HPP data failed.
        return await ViewAsync(GetViewName(GlobalPayHostedCheckoutDefaults.PAYMENT_INFO_VIEW), model);
    }



    #endregion

}
