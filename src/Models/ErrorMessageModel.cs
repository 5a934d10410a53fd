/*
 * View model carrying warning texts to show; the list starts empty, never null.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Models;

public record ErrorMessageModel : BaseNopModel
{
    public IList<string> Warnings { get; set; } = new List<string>();
}
