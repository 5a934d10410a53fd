// Stand-in for nopCommerce's order processing: places orders through the payment method, marks them authorised or
// paid, and captures, refunds and voids through the payment method, applying its result as nopCommerce does.
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Logging;
using Nop.Services.Payments;

namespace Nop.Services.Orders
{
    public class OrderProcessingService : IOrderProcessingService
    {
        /// <summary>
        /// Kept per customer id in a static dictionary for the life of the process; nopCommerce
        /// keeps this request in the session.
        /// </summary>
        private static readonly ConcurrentDictionary<int, ProcessPaymentRequest> PaymentRequests = new();
        private readonly NopData _data;
        private readonly IServiceProvider _services;

        public OrderProcessingService(NopData data, IServiceProvider services) { _data = data; _services = services; }

        private T Get<T>() => _services.GetRequiredService<T>();
        private Task NoteAsync(Order order, string note) => ((OrderService)Get<IOrderService>()).AddOrderNoteAsync(order, note);
        private async Task<IPaymentMethod> MethodAsync(Order order) => await Get<IPaymentPluginManager>().LoadPluginBySystemNameAsync(order.PaymentMethodSystemName)
            ?? throw new NopException("Payment method couldn't be loaded");

        public async Task<bool> ValidateMinOrderSubtotalAmountAsync(IList<ShoppingCartItem> cart) =>
            await Get<IOrderTotalCalculationService>().GetShoppingCartSubTotalAsync(cart) >= (await Get<ISettingService>().LoadSettingAsync<OrderSettings>()).MinOrderSubtotalAmount;

        public async Task<bool> ValidateMinOrderTotalAmountAsync(IList<ShoppingCartItem> cart) =>
            (await Get<IOrderTotalCalculationService>().GetShoppingCartTotalAsync(cart)).shoppingCartTotal >= (await Get<ISettingService>().LoadSettingAsync<OrderSettings>()).MinOrderTotalAmount;

        public async Task<ProcessPaymentRequest> GetProcessPaymentRequestAsync() =>
            PaymentRequests.TryGetValue((await Get<IWorkContext>().GetCurrentCustomerAsync()).Id, out var request) ? request : null;

        public async Task SetProcessPaymentRequestAsync(ProcessPaymentRequest processPaymentRequest)
        {
            var customerId = (await Get<IWorkContext>().GetCurrentCustomerAsync()).Id;
            if (processPaymentRequest == null)
                PaymentRequests.TryRemove(customerId, out _);
            else
                PaymentRequests[customerId] = processPaymentRequest;
        }

        public async Task<PlaceOrderResult> PlaceOrderAsync(ProcessPaymentRequest request)
        {
            var result = new PlaceOrderResult();
            // Failures throw out of this method; nopCommerce catches them, logs them and returns
            // them in the result's errors.
            var customer = await Get<ICustomerService>().GetCustomerByIdAsync(request.CustomerId) ?? throw new NopException("Customer is not set");
            var cart = await Get<IShoppingCartService>().GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, request.StoreId);
            if (!cart.Any())
                throw new NopException("Cart is empty");
            var method = await Get<IPaymentPluginManager>().LoadPluginBySystemNameAsync(request.PaymentMethodSystemName)
                ?? throw new NopException("Payment method couldn't be loaded");

            var recurring = _data.Products.Any(p => p.IsRecurring && cart.Any(i => i.ProductId == p.Id));
            // The payment method is always called; nopCommerce skips it and treats the order as
            // paid when the total is 0.
            var payment = recurring ? await method.ProcessRecurringPaymentAsync(request) : await method.ProcessPaymentAsync(request);
            if (!payment.Success)
            {
                result.Errors = payment.Errors;
                return result;
            }

            var totals = Get<IOrderTotalCalculationService>();
            var currencySettings = await Get<ISettingService>().LoadSettingAsync<CurrencySettings>();
            var currency = _data.Currencies.First(c => c.Id == (customer.CurrencyId ?? currencySettings.PrimaryStoreCurrencyId));
            // The order stays Pending whatever payment status comes back; nopCommerce goes on to
            // its paid and order-status checks.
            var order = new Order
            {
                OrderGuid = request.OrderGuid == Guid.Empty ? Guid.NewGuid() : request.OrderGuid,
                StoreId = request.StoreId,
                CustomerId = customer.Id,
                BillingAddressId = customer.BillingAddressId ?? 0,
                ShippingAddressId = customer.ShippingAddressId,
                OrderStatus = OrderStatus.Pending,
                PaymentStatus = payment.NewPaymentStatus,
                PaymentMethodSystemName = request.PaymentMethodSystemName,
                CustomerCurrencyCode = currency.CurrencyCode,
                CurrencyRate = currency.Rate,
                OrderSubtotal = await totals.GetShoppingCartSubTotalAsync(cart),
                PaymentMethodAdditionalFee = await ((OrderTotalCalculationService)totals).GetPaymentMethodFeeAsync(cart),
                OrderTotal = (await totals.GetShoppingCartTotalAsync(cart)).shoppingCartTotal.Value,
                CreatedOnUtc = DateTime.UtcNow
            };
            lock (_data.Sync)
            {
                if (_data.Orders.Any(o => o.OrderGuid == order.OrderGuid))
                    throw new NopException($"An order with GUID {order.OrderGuid} already exists");
                order.Id = _data.NextId(_data.Orders);
                _data.Orders.Add(order);
                foreach (var item in cart)
                    _data.OrderItems.Add(new OrderItem { Id = _data.NextId(_data.OrderItems), OrderId = order.Id, ProductId = item.ProductId, Quantity = item.Quantity });
                _data.CartItems.RemoveAll(i => cart.Any(c => c.Id == i.Id));
            }
            await NoteAsync(order, "Order placed");
            result.PlacedOrder = order;

            // nopCommerce leaves post-processing to the checkout after PlaceOrderAsync returns;
            // here it runs inside it.
            if (method.PaymentMethodType == PaymentMethodType.Redirection)
                await method.PostProcessPaymentAsync(new PostProcessPaymentRequest { Order = order });
            return result;
        }

        public bool CanMarkOrderAsPaid(Order order) => order.OrderStatus != OrderStatus.Cancelled
            && order.PaymentStatus is not (PaymentStatus.Paid or PaymentStatus.Refunded or PaymentStatus.Voided);

        public async Task MarkAsAuthorizedAsync(Order order)
        {
            order.PaymentStatus = PaymentStatus.Authorized;
            await NoteAsync(order, "Order has been marked as authorized");
            await CheckOrderStatusAsync(order);
        }

        public async Task MarkOrderAsPaidAsync(Order order)
        {
            if (!CanMarkOrderAsPaid(order))
                throw new NopException("You can't mark this order as paid");
            order.PaymentStatus = PaymentStatus.Paid;
            order.PaidDateUtc = DateTime.UtcNow;
            await NoteAsync(order, "Order has been marked as paid");
            await CheckOrderStatusAsync(order);
        }

        /// <summary>A pending order goes to processing once it is authorised or paid; there is nothing to ship, so a paid one is complete.</summary>
        public Task CheckOrderStatusAsync(Order order)
        {
            if (order.OrderStatus == OrderStatus.Pending && order.PaymentStatus is PaymentStatus.Authorized or PaymentStatus.Paid)
                order.OrderStatus = OrderStatus.Processing;
            if (order.OrderStatus == OrderStatus.Processing && order.PaymentStatus == PaymentStatus.Paid)
                order.OrderStatus = OrderStatus.Complete;
            return Task.CompletedTask;
        }

        private async Task<IList<string>> ApplyAsync(Order order, string action, PaymentResult result, Action apply)
        {
            if (result.Success)
            {
                apply();
                await NoteAsync(order, $"Order has been {action}");
                await CheckOrderStatusAsync(order);
            }
            else
            {
                var error = $"Unable to {action} order. {string.Join(". ", result.Errors)}";
                await NoteAsync(order, error);
                await Get<ILogger>().ErrorAsync(error);
            }
            return result.Errors;
        }

        /// <summary>
        /// No CanCapture, CanRefund or CanVoid check runs before these calls; nopCommerce throws
        /// when that check fails.
        /// </summary>
        public async Task<IList<string>> CaptureAsync(Order order)
        {
            var result = await (await MethodAsync(order)).CaptureAsync(new CapturePaymentRequest { Order = order });
            return await ApplyAsync(order, "captured", result, () =>
            {
                order.CaptureTransactionId = result.CaptureTransactionId;
                order.CaptureTransactionResult = result.CaptureTransactionResult;
                order.PaymentStatus = result.NewPaymentStatus;
                if (order.PaymentStatus == PaymentStatus.Paid)
                    order.PaidDateUtc = DateTime.UtcNow;
            });
        }

        public Task<IList<string>> RefundAsync(Order order) => RefundAsync(order, order.OrderTotal, false);

        public Task<IList<string>> PartiallyRefundAsync(Order order, decimal amountToRefund) => RefundAsync(order, amountToRefund, true);

        private async Task<IList<string>> RefundAsync(Order order, decimal amount, bool partial)
        {
            var result = await (await MethodAsync(order)).RefundAsync(new RefundPaymentRequest { Order = order, AmountToRefund = amount, IsPartialRefund = partial });
            return await ApplyAsync(order, partial ? "partially refunded" : "refunded", result, () =>
            {
                order.RefundedAmount += amount;
                order.PaymentStatus = result.NewPaymentStatus;
            });
        }

        public async Task<IList<string>> VoidAsync(Order order)
        {
            var result = await (await MethodAsync(order)).VoidAsync(new VoidPaymentRequest { Order = order });
            return await ApplyAsync(order, "voided", result, () => order.PaymentStatus = result.NewPaymentStatus);
        }
    }
}
