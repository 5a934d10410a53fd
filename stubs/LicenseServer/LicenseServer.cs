// Stand-in for the plug-in maker's licence server: it answers every request with a refusal and its reason.
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace LicenseServer;

public static class LicenseServerEndpoints
{
    public static IEndpointConventionBuilder MapLicenseServer(this IEndpointRouteBuilder endpoints, string pattern) =>
        endpoints.MapPost(pattern, async (HttpContext context) =>
        {
            var action = "";
            try
            {
                using var request = await JsonDocument.ParseAsync(context.Request.Body);
                action = request.RootElement.TryGetProperty("action", out var a) ? a.GetString() : "";
            }
            catch (JsonException)
            {
            }
            return Results.Json(new
            {
                accepted = false,
                reason = action == "renew" ? "The trial period can't be extended" : "The serial number is not registered for this store"
            });
        }).DisableAntiforgery();
}
