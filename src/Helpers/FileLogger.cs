/*
 * Sets the global Serilog logger to write every level, from Verbose up, to a file.
 */
using Serilog;
using Serilog.Events;

namespace Updater.Helpers;

internal static class FileLogger
{
   public static void Initialize()
   {
      // The folder is named after the date at Initialize time, so runs started on the same day
      // share one Updater.log.
      var logFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", $"{DateTime.Now:yyyy-MM-dd}", "Updater.log");

      Log.Logger = new LoggerConfiguration()
         .MinimumLevel.Verbose()
         .WriteTo.File(logFilePath, LogEventLevel.Verbose, outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff}] [{Level:u3}] - {Message}{NewLine}{Exception}")
         .CreateLogger();
   }
}
