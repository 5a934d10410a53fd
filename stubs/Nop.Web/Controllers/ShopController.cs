// Stand-in for nopCommerce's public store pages: home, cart, customer and currency choice, checkout payment info
// step, confirm order and order details.
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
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

    /// <summary>The payment step: the shop's one payment method is chosen, and its payment info view shown.</summary>
    public async Task<IActionResult> PaymentInfo()
    {
        var store = await _storeContext.GetCurrentStoreAsync();
        var method = _data.Plugins.FirstOrDefault(p => p.Installed && typeof(IPaymentMethod).IsAssignableFrom(p.PluginType));
        if (method != null)
            await _genericAttributeService.SaveAttributeAsync(await _workContext.GetCurrentCustomerAsync(), NopCustomerDefaults.SelectedPaymentMethodAttribute, method.SystemName, store.Id);
        return View(method == null ? null : await HttpContext.RequestServices.GetRequiredService<IPaymentPluginManager>().LoadPluginBySystemNameAsync(method.SystemName));
    }

    [HttpPost]
    public async Task<IActionResult> PaymentInfo(IFormCollection form)
    {
        var customer = await _workContext.GetCurrentCustomerAsync();
        var systemName = await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, (await _storeContext.GetCurrentStoreAsync()).Id);
        var method = await HttpContext.RequestServices.GetRequiredService<IPaymentPluginManager>().LoadPluginBySystemNameAsync(systemName);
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
            return RedirectToRoute("OrderDetails", new { orderId = result.PlacedOrder.Id });
        }
        catch (NopException ex)
        {
            return View(new List<string> { ex.Message });
        }
    }

    public async Task<IActionResult> OrderDetails(int orderId)
    {
        var order = await HttpContext.RequestServices.GetRequiredService<IOrderService>().GetOrderByIdAsync(orderId);
        if (order == null || order.CustomerId != (await _workContext.GetCurrentCustomerAsync()).Id)
            return NotFound();
        return View(order);
    }
}
