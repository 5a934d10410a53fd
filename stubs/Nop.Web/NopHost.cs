// Stand-in for the nopCommerce host program: loads the plug-in like nopCommerce does (plugin.json, INopStartup,
// IRouteProvider, settings, consumers, controllers and views, install at start), on in-memory services seeded from
// appsettings.json, and maps the gateway and licence server stand-ins at /globalpay/pay and /license.
using System.Reflection;
using System.Text.Json;
using GlobalPayGateway;
using LicenseServer;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Services.Extensions;
using Nop.Services.Plugins;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.Web;

public static class NopHost
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
            ApplicationName = typeof(NopHost).Assembly.GetName().Name
        });
        builder.Host.UseDefaultServiceProvider(options => options.ValidateScopes = false);
        var baseUrl = (builder.Configuration["urls"] ?? "http://127.0.0.1:5080").Split(';')[0].TrimEnd('/');
        builder.WebHost.UseUrls(baseUrl);
        foreach (var (name, path) in new[] { ("GLOBALPAY_SANDBOX_URL", "/globalpay/pay"), ("MELVEVO_LICENSE_SERVER_URL", "/license") })
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(name)))
                Environment.SetEnvironmentVariable(name, baseUrl + path);

        var data = builder.Configuration.GetSection("Seed").Get<NopData>();
        data.Stores[0].Url = baseUrl + "/";
        foreach (var resource in builder.Configuration.GetSection("LocaleResources").GetChildren())
            data.LocaleResources[resource.Key] = resource.Value;

        var assemblies = new List<Assembly>();
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Plugins"), "plugin.json", SearchOption.AllDirectories))
        {
            var descriptor = JsonSerializer.Deserialize<PluginDescriptor>(File.ReadAllText(file));
            var assembly = Assembly.Load(Path.GetFileNameWithoutExtension(descriptor.FileName));
            descriptor.PluginType = assembly.GetTypes().First(t => typeof(IPlugin).IsAssignableFrom(t) && !t.IsAbstract);
            data.Plugins.Add(descriptor);
            assemblies.Add(assembly);
        }
        // Startups, consumers and route providers are looked up in the plug-in assemblies only,
        // unlike nopCommerce, which finds them in every loaded application assembly through its
        // type finder.
        var pluginTypes = assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsClass && !t.IsAbstract).ToList();

        var services = builder.Services;
        services.AddNopServices(data);
        services.AddAuthentication("Cookies").AddCookie("Cookies", options => options.LoginPath = "/");
        var mvc = services.AddControllersWithViews().AddRazorRuntimeCompilation();
        assemblies.ForEach(a => mvc.AddApplicationPart(a));
        foreach (var type in pluginTypes.Concat(typeof(NopData).Assembly.GetTypes()).Where(t => t.IsClass && typeof(ISettings).IsAssignableFrom(t)))
            services.AddScoped(type, sp => sp.GetRequiredService<ISettingService>()
                .LoadSettingAsync(type, sp.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().Result.Id).Result);
        foreach (var type in pluginTypes)
            foreach (var consumer in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
                services.AddScoped(consumer, type);
        var startups = pluginTypes.Where(typeof(INopStartup).IsAssignableFrom).Select(t => (INopStartup)Activator.CreateInstance(t)).OrderBy(s => s.Order).ToList();
        startups.ForEach(s => s.ConfigureServices(services, builder.Configuration));

        var app = builder.Build();
        EngineContext.Current.ServiceProvider = app.Services;
        startups.ForEach(s => s.Configure(app));
        app.UseRouting();
        foreach (var provider in pluginTypes.Where(typeof(IRouteProvider).IsAssignableFrom).Select(t => (IRouteProvider)Activator.CreateInstance(t)).OrderByDescending(p => p.Priority))
            provider.RegisterRoutes(app);
        app.MapControllerRoute("OrderDetails", "orderdetails/{orderId:int}", new { controller = "Shop", action = "OrderDetails" });
        app.MapControllerRoute("areas", "{area:exists}/{controller=Admin}/{action=Index}/{id?}");
        app.MapControllerRoute("default", "{controller=Shop}/{action=Index}/{id?}");
        app.MapGlobalPayGateway("/globalpay/pay", builder.Configuration.GetSection("GlobalPayGateway").Get<GatewayMerchant>());
        app.MapLicenseServer("/license");

        using var scope = app.Services.CreateScope();
        foreach (var descriptor in data.Plugins)
            scope.ServiceProvider.GetRequiredService<PluginService>().InstallAsync(descriptor.SystemName).GetAwaiter().GetResult();
        foreach (var (key, value) in data.Settings)
            data.SettingValues[(key.ToLowerInvariant(), 0)] = value;
        return app;
    }
}
