/*
 * Serves the admin page where the hosted-checkout payment settings are viewed and saved, plus
 * actions that download or clear the plugin log and extend a trial period. The GET Configure loads
 * the settings for the active store scope into a ConfigurationModel and adds per-store override
 * flags; the POST Configure writes the edited values back and then re-runs the GET action to
 * redisplay the page. Credentials can be stored encrypted, in which case the page shows only a
 * mask and the POST keeps the stored value while that mask comes back unchanged. Every action
 * requires the manage-payment-methods permission, and the three non-Configure actions send the
 * browser back to Configure.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Domain;
using MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Helpers;
using MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Models;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Infrastructure;
using Nop.Services;
using Nop.Services.Configuration;
using Nop.Services.Extensions;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Controllers
{
    public class GlobalPayHostedCheckoutSettingsController : BaseAdminController
    {
        #region Fields

        private readonly ISettingService _settingService;
        private readonly IStaticCacheManager _staticCacheManager;
        private readonly ILocalizationService _localizationService;
        private readonly INotificationService _notificationService;
        private readonly IEncryptionService _encryptionService;
        private readonly IStoreContext _storeContext;
        private readonly IStoreService _storeService;
        private readonly IWebHelper _webHelper;
        /// <summary>
        /// License checks, status, trial data and registration refresh all go through this
        /// instance.
        /// </summary>
        private readonly TestDataPlugin _licenseChecker;
        /// <summary>
        /// Read once from the injected settings in the constructor, so saving a new showDebugInfo
        /// value does not change DebugMsg behaviour on an instance already built.
        /// </summary>
        private readonly bool _isDebug;
        /// <summary>
        /// Backs the log download and clear actions and, when debug output is on, DebugMsg.
        /// </summary>
        private readonly ZENDATRALogger _zendatraLogger;

        #endregion Fields

        #region Ctor

        public GlobalPayHostedCheckoutSettingsController(ISettingService settingService, IStaticCacheManager staticCacheManager,
            ILocalizationService localizationService, INotificationService notificationService, IEncryptionService encryptionService,
            IStoreContext storeContext, IStoreService storeService, IWebHelper webHelper, GlobalPayHostedCheckoutSettings globalPaySettings, TestDataPlugin testDataPlugin, ZENDATRALogger zendatraLogger)
        {
            _settingService = settingService;
            _staticCacheManager = staticCacheManager;
            _localizationService = localizationService;
            _notificationService = notificationService;
            _encryptionService = encryptionService;
            _storeContext = storeContext;
            _storeService = storeService;
            _webHelper = webHelper;
            _licenseChecker = testDataPlugin;
            _isDebug = globalPaySettings.showDebugInfo;
            _zendatraLogger = zendatraLogger;
        }

        #endregion Ctor

        #region Utilities
        /// <summary>
        /// Writes to the plugin log only when debug output was on at construction and a logger was
        /// injected; otherwise the message is dropped without error.
        /// </summary>
        private async Task DebugMsg(string message)
        {
            if (_isDebug)
            {
                if (_zendatraLogger != null)
                    await _zendatraLogger.LogMessageAsync(message);
            }
        }

        /// <summary>
        /// Notifications persist by default so they survive the redirects that ClearLogFile,
        /// GetLogFile and ExtendTrial return, and appear on the Configure page that follows.
        /// </summary>
        private void ErrorNotification(string message, bool persistForTheNextRequest = true)
        {
            _notificationService.ErrorNotification(message, persistForTheNextRequest);
        }
        private void SuccessNotification(string message, bool persistForTheNextRequest = true)
        {
            _notificationService.SuccessNotification(message, persistForTheNextRequest);
        }

        #endregion Utilities

        #region Methods

        /// <summary>
        /// Prefixes the name with "Plugin", so "GlobalPayHostedCheckoutView" becomes
        /// "PluginGlobalPayHostedCheckoutView".
        /// </summary>
        private string GetViewName(string actionName)
        {
            return "Plugin" + actionName;
        }

        /// <summary>
        /// Shows the license checker's message as an error notification; a null or empty message
        /// adds nothing.
        /// </summary>
        private async Task NoticesAsync()
        {
            string errMsg = await _licenseChecker.GetMessageAboutLicenceAsync();
            if (!string.IsNullOrEmpty(errMsg))
                ErrorNotification(errMsg);
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> Configure()
        {
            // Refreshes the plugin's locale resources before anything on this page looks up
            // localized text.
            await InstallLocaleResources.UpdateAsync();

            //load settings for a chosen store scope
            var storeId = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            // A storeId of 0 is the all-stores scope; a positive id loads that store's values
            // layered over the shared ones.
            var gpSettings = await _settingService.LoadSettingAsync<GlobalPayHostedCheckoutSettings>(storeId);
            string storeUrl = _webHelper.GetStoreLocation();
            if (storeId > 0)
            {
                var store = await _storeService.GetStoreByIdAsync(storeId);
                storeUrl = store.Url.Trim();
            }
            // Select-list ids are the integer values of the enums, and the *Values lists give the
            // options to choose from; the posted ids are cast straight back to these enums.
            var model = new ConfigurationModel
            {
                ActiveStoreScopeConfiguration = storeId,
                MerchantId = gpSettings.MerchantId,
                AccountId = gpSettings.AccountId,
                SharedSecret = gpSettings.SharedSecret,
                RebatePassword = gpSettings.RebatePassword,
                UseSandbox = gpSettings.UseSandbox,
                TransactModeId = (int)gpSettings.TransactMode,
                TransactModeValues = await gpSettings.TransactMode.ToSelectListAsync(),
                PaymentModeId = (int)gpSettings.PaymentMode,
                PaymentModeValues = await gpSettings.PaymentMode.ToSelectListAsync(),
                EmbeddedIframeHeight = GlobalPayHostedCheckoutHelper.GetEmbeddedIframeHeight(gpSettings),
                AdditionalFee = gpSettings.AdditionalFee,
                AdditionalFeePercentage = gpSettings.AdditionalFeePercentage,
                CreateOrderModeId = (int)gpSettings.CreateOrderMode,
                CreateOrderModeValues = await gpSettings.CreateOrderMode.ToSelectListAsync(),
                SkipPaymentInfo = gpSettings.SkipPaymentInfo,
                SupportLocales = gpSettings.SupportLocales,
                SupportMultiCurrency = gpSettings.SupportMultiCurrency,
                showDebugInfo = gpSettings.showDebugInfo,
                SerialNumber = gpSettings.SerialNumber,
                LicenseStatus = await _licenseChecker.GetLicenseStatusAsync(),
                StoreUrl = await _licenseChecker.GetStoreUrlAsync(),
                TrialPeriodEnd = _licenseChecker.GetTrialPeriodEnd()
            };
            // With encryption on, the real secrets are never sent to the page; the POST action
            // treats an unchanged mask as "keep the stored value".
            if (gpSettings.EncryptCredentials)
            {
                model.SharedSecret = GlobalPayHostedCheckoutDefaults.EncryptMask;
                model.RebatePassword = GlobalPayHostedCheckoutDefaults.EncryptMask;
            }

            // Override flags only matter for a specific store: each is true when a store-level
            // value for that setting exists. For the all-stores scope they keep their defaults.
            if (storeId > 0)
            {
                model.MerchantId_OverrideForStore = await _settingService.SettingExistsAsync(gpSettings, x => x.MerchantId, storeId);
                model.AccountId_OverrideForStore = await _settingService.SettingExistsAsync(gpSettings, x => x.AccountId, storeId);
                model.SharedSecret_OverrideForStore = await _settingService.SettingExistsAsync(gpSettings, x => x.SharedSecret, storeId);
                model.RebatePassword_OverrideForStore = await _settingService.SettingExistsAsync(gpSettings, x => x.RebatePassword, storeId);
                model.UseSandbox_OverrideForStore = await _settingService.SettingExistsAsync(gpSettings, x => x.UseSandbox, storeId);
                model.SkipPaymentInfo_OverrideForStore = await _settingService.SettingExistsAsync(gpSettings, x => x.SkipPaymentInfo, storeId);
                model.SupportLocales_OverrideForStore = await _settingService.SettingExistsAsync(gpSettings, x => x.SupportLocales, storeId);
                model.SupportMultiCurrency_OverrideForStore = await _settingService.SettingExistsAsync(gpSettings, x => x.SupportMultiCurrency, storeId);
                model.TransactModeId_OverrideForStore = await _settingService.SettingExistsAsync(gpSettings, x => x.TransactMode, storeId);
                model.PaymentModeId_OverrideForStore = await _settingService.SettingExistsAsync(gpSettings, x => x.PaymentMode, storeId);
                model.EmbeddedIframeHeight_OverrideForStore = await _settingService.SettingExistsAsync(gpSettings, x => x.EmbeddedIframeHeight, storeId);
                model.CreateOrderModeId_OverrideForStore = await _settingService.SettingExistsAsync(gpSettings, x => x.CreateOrderMode, storeId);
                model.AdditionalFee_OverrideForStore = await _settingService.SettingExistsAsync(gpSettings, x => x.AdditionalFee, storeId);
                model.AdditionalFeePercentage_OverrideForStore = await _settingService.SettingExistsAsync(gpSettings, x => x.AdditionalFeePercentage, storeId);
            }

            // Runs last so any license warning is added alongside whatever notifications the
            // request already carries.
            await NoticesAsync();
            return View(GetViewName("GlobalPayHostedCheckoutView"), model);
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> Configure(ConfigurationModel model)
        {
            // An invalid model saves nothing; the page is rebuilt from stored settings rather than
            // from the posted values.
            if (!ModelState.IsValid)
                return await Configure();

            //load settings for a chosen store scope
            var storeId = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            
            // Loaded first so that any field the code leaves untouched below, such as a masked
            // secret, keeps its stored value when saved.
            var gpSettings = await _settingService.LoadSettingAsync<GlobalPayHostedCheckoutSettings>(storeId);
            string storeUrl = _webHelper.GetStoreLocation();
            if (storeId > 0)
            {
                var store = await _storeService.GetStoreByIdAsync(storeId);
                storeUrl = store.Url.Trim();
            }
            gpSettings.MerchantId = model.MerchantId;
            gpSettings.AccountId = model.AccountId;
            // When encryption is on, a posted value equal to the mask leaves the loaded (already
            // encrypted) value in place; any other value, with null treated as "", is encrypted
            // and replaces it. Example: posting the mask for SharedSecret and "abc" for
            // RebatePassword keeps the old secret and stores the encrypted "abc".
            if (gpSettings.EncryptCredentials)
            {
                if (!(model.SharedSecret ?? "").Equals(GlobalPayHostedCheckoutDefaults.EncryptMask))
                    gpSettings.SharedSecret = _encryptionService.EncryptText(model.SharedSecret ?? "");
                if (!(model.RebatePassword ?? "").Equals(GlobalPayHostedCheckoutDefaults.EncryptMask))
                    gpSettings.RebatePassword = _encryptionService.EncryptText(model.RebatePassword ?? "");
            }
            else
            {
                // Without encryption the posted text is stored as is, null included.
                gpSettings.SharedSecret = model.SharedSecret;
                gpSettings.RebatePassword = model.RebatePassword;
            }

            gpSettings.UseSandbox = model.UseSandbox;
            gpSettings.AdditionalFee = model.AdditionalFee;
            gpSettings.AdditionalFeePercentage = model.AdditionalFeePercentage;
            gpSettings.SkipPaymentInfo = model.SkipPaymentInfo;
            gpSettings.SupportLocales = model.SupportLocales;
            gpSettings.SupportMultiCurrency = model.SupportMultiCurrency;

            gpSettings.CreateOrderMode = (CreateOrderMode)model.CreateOrderModeId;
            gpSettings.TransactMode = (TransactMode)model.TransactModeId;
            gpSettings.PaymentMode = (PaymentMode)model.PaymentModeId;
            gpSettings.EmbeddedIframeHeight = model.EmbeddedIframeHeight;
            gpSettings.showDebugInfo = model.showDebugInfo;
            // A null or empty serial number is stored as ""; anything else has surrounding
            // whitespace trimmed.
            gpSettings.SerialNumber = string.IsNullOrEmpty(model.SerialNumber) ? "" : model.SerialNumber.Trim();

            // These two are always saved at store id 0, so they are shared by all stores whatever
            // scope is active. The final false defers cache clearing until after every save.
            await _settingService.SaveSettingAsync(gpSettings, x => x.showDebugInfo, 0, false);
            await _settingService.SaveSettingAsync(gpSettings, x => x.SerialNumber, 0, false);
            // For each per-store setting, nopCommerce saves the value for storeId when its
            // override flag is set or the scope is all stores (0); for a specific store with the
            // flag cleared, the store-level value is deleted so the shared value applies.
            await _settingService.SaveSettingOverridablePerStoreAsync(gpSettings, x => x.MerchantId, model.MerchantId_OverrideForStore, storeId, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(gpSettings, x => x.AccountId, model.AccountId_OverrideForStore, storeId, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(gpSettings, x => x.SharedSecret, model.SharedSecret_OverrideForStore, storeId, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(gpSettings, x => x.RebatePassword, model.RebatePassword_OverrideForStore, storeId, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(gpSettings, x => x.UseSandbox, model.UseSandbox_OverrideForStore, storeId, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(gpSettings, x => x.AdditionalFee, model.AdditionalFee_OverrideForStore, storeId, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(gpSettings, x => x.AdditionalFeePercentage, model.AdditionalFeePercentage_OverrideForStore, storeId, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(gpSettings, x => x.SkipPaymentInfo, model.SkipPaymentInfo_OverrideForStore, storeId, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(gpSettings, x => x.SupportLocales, model.SupportLocales_OverrideForStore, storeId, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(gpSettings, x => x.SupportMultiCurrency, model.SupportMultiCurrency_OverrideForStore, storeId, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(gpSettings, x => x.TransactMode, model.TransactModeId_OverrideForStore, storeId, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(gpSettings, x => x.PaymentMode, model.PaymentModeId_OverrideForStore, storeId, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(gpSettings, x => x.EmbeddedIframeHeight, model.EmbeddedIframeHeight_OverrideForStore, storeId, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(gpSettings, x => x.CreateOrderMode, model.CreateOrderModeId_OverrideForStore, storeId, false);

            // now clear settings cache
            await _settingService.ClearCacheAsync();
            // Also drops the dictionary of all settings kept in the static cache, in addition to
            // the setting service's own cache.
            await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);
            
            // Runs only after the new values are saved and the caches are cleared.
            await _licenseChecker.RefreshRegisterAsync();

            var msg = await _localizationService.GetResourceAsync("Admin.Plugins.Saved");
            SuccessNotification(msg);

            // Calling the GET action reloads the saved settings, so masks and override flags
            // reflect what was actually stored, and the success notice is shown on the same
            // response.
            return await Configure();
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public IActionResult ClearLogFile()
        {
            // Empties the log file and returns to the configuration page.
            _zendatraLogger.ClearLogFile();
            return RedirectToAction("Configure", "GlobalPayHostedCheckoutSettings", new { area = AreaNames.ADMIN });
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> GetLogFile()
        {
            byte[] fileBytes = await _zendatraLogger.ReadAllBytesAsync();
            // A null result from the logger means there is nothing to send, so the user is sent
            // back to the configuration page instead.
            if (fileBytes != null)
            {
                // Sent as plain text under the log file's own name, taken from the final segment
                // of its path.
                return File(fileBytes, "text/plain", System.IO.Path.GetFileName(_zendatraLogger.GetLogFilePath()));
            }
            else
            {
                return RedirectToAction("Configure", "GlobalPayHostedCheckoutSettings", new { area = AreaNames.ADMIN });
            }
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> ExtendTrial()
        {
            // On failure the checker's debug text is logged (only when debug output is on) and
            // each error it reports becomes its own error notification; on success one fixed
            // success message is shown.
            if (!await _licenseChecker.RenewTrialPeriodAsync())
            {
                await DebugMsg(_licenseChecker.GetDebug());
                if (_licenseChecker.HasErrors())
                {
                    foreach (var error in _licenseChecker.GetErrors())
                    {
                        ErrorNotification(error);
                    }
                }
            }
            else{
                SuccessNotification("Trial period was successfully extended!");
            }
            // Both outcomes redirect to Configure, where the persisted notifications are
            // displayed.
            return RedirectToAction("Configure", "GlobalPayHostedCheckoutSettings", new { area = AreaNames.ADMIN });
        }
        #endregion
    }
}
