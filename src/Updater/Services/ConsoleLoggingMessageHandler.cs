using Updater.Abstractions;

namespace Updater.Services;

/// <summary>
/// Shows the plugin's messages through the console logger, each at its own level.
/// </summary>
public class ConsoleLoggingMessageHandler : IShowMessageHandler
{
   private readonly IConsoleLogger _logger;

   public ConsoleLoggingMessageHandler(IConsoleLogger logger)
   {
      _logger = logger;
   }

   /// <summary>
   /// These messages reach standard error and the file log, and never standard output.
   /// </summary>
   public void ShowInfoMessage(string message) => _logger.Info(message);

   public void ShowWarnMessage(string message) => _logger.Warn(message);

   public void ShowErrorMessage(string message) => _logger.Error(message);
}
