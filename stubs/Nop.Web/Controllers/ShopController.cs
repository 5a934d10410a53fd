// Stand-in for nopCommerce's public store pages: home, cart, customer and currency choice, checkout payment info
// step, confirm order, order details and retry payment.
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace Nop.Web.Controllers;

public class ShopController : Controller
{
    private readonly NopData _data;
    private readonly IWorkContext _workContext;
    private readonly IStoreContext _storeContext;
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly IGenericAttributeService _genericAttributeService;

    public ShopController(NopData data, IWorkContext workContext, IStoreContext storeContext, IOrderProcessingService orderProcessingService, IGenericAttributeService genericAttributeService)
    {
        _data = data; _workContext = workContext; _storeContext = storeContext; _orderProcessingService = orderProcessingService; _genericAttributeService = genericAttributeService;
    }

    public async Task<IActionResult> Index() => View(await _workContext.GetCurrentCustomerAsync());

    [HttpPost]
    public async Task<IActionResult> AddToCart(int productId, int quantity = 1)
    {
        ((ProductService)HttpContext.RequestServices.GetRequiredService<IProductService>())
            .AddToCart(await _workContext.GetCurrentCustomerAsync(), productId, quantity, (await _storeContext.GetCurrentStoreAsync()).Id);
        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    public IActionResult SetCustomer(int customerId)
    {
        Response.Cookies.Append(Nop.Services.Common.WorkContext.CustomerCookie, customerId.ToString());
        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    public async Task<IActionResult> SetCurrency(int currencyId)
    {
        (await _workContext.GetCurrentCustomerAsync()).CurrencyId = currencyId;
        return RedirectToAction(nameof(Index));
    }

    /// <summary>The payment step: the shop's one payment method is chosen, unless the cart is recurring and the method can't
    /// take recurring payments, and its payment info view shown, or skipped when the method asks so.</summary>
    public async Task<IActionResult> PaymentInfo()
    {
        var customer = await _workContext.GetCurrentCustomerAsync();
        var store = await _storeContext.GetCurrentStoreAsync();
        var cart = await HttpContext.RequestServices.GetRequiredService<IShoppingCartService>().GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);
        var recurring = _data.Products.Any(p => p.IsRecurring && cart.Any(i => i.ProductId == p.Id));
        // Takes the first installed payment plug-in and ignores the active payment methods
        // setting, unlike nopCommerce's checkout, which offers only active payment methods and
        // lets the shopper choose among them.
        var descriptor = _data.Plugins.FirstOrDefault(p => p.Installed && typeof(IPaymentMethod).IsAssignableFrom(p.PluginType));
        var method = descriptor == null ? null : await HttpContext.RequestServices.GetRequiredService<IPaymentPluginManager>().LoadPluginBySystemNameAsync(descriptor.SystemName);
        if (recurring && method?.RecurringPaymentType == RecurringPaymentType.NotSupported)
            method = null;
        await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, method == null ? null : descriptor.SystemName, store.Id);
        if (method?.SkipPaymentInfo != true)
            return View(method);
        await _orderProcessingService.SetProcessPaymentRequestAsync(new ProcessPaymentRequest());
        return RedirectToAction(nameof(Confirm));
    }

    [HttpPost]
    public async Task<IActionResult> PaymentInfo(IFormCollection form)
    {
        var customer = await _workContext.GetCurrentCustomerAsync();
        var systemName = await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, (await _storeContext.GetCurrentStoreAsync()).Id);
        var method = await HttpContext.RequestServices.GetRequiredService<IPaymentPluginManager>().LoadPluginBySystemNameAsync(systemName);
        // The form is not validated here, unlike nopCommerce's checkout, which first calls
        // ValidatePaymentFormAsync and shows its warnings instead of going on.
        await _orderProcessingService.SetProcessPaymentRequestAsync(await method.GetPaymentInfoAsync(form));
        return RedirectToAction(nameof(Confirm));
    }

    public IActionResult Confirm() => View(new List<string>());

    [HttpPost, ActionName("Confirm")]
    public async Task<IActionResult> ConfirmOrder()
    {
        var customer = await _workContext.GetCurrentCustomerAsync();
        var store = await _storeContext.GetCurrentStoreAsync();
        var request = await _orderProcessingService.GetProcessPaymentRequestAsync() ?? new ProcessPaymentRequest();
        request.StoreId = store.Id;
        request.CustomerId = customer.Id;
        request.PaymentMethodSystemName = await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, store.Id);
        try
        {
            var result = await _orderProcessingService.PlaceOrderAsync(request);
            if (!result.Success)
                return View(result.Errors);
            await _orderProcessingService.SetProcessPaymentRequestAsync(null);
            if (Response.StatusCode is 301 or 302)
                return new EmptyResult();
            // nopCommerce sends the shopper to its checkout completed page at this point, not to
            // the order details.
            return RedirectToRoute("OrderDetails", new { orderId = result.PlacedOrder.Id });
        }
        catch (NopException ex)
        {
            return View(new List<string> { ex.Message });
        }
    }

    public async Task<IActionResult> OrderDetails(int orderId)
    {
        var order = await GetOrderAsync(orderId);
        if (order == null)
            return NotFound();
        ViewBag.CanRetryPayment = await RePostMethodAsync(order) != null;
        return View(order);
    }

    /// <summary>Retry payment: the payment method sends the shopper on to pay a pending order again.</summary>
    [HttpPost]
    public async Task<IActionResult> RetryPayment(int orderId)
    {
        var order = await GetOrderAsync(orderId);
        if (order == null)
            return NotFound();
        if (await RePostMethodAsync(order) is { } method)
        {
            await method.PostProcessPaymentAsync(new PostProcessPaymentRequest { Order = order });
            if (Response.StatusCode is 301 or 302)
                return new EmptyResult();
        }
        return RedirectToRoute("OrderDetails", new { orderId });
    }

    private async Task<Order> GetOrderAsync(int orderId)
    {
        var order = await HttpContext.RequestServices.GetRequiredService<IOrderService>().GetOrderByIdAsync(orderId);
        // Deleted orders are not skipped, and the caller answers a missing or foreign order with
        // NotFound, unlike nopCommerce, which answers a missing, deleted or foreign order with a
        // challenge.
        return order?.CustomerId == (await _workContext.GetCurrentCustomerAsync()).Id ? order : null;
    }

    /// <summary>The order's payment method, when the order is pending and the method says it can post the payment again.</summary>
    private async Task<IPaymentMethod> RePostMethodAsync(Order order)
    {
        var method = await HttpContext.RequestServices.GetRequiredService<IPaymentPluginManager>().LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);
        return method != null && order.OrderStatus != OrderStatus.Cancelled && order.PaymentStatus == PaymentStatus.Pending
            && await method.CanRePostProcessPaymentAsync(order) ? method : null;
    }
}
