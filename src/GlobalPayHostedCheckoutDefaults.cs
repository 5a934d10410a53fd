/*
 * Holds the fixed values the plugin reads: route paths for its callback, redirect and decline
 * handlers, the view folder and view name, iframe heights, gateway server addresses, and strings
 * for masking, token keys and signatures. Each member is a getter-only static property, so its
 * value is worked out again on every read.
 */
namespace MelveVo.Plugin.Payments.GlobalPayHostedCheckout;

/// <summary>
/// Represents constants of the plugin
/// </summary>
public static class GlobalPayHostedCheckoutDefaults
{
    public static string CallbackHandlerRedirect => "MelveVo/GlobalPayHostedCheckout/Callback/Redirect";

    public static string CallbackHandlerLightbox => "MelveVo/GlobalPayHostedCheckout/Callback/Lightbox";

    public static string RedirectHandlerRoute => "MelveVo/GlobalPayHostedCheckout/Redirect";

    public static string DeclineHandlerRoute => "MelveVo/GlobalPayHostedCheckout/Decline";

    /// <summary>
    /// Composite format string whose {0} slot is filled at each use; for example, string.Format
    /// with 42 gives "MelveVo.VPT.42".
    /// </summary>
    public static string VerifiedPaymentToken => "MelveVo.VPT.{0}";

    public static int LegacyEmbeddedIframeHeight => 660;

    public static int DefaultEmbeddedIframeHeight => 550;

    public static string EncryptMask => "********";

    /// <summary>
    /// Built on every read, so it follows the current value of Global.PluginLocation.
    /// </summary>
    public static string VIEWPATH => $"{Global.PluginLocation}/Views";

    public static string PAYMENT_INFO_VIEW => "PaymentInfo";

    /// <summary>The gateway's result code for a declined card</summary>
    public static string DeclineReasonCode => "101";

    public static string GatewayUrlDataTypeRequest => "Request";

    /// <summary>
    /// A non-empty GLOBALPAY_SANDBOX_URL environment variable overrides the built-in sandbox
    /// address, while an unset or empty one falls back to it; the variable is read again on each
    /// access.
    /// </summary>
    public static string SandboxServerUrl => Environment.GetEnvironmentVariable("GLOBALPAY_SANDBOX_URL") is { Length: > 0 } url ? url : "https://pay.sandbox.realexpayments.com/pay";

    public static string LiveServerUrl => "https://pay.realexpayments.com/pay";

    public static string HostedPaymentConfigVersion => "2";

    public static string PendingOrderSignatureSalt => "MelveVo.GlobalPayHostedCheckout.PendingOrder:";
}
