/*
 * Holds the plugin's configuration as a nopCommerce ISettings object, which the setting service
 * stores and loads property by property. Other classes read it: PluginNopStartup takes
 * showDebugInfo from it when it builds the logger, and TestDataPlugin reads SerialNumber from it.
 */
using MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Domain;
using Nop.Core.Configuration;

namespace MelveVo.Plugin.Payments.GlobalPayHostedCheckout;

/// <summary>
/// Represents the plugin settings
/// </summary>
public class GlobalPayHostedCheckoutSettings : ISettings
{
    public string MerchantId { get; set; }
    public string AccountId { get; set; }
    public string SharedSecret { get; set; }
    public string RebatePassword { get; set; }
    public bool UseSandbox { get; set; }
    public bool SupportMultiCurrency { get; set; }
    public TransactMode TransactMode { get; set; }
    public PaymentMode PaymentMode { get; set; }
    public int EmbeddedIframeHeight { get; set; }
    public CreateOrderMode CreateOrderMode { get; set; }
    public bool SkipPaymentInfo { get; set; }
    public bool SupportLocales { get; set; }
    public decimal AdditionalFee { get; set; }
    public bool AdditionalFeePercentage { get; set; }
    /// <summary>
    /// This value is read each time a dependency scope creates ZENDATRALogger, which then writes
    /// only if it is true.
    /// </summary>
    public bool showDebugInfo { get; set; }
    public string SerialNumber { get; set; }
    public bool EncryptCredentials { get; set; }

    /// <summary>
    /// Gives a new object holding every property's current value, so setting a property on the copy
    /// leaves this instance unchanged; any referenced object is shared between the two rather than
    /// copied.
    /// </summary>
    public GlobalPayHostedCheckoutSettings Clone() => (GlobalPayHostedCheckoutSettings)MemberwiseClone();
}
