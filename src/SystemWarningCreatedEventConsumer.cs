/*
 * Adds a licence warning to the admin system warnings. On each SystemWarningCreatedEvent, it asks
 * the injected TestDataPlugin for a message and, if one exists, appends it with the plugin system
 * name in front.
 */
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;

namespace MelveVo.Plugin.Payments.GlobalPayHostedCheckout;

public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
{
    #region Fields

    private readonly TestDataPlugin _plugin;

    #endregion

    #region Ctor

    public SystemWarningCreatedEventConsumer(TestDataPlugin plugin)
    {
        _plugin = plugin;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Handle event 
    /// </summary>
    /// <param name="eventMessage">Event</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
    {
        var message = await _plugin.GetMessageAboutLicenceAsync();

        // A null or empty message means there is nothing to report, so the warning list is left
        // unchanged.
        if (string.IsNullOrEmpty(message))
            return;

        // DontEncode makes the text render without HTML encoding, so any markup in the message
        // shows as markup.
        eventMessage.SystemWarnings.Add(new SystemWarningModel
        {
            Level = SystemWarningLevel.CopyrightRemovalKey,
            Text = $"{PluginLog.SystemName}: {message}",
            DontEncode = true
        });
    }

    #endregion
}
