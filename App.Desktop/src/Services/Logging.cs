using System.IO;
using Serilog;

namespace App.Desktop.Services;

/// <summary>Serilog setup: one log file a day in the data folder's log folder.</summary>
public static class Logging
{
    /// <summary>Keeps the files of the last 31 days.</summary>
    public static void Configure(string folder)
    {
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(Path.Combine(folder, "log-.txt"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 31)
            .CreateLogger();
    }
}
