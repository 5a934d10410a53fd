/*
 * Registers the plugin's four named controller routes, all served by the
 * GlobalPayHostedCheckoutPayment controller and placed under the store's language route prefix.
 * Route names come from GlobalPayHostedCheckoutDefaults, so code that builds URLs by those names
 * depends on these registrations.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;
using Nop.Web.Infrastructure;

namespace MelveVo.Plugin.Payments.GlobalPayHostedCheckout;

/// <summary>
/// Represents plugin route provider
/// </summary>
public class RouteProvider : BaseRouteProvider, IRouteProvider
{
    /// <summary>
    /// Register routes
    /// </summary>
    /// <param name="endpointRouteBuilder">Route builder</param>
    public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
    {
        // The language pattern goes in front of every route below, and the added slash separates
        // it from the plugin path.
        var lang = GetLanguageRoutePattern();
        lang += "/";

        // The guid constraint means this route matches only when the last segment parses as a
        // GUID. Any other value finds no match here and never reaches the action.
        endpointRouteBuilder.MapControllerRoute(GlobalPayHostedCheckoutDefaults.CallbackHandlerRedirect, $"{lang}plugins/globalpayhostedpaypagepayment/callbackhandlerredirect/{{customerguid:guid}}",
            new { controller = "GlobalPayHostedCheckoutPayment", action = "CallbackHandlerRedirect" });

        // Unlike the redirect callback, this route has no path parameter.
        endpointRouteBuilder.MapControllerRoute(GlobalPayHostedCheckoutDefaults.CallbackHandlerLightbox, $"{lang}plugins/globalpayhostedpaypagepayment/callbackhandlerlightbox",
            new { controller = "GlobalPayHostedCheckoutPayment", action = "CallbackHandlerLightbox" });

        // The orderId and error segments have no constraint, so any text in them matches and is
        // passed to the action as it stands.
        endpointRouteBuilder.MapControllerRoute(GlobalPayHostedCheckoutDefaults.RedirectHandlerRoute, $"{lang}plugins/globalpayhostedpaypagepayment/redirecthandler/{{orderId}}",
            new { controller = "GlobalPayHostedCheckoutPayment", action = "RedirectHandler" });

        endpointRouteBuilder.MapControllerRoute(GlobalPayHostedCheckoutDefaults.DeclineHandlerRoute, $"{lang}plugins/globalpayhostedpaypagepayment/declinehandler/{{error}}",
            new { controller = "GlobalPayHostedCheckoutPayment", action = "DeclineHandler" });
    }

    /// <summary>
    /// Gets a priority of route provider
    /// </summary>
    public int Priority => 100;
}
