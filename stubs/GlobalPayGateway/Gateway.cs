// Stand-in for the Global Payments gateway: one URL that serves the hosted payment page (a form post) and the
// remote API (an XML post) for one merchant account. It checks every request's hash, approves a card number that
// passes the Luhn check and declines any other, and keeps what it approved so that settle, rebate and void follow
// the gateway's rules.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace GlobalPayGateway;

public class GatewayMerchant
{
    public string MerchantId { get; set; }
    public string Account { get; set; }
    public string SharedSecret { get; set; }
    public string RebatePassword { get; set; }
}

public static class Gateway
{
    private class Payment
    {
        public string PasRef, Currency;
        public long Amount, Settled, Refunded;
        public bool Voided;
    }

    private static readonly ConcurrentDictionary<string, Payment> Payments = new();
    private static readonly ConcurrentDictionary<string, Dictionary<string, string>> Sessions = new();
    private static readonly HttpClient Http = new();

    private static string Sha256(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    private static string Hash(string secret, params string[] values) => Sha256(Sha256(string.Join(".", values)) + "." + secret);
    private static string Timestamp() => DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
    private static string Html(string body) => $"<!DOCTYPE html><html><head><title>Global Payments</title></head><body>{body}</body></html>";
    private static IResult Page(string body) => Results.Content(Html(body), "text/html");

    public static bool Luhn(string number)
    {
        var digits = (number ?? "").Replace(" ", "");
        if (digits.Length < 12 || !digits.All(char.IsDigit))
            return false;
        var sum = digits.Reverse().Select((c, i) => { var d = (c - '0') * (i % 2 == 1 ? 2 : 1); return d > 9 ? d - 9 : d; }).Sum();
        return sum % 10 == 0;
    }

    public static IEndpointConventionBuilder MapGlobalPayGateway(this IEndpointRouteBuilder endpoints, string pattern, GatewayMerchant merchant) =>
        endpoints.MapPost(pattern, async (HttpContext context) =>
        {
            if (!context.Request.HasFormContentType)
                return Results.Content(RemoteApi(XElement.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync()), merchant).ToString(), "text/xml");
            var form = (await context.Request.ReadFormAsync()).ToDictionary(f => f.Key, f => f.Value.ToString());
            return form.TryGetValue("GP_SESSION", out var session) ? await PayAsync(session, form, merchant) : Start(form, merchant);
        }).DisableAntiforgery();

    /// <summary>The hosted payment page: checks the request and shows the amount and a card form.</summary>
    private static IResult Start(Dictionary<string, string> form, GatewayMerchant merchant)
    {
        string value(string key) => form.TryGetValue(key, out var v) ? v : "";
        if (value("MERCHANT_ID") != merchant.MerchantId || value("ACCOUNT") != merchant.Account
            || value("SHA256HASH") != Hash(merchant.SharedSecret, value("TIMESTAMP"), value("MERCHANT_ID"), value("ORDER_ID"), value("AMOUNT"), value("CURRENCY")))
            return Page("<p id=\"gp-error\">Invalid request: the merchant, account or SHA256HASH does not match.</p>");

        var session = Guid.NewGuid().ToString("N");
        Sessions[session] = form;
        var amount = (long.Parse(value("AMOUNT"), CultureInfo.InvariantCulture) / 100m).ToString("0.00", CultureInfo.InvariantCulture);
        return Page($"<h1>Pay {amount} {WebUtility.HtmlEncode(value("CURRENCY"))}</h1><form method=\"post\">" +
            $"<input type=\"hidden\" name=\"GP_SESSION\" value=\"{session}\" />" +
            "<p><label>Card number <input name=\"CARD_NUMBER\" /></label></p><p><label>Security code <input name=\"CVN\" /></label></p>" +
            "<p><label>Postcode <input name=\"POSTCODE\" /></label></p><button type=\"submit\" id=\"gp-pay-now\">Pay now</button></form>");
    }

    /// <summary>The card form's submission: the result goes to the merchant's page, or to the parent window.</summary>
    private static async Task<IResult> PayAsync(string session, Dictionary<string, string> card, GatewayMerchant merchant)
    {
        if (!Sessions.TryRemove(session, out var request))
            return Page("<p id=\"gp-error\">This payment session has ended.</p>");
        string value(string key) => request.TryGetValue(key, out var v) ? v : "";
        string typed(string key) => (card.TryGetValue(key, out var v) ? v : "").Replace(" ", "").ToUpperInvariant();

        // Approval depends only on the typed card number passing the Luhn check, so any
        // well-formed number is approved and any other is declined, whereas the Global Payments
        // gateway asks the card issuer.
        var approved = Luhn(typed("CARD_NUMBER"));
        var postcodeResult = typed("POSTCODE") == value("HPP_BILLING_POSTALCODE").Replace(" ", "").ToUpperInvariant() ? "MATCHED" : "NOTMATCHED";
        // Both AVS results come from comparing the typed postcode with the request's
        // HPP_BILLING_POSTALCODE, and CVNRESULT is MATCHED for any non-empty code, while the
        // Global Payments gateway reports the issuer's own address and security-code checks.
        var response = new Dictionary<string, string>
        {
            ["TIMESTAMP"] = Timestamp(),
            ["MERCHANT_ID"] = merchant.MerchantId,
            ["ACCOUNT"] = merchant.Account,
            ["ORDER_ID"] = value("ORDER_ID"),
            ["AMOUNT"] = value("AMOUNT"),
            ["RESULT"] = approved ? "00" : "101",
            ["MESSAGE"] = approved ? "AUTHORISED" : "DECLINED",
            ["PASREF"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant(),
            ["AUTHCODE"] = approved ? RandomNumberGenerator.GetInt32(100000, 1000000).ToString(CultureInfo.InvariantCulture) : "",
            ["AVSADDRESSRESULT"] = postcodeResult,
            ["AVSPOSTCODERESULT"] = postcodeResult,
            ["CVNRESULT"] = typed("CVN").Length > 0 ? "MATCHED" : "NOTPROVIDED",
            ["PAYMENTMETHOD"] = "CARD"
        };
        response["SHA256HASH"] = Hash(merchant.SharedSecret, response["TIMESTAMP"], response["MERCHANT_ID"], response["ORDER_ID"],
            response["RESULT"], response["MESSAGE"], response["PASREF"], response["AUTHCODE"]);
        if (approved)
        {
            var amount = long.Parse(value("AMOUNT"), CultureInfo.InvariantCulture);
            // Approved payments are kept only in this process's memory, unlike the gateway's
            // records, so after a restart a settle, rebate or void for an earlier order gets
            // result 501.
            Payments[value("ORDER_ID")] = new Payment { PasRef = response["PASREF"], Currency = value("CURRENCY"), Amount = amount, Settled = value("AUTO_SETTLE_FLAG") == "1" ? amount : 0 };
        }

        if (!string.IsNullOrEmpty(value("HPP_POST_RESPONSE")))
        {
            var json = JsonSerializer.Serialize(response.ToDictionary(r => r.Key, r => Convert.ToBase64String(Encoding.UTF8.GetBytes(r.Value))));
            return Page($"<p>{response["MESSAGE"]}</p><script>var response = {json};\nparent.postMessage(JSON.stringify(response), {JsonSerializer.Serialize(value("HPP_POST_RESPONSE"))});</script>");
        }

        try
        {
            using var reply = await Http.PostAsync(value("MERCHANT_RESPONSE_URL"), new FormUrlEncodedContent(response));
            return Results.Content(await reply.Content.ReadAsStringAsync(), "text/html");
        }
        catch (Exception ex)
        {
            return Page($"<p id=\"gp-error\">The merchant's page could not be reached: {WebUtility.HtmlEncode(ex.Message)}</p>");
        }
    }

    /// <summary>The remote API: settle, rebate and void of an approved payment.</summary>
    private static XElement RemoteApi(XElement request, GatewayMerchant merchant)
    {
        string value(string name) => (string)request.Element(name) ?? "";
        var amountElement = request.Element("amount");
        var currency = (string)amountElement?.Attribute("currency") ?? "";
        var orderId = value("orderid");
        Payments.TryGetValue(orderId, out var payment);
        var amount = amountElement == null ? payment?.Amount ?? 0 : long.Parse(amountElement.Value, CultureInfo.InvariantCulture);

        (string Result, string Message) outcome;
        if (value("merchantid") != merchant.MerchantId || value("sha256hash") != Hash(merchant.SharedSecret, (string)request.Attribute("timestamp"),
                value("merchantid"), orderId, amountElement?.Value ?? "", currency))
            outcome = ("505", "SHA256HASH or merchant does not match");
        else if (payment == null || payment.PasRef != value("pasref"))
            outcome = ("501", "No such approved payment");
        else if (amountElement != null && currency != payment.Currency)
            outcome = ("508", $"Currency {currency} does not match the payment's {payment.Currency}");
        else if (payment.Voided)
            outcome = ("508", "The payment is voided");
        else
            outcome = ((string)request.Attribute("type")) switch
            {
                "settle" when payment.Settled > 0 => ("508", "The payment is already settled"),
                "settle" when amount > payment.Amount => ("508", "The amount is more than was authorised"),
                "settle" => Apply(() => payment.Settled = amount, "Settled Successfully"),
                "rebate" when value("refundhash") != Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(merchant.RebatePassword))).ToLowerInvariant() => ("508", "The rebate password is wrong"),
                "rebate" when payment.Settled == 0 => ("508", "Only a settled payment can be refunded"),
                "rebate" when amount > payment.Settled - payment.Refunded => ("508", "The amount is more than is left to refund"),
                "rebate" => Apply(() => payment.Refunded += amount, "Rebated Successfully"),
                "void" => Apply(() => payment.Voided = true, "Voided Successfully"),
                var type => ("508", $"Unknown request type {type}")
            };

        var timestamp = Timestamp();
        var authcode = value("authcode");
        return new XElement("response", new XAttribute("timestamp", timestamp),
            new XElement("merchantid", merchant.MerchantId), new XElement("account", merchant.Account), new XElement("orderid", orderId),
            new XElement("result", outcome.Result), new XElement("message", outcome.Message), new XElement("pasref", value("pasref")), new XElement("authcode", authcode),
            new XElement("sha256hash", Hash(merchant.SharedSecret, timestamp, merchant.MerchantId, orderId, outcome.Result, outcome.Message, value("pasref"), authcode)));
    }

    private static (string, string) Apply(Action change, string message)
    {
        change();
        return ("00", message);
    }
}
