/*
 * Carries the payment plugin's admin configuration form between the settings store and the view as
 * a mutable record built on the platform's base model type. Most setting values are paired with a
 * boolean `_OverrideForStore` flag, which marks whether that value is set for the selected store
 * scope rather than inherited. Three integer fields hold a chosen option, and each has a matching
 * `SelectList` that holds the dropdown choices. The last few members (the debug switch, serial
 * number, store URL, license status and trial end) have no override flags.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Models
{
    /// <summary>
    /// Represents a configuration model
    /// </summary>
    public record ConfigurationModel : BaseNopModel, ISettingsModel
    {
        /// <summary>
        /// Holds the store scope that the values and override flags refer to, so the form can tell
        /// which store each override belongs to.
        /// </summary>
        public int ActiveStoreScopeConfiguration { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.GlobalPayHostedCheckout.MerchantId")]
        public string MerchantId { get; set; }
        /// <summary>
        /// Each `_OverrideForStore` flag sits right after the value it governs, and the names must
        /// match exactly for the pair to line up.
        /// </summary>
        public bool MerchantId_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.GlobalPayHostedCheckout.AccountId")]
        public string AccountId { get; set; }
        public bool AccountId_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.GlobalPayHostedCheckout.SharedSecret")]
        public string SharedSecret { get; set; }
        public bool SharedSecret_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.GlobalPayHostedCheckout.RebatePassword")]
        public string RebatePassword { get; set; }
        public bool RebatePassword_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.GlobalPayHostedCheckout.UseSandbox")]
        public bool UseSandbox { get; set; }
        public bool UseSandbox_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.GlobalPayHostedCheckout.SupportMultiCurrency")]
        public bool SupportMultiCurrency { get; set; }
        public bool SupportMultiCurrency_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.GlobalPayHostedCheckout.TransactMode")]
        public int TransactModeId { get; set; }
        public bool TransactModeId_OverrideForStore { get; set; }
        /// <summary>
        /// Supplies the dropdown entries for `TransactModeId` and is filled separately from the
        /// stored setting itself.
        /// </summary>
        public SelectList TransactModeValues { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.GlobalPayHostedCheckout.PaymentMode")]
        public int PaymentModeId { get; set; }
        public bool PaymentModeId_OverrideForStore { get; set; }
        public SelectList PaymentModeValues { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.GlobalPayHostedCheckout.EmbeddedIframeHeight")]
        public int EmbeddedIframeHeight { get; set; }
        public bool EmbeddedIframeHeight_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.GlobalPayHostedCheckout.CreateOrderMode")]
        public int CreateOrderModeId { get; set; }
        public bool CreateOrderModeId_OverrideForStore { get; set; }
        public SelectList CreateOrderModeValues { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.GlobalPayHostedCheckout.SkipPaymentInfo")]
        public bool SkipPaymentInfo { get; set; }
        public bool SkipPaymentInfo_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.GlobalPayHostedCheckout.SupportLocales")]
        public bool SupportLocales { get; set; }
        public bool SupportLocales_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.GlobalPayHostedCheckout.AdditionalFee")]
        public decimal AdditionalFee { get; set; }
        public bool AdditionalFee_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.GlobalPayHostedCheckout.AdditionalFeePercentage")]
        public bool AdditionalFeePercentage { get; set; }
        public bool AdditionalFeePercentage_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.GlobalPayHostedCheckout.showDebugInfo")]
        public bool showDebugInfo { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.GlobalPayHostedCheckout.SerialNumber")]
        public string SerialNumber { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.GlobalPayHostedCheckout.StoreUrl")]
        public string StoreUrl { get; set; }

        public LicenseStatus LicenseStatus { get; set; }
        /// <summary>
        /// Stored as a string rather than a date type, so any parsing or formatting of it happens
        /// outside this model.
        /// </summary>
        public string TrialPeriodEnd { get; set; }

    }
}
