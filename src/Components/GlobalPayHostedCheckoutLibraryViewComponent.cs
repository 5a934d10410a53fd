/*
 * Renders its view only when the current route's controller value contains a fixed fragment, and
 * returns empty content on every other page.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Nop.Web.Framework.Components;

namespace MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Components
{

    [ViewComponent(Name = "GlobalPayHostedCheckoutLibrary")]
    public class GlobalPayHostedCheckoutLibraryViewComponent : NopViewComponent
    {
        public async Task<IViewComponentResult> InvokeAsync(string widgetZone)
        {
            string uri = "";
            var route = this.RouteData;
            try
            {
                // Any exception from reading or casting this route value ends in empty output
                // instead of an error.
                uri = (string)route.Values[ThisAssembly.Strings.Service.controller];
            }
            catch {
                return Content("");
            }
            if (string.IsNullOrWhiteSpace(uri))
            {
                return Content("");
            }
            // Only the route value is lowercased, so the constant must be stored in lowercase to
            // match.
            if (!uri.ToLower().Contains(ThisAssembly.ViewComponent51))
            {
                return Content("");
            }
            return await base.ViewAsync(ThisAssembly.ViewComponent52);
        }
    }
}
