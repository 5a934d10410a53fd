// Stand-in for nopCommerce's admin pages: plug-ins (install, uninstall, update, configure), orders (capture, refund,
// partial refund, void), system warnings, log, and the store scope for the configure page.
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Events;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Models.Common;

namespace Nop.Web.Controllers;

public class AdminController : BaseAdminController
{
    private readonly NopData _data;
    private readonly PluginService _pluginService;
    private readonly IOrderService _orderService;
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly INotificationService _notificationService;

    public AdminController(NopData data, PluginService pluginService, IOrderService orderService, IOrderProcessingService orderProcessingService, INotificationService notificationService)
    {
        _data = data; _pluginService = pluginService; _orderService = orderService; _orderProcessingService = orderProcessingService; _notificationService = notificationService;
    }

    public IActionResult Index() => View(_data.Orders.ToList());

    public IActionResult Plugins() => View(_data.Plugins.Select(d => (d, _pluginService.GetPlugin(d.SystemName, true))).ToList());

    [HttpPost]
    public async Task<IActionResult> Plugin(string systemName, string command)
    {
        await (command switch
        {
            "install" => _pluginService.InstallAsync(systemName),
            "uninstall" => _pluginService.UninstallAsync(systemName),
            _ => _pluginService.UpdateAsync(systemName)
        });
        _notificationService.SuccessNotification($"{systemName}: {command} done");
        return RedirectToAction(nameof(Plugins));
    }

    [HttpPost]
    public IActionResult StoreScope(int storeId, string returnUrl)
    {
        Response.Cookies.Append(StoreContext.ScopeCookie, storeId.ToString());
        return LocalRedirect(string.IsNullOrEmpty(returnUrl) ? "/Admin" : returnUrl);
    }

    public async Task<IActionResult> Order(int id)
    {
        var order = await _orderService.GetOrderByIdAsync(id);
        return order == null ? NotFound() : View(order);
    }

    [HttpPost]
    public async Task<IActionResult> OrderAction(int id, string command, decimal amount)
    {
        var order = await _orderService.GetOrderByIdAsync(id);
        // The order is used as found, with no null check and no permission check, unlike
        // nopCommerce's admin order actions, which check both before acting.
        var errors = await (command switch
        {
            "capture" => _orderProcessingService.CaptureAsync(order),
            "refund" => _orderProcessingService.RefundAsync(order),
            "partialrefund" => _orderProcessingService.PartiallyRefundAsync(order, amount),
            _ => _orderProcessingService.VoidAsync(order)
        });
        foreach (var error in errors)
            _notificationService.ErrorNotification(error);
        if (!errors.Any())
            _notificationService.SuccessNotification($"Order {command} done");
        return RedirectToAction(nameof(Order), new { id });
    }

    public async Task<IActionResult> SystemWarnings()
    {
        // The list holds only what event consumers add, unlike nopCommerce, whose warnings page
        // also adds its own checks before publishing this event.
        var warnings = new SystemWarningCreatedEvent();
        await HttpContext.RequestServices.GetRequiredService<IEventPublisher>().PublishAsync(warnings);
        return View(warnings.SystemWarnings);
    }

    public IActionResult Log() => View(_data.Logs.ToList());
}
