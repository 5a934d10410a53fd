/*
 * Registers the licence checker and the debug logger as scoped services. It also makes the
 * settings controller look for its views in the plugin folder before the usual locations.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Infrastructure;

/// <summary>
/// Registers the plugin's services and lets the admin views be found in the plugin's Views folder
/// </summary>
public class PluginNopStartup : INopStartup
{
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        services.AddScoped<TestDataPlugin>();
        // The factory runs once for each scope, so the logger takes the showDebugInfo value loaded
        // in that scope rather than a value fixed at startup.
        services.AddScoped(serviceProvider => new ZENDATRALogger(serviceProvider.GetRequiredService<GlobalPayHostedCheckoutSettings>().showDebugInfo));
        services.Configure<RazorViewEngineOptions>(options => options.ViewLocationExpanders.Add(new ViewLocationExpander()));
    }

    public void Configure(IApplicationBuilder application)
    {
    }

    /// <summary>
    /// Startups run in ascending Order, so this one runs after any startup with a lower value.
    /// </summary>
    public int Order => 3000;

    private class ViewLocationExpander : IViewLocationExpander
    {
        /// <summary>
        /// Nothing is added to the view lookup cache key, because the expansion below depends only
        /// on the controller name.
        /// </summary>
        public void PopulateValues(ViewLocationExpanderContext context)
        {
        }

        /// <summary>
        /// For that one controller, a path such as
        /// ~/Plugins/Payments.GlobalPayHostedCheckout/Views/Configure.cshtml ({0} being the view
        /// name) is searched first. Every other controller keeps its view locations unchanged.
        /// </summary>
        public IEnumerable<string> ExpandViewLocations(ViewLocationExpanderContext context, IEnumerable<string> viewLocations) =>
            context.ControllerName == "GlobalPayHostedCheckoutSettings"
                ? viewLocations.Prepend($"{Global.PluginLocation}/Views/{{0}}.cshtml")
                : viewLocations;
    }
}
