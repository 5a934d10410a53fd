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

    public static string VerifiedPaymentToken => "MelveVo.VPT.{0}";

    public static int LegacyEmbeddedIframeHeight => 660;

    public static int DefaultEmbeddedIframeHeight => 550;

    public static string EncryptMask => "********";
}
