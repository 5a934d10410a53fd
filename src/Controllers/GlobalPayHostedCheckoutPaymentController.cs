/*
 * Runs the hosted-checkout round trip for an order. RedirectHandler turns a pending order into HPP
 * JSON and a callback URL, then renders the payment page. The gateway answers either as a form
 * post to CallbackHandlerRedirect, checked against a SHA-256 hash, or as a JSON post to
 * CallbackHandlerLightbox, parsed by the hosted service. Both callbacks pass the parsed
 * Transaction to ProcessCallbackTransactionAsync. That method runs under a static semaphore, finds
 * or places the order according to CreateOrderMode, checks the amount, stores transaction ids and
 * notes, and marks the order authorized or paid. Failures go to DeclineHandler or to an error
 * view.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Domain;
using MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Extentions;
using MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Helpers;
using MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Models;
using GlobalPayments.Api;
using GlobalPayments.Api.Entities;
using GlobalPayments.Api.Services;
using GlobalPayments.Api.Utils;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Controllers
{
    /// <summary>
    /// Each instance decrypts the plugin settings once in its constructor. The debug flag it reads
    /// there controls every DebugLogAsync call and every showDebugInfo guard for the rest of that
    /// instance's life.
    /// </summary>
    public class GlobalPayHostedCheckoutPaymentController : BasePaymentController
    {
        #region Fields

        private readonly ILocalizationService _localizationService;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IStoreContext _storeContext;
        private readonly IPaymentPluginManager _paymentPluginManager;
        private readonly IOrderService _orderService;
        private readonly IPriceCalculationService _priceCalculationService;
        private readonly IProductService _productService;
        private readonly IOrderProcessingService _orderProcessingService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly ICurrencyService _currencyService;
        private readonly ICustomerService _customerService;
        private readonly IAddressService _addressService;
        private readonly IWorkContext _workContext;
        private readonly IWebHelper _webHelper;
        private readonly ILogger _logger;
        private readonly CurrencySettings _currencySettings;
        private readonly ShoppingCartSettings _shoppingCartSettings;
        private readonly GlobalPayHostedCheckoutSettings _globalPayPaymentSettings;
        /// <summary>
        /// A static semaphore with a count of one, shared by every controller instance in the
        /// process, so callback transactions run one at a time. A second callback for the same guid
        /// therefore sees the order and transaction ids already stored by the first one. It does
        /// not place or pay the order again.
        /// </summary>
        private static readonly SemaphoreSlim _callbackLock = new(1, 1);
        private bool showDebugInfo;
        private readonly ZENDATRALogger _zendatraLogger;
        #endregion

        #region Ctor

        public GlobalPayHostedCheckoutPaymentController(ILocalizationService localizationService,
        IGenericAttributeService genericAttributeService,
        IShoppingCartService shoppingCartService,
        IStoreContext storeContext,
        IPaymentPluginManager paymentPluginManager,
        IOrderService orderService,
        IPriceCalculationService priceCalculationService,
        IProductService productService,
        IOrderProcessingService orderProcessingService,
        IOrderTotalCalculationService orderTotalCalculationService,
        ICurrencyService currencyService,
        ICustomerService customerService,
        IAddressService addressService,
        IWorkContext workContext,
        IWebHelper webHelper,
        ILogger logger,
        CurrencySettings currencySettings,
        ShoppingCartSettings shoppingCartSettings,
        GlobalPayHostedCheckoutSettings globalPayPaymentSettings)
        {
            _localizationService = localizationService;
            _genericAttributeService = genericAttributeService;
            _shoppingCartService = shoppingCartService;
            _storeContext = storeContext;
            _paymentPluginManager = paymentPluginManager;
            _orderService = orderService;
            _priceCalculationService = priceCalculationService;
            _productService = productService;
            _orderProcessingService = orderProcessingService;
            _orderTotalCalculationService = orderTotalCalculationService;
            _currencyService = currencyService;
            _customerService = customerService;
            _addressService = addressService;
            _workContext = workContext;
            _webHelper = webHelper;
            _logger = logger;
            _currencySettings = currencySettings;
            _shoppingCartSettings = shoppingCartSettings;
            // Credentials are decrypted here, before any other use. The shared secret used for the
            // callback hash, the merchant id written into notes, and the settings passed to the
            // HPP helpers all come from this decrypted object.
            _globalPayPaymentSettings = globalPayPaymentSettings.DecryptCredentials();
            showDebugInfo = _globalPayPaymentSettings.showDebugInfo;
            // The debug logger gets the same flag, so debug output can only appear when the
            // settings enable it.
            _zendatraLogger = new ZENDATRALogger(showDebugInfo);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns without writing when debug is off. Many callers also test showDebugInfo
        /// themselves, so the log text is not built when it would be thrown away.
        /// </summary>
        private async Task DebugLogAsync(string message)
        {
            if (!showDebugInfo) return;
            if (_zendatraLogger != null)
                await _zendatraLogger.LogMessageAsync(message);
        }

        /// <summary>
        /// Appends the template to the plugin location. For example, "/Views/Error.cshtml" becomes
        /// the plugin folder followed by that relative path.
        /// </summary>
        private string GetViewPath(string template)
        {
            return $"{Global.PluginLocation}{template}";
        }

        /// <summary>
        /// Builds an absolute URL to the decline route with the message in the error query value.
        /// The scheme follows the current request, so a callback that arrives over HTTPS produces
        /// an HTTPS decline link.
        /// </summary>
        private string GetDeclineUrl(string error)
        {
            return Url.RouteUrl(GlobalPayHostedCheckoutDefaults.DeclineHandlerRoute, new { error = error }, _webHelper.IsCurrentConnectionSecured() ? Uri.UriSchemeHttps : Uri.UriSchemeHttp);
        }

        private string FormValue(string key) => Request.Form[key].ToString();

        /// <summary>
        /// Copies the client payment details into the order's custom values XML. It changes the
        /// order object only in memory, and the caller saves it later with UpdateOrderAsync. Any
        /// exception is logged and swallowed, so a failure here never stops the order from being
        /// marked authorized or paid.
        /// </summary>
        private async Task ProcessPaymentDetailsAsync(Order order, PaymentDetailsHelper.PaymentData paymentData)
        {
            if (order == null || paymentData == null)
                return;

            try
            {
                if (showDebugInfo)
                    await DebugLogAsync($"Client details for order {order.Id}:\r\n{PaymentDetailsHelper.FormatLogDetails(paymentData)}");

                // No detail values means nothing to store, and the existing XML is left untouched.
                var paymentDetails = PaymentDetailsHelper.GetValues(paymentData);
                if (!paymentDetails.Any())
                    return;

                var customValues = new CustomValues();
                customValues.FillByXml(order.CustomValuesXml, false);

                // If the stored XML is not blank but yields no values, the method stops. Otherwise
                // it would replace content it could not read with the payment details alone.
                if (!string.IsNullOrWhiteSpace(order.CustomValuesXml) && !customValues.Any())
                    return;

                // If any known detail name is already present, the whole write is skipped. A
                // repeated callback then leaves the details from the first one in place.
                if (PaymentDetailsHelper.AllNames.Any(name => customValues.TryGetValue(name, out _)))
                    return;

                foreach (var item in paymentDetails)
                {
                    // The key is removed before it is added, so each detail name appears only once
                    // in the collection.
                    customValues.Remove(item.Key);
                    customValues.Add(new CustomValue(item.Key, item.Value, (CustomValueDisplayLocation)2, false));
                }

                order.CustomValuesXml = customValues.SerializeToXml();
            }
            catch (Exception ex)
            {
                // This inner try keeps a logging failure from escaping the catch block and
                // breaking the payment flow.
                try
                {
                    if (showDebugInfo)
                        await DebugLogAsync($"Failed to process client payment details for order {order.Id}: {ex.Message}");
                    await _logger.WarningAsync($"Failed to process client payment details for order {order.Id}: {ex.Message}", ex);
                }
                catch
                {
                    // Logging is best-effort.
                }
            }
        }

        /// <summary>
        /// Gathers the capture, authorization and subscription ids that are not blank. An empty
        /// list means this order has no gateway transaction recorded yet.
        /// </summary>
        private static IList<string> GetOrderTransactionIds(Order order)
        {
            return new[] { order.CaptureTransactionId, order.AuthorizationTransactionId, order.SubscriptionTransactionId }
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .ToList();
        }

        /// <summary>
        /// Only records a mismatch; it never rejects the callback. It does nothing when the
        /// callback has no transaction id, when the order has no ids yet, or when the id matches
        /// one of them. For example, if the order holds capture id "A" and the callback brings "B",
        /// a private note is added and an error is logged.
        /// </summary>
        private async Task CheckTransactionIdAsync(Order order, Transaction transaction)
        {
            var transactionId = transaction.TransactionId;
            if (string.IsNullOrWhiteSpace(transactionId))
                return;

            var orderTransactionIds = GetOrderTransactionIds(order);
            if (!orderTransactionIds.Any() || orderTransactionIds.Contains(transactionId))
                return;

            var note = "Payment reference does not match the order. " +
                $"TransactionId: {transactionId}, OrderReference: {transaction.OrderId}, AuthorizedAmount: {transaction.AuthorizedAmount}, Order transaction ids: {string.Join(", ", orderTransactionIds)}";

            await _orderService.InsertOrderNoteAsync(new OrderNote
            {
                OrderId = order.Id,
                Note = note,
                DisplayToCustomer = false,
                CreatedOnUtc = DateTime.UtcNow
            });

            await _logger.ErrorAsync($"{note}, Order: {order.Id}");
        }

        /// <summary>
        /// Adds a private note that pairs a failure reason with the gateway references. The lines
        /// are separated by carriage returns.
        /// </summary>
        private async Task AddOrderTransactionNoteAsync(Order order, string reason, Transaction transaction)
        {
            await _orderService.InsertOrderNoteAsync(new OrderNote
            {
                OrderId = order.Id,
                Note = $"Reason: {reason}\rTransactionId: {transaction.TransactionId}\rOrderReference: {transaction.OrderId}",
                DisplayToCustomer = false,
                CreatedOnUtc = DateTime.UtcNow
            });
        }

        /// <summary>
        /// The finally block releases the semaphore even when processing throws. Without it, one
        /// failed callback would block every later callback in the process.
        /// </summary>
        private async Task<(IList<string> Warnings, int OrderId)> ProcessCallbackTransactionAsync(Transaction transaction, Guid guid, PaymentDetailsHelper.PaymentData paymentData)
        {
            await _callbackLock.WaitAsync();
            try
            {
                return await TryProcessCallbackTransactionAsync(transaction, guid, paymentData);
            }
            finally
            {
                _callbackLock.Release();
            }
        }

        /// <summary>
        /// Returns the warnings together with an order id. A non-zero id means the callers send the
        /// customer to order details: the order was just paid, or it was already paid or
        /// authorized. An id of zero comes with warnings that explain why processing stopped.
        /// </summary>
        private async Task<(IList<string> Warnings, int OrderId)> TryProcessCallbackTransactionAsync(Transaction transaction, Guid guid, PaymentDetailsHelper.PaymentData paymentData)
        {
            var warnings = new List<string>();
            var orderId = 0;

            // ORDER_ID must parse as a Guid, because it is used as the order guid. RedirectHandler
            // sends order.OrderGuid to the gateway, and PlaceOrderAsync uses the same guid for new
            // orders.
            if (!Guid.TryParse(transaction.OrderId, out var transactionId))
            {
                warnings.Add(string.Format(
                    await _localizationService.GetResourceAsync("MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Controllers.OrderReferenceNotFound"),
                    transaction.OrderId));
                return (warnings, orderId);
            }

            Order order = null;
            // In BeforePayment mode the order already exists, so a lookup by guid is all that is
            // needed.
            if (_globalPayPaymentSettings.CreateOrderMode == CreateOrderMode.BeforePayment)
            {
                order = await _orderService.GetOrderByGuidAsync(transactionId);
            }
            else
            {
                // In the other mode, an order that already exists was placed by an earlier
                // callback. Its references are checked and success is reported without any further
                // payment step.
                order = await _orderService.GetOrderByGuidAsync(transactionId);
                if (order != null)
                {
                    await CheckTransactionIdAsync(order, transaction);
                    orderId = order.Id;
                    return (warnings, orderId);
                }

                // The customer guid comes from the callback route or the current session. It picks
                // whose cart becomes the order.
                var customer = await _customerService.GetCustomerByGuidAsync(guid);
                if (customer == null)
                {
                    warnings.Add(string.Format(
                        await _localizationService.GetResourceAsync("MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Plugin.CustomerNotFound"),
                        guid));
                    return (warnings, orderId);
                }

                // The order is built from that customer's cart and given the gateway guid as its
                // order guid, so later callbacks with the same reference find it in the lookup
                // above.
                var (placedOrder, placeWarnings) = await PlaceOrderAsync(customer, transactionId);
                if (placeWarnings.Any())
                {
                    await _logger.ErrorAsync("GlobalPayHostedCheckoutController.TryProcessCallbackTransactionAsync: " +
                        $"transaction.OrderId: {transaction.OrderId}, transactionId: {transaction.TransactionId}, transaction.AuthorizedAmount: {transaction.AuthorizedAmount} , guid: {guid}, warnings: " +
                        string.Join(" , ", placeWarnings));
                    // Placement warnings are returned with order id zero, and no order is marked
                    // paid.
                    return (placeWarnings, orderId);
                }

                order = placedOrder;
            }

            // In BeforePayment mode this means no order carries the posted guid.
            if (order is null)
            {
                warnings.Add(string.Format(
                    await _localizationService.GetResourceAsync("MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Controllers.OrderReferenceNotFound"),
                    transaction.OrderId));
                return (warnings, orderId);
            }

            // An order that already has a transaction id, or that cannot be marked paid, counts as
            // handled. A Paid or Authorized order returns its id, and the customer still reaches
            // order details. Any other status returns a warning with id zero and adds a note.
            if (GetOrderTransactionIds(order).Any() || !_orderProcessingService.CanMarkOrderAsPaid(order))
            {
                await CheckTransactionIdAsync(order, transaction);

                if (order.PaymentStatus is PaymentStatus.Paid or PaymentStatus.Authorized)
                    return (warnings, order.Id);

                var noTransactionMessage = string.Format(
                    await _localizationService.GetResourceAsync("MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Controllers.OrderPlacedButCannotBePaid"),
                    order.Id,
                    order.PaymentStatus);
                warnings.Add(noTransactionMessage);
                await AddOrderTransactionNoteAsync(order, noTransactionMessage, transaction);

                return (warnings, orderId);
            }

            // The primary store currency is used unless multi-currency is enabled and the order's
            // customer currency code resolves to a currency.
            var primaryStoreCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
            var currency = primaryStoreCurrency;
            if (_globalPayPaymentSettings.SupportMultiCurrency)
            {
                var customerCurrency = await _currencyService.GetCurrencyByCodeAsync(order.CustomerCurrencyCode);
                if (customerCurrency != null)
                    currency = customerCurrency;
            }

            // The helper converts the order total into the gateway amount in that currency. The
            // callers have already divided the callback amount by 100, so both sides are in major
            // units.
            var orderTotal = await GlobalPayHostedCheckoutHelper.GetHppAmountAsync(order.OrderTotal, currency);

            string error = null;
            // A missing amount counts as a mismatch. Decimal equality ignores scale, so 19.99
            // equals 19.990, but 19.99 and 20.00 produce the different-amount error.
            if (!transaction.AuthorizedAmount.HasValue || orderTotal != transaction.AuthorizedAmount.Value)
            {
                error = string.Format(
                    await _localizationService.GetResourceAsync("MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Controllers.FoundDifferentOrderAmount"),
                    orderTotal,
                    transaction.AuthorizedAmount);
            }
            else if (_globalPayPaymentSettings.CreateOrderMode == CreateOrderMode.AfterPayment
                && !GlobalPayHostedCheckoutHelper.IsSignedOrderGuid(_globalPayPaymentSettings, transactionId, orderTotal, currency.CurrencyCode, guid))
            {
                error = string.Format(
                    await _localizationService.GetResourceAsync("MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Controllers.OrderGuidNotFound"),
                    transaction.OrderId);
            }

            // On any error the order stays as it is, apart from a note. Id zero makes the caller
            // show a decline or error page.
            if (error != null)
            {
                warnings.Add(error);
                await AddOrderTransactionNoteAsync(order, error, transaction);

                return (warnings, orderId);
            }

            // This private note records the gateway references for the successful payment before
            // the order's status changes.
            var note = new StringBuilder();
            note.AppendLine("Transaction details:");
            note.AppendLine(string.Format("Merchant ID : {0}", _globalPayPaymentSettings.MerchantId));
            note.AppendLine(string.Format("Response code : {0}", transaction.ResponseCode));
            note.AppendLine(string.Format("Order reference : {0}", transaction.OrderId));
            note.AppendLine(string.Format("Payments reference : {0}", transaction.TransactionId));
            note.AppendLine(string.Format("Authorization code : {0}", transaction.AuthorizationCode));
            note.AppendLine(string.Format("Authorization amount : {0}", transaction.AuthorizedAmount));

            await _orderService.InsertOrderNoteAsync(new OrderNote
            {
                OrderId = order.Id,
                Note = note.ToString(),
                DisplayToCustomer = false,
                CreatedOnUtc = DateTime.UtcNow
            });

            // If any product is recurring, the id is stored as the subscription id whatever
            // TransactMode is set. Otherwise Authorize mode fills the authorization fields, and
            // any other mode fills the capture fields.
            var lineItems = (await _orderService.GetOrderItemsAsync(order.Id)).Select(o => o.ProductId).ToArray();
            var productList = await _productService.GetProductsByIdsAsync(lineItems);
            if (productList.Any(p => p.IsRecurring))
                order.SubscriptionTransactionId = transaction.TransactionId;
            else if (_globalPayPaymentSettings.TransactMode == TransactMode.Authorize)
            {
                order.AuthorizationTransactionId = transaction.TransactionId;
                order.AuthorizationTransactionCode = transaction.AuthorizationCode;
            }
            else
            {
                order.CaptureTransactionId = transaction.TransactionId;
                order.CaptureTransactionResult = transaction.AuthorizationCode;
            }

            // The payment details are merged into the order before UpdateOrderAsync, so they are
            // saved in the same update as the transaction ids.
            await ProcessPaymentDetailsAsync(order, paymentData);
            await _orderService.UpdateOrderAsync(order);

            // The payment status change depends only on TransactMode. A recurring order in
            // Authorize mode is still marked authorized.
            if (_globalPayPaymentSettings.TransactMode == TransactMode.Authorize)
                await _orderProcessingService.MarkAsAuthorizedAsync(order);
            else
                await _orderProcessingService.MarkOrderAsPaidAsync(order);

            // Re-evaluates the order status after its payment status has changed.
            await _orderProcessingService.CheckOrderStatusAsync(order);

            return (warnings, order.Id);
        }

        /// <summary>
        /// Handles the gateway's form post in redirect mode, with the customer guid taken from the
        /// route. Every outcome renders the Callback view with a RedirectUrl rather than sending an
        /// HTTP redirect.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> CallbackHandlerRedirect(Guid customerguid)
        {
            // The plugin must be loadable and active; otherwise an exception is thrown before any
            // payment data is read.
            var processor = await _paymentPluginManager.LoadPluginBySystemNameAsync(PluginLog.SystemName) as GlobalPayHostedCheckoutProcessor;
            if (processor == null || !_paymentPluginManager.IsPluginActive(processor))
                throw new NopException("GlobalPayHostedCheckout module cannot be loaded");

            // When debug is on, every query and form value is logged before any validation.
            if (showDebugInfo)
            {
                var callProperties = new StringBuilder();
                callProperties.AppendLine($"From Callback: Customer: {customerguid}");
                foreach (var item in Request.Query)
                {
                    callProperties.AppendLine($"Query-Param: {item.Key} : {item.Value}");
                }
                foreach (var item in Request.Form)
                {
                    callProperties.AppendLine($"Form-Value: {item.Key} : {item.Value}");
                }
                await DebugLogAsync(callProperties.ToString());
            }

            var model = new CallbackMessageModel();
            var transaction = new Transaction();
            var sHashValues = "";

            try
            {
                // All fields are read inside the try block. AMOUNT is parsed with the en-GB
                // culture and divided by 100, so "1999" becomes 19.99. A missing or non-numeric
                // AMOUNT throws, and the exception message is passed on through the decline URL.
                transaction.Timestamp = Request.Form["TIMESTAMP"];
                transaction.OrderId = Request.Form["ORDER_ID"];
                transaction.ResponseCode = Request.Form["RESULT"];
                transaction.ResponseMessage = Request.Form["MESSAGE"];
                transaction.TransactionId = Request.Form["PASREF"];
                transaction.AuthorizationCode = Request.Form["AUTHCODE"];
                transaction.AuthorizedAmount = decimal.Parse(Request.Form["AMOUNT"], new CultureInfo("en-GB")) / 100;
                sHashValues = Request.Form["SHA256HASH"];
            }
            catch (Exception exc)
            {
                model.RedirectUrl = GetDeclineUrl(exc.Message);
                return View(GetViewPath("/Views/Callback.cshtml"), model);
            }

            // The hash, result, order reference and timestamp must all be present before any
            // result or hash check is made.
            if (string.IsNullOrWhiteSpace(sHashValues) || string.IsNullOrWhiteSpace(transaction.ResponseCode) || string.IsNullOrWhiteSpace(transaction.OrderId) || string.IsNullOrWhiteSpace(transaction.Timestamp))
            {
                model.RedirectUrl = GetDeclineUrl(await _localizationService.GetResourceAsync("MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Controllers.OrderReferenceNotFound"));
                return View(GetViewPath("/Views/Callback.cshtml"), model);
            }

            // The configured decline code gets its own message. Any other code except "00" is
            // reported below as not successful, with the code included.
            if (transaction.ResponseCode == GlobalPayHostedCheckoutDefaults.DeclineReasonCode)
            {
                model.RedirectUrl = GetDeclineUrl(await _localizationService.GetResourceAsync("MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Controllers.TransactionDeclined"));
                return View(GetViewPath("/Views/Callback.cshtml"), model);
            }

            if (transaction.ResponseCode != "00")
            {
                model.RedirectUrl = GetDeclineUrl(string.Format(
                    await _localizationService.GetResourceAsync("MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Controllers.TransactionNotSuccessful"),
                    transaction.ResponseCode));
                return View(GetViewPath("/Views/Callback.cshtml"), model);
            }

            // Recomputes the hash from the shared secret, timestamp, posted MERCHANT_ID, order
            // reference, result, message, PASREF and AUTHCODE, in that order.
            var tempHash = GenerationUtils.GenerateHash(
                _globalPayPaymentSettings.SharedSecret,
                transaction.Timestamp,
                Request.Form["MERCHANT_ID"].ToString(),
                transaction.OrderId,
                transaction.ResponseCode,
                transaction.ResponseMessage,
                transaction.TransactionId,
                transaction.AuthorizationCode
            );

            if (showDebugInfo)
            {
                var callProperties = new StringBuilder();
                callProperties.AppendLine("Callback: ");
                callProperties.AppendLine($"sHashValues : {sHashValues}");
                callProperties.AppendLine($"ResponseCode : {transaction.ResponseCode}");
                callProperties.AppendLine($"OrderId : {transaction.OrderId}");
                callProperties.AppendLine($"TransactionId : {transaction.TransactionId}");
                callProperties.AppendLine($"Timestamp : {transaction.Timestamp}");
                if (transaction.AuthorizedAmount != null)
                {
                    callProperties.AppendLine($"AuthorizedAmount : {transaction.AuthorizedAmount}");
                }
                callProperties.AppendLine($"AuthorizationCode : {transaction.AuthorizationCode}");
                callProperties.AppendLine($"tempHash : {tempHash}");
                await DebugLogAsync(callProperties.ToString());
            }

            // The comparison is an ordinal, case-sensitive string match. On a mismatch the
            // customer sees the same not-successful message as for a failed response code.
            if (!sHashValues.Equals(tempHash))
            {
                model.RedirectUrl = GetDeclineUrl(string.Format(
                    await _localizationService.GetResourceAsync("MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Controllers.TransactionNotSuccessful"),
                    transaction.ResponseCode));
                return View(GetViewPath("/Views/Callback.cshtml"), model);
            }

            // Payment details are read from the posted form fields by key.
            var paymentData = PaymentDetailsHelper.GetData(key => Request.Form[key].ToString());
            // Runs under the shared semaphore. A non-zero order id sends the customer to order
            // details.
            var (warnings, orderId) = await ProcessCallbackTransactionAsync(transaction, customerguid, paymentData);
            if (orderId != 0)
            {
                model.RedirectUrl = Url.RouteUrl("OrderDetails", new { orderId = orderId }, _webHelper.IsCurrentConnectionSecured() ? Uri.UriSchemeHttps : Uri.UriSchemeHttp);
                if (showDebugInfo)
                    await DebugLogAsync($"model.RedirectUrl: {model.RedirectUrl}");
                return View(GetViewPath("/Views/Callback.cshtml"), model);
            }

            // Makes sure the decline page always has a message, even when processing returned id
            // zero without warnings.
            if (!warnings.Any())
                warnings.Add("Order could not be loaded");

            await _logger.ErrorAsync($"GlobalPayHostedCheckoutController.Callback: Order processing error {string.Join("; ", warnings)}");

            if (showDebugInfo)
            {
                var sb = new StringBuilder();
                sb.AppendLine("GlobalPayHostedCheckoutController.Callback: Order processing errors: ");
                foreach (var warning in warnings)
                {
                    sb.AppendLine(string.Format("Warning {0}", warning));
                }
                await DebugLogAsync(sb.ToString());
            }

            // Only the first warning reaches the decline page; the full list was logged above.
            model.RedirectUrl = GetDeclineUrl(warnings.FirstOrDefault());
            return View(GetViewPath("/Views/Callback.cshtml"), model);
        }

        /// <summary>
        /// Returns the top-level property names of a JSON object, each cut to 60 characters; a
        /// 75-character name keeps only its first 60. Blank input, non-object JSON and unparsable
        /// text all give an empty list. Callers use it to check for keys and to log keys without
        /// logging values.
        /// </summary>
        private static IList<string> SafeListKeys(string json)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(json) && JsonConvert.DeserializeObject(json) is JObject obj)
                    return obj.Properties().Select(p => p.Name.Length > 60 ? p.Name[..60] : p.Name).ToList();
            }
            catch (Exception) { }

            return new List<string>();
        }

        /// <summary>
        /// Handles the JSON post from Lightbox or EmbeddedIframe mode. The customer is the current
        /// session customer, not a route value.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> CallbackHandlerLightbox()
        {
            var processor = await _paymentPluginManager.LoadPluginBySystemNameAsync(PluginLog.SystemName) as GlobalPayHostedCheckoutProcessor;
            if (processor == null || !_paymentPluginManager.IsPluginActive(processor))
                throw new NopException("GlobalPayHostedCheckout module cannot be loaded");

            string message = Request.Form["GP-Json"];
            if (showDebugInfo)
                await DebugLogAsync($"From Callback processing: {message}");

            var keys = SafeListKeys(message);
            // The key check is exact and case-sensitive. A payload without ORDER_ID is logged by
            // length and key names only, and is answered with 204 No Content without being
            // processed.
            if (!keys.Contains("ORDER_ID"))
            {
                await _logger.WarningAsync("GlobalPayHostedCheckoutController.CallbackHandlerLightbox: unexpected payload. " +
                    $"Length: {message?.Length ?? 0}, keys: {string.Join("; ", keys.Take(20))}");
                return NoContent();
            }

            var hostedService = GlobalPayHostedCheckoutHelper.CreateHostedService(_globalPayPaymentSettings);
            var responseModel = new ErrorMessageModel();
            Transaction transaction = null;
            try
            {
                // Parse failures are caught below and turned into a warning, so the error view is
                // shown instead of an unhandled exception.
                transaction = hostedService.ParseResponse(message, true);
                if (showDebugInfo)
                {
                    var logSb = new StringBuilder();
                    logSb.AppendLine("Got the following data from the gateway:");
                    logSb.AppendLine($"Transaction id: {transaction.TransactionId}");
                    logSb.AppendLine($"Response code: {transaction.ResponseCode}");
                    logSb.AppendLine($"Response message: {transaction.ResponseMessage}");
                    logSb.AppendLine($"Authorization code: {transaction.AuthorizationCode}");
                    logSb.AppendLine($"Full gateway response: {JsonConvert.SerializeObject(transaction)}");
                    await DebugLogAsync(logSb.ToString());
                }

                // The amount is divided by 100, as in the redirect path, so
                // ProcessCallbackTransactionAsync gets major units from both callbacks.
                if (transaction.AuthorizedAmount != null)
                {
                    transaction.AuthorizedAmount = transaction.AuthorizedAmount / 100;
                }

                // A response code other than "00" adds the gateway's own message, or a localized
                // message with the code when the gateway sent none.
                if (transaction.ResponseCode != "00")
                {
                    var responseMessage = transaction.ResponseMessage;
                    if (!string.IsNullOrWhiteSpace(responseMessage))
                    {
                        responseModel.Warnings.Add(responseMessage);
                    }
                    else
                    {
                        responseModel.Warnings.Add(string.Format(
                            await _localizationService.GetResourceAsync("MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Controllers.ErrorResponse"),
                            transaction.ResponseCode));
                    }
                }
            }
            catch (Exception ex)
            {
                // The inner exception's message is preferred, because it usually describes the
                // parse failure more closely than the wrapper.
                var tempMessage = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                responseModel.Warnings.Add("Failed to unpack hosted response: " + tempMessage);
                await _logger.ErrorAsync(
                    "MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Controllers.ErrorProcessingTransaction" +
                    tempMessage + ": from rawRequest " + string.Join("; ", keys.Take(40)));

                if (showDebugInfo)
                    await DebugLogAsync("Failed to unpack hosted response: " + tempMessage);
            }

            // The transaction is still null only when ParseResponse threw, which adds a second,
            // generic warning.
            if (transaction == null)
            {
                responseModel.Warnings.Add(await _localizationService.GetResourceAsync("MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Controllers.ErrorGettingTransaction"));
            }

            // Any warning at this point stops processing, so the order is never touched for a
            // failed or unreadable response.
            if (responseModel.Warnings.Any())
            {
                return View(GetViewPath("/Views/Error.cshtml"), responseModel);
            }

            var paymentData = PaymentDetailsHelper.GetData(transaction.ResponseValues);
            var customer = await _workContext.GetCurrentCustomerAsync();
            var transactionResult = await ProcessCallbackTransactionAsync(transaction, customer.CustomerGuid, paymentData);
            var warnings = transactionResult.Warnings;
            var orderId = transactionResult.OrderId;

            // A non-zero id leads to order details. No id and no warnings sends the customer to
            // the home page.
            if (orderId != 0)
            {
                return RedirectToRoute("OrderDetails", new { orderId = orderId });
            }
            if (!warnings.Any())
            {
                return RedirectToAction("Index", "Home", new { area = "" });
            }

            var sb = new StringBuilder();
            foreach (var warning in warnings)
            {
                sb.AppendLine(string.Format("Warning {0}", warning));
            }

            await _logger.ErrorAsync(sb.ToString());
            if (showDebugInfo)
            {
                sb = new StringBuilder();
                sb.AppendLine("GlobalPayHostedCheckoutController callback: Order processing errors: ");
                foreach (var warning in warnings)
                {
                    sb.AppendLine(string.Format("Warning {0}", warning));
                }
                await DebugLogAsync(sb.ToString());
            }
            // The view shows the processing warnings in place of the earlier list, which is empty
            // at this point.
            responseModel.Warnings = warnings;
            return View(GetViewPath("/Views/Error.cshtml"), responseModel);
        }

        /// <summary>
        /// Places an order from the customer's current cart in the current store, using the given
        /// guid as its order guid. On success the warnings list is empty. On failure the order is
        /// null and the warnings say why.
        /// </summary>
        private async Task<(Order Order, IList<string> Warnings)> PlaceOrderAsync(Customer customer, Guid orderGuid)
        {
            var warnings = new List<string>();

            if (showDebugInfo)
                await DebugLogAsync("GlobalPayHostedCheckoutController.PlaceOrderAsync");

            var store = await _storeContext.GetCurrentStoreAsync();
            var shoppingCarts = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);
            if (!shoppingCarts.Any())
            {
                warnings.Add(
                    await _localizationService.GetResourceAsync("MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Controllers.NoShoppingCart"));
                return (null, warnings);
            }

            // The cart total includes the payment method's additional fee. A null total means the
            // cart cannot be totalled, so no order is attempted.
            var (orderTotal, _, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(shoppingCarts, usePaymentMethodAdditionalFee: true);
            if (orderTotal == null)
            {
                warnings.Add(
                    await _localizationService.GetResourceAsync("MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Controllers.ShoppingCarFoundToBeIncomplete"));
                return (null, warnings);
            }

            try
            {
                // This plugin is saved as the customer's selected payment method for the store
                // before placement, so order processing records it as the payment method.
                await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, PluginLog.SystemName, store.Id);

                var processPaymentRequest = new ProcessPaymentRequest
                {
                    StoreId = store.Id,
                    CustomerId = customer.Id,
                    PaymentMethodSystemName = PluginLog.SystemName,
                    OrderGuid = orderGuid
                };

                // The guid is stored in the request's items under the verified-payment key before
                // placement. Code that runs inside PlaceOrderAsync during this request can read it
                // there.
                HttpContext.Items[GlobalPayHostedCheckoutDefaults.VerifiedPaymentToken] = orderGuid;
                var placeOrderResult = await _orderProcessingService.PlaceOrderAsync(processPaymentRequest);

                if (placeOrderResult.Success)
                {
                    // The stored payment request is cleared only after a successful placement.
                    await _orderProcessingService.SetProcessPaymentRequestAsync(null);
                    return (placeOrderResult.PlacedOrder, warnings);
                }

                // Each placement error is prefixed with "Error " and returned with a null order.
                foreach (var error in placeOrderResult.Errors)
                    warnings.Add("Error " + error);
            }
            catch (Exception exc)
            {
                // An exception during placement becomes a localized warning, using the inner
                // exception's message when there is one.
                warnings.Add(string.Format(
                    await _localizationService.GetResourceAsync("MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Controllers.PlaceOrderError"),
                    exc.InnerException != null ? exc.InnerException.Message : exc.Message));
            }

            return (null, warnings);
        }

        /// <summary>
        /// Shows the error from the query string, or a default cancellation text when it is blank.
        /// </summary>
        public async Task<IActionResult> DeclineHandler(string error)
        {
            if (showDebugInfo)
            {
                await DebugLogAsync("DeclineHandler:" + error);
            }

            var model = new ErrorMessageModel();
            model.Warnings.Add(!string.IsNullOrWhiteSpace(error) ? error : "Transaction cancelled by user");
            return View(GetViewPath("/Views/Decline.cshtml"), model);
        }

        /// <summary>
        /// Builds the gateway payment page for an existing order. Missing or deleted orders, and
        /// orders that belong to another customer, get a Challenge result.
        /// </summary>
        public async Task<IActionResult> RedirectHandler(int orderId)
        {
            var processor = await _paymentPluginManager.LoadPluginBySystemNameAsync(PluginLog.SystemName) as GlobalPayHostedCheckoutProcessor;
            if (processor == null || !_paymentPluginManager.IsPluginActive(processor))
                throw new NopException("GlobalPayHostedCheckout module cannot be loaded");

            var order = await _orderService.GetOrderByIdAsync(orderId);
            if (order == null || order.Deleted || (await _workContext.GetCurrentCustomerAsync()).Id != order.CustomerId)
                return Challenge();

            // Only Pending orders continue. Any other status shows an error with the status, so an
            // order that is already paid is not sent to the gateway again.
            if (order.PaymentStatus != PaymentStatus.Pending)
            {
                if (showDebugInfo)
                    await DebugLogAsync($"OrderId: {orderId} PaymentStatus: {order.PaymentStatus}. Redirecting to home page...");

                var errorModel = new ErrorMessageModel();
                errorModel.Warnings.Add(string.Format(
                    await _localizationService.GetResourceAsync("MelveVo.Plugin.Payments.GlobalPayHostedCheckout.RedirectHandler.Error"),
                    order.Id,
                    order.PaymentStatus));
                return View(GetViewPath("/Views/Error.cshtml"), errorModel);
            }

            var orderTotal = order.OrderTotal;
            // With multi-currency enabled, the primary currency is replaced by the currency found
            // for the order's customer currency code.
            var currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
            if (_globalPayPaymentSettings.SupportMultiCurrency)
                currency = await _currencyService.GetCurrencyByCodeAsync(order.CustomerCurrencyCode);

            var model = new PaymentInfoModel();

            try
            {
                var billingAddress = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
                Address shippingAddress = null;

                // A shipping address is loaded only when the order has a positive shipping address
                // id; otherwise null is passed to the helper.
                if (order.ShippingAddressId.HasValue && order.ShippingAddressId.Value > 0)
                    shippingAddress = await _addressService.GetAddressByIdAsync(order.ShippingAddressId.Value);

                // The order guid goes into the HPP JSON and returns from the gateway as ORDER_ID,
                // which the callbacks parse to find the order.
                var convertedOrderTotal = await GlobalPayHostedCheckoutHelper.GetHppAmountAsync(orderTotal, currency);
                model.HppJson = await GlobalPayHostedCheckoutHelper.CreateHppJsonAsync(
                    _globalPayPaymentSettings,
                    billingAddress,
                    shippingAddress,
                    convertedOrderTotal,
                    currency,
                    order.OrderGuid);
            }
            catch (Exception exc)
            {
                // Any failure while loading addresses or building the JSON shows an error view
                // with the exception message, and no payment page is rendered.
                if (showDebugInfo)
                    await DebugLogAsync($"Private gateway failure: {exc.Message}. Redirect to error-convert HPP Json page...");

                var errorModel = new ErrorMessageModel();
                errorModel.Warnings.Add(exc.Message);
                return View(GetViewPath("/Views/Error.cshtml"), errorModel);
            }

            model.HppUrl = GlobalPayHostedCheckoutHelper.GetAPIUrl(_globalPayPaymentSettings);
            model.PaymentMode = _globalPayPaymentSettings.PaymentMode;
            model.EmbeddedIframeHeight = GlobalPayHostedCheckoutHelper.GetEmbeddedIframeHeight(_globalPayPaymentSettings);

            // Lightbox and EmbeddedIframe modes post back to the lightbox callback route. Every
            // other mode uses the redirect callback route. Both routes carry the current
            // customer's guid.
            if (_globalPayPaymentSettings.PaymentMode is PaymentMode.Lightbox or PaymentMode.EmbeddedIframe)
            {
                model.CallbackUrl = Url.RouteUrl(GlobalPayHostedCheckoutDefaults.CallbackHandlerLightbox, new { customerguid = (await _workContext.GetCurrentCustomerAsync()).CustomerGuid }, _webHelper.IsCurrentConnectionSecured() ? Uri.UriSchemeHttps : Uri.UriSchemeHttp);
            }
            else
            {
                model.CallbackUrl = Url.RouteUrl(GlobalPayHostedCheckoutDefaults.CallbackHandlerRedirect, new { customerguid = (await _workContext.GetCurrentCustomerAsync()).CustomerGuid }, _webHelper.IsCurrentConnectionSecured() ? Uri.UriSchemeHttps : Uri.UriSchemeHttp);
            }

            if (showDebugInfo)
            {
                await DebugLogAsync($"RedirectHandler:\r\n{model.HppJson}");
            }

            return View(GetViewPath("/Views/PaymentInfo.cshtml"), model);
        }

        #endregion
    }
}
