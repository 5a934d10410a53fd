/*
 * Fixed names: the plugin's system name, sent as "product" to the licence server, and its folder,
 * used to locate its views.
 */
namespace MelveVo.Plugin.Payments.GlobalPayHostedCheckout;

public static class PluginLog
{
    public static string SystemName => "Payments.GlobalPayHostedCheckout";
}

public static class Global
{
    public static string PluginLocation => "~/Plugins/Payments.GlobalPayHostedCheckout";
}
