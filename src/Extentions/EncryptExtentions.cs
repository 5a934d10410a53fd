/*
 * Returns plugin settings with the shared secret and rebate password decrypted when the settings
 * mark credentials as encrypted; otherwise the passed settings object itself is returned.
 */
using System;
using MelveVo.Plugin.Payments.GlobalPayHostedCheckout;
using Nop.Core.Infrastructure;
using Nop.Services.Logging;
using Nop.Services.Security;

namespace MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Extentions
{
    public static class EncryptExtentions
    {
        public static GlobalPayHostedCheckoutSettings DecryptCredentials(this GlobalPayHostedCheckoutSettings pluginSettings)
        {
            if (!pluginSettings.EncryptCredentials)
            {
                return pluginSettings;
            }

            // Decrypted values are written into the object returned by Clone, not into the passed
            // settings.
            var decryptedSettings = pluginSettings.Clone();
            var encryptService = EngineContext.Current.Resolve<IEncryptionService>();

            try
            {
                decryptedSettings.SharedSecret = encryptService.DecryptText(pluginSettings.SharedSecret ?? "", "");
                decryptedSettings.RebatePassword = encryptService.DecryptText(pluginSettings.RebatePassword ?? "", "");
            }
            catch (Exception ex)
            {
                // A decryption failure is logged and swallowed, and the clone is still returned.
                // Any field set before the exception is already decrypted; the rest stay as Clone
                // left them.
                EngineContext.Current.Resolve<ILogger>().ErrorAsync("Decrypt credentials", ex).Wait(); 
            }

            return decryptedSettings;
        }
    }
}
