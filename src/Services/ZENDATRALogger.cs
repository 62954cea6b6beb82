using System.Globalization;
using System.IO;
using Microsoft.AspNetCore.Hosting;

namespace MelveVo.Plugin.Payments.SveaCheckout.Services;

/// <summary>
/// The plug-in's own log file (App_Data under the content root): timestamped lines, appended one
/// writer at a time; the shop owner downloads or clears it on the configuration page.
/// </summary>
public class ZENDATRALogger
{
    private static readonly SemaphoreSlim _fileLock = new(1, 1);

    private readonly string _logFilePath;

    public ZENDATRALogger(IWebHostEnvironment webHostEnvironment)
    {
        _logFilePath = Path.Combine(webHostEnvironment.ContentRootPath, "App_Data", PluginLog.SystemName + ".log");
    }

    public string GetLogFilePath() => _logFilePath;

    public async Task LogMessageAsync(string message)
    {
        var line = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + message + Environment.NewLine;

        await _fileLock.WaitAsync();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_logFilePath));
            await File.AppendAllTextAsync(_logFilePath, line);
        }
        finally
        {
            _fileLock.Release();
        }
    }

    public Task DebugAsync(string message) => LogMessageAsync(message);

    /// <summary>Reads the whole log file, or null when there is none.</summary>
    public async Task<byte[]> ReadAllBytesAsync()
    {
        await _fileLock.WaitAsync();
        try
        {
            return File.Exists(_logFilePath) ? await File.ReadAllBytesAsync(_logFilePath) : null;
        }
        finally
        {
            _fileLock.Release();
        }
    }

    public void ClearLogFile()
    {
        _fileLock.Wait();
        try
        {
            if (File.Exists(_logFilePath))
                File.WriteAllText(_logFilePath, string.Empty);
        }
        finally
        {
            _fileLock.Release();
        }
    }
}
