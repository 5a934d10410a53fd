/*
 * Keeps the plugin's English texts as a map from resource name to text. Install and update both
 * add or overwrite these resources through the localization service. Uninstall deletes them by
 * name and then also deletes every resource under a prefix that the caller gives.
 */
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Payments.GlobalPayHostedCheckout;

/// <summary>
/// The plugin's locale resources (English)
/// </summary>
public static class InstallLocaleResources
{
    /// <summary>
    /// Prefix shared by the messages used in the plugin's controllers; it is joined directly to
    /// each short name.
    /// </summary>
    private const string Controllers = "MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Controllers.";
    /// <summary>
    /// Prefix for the configure page's field labels and licence texts; each suffix matches a
    /// settings property or a page element.
    /// </summary>
    private const string Admin = "Admin.MelveVo.Plugin.Payments.GlobalPayHostedCheckout.";

    /// <summary>
    /// The names use several unrelated prefixes (FNS, Fox, sdk, Would.Be, MelveVo), so no single
    /// prefix matches them all. That is why uninstalling deletes this exact key list as well as the
    /// prefix. A repeated name in this indexer initializer would not throw: the later text would
    /// silently replace the earlier one. Texts with {0} and {1} are format strings that callers
    /// fill in order.
    /// </summary>
    private static readonly Dictionary<string, string> Resources = new()
    {
        ["FNS.Plugin.HostedCheckout.PaymentMethodDescription"] = "Pay by card on the Global Payments secure payment page",
        ["FNS.Plugin.HostedCheckout.Error.BillingCountryRequired"] = "The billing address must have a country",
        ["FNS.Plugin.HostedCheckout.Error.BillingCityRequired"] = "The billing address must have a city",
        ["FNS.Plugin.HostedCheckout.Pay"] = "Pay",
        ["FNS.Plugin.HostedCheckout.Redirecting"] = "Redirecting...",
        ["FNS.Plugin.HostedCheckout.Declined"] = "Your payment was not completed",
        ["FNS.HostedCheckout.Verification.VerificationFailed"] = "The payment could not be verified",
        ["Fox.GPHostedPayment.OneRecurringProductPerOrder"] = "Only one recurring product cycle is allowed per order",
        ["sdk.transaction.error.billing.address"] = "Please enter a billing address with a country",
        ["sdk.transaction.error.billing.city"] = "Please enter a billing address with a city",
        ["sdk.transaction.error.delivery.country.missing"] = "Please enter a shipping address with a country",
        ["Would.Be.Like.One.Address.Info"] = "The address must have a country",
        ["Would.Be.Like.One.Address.CityInfo"] = "The address must have a city",
        ["MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Plugin.CustomerNotFound"] = "Customer {0} was not found",
        ["MelveVo.Plugin.Payments.GlobalPayHostedCheckout.RedirectHandler.Error"] = "Order {0} can't be paid: its payment status is {1}",
        [Controllers + "OrderReferenceNotFound"] = "Order reference {0} was not found",
        [Controllers + "OrderPlacedButCannotBePaid"] = "Order {0} was placed but can't be paid: its payment status is {1}",
        [Controllers + "FoundDifferentOrderAmount"] = "The order amount {0} differs from the paid amount {1}",
        [Controllers + "OrderGuidNotFound"] = "Order reference {0} doesn't belong to this checkout",
        [Controllers + "TransactionDeclined"] = "The transaction was declined",
        [Controllers + "TransactionNotSuccessful"] = "The transaction was not successful (result {0})",
        [Controllers + "ErrorResponse"] = "The payment gateway answered with error {0}",
        [Controllers + "ErrorGettingTransaction"] = "The transaction could not be read",
        [Controllers + "NoShoppingCart"] = "Your shopping cart is empty",
        [Controllers + "ShoppingCarFoundToBeIncomplete"] = "Your shopping cart's total couldn't be calculated",
        [Controllers + "PlaceOrderError"] = "The order couldn't be placed: {0}",
        [Admin + "MerchantId"] = "Merchant ID",
        [Admin + "AccountId"] = "Account ID",
        [Admin + "SharedSecret"] = "Shared secret",
        [Admin + "RebatePassword"] = "Rebate password",
        [Admin + "UseSandbox"] = "Use sandbox",
        [Admin + "SupportMultiCurrency"] = "Charge in the customer's currency",
        [Admin + "TransactMode"] = "Transaction mode",
        [Admin + "PaymentMode"] = "Payment page mode",
        [Admin + "EmbeddedIframeHeight"] = "Embedded iframe height (px)",
        [Admin + "CreateOrderMode"] = "Create the order",
        [Admin + "SkipPaymentInfo"] = "Skip the payment info step",
        [Admin + "SupportLocales"] = "Support locales",
        [Admin + "AdditionalFee"] = "Additional fee",
        [Admin + "AdditionalFeePercentage"] = "Additional fee is a percentage",
        [Admin + "showDebugInfo"] = "Write the debug log",
        [Admin + "SerialNumber"] = "Serial number",
        [Admin + "StoreUrl"] = "Store URL",
        [Admin + "Licence"] = "Licence",
        [Admin + "LicenseStatus"] = "Licence status",
        [Admin + "TrialPeriodEnd"] = "Trial period ends",
        [Admin + "ExtendTrial"] = "Extend trial",
        [Admin + "DownloadLog"] = "Download the debug log",
        [Admin + "ClearLog"] = "Clear the debug log"
    };

    /// <summary>
    /// Installing does the same work as updating, because adding or updating creates the missing
    /// names and overwrites the existing ones.
    /// </summary>
    public static Task InstallAsync() => UpdateAsync();

    /// <summary>
    /// Adds the resources that are missing and updates the others
    /// </summary>
    public static Task UpdateAsync() => EngineContext.Current.Resolve<ILocalizationService>().AddOrUpdateLocaleResourceAsync(Resources);

    /// <summary>
    /// Deletes the plugin's resources and any other resource whose name starts with the prefix
    /// </summary>
    public static async Task UnInstallAsync(string prefix)
    {
        // The localization service is resolved from the engine because a static class cannot
        // receive constructor injection.
        var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
        // The names are deleted first, which covers those outside the prefix given below.
        await localizationService.DeleteLocaleResourcesAsync(Resources.Keys.ToList());
        // Resources already removed by name are no longer found here; this call adds any remaining
        // resource whose name starts with the prefix.
        await localizationService.DeleteLocaleResourcesAsync(prefix);
    }
}
