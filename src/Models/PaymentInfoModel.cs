/*
 * View model for the payment step: the signed hosted-page request JSON and where to send it, the
 * page mode, the iframe height, and any warnings to show.
 */
using MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Domain;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Models;

public record PaymentInfoModel : BaseNopModel
{
    public IList<string> Warnings { get; set; } = new List<string>();
    public string HppJson { get; set; }
    public string HppFingerprint { get; set; }
    public string HppUrl { get; set; }
    public string CallbackUrl { get; set; }
    public PaymentMode PaymentMode { get; set; }
    public int EmbeddedIframeHeight { get; set; }
}
