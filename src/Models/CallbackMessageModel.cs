/*
 * Model carrying a single redirect URL, built on the nopCommerce base model.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Models;

public record CallbackMessageModel : BaseNopModel
{
    public string RedirectUrl { get; set; }
}
