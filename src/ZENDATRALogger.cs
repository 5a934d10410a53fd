/*
 * Appends UTC-timestamped lines to App_Data/GlobalPayHostedCheckout.log under the application base
 * directory, but only when the instance was built with the debug flag on. The admin can read or
 * delete the file whatever the flag is. A static semaphore lets only one write or delete run at a
 * time across all instances.
 */
namespace MelveVo.Plugin.Payments.GlobalPayHostedCheckout;

/// <summary>
/// The plugin's debug log file; messages are written only when debug info is on
/// </summary>
public class ZENDATRALogger
{
    #region Fields

    /// <summary>
    /// This is static because the logger is scoped, so the many instances must share one lock for
    /// the single file.
    /// </summary>
    private static readonly SemaphoreSlim _fileLock = new(1, 1);
    private readonly bool _showDebugInfo;

    #endregion

    #region Ctor

    public ZENDATRALogger(bool showDebugInfo)
    {
        _showDebugInfo = showDebugInfo;
    }

    #endregion

    #region Methods

    public string GetLogFilePath() => Path.Combine(AppContext.BaseDirectory, "App_Data", "GlobalPayHostedCheckout.log");

    public async Task LogMessageAsync(string message)
    {
        // With the flag off nothing is written, but reading and clearing still work.
        if (!_showDebugInfo)
            return;

        await _fileLock.WaitAsync();
        try
        {
            // The folder is created on every write, so a deleted App_Data folder does not stop
            // logging.
            Directory.CreateDirectory(Path.GetDirectoryName(GetLogFilePath()));
            await File.AppendAllTextAsync(GetLogFilePath(), $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
        }
        finally
        {
            _fileLock.Release();
        }
    }

    public void ClearLogFile()
    {
        // Waits synchronously, blocking the calling thread while a write holds the lock.
        _fileLock.Wait();
        try
        {
            // Deleting a file that does not exist raises no error.
            File.Delete(GetLogFilePath());
        }
        finally
        {
            _fileLock.Release();
        }
    }

    /// <summary>The log file's content, or null when there is none</summary>
    public async Task<byte[]> ReadAllBytesAsync() => File.Exists(GetLogFilePath()) ? await File.ReadAllBytesAsync(GetLogFilePath()) : null;

    #endregion
}
