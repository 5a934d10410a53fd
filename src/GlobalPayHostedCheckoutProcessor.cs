/*
 * Implements a hosted-checkout payment method and its script widget on top of the GlobalPayments
 * SDK. Checkout follows one of two CreateOrderMode paths. In BeforePayment the order is placed as
 * Pending after a billing-address check, and PostProcessPaymentAsync then redirects the buyer to a
 * handler route. In AfterPayment, ProcessPaymentAsync accepts the order only when the current
 * request carries a one-time verification token for its OrderGuid. Capture, refund and void
 * rebuild an SDK transaction from IDs stored on the order, run it against a services container
 * built from that store's decrypted settings, and write the gateway response into a hidden order
 * note; refund reads the capture ID and code that CaptureAsync returns.
 */
using MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Components;
using MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Domain;
using MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Extentions;
using MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Helpers;
using GlobalPayments.Api;
using GlobalPayments.Api.Entities;
using Microsoft.AspNetCore.Http;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Infrastructure;
using Nop.Services.Catalog;
using Nop.Services.Cms;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Framework.Mvc.Routing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Helpers.GlobalPayHostedCheckoutHelper;

namespace MelveVo.Plugin.Payments.GlobalPayHostedCheckout
{
    /// <summary>
    /// Serves as both payment method and widget plugin. The widget part only injects
    /// GlobalPayHostedCheckoutLibraryViewComponent before the closing body tag, while the payment
    /// part handles checkout and back-office operations.
    /// </summary>
    public class GlobalPayHostedCheckoutProcessor : BasePlugin, IPaymentMethod, IWidgetPlugin
    {
        #region Fields

        private readonly ILocalizationService _localizationService;
        private readonly ISettingService _settingService;
        private readonly IPriceCalculationService _priceCalculationService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly IOrderService _orderService;
        private readonly ICurrencyService _currencyService;
        private readonly ICustomerService _customerService;
        private readonly INopUrlHelper _nopUrlHelper;
        private readonly IWebHelper _webHelper;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ILogger _logger;
        /// <summary>
        /// Settings as injected for the current request, already decrypted in the constructor.
        /// Capture, refund, void and re-post instead load the settings of the order's store.
        /// </summary>
        private readonly GlobalPayHostedCheckoutSettings _globalPaySettings;
        /// <summary>
        /// Copied once from the settings; it gates both debug logging helpers.
        /// </summary>
        private readonly bool _showDebugInfo;

        // Диагностика API-запросов
        private ZENDATRALogger _zendatraLogger;

        #endregion

        #region Ctor

        public GlobalPayHostedCheckoutProcessor(ILocalizationService localizationService,
            ISettingService settingService,
            IPriceCalculationService priceCalculationService,
            IOrderTotalCalculationService orderTotalCalculationService,
            IOrderService orderService,
            ICurrencyService currencyService,
            ICustomerService customerService,
            INopUrlHelper nopUrlHelper,
            IWebHelper webHelper,
            IHttpContextAccessor httpContextAccessor,
            ILogger logger,
            GlobalPayHostedCheckoutSettings globalPaySettings)
        {
            _localizationService = localizationService;
            _settingService = settingService;
            _priceCalculationService = priceCalculationService;
            _orderTotalCalculationService = orderTotalCalculationService;
            _orderService = orderService;
            _currencyService = currencyService;
            _customerService = customerService;
            _nopUrlHelper = nopUrlHelper;
            _webHelper = webHelper;
            _httpContextAccessor = httpContextAccessor;
            _logger = logger;
            // Credentials are decrypted once here, so every later read of _globalPaySettings sees
            // the values DecryptCredentials returned.
            _globalPaySettings = globalPaySettings.DecryptCredentials();
            
            _showDebugInfo = _globalPaySettings.showDebugInfo;
            _zendatraLogger = new ZENDATRALogger(_showDebugInfo);
      
        }

        #endregion

        #region Logger

        /// <summary>
        /// Writes only when debug info is enabled; otherwise the message is dropped without error.
        /// ProcessPaymentAsync and LogResponseValuesAsync both route through it.
        /// </summary>
        public async Task LogMessageAsync(string message)
        {
            if (_showDebugInfo && _zendatraLogger != null)
                await _zendatraLogger.LogMessageAsync(message);
        }

        /// <summary>
        /// Builds a pipe-delimited report of the order's stored transaction IDs and the gateway
        /// response, saves it as an order note hidden from the customer and, in debug mode, also
        /// sends it to the debug logger. Any exception is swallowed, so a failed note never changes
        /// the capture, refund or void result that called it.
        /// </summary>
        private async Task LogResponseValuesAsync(Order order, Transaction response, string name)
        {
            try
            {
                // A null response produces no note at all.
                if (response == null)
                    return;

                // Формируем полный отчёт о транзакции
                var sb = new System.Text.StringBuilder();
                sb.AppendLine(name);
                sb.AppendLine($"OrderID|  {order.Id}|");

                if (!string.IsNullOrWhiteSpace(order.AuthorizationTransactionId))
                    sb.AppendLine($"AuthorizationTransactionId|  {order.AuthorizationTransactionId}|");

                if (!string.IsNullOrWhiteSpace(order.CaptureTransactionId))
                    sb.AppendLine($"CaptureTransactionId|  {order.CaptureTransactionId}|");

                sb.AppendLine($"ResponseCode|  {response.ResponseCode}|");
                sb.AppendLine($"ResponseMessage|  {response.ResponseMessage}|");
                sb.AppendLine($"TransactionId|  {response.TransactionId}|");

                // Every raw key/value pair the gateway returned is appended as "key:  value".
                if (response.ResponseValues != null)
                {
                    foreach (var responseValue in response.ResponseValues)
                        sb.AppendLine($"{responseValue.Key}:  {responseValue.Value}");
                }

                // Записываем в заметки заказа
                var orderNote = new OrderNote()
                {
                    OrderId = order.Id,
                    Note = sb.ToString(),
                    DisplayToCustomer = false,
                    CreatedOnUtc = DateTime.UtcNow
                };

                await _orderService.InsertOrderNoteAsync(orderNote);

                if (_showDebugInfo)
                    await LogMessageAsync(sb.ToString());
            }
            catch (Exception) { }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Обработка запроса на оплату перед размещением заказа.
        /// </summary>
        public async Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest)
        {
            // Pending is the only status this method returns; success or failure is signalled only
            // through the error list.
            var result = new ProcessPaymentResult
            {
                NewPaymentStatus = PaymentStatus.Pending
            };

            // BeforePayment: the order is created before the buyer pays, so only the billing
            // address is checked here. Example: an address with CountryId 0 fails the country
            // check, and a missing city is reported only when the country is set.
            if (_globalPaySettings.CreateOrderMode == Domain.CreateOrderMode.BeforePayment)
            {
                var customer = await _customerService.GetCustomerByIdAsync(processPaymentRequest.CustomerId);
                var billingAddress = customer != null ? await _customerService.GetCustomerBillingAddressAsync(customer) : null;

                if (billingAddress == null || !billingAddress.CountryId.HasValue || billingAddress.CountryId == 0)
                    result.AddError(await _localizationService.GetResourceAsync("FNS.Plugin.HostedCheckout.Error.BillingCountryRequired"));
                else if (string.IsNullOrWhiteSpace(billingAddress.City))
                    result.AddError(await _localizationService.GetResourceAsync("FNS.Plugin.HostedCheckout.Error.BillingCityRequired"));

                return result; // NewPaymentStatus = Pending
            }

            // AfterPayment: the buyer has already paid, so the order may be placed only if this
            // request carries a verification token equal to the order GUID.
            try
            {
                var httpItems = _httpContextAccessor.HttpContext?.Items;
                // With no HttpContext, both httpItems and token are null, which falls through to
                // the verification error.
                var token = httpItems?[GlobalPayHostedCheckoutDefaults.VerifiedPaymentToken];

                // Маркер одноразовый – удаляем его до любых возвратов.
                httpItems?.Remove(GlobalPayHostedCheckoutDefaults.VerifiedPaymentToken);

                // The token must be a Guid and match exactly; a string form of the same GUID, or a
                // token for another order, is rejected.
                if (token is Guid verifiedOrderGuid && verifiedOrderGuid == processPaymentRequest.OrderGuid)
                {
                    return result; // NewPaymentStatus = Pending
                }

                // Маркер отсутствует или не совпадает.
                result.AddError(await _localizationService.GetResourceAsync("FNS.HostedCheckout.Verification.VerificationFailed"));

                // The raw token value is logged so a mismatch can be traced.
                var logMessage = $"ConfirmOrder Create: payment not verified, verification step missing. OrderGuid: {processPaymentRequest.OrderGuid}, verifiedToken: {token}, CustomerId: {processPaymentRequest.CustomerId}";
                await _logger.ErrorAsync(logMessage);
                await LogMessageAsync(logMessage);
            }
            catch (Exception ex)
            {
                // Any exception during the check is reported to the buyer as the same verification
                // failure.
                result.AddError(await _localizationService.GetResourceAsync("FNS.HostedCheckout.Verification.VerificationFailed"));
                await _logger.ErrorAsync($"ConfirmOrder Create: '{nameof(ProcessPaymentAsync)}' OrderGuid: {processPaymentRequest.OrderGuid}", ex);
            }

            return result;

        }

        /// <summary>
        /// Перенаправление на страницу оплаты GlobalPay (режим Redirect).
        /// </summary>
        public Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest)
        {
            // In AfterPayment the payment happened before the order existed, so there is nothing
            // to redirect to.
            if (_globalPaySettings.CreateOrderMode == Domain.CreateOrderMode.AfterPayment)
                return Task.CompletedTask;

            var order = postProcessPaymentRequest.Order;
            // Builds the URL of the redirect handler route for this order, using the protocol of
            // the current request.
            var url = _nopUrlHelper.RouteUrl(
                GlobalPayHostedCheckoutDefaults.RedirectHandlerRoute,
                new { orderId = order.Id },
                _webHelper.GetCurrentRequestProtocol());

            // Needs a live HttpContext; the redirect is only set on the response, and the task
            // completes at once.
            _httpContextAccessor.HttpContext.Response.Redirect(url);

            return Task.CompletedTask;
        }

        public Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart)
        {
            // The method is never hidden, for any cart.
            return Task.FromResult(false);
        }

        public async Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart)
        {
            // The fee is computed from the fixed AdditionalFee and the AdditionalFeePercentage
            // flag in the injected settings.
            return await _orderTotalCalculationService.CalculatePaymentAdditionalFeeAsync(cart, _globalPaySettings.AdditionalFee, _globalPaySettings.AdditionalFeePercentage);
        }

        /// <summary>
        /// Captures a previously authorized payment for the full order total, against the gateway
        /// configuration of the order's store.
        /// </summary>
        public async Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest)
        {
            var result = new CapturePaymentResult();

            var order = capturePaymentRequest.Order;
            var storeId = order.StoreId;
            // Settings are reloaded for the order's store rather than taken from the constructor,
            // so each order uses its own store's credentials.
            var globalPayPaymentSettings = (await _settingService.LoadSettingAsync<GlobalPayHostedCheckoutSettings>(storeId)).DecryptCredentials();
            // The returned name selects the SDK services container that Execute uses below.
            var configName = GlobalPayHostedCheckoutHelper.CreateServicesContainer(globalPayPaymentSettings);

            var currencySettings = await _settingService.LoadSettingAsync<CurrencySettings>(storeId);
            var primaryCurrency = await _currencyService.GetCurrencyByIdAsync(currencySettings.PrimaryStoreCurrencyId);
            var currency = primaryCurrency;

            // With multi-currency support the amount is charged in the customer's currency;
            // otherwise it is charged in the primary store currency.
            if (globalPayPaymentSettings.SupportMultiCurrency)
            {
                var customerCurrency = await _currencyService.GetCurrencyByCodeAsync(capturePaymentRequest.Order.CustomerCurrencyCode);
                currency = customerCurrency;
            }

            // Example with multi-currency: OrderTotal 100.00 and CurrencyRate 0.85 give 85.00 in
            // the customer's currency. Without multi-currency, the total is passed to
            // ConvertAmountToCurrencyAsync with the primary currency.
            var amountInDescribedCurrency = globalPayPaymentSettings.SupportMultiCurrency
                ? capturePaymentRequest.Order.OrderTotal * capturePaymentRequest.Order.CurrencyRate
                : await CurrecyExtensions.ConvertAmountToCurrencyAsync(currency, capturePaymentRequest.Order.OrderTotal);

            var amount = amountInDescribedCurrency;
            var shoppingCartSettings = await _settingService.LoadSettingAsync<ShoppingCartSettings>(storeId);

            // Rounding happens only when the store rounds prices during calculation, and it uses
            // the chosen currency.
            if (shoppingCartSettings.RoundPricesDuringCalculation)
            {
                amount = await _priceCalculationService.RoundPriceAsync(amountInDescribedCurrency, currency);
            }

            try
            {
                // The authorization ID and the order GUID identify the transaction to capture at
                // the gateway.
                var capture = Transaction.FromId(order.AuthorizationTransactionId, order.OrderGuid.ToString(), GlobalPayments.Api.Entities.PaymentMethodType.Credit);

                // Builds the capture with the upper-case currency code and runs it through the
                // WithInvariantCulture helper, which returns the gateway Transaction.
                var response = WithInvariantCulture(() =>
                {
                    return capture
                    .Capture(amount)
                    .WithCurrency(currency.CurrencyCode.ToUpper())
                    .Execute(configName);
                });

                // The note is written before the response code is checked, so failed attempts are
                // recorded too.
                await LogResponseValuesAsync(order, response, "Capture");

                // Only the exact code SUCCESS counts as captured; any other code surfaces the
                // gateway message as an error.
                if (response.ResponseCode == "SUCCESS")
                {
                    // The capture reuses the authorization ID and code, and RefundAsync later
                    // reads them back as CaptureTransactionId and CaptureTransactionResult.
                    result.CaptureTransactionId = order.AuthorizationTransactionId;
                    result.CaptureTransactionResult = order.AuthorizationTransactionCode;
                    result.NewPaymentStatus = PaymentStatus.Paid;
                }
                else
                {
                    result.AddError(response.ResponseMessage);
                }
            }
            catch (ApiException exc)
            {
                // Both catches report the inner exception's message when there is one, otherwise
                // the exception's own message; nothing is rethrown.
                result.AddError(exc.InnerException != null ? exc.InnerException.Message : exc.Message);
            }
            catch (Exception exc)
            {
                result.AddError(exc.InnerException != null ? exc.InnerException.Message : exc.Message);
            }

            return result;
        }

        /// <summary>
        /// Refunds part or all of a captured payment using the same settings, currency and rounding
        /// steps as CaptureAsync.
        /// </summary>
        public async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
        {
            var result = new RefundPaymentResult();

            var order = refundPaymentRequest.Order;
            var storeId = order.StoreId;
            var globalPayPaymentSettings = (await _settingService.LoadSettingAsync<GlobalPayHostedCheckoutSettings>(storeId)).DecryptCredentials();
            var configName = GlobalPayHostedCheckoutHelper.CreateServicesContainer(globalPayPaymentSettings);

            var currencySettings = await _settingService.LoadSettingAsync<CurrencySettings>(storeId);
            var primaryCurrency = await _currencyService.GetCurrencyByIdAsync(currencySettings.PrimaryStoreCurrencyId);
            var currency = primaryCurrency;

            if (globalPayPaymentSettings.SupportMultiCurrency)
            {
                var customerCurrency = await _currencyService.GetCurrencyByCodeAsync(refundPaymentRequest.Order.CustomerCurrencyCode);
                currency = customerCurrency;
            }

            // AmountToRefund is converted in the same way as the capture total; for example,
            // refunding 40.00 at rate 0.85 sends 34.00 when multi-currency is on.
            var amountInDescribedCurrency = globalPayPaymentSettings.SupportMultiCurrency
                ? refundPaymentRequest.AmountToRefund * refundPaymentRequest.Order.CurrencyRate
                : await CurrecyExtensions.ConvertAmountToCurrencyAsync(currency, refundPaymentRequest.AmountToRefund);

            var amount = amountInDescribedCurrency;
            var shoppingCartSettings = await _settingService.LoadSettingAsync<ShoppingCartSettings>(storeId);

            if (shoppingCartSettings.RoundPricesDuringCalculation)
            {
                amount = await _priceCalculationService.RoundPriceAsync(amountInDescribedCurrency, currency);
            }

            try
            {
                // The refund targets the capture transaction, using the ID and authorization code
                // that the capture step stored on the order.
                var transaction = Transaction.FromId(order.CaptureTransactionId, order.OrderGuid.ToString(), GlobalPayments.Api.Entities.PaymentMethodType.Credit);

                transaction.AuthorizationCode = order.CaptureTransactionResult;

                var response = WithInvariantCulture(() =>
                {
                    return transaction
                    .Refund(amount)
                    .WithCurrency(currency.CurrencyCode.ToUpper())
                    .Execute(configName);
                });

                await LogResponseValuesAsync(order, response, "Refund");

                if (response.ResponseCode == "SUCCESS")
                {
                    // The status is first set from the request's partial flag.
                    if (refundPaymentRequest.IsPartialRefund)
                        result.NewPaymentStatus = PaymentStatus.PartiallyRefunded;
                    else
                        result.NewPaymentStatus = PaymentStatus.Refunded;

                    // The comparison uses amounts before conversion. With OrderTotal 100,
                    // RefundedAmount 60 and a partial refund of 40, the sum is 100, so the status
                    // becomes Refunded instead of PartiallyRefunded.
                    if (order.OrderTotal == (order.RefundedAmount + refundPaymentRequest.AmountToRefund))
                        result.NewPaymentStatus = PaymentStatus.Refunded;
                }
                else
                {
                    result.AddError(response.ResponseMessage);
                }
            }
            catch (ApiException exc)
            {
                result.AddError(exc.InnerException != null ? exc.InnerException.Message : exc.Message);
            }
            catch (Exception exc)
            {
                result.AddError(exc.InnerException != null ? exc.InnerException.Message : exc.Message);
            }

            return result;
        }

        public async Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest)
        {
            var result = new VoidPaymentResult();

            var order = voidPaymentRequest.Order;
            var storeId = order.StoreId;
            var globalPayPaymentSettings = (await _settingService.LoadSettingAsync<GlobalPayHostedCheckoutSettings>(storeId)).DecryptCredentials();
            var configName = GlobalPayHostedCheckoutHelper.CreateServicesContainer(globalPayPaymentSettings);

            try
            {
                // The void targets the authorization ID. No amount or currency is sent, so no
                // currency lookup is done.
                var void_ = Transaction.FromId(order.AuthorizationTransactionId, order.OrderGuid.ToString(), GlobalPayments.Api.Entities.PaymentMethodType.Credit);

                var response = void_
                .Void()
                .Execute(configName);

                await LogResponseValuesAsync(order, response, "Void");

                // SUCCESS marks the order Voided; any other code leaves the status unchanged and
                // returns the gateway message.
                if (response.ResponseCode == "SUCCESS")
                {
                    result.NewPaymentStatus = PaymentStatus.Voided;
                }
                else
                {
                    result.AddError(response.ResponseMessage);
                }
            }
            catch (ApiException exc)
            {
                result.AddError(exc.InnerException != null ? exc.InnerException.Message : exc.Message);
            }
            catch (Exception exc)
            {
                result.AddError(exc.InnerException != null ? exc.InnerException.Message : exc.Message);
            }

            return result;
        }

        /// <summary>
        /// Recurring payments are rejected with a fixed error, matching
        /// RecurringPaymentType.NotSupported; cancellation does the same.
        /// </summary>
        public Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest)
        {
            var result = new ProcessPaymentResult();
            result.Errors = new[] { "Recurring payment not supported" };
            return Task.FromResult(result);
        }

        public Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest)
        {
            var result = new CancelRecurringPaymentResult();
            result.Errors = new[] { "Recurring payment not supported" };
            return Task.FromResult(result);
        }

        /// <summary>
        /// Only BeforePayment orders can be sent to the payment page again, since in that mode the
        /// order exists before payment. A null order throws.
        /// </summary>
        public async Task<bool> CanRePostProcessPaymentAsync(Order order)
        {
            if (order == null)
                throw new ArgumentNullException(nameof(order));

            // Reads the order's store settings; no credentials are used here, so they are not
            // decrypted.
            var globalPayPaymentSettings = await _settingService.LoadSettingAsync<GlobalPayHostedCheckoutSettings>(order.StoreId);

            if (globalPayPaymentSettings.CreateOrderMode == CreateOrderMode.BeforePayment)
                return true;
            return false;
        }

        /// <summary>
        /// No payment form fields are collected, so validation always passes and
        /// GetPaymentInfoAsync returns an empty request.
        /// </summary>
        public Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form)
        {
            return Task.FromResult<IList<string>>(new List<string>());
        }

        public Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form)
        {
            return Task.FromResult(new ProcessPaymentRequest());
        }

        public override string GetConfigurationPageUrl()
        {
            // Joins the store location with the admin configure path.
            return _webHelper.GetStoreLocation() + "Admin/GlobalPayHostedCheckoutSettings/Configure";
        }

        public Type GetPublicViewComponent()
        {
            return typeof(GlobalPayHostedCheckoutPaymentViewComponent);
        }

        /// <summary>
        /// Capture, partial and full refund, and void are all advertised, each backed by the
        /// gateway calls above.
        /// </summary>
        public bool SupportCapture => true;

        public bool SupportPartiallyRefund => true;

        public bool SupportRefund => true;

        public bool SupportVoid => true;

        public RecurringPaymentType RecurringPaymentType => RecurringPaymentType.NotSupported;

        /// <summary>
        /// BeforePayment makes the platform treat this as a redirection method, so the redirect in
        /// PostProcessPaymentAsync runs after the order is placed. AfterPayment makes it a standard
        /// method.
        /// </summary>
        public Nop.Services.Payments.PaymentMethodType PaymentMethodType =>
            _globalPaySettings.CreateOrderMode == Domain.CreateOrderMode.BeforePayment ? Nop.Services.Payments.PaymentMethodType.Redirection : Nop.Services.Payments.PaymentMethodType.Standard;

        /// <summary>
        /// The payment info step is skipped only in BeforePayment mode, and only when
        /// SkipPaymentInfo is also set.
        /// </summary>
        public bool SkipPaymentInfo => _globalPaySettings.CreateOrderMode == Domain.CreateOrderMode.BeforePayment && _globalPaySettings.SkipPaymentInfo;

        public async Task<string> GetPaymentMethodDescriptionAsync()
        {
            return await _localizationService.GetResourceAsync("FNS.Plugin.HostedCheckout.PaymentMethodDescription");
        }

        public Task<IList<string>> GetWidgetZonesAsync()
        {
            // The widget renders in one zone only, just before the closing body tag.
            return Task.FromResult<IList<string>>(new List<string> { PublicWidgetZones.BodyEndHtmlTagBefore });
        }

        public Type GetWidgetViewComponent(string widgetZone)
        {
            // The same component is returned for any zone name.
            return typeof(GlobalPayHostedCheckoutLibraryViewComponent);
        }

        /// <summary>
        /// Kept out of the admin widget list; InstallAsync activates it instead.
        /// </summary>
        public bool HideInWidgetList => true;

        /// <summary>
        /// Installs localized resources and default settings, then adds the plugin to the active
        /// payment and widget lists.
        /// </summary>
        public override async Task InstallAsync()
        {
            //locales
            await InstallLocaleResources.InstallAsync();

            //settings
            var settings = new GlobalPayHostedCheckoutSettings()
            {
                PaymentMode = PaymentMode.Redirect,
                EmbeddedIframeHeight = GlobalPayHostedCheckoutDefaults.DefaultEmbeddedIframeHeight,
                TransactMode = TransactMode.Authorize,
                CreateOrderMode = CreateOrderMode.AfterPayment,
                SerialNumber = "",
                AdditionalFee = decimal.Zero,
                showDebugInfo = false,
                SkipPaymentInfo = false,
                EncryptCredentials = false
            };
            // Defaults are redirect payment mode, authorize-only transactions, order creation
            // after payment, no fee, no debug info and unencrypted credentials.
            await _settingService.SaveSettingAsync(settings);


            // Регистрация платежного метода в настройках страницы «Оплата»,
            // чтобы он появился в списке «Доступные методы оплаты» в конфигурации

            var paymentSettings = EngineContext.Current.Resolve<PaymentSettings>();
            // The name is added only when absent, so a reinstall does not create a duplicate
            // entry, and the settings are saved only when something changed.
            if (!paymentSettings.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
            {
                paymentSettings.ActivePaymentMethodSystemNames.Add(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(paymentSettings);
            }


            // Регистрация виджета
            var widgetSettings = EngineContext.Current.Resolve<WidgetSettings>();
            // The same presence check guards the active widget list.
            if (!widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
            {
                widgetSettings.ActiveWidgetSystemNames.Add(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(widgetSettings);
            }


            // The base install runs last, after settings and lists are in place.
            await base.InstallAsync();
        }

        /// <summary>
        /// Removes resources under the FNS.Plugin.HostedCheckout prefix and deletes the settings.
        /// It then takes the plugin out of both active lists, saving each list only when the name
        /// was present.
        /// </summary>
        public override async Task UninstallAsync()
        {
            //locales
            await InstallLocaleResources.UnInstallAsync("FNS.Plugin.HostedCheckout");

            //settings
            await _settingService.DeleteSettingAsync<GlobalPayHostedCheckoutSettings>();

            // Удаление вызова метода оплаты из списка активных платежных плагинов
            var paymentSettings = EngineContext.Current.Resolve<PaymentSettings>();
            if (paymentSettings.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
            {
                paymentSettings.ActivePaymentMethodSystemNames.Remove(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(paymentSettings);
            }


            // Удаление виджета из списка активных виджетов
            var widgetSettings = EngineContext.Current.Resolve<WidgetSettings>();
            if (widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
            {
                widgetSettings.ActiveWidgetSystemNames.Remove(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(widgetSettings);
            }

            await base.UninstallAsync();
        }

        public override async Task UpdateAsync(string currentVersion, string targetVersion)
        {
            // An update only refreshes the localized resources; settings are left as they are.
            await InstallLocaleResources.UpdateAsync();
        }
        #endregion
    }
}
