/*
 * Works out the licence status from two sources: a trial start stored as a store setting, and the
 * licence server's answer to a JSON POST of the serial number and store URL. Server answers are
 * cached in a static map keyed by serial number and store URL for the life of the process. Only
 * RefreshRegisterAsync replaces a cached answer. Each instance, which is scoped, keeps the errors
 * and debug text of its own most recent server request.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using Nop.Core;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Payments.GlobalPayHostedCheckout;

/// <summary>
/// The plugin's licence checker. Without a serial number the plugin runs a 30-day trial that starts the first time
/// the status is asked; with one, only the licence server's acceptance registers it.
/// </summary>
public class TestDataPlugin
{
    #region Fields

    /// <summary>
    /// The value under this key is a UTC time in round-trip ("o") format.
    /// </summary>
    public const string TrialStartKey = "melvevo.globalpayhostedcheckout.trialstart";
    public const int TrialDays = 30;
    /// <summary>
    /// If this environment variable is unset or blank, every server request ends as a refusal.
    /// </summary>
    public const string LicenseServerVariable = "MELVEVO_LICENSE_SERVER_URL";

    /// <summary>
    /// Status matters only when Accepted is true; a refusal always carries BadSerialNumber and a
    /// non-null Reason.
    /// </summary>
    private record Answer(bool Accepted, LicenseStatus Status, string Reason);

    /// <summary>
    /// This map is shared by all instances and requests. A cached refusal is kept as well, so it is
    /// not asked again until RefreshRegisterAsync runs.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Answer> _answers = new();
    /// <summary>
    /// A timeout after 30 seconds throws, which AskServerAsync catches and turns into a refusal.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly ISettingService _settingService;
    private readonly IStoreContext _storeContext;
    private readonly IWebHelper _webHelper;
    private readonly List<string> _errors = new();
    /// <summary>
    /// The debug text is replaced by each request made through this instance.
    /// </summary>
    private string _debug = string.Empty;

    #endregion

    #region Ctor

    public TestDataPlugin(ISettingService settingService, IStoreContext storeContext, IWebHelper webHelper)
    {
        _settingService = settingService;
        _storeContext = storeContext;
        _webHelper = webHelper;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Only a missing start begins the trial; a stored start that can't be read, or that lies in the future, is a trial that has ended
    /// </summary>
    private async Task<DateTime> GetTrialEndAsync()
    {
        var start = await _settingService.GetSettingByKeyAsync<string>(TrialStartKey);
        if (string.IsNullOrEmpty(start))
        {
            // The first call stores the current time and starts the trial; for example, a start at
            // noon on day 1 ends at noon on day 31.
            var now = DateTime.UtcNow;
            await _settingService.SetSettingAsync(TrialStartKey, now.ToString("o", CultureInfo.InvariantCulture));
            return now.AddDays(TrialDays);
        }

        // RoundtripKind keeps the stored value as UTC so that it compares correctly with UtcNow.
        // Today's UTC midnight is never later than now, so a returned midnight always means the
        // trial is over.
        if (!DateTime.TryParse(start, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var trialStart) || trialStart > DateTime.UtcNow)
            return DateTime.UtcNow.Date;

        return trialStart.AddDays(TrialDays);
    }

    /// <summary>
    /// Surrounding spaces are trimmed and a missing number becomes empty, which callers treat as
    /// "no serial number".
    /// </summary>
    private async Task<string> GetSerialNumberAsync() =>
        (await _settingService.LoadSettingAsync<GlobalPayHostedCheckoutSettings>()).SerialNumber?.Trim() ?? string.Empty;

    /// <summary>
    /// Sends a request to the licence server; anything but its acceptance is a refusal with a reason
    /// </summary>
    private async Task<Answer> AskServerAsync(string action, string serialNumber)
    {
        // Errors are cleared first, so HasErrors reflects only this request.
        _errors.Clear();
        var url = Environment.GetEnvironmentVariable(LicenseServerVariable);
        var request = new { action, product = PluginLog.SystemName, serialNumber, storeUrl = await GetStoreUrlAsync() };
        // The request is recorded before it is sent, so GetDebug shows what was sent even when
        // sending fails.
        _debug = $"POST {url}{Environment.NewLine}{JsonSerializer.Serialize(request)}";
        Answer answer;
        try
        {
            // Throwing here sends a missing URL down the same refusal path as a network failure.
            if (string.IsNullOrWhiteSpace(url))
                throw new InvalidOperationException("no licence server is set");

            using var response = await _http.PostAsJsonAsync(url, request);
            var body = await response.Content.ReadAsStringAsync();
            _debug += $"{Environment.NewLine}{(int)response.StatusCode}{Environment.NewLine}{body}";
            using var json = JsonDocument.Parse(body);
            var root = json.RootElement;
            // Acceptance requires both a success status code and a JSON true for "accepted"; a
            // string "true" counts as a refusal. A body that is not JSON throws in Parse and also
            // ends as a refusal.
            var accepted = response.IsSuccessStatusCode && root.TryGetProperty("accepted", out var a) && a.ValueKind == JsonValueKind.True;
            // An accepted answer is Expired only when "status" is exactly "Expired"; a missing or
            // different value gives Registered. A non-string status throws in GetString and is
            // caught.
            var status = accepted && root.TryGetProperty("status", out var s) && s.GetString() == nameof(LicenseStatus.Expired) ? LicenseStatus.Expired : LicenseStatus.Registered;
            var reason = root.TryGetProperty("reason", out var r) ? r.GetString() : null;
            answer = accepted ? new Answer(true, status, reason) : new Answer(false, LicenseStatus.BadSerialNumber, reason ?? "the licence server refused the request");
        }
        catch (Exception ex)
        {
            _debug += $"{Environment.NewLine}{ex.Message}";
            // Every exception, whether network, timeout or malformed JSON, becomes a
            // BadSerialNumber refusal carrying the exception message.
            answer = new Answer(false, LicenseStatus.BadSerialNumber, $"The licence server can't be reached: {ex.Message}");
        }

        if (!answer.Accepted)
            _errors.Add(answer.Reason);
        return answer;
    }

    private async Task<Answer> GetAnswerAsync(string serialNumber)
    {
        // The key includes the store URL, so each store URL gets its own answer. Only the first
        // lookup for a key contacts the server.
        var key = $"{serialNumber}|{await GetStoreUrlAsync()}";
        if (!_answers.TryGetValue(key, out var answer))
            _answers[key] = answer = await AskServerAsync("register", serialNumber);
        return answer;
    }

    #endregion

    #region Methods

    public async Task<LicenseStatus> GetLicenseStatusAsync()
    {
        // The trial is checked first, which also starts it if no start is stored, even when a
        // serial number is set.
        var inTrial = DateTime.UtcNow < await GetTrialEndAsync();
        var serialNumber = await GetSerialNumberAsync();
        if (string.IsNullOrEmpty(serialNumber))
            return inTrial ? LicenseStatus.Unregistered : LicenseStatus.TrialExpired;

        var answer = await GetAnswerAsync(serialNumber);
        if (answer.Accepted)
            return answer.Status;
        // A refused serial number reports BadSerialNumber only while the trial runs; once the
        // trial has ended it reports TrialExpired.
        return inTrial ? LicenseStatus.BadSerialNumber : LicenseStatus.TrialExpired;
    }

    public async Task<string> GetMessageAboutLicenceAsync()
    {
        var status = await GetLicenseStatusAsync();
        // This reads the trial end again. The previous line has already stored any missing start,
        // so this read adds no second write.
        var trialEnd = GetTrialPeriodEnd();
        return status switch
        {
            LicenseStatus.Registered => string.Empty,
            LicenseStatus.Expired => "The licence has expired. Renew it to go on taking payments.",
            LicenseStatus.Unregistered => $"Trial version: the trial period ends on {trialEnd}. Enter a serial number on the configure page.",
            LicenseStatus.BadSerialNumber => $"The serial number was refused: {(await GetAnswerAsync(await GetSerialNumberAsync())).Reason}. The trial period ends on {trialEnd}.",
            _ => $"The trial period ended on {trialEnd}. Enter a valid serial number to go on taking payments."
        };
    }

    /// <summary>
    /// The current store's trimmed URL is used when it is not empty; otherwise the store location
    /// comes from the web helper.
    /// </summary>
    public async Task<string> GetStoreUrlAsync() => (await _storeContext.GetCurrentStoreAsync())?.Url?.Trim() is { Length: > 0 } url ? url : _webHelper.GetStoreLocation();

    /// <summary>
    /// Blocks on the asynchronous setting read. Only the date is returned, in invariant yyyy-MM-dd
    /// form.
    /// </summary>
    public string GetTrialPeriodEnd() => GetTrialEndAsync().GetAwaiter().GetResult().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Sends the serial number and the store URL to the licence server and keeps its answer
    /// </summary>
    public async Task RefreshRegisterAsync()
    {
        var serialNumber = await GetSerialNumberAsync();
        if (string.IsNullOrEmpty(serialNumber))
            return;

        // Always contacts the server and overwrites the cached answer, even with a refusal.
        _answers[$"{serialNumber}|{await GetStoreUrlAsync()}"] = await AskServerAsync("register", serialNumber);
    }

    /// <summary>
    /// Asks the licence server to renew the trial; when it agrees, the trial starts again from today
    /// </summary>
    public async Task<bool> RenewTrialPeriodAsync()
    {
        // The renewal is sent even when the serial number is empty. It does not change the cached
        // register answers.
        var answer = await AskServerAsync("renew", await GetSerialNumberAsync());
        if (!answer.Accepted)
            return false;

        // On acceptance the trial end becomes 30 days from now.
        await _settingService.SetSettingAsync(TrialStartKey, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
        return true;
    }

    public string GetDebug() => _debug;

    public bool HasErrors() => _errors.Any();

    /// <summary>
    /// Returns the live list, which the next server request clears.
    /// </summary>
    public IList<string> GetErrors() => _errors;

    #endregion
}
