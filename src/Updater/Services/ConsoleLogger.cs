using System.Text.Json;
using Data.DTOs;
using Data.Helpers;
using Serilog;
using Updater.Abstractions;

namespace Updater.Services;

/// <summary>
/// Logs to standard error and to the file log; writes the response, the one line that the plugin reads, to standard output.
/// </summary>
public class ConsoleLogger : IConsoleLogger
{
   public void Info(string message)
   {
      // Log lines go to standard error, so that standard output carries only the response.
      Console.Error.WriteLine($"[INF] {message}");
      // The :l format writes the string without quotes.
      Log.Information("{Message:l}", message);
   }

   public void Warn(string message)
   {
      Console.Error.WriteLine($"[WRN] {message}");
      Log.Warning("{Message:l}", message);
   }

   public void Error(string message)
   {
      Console.Error.WriteLine($"[ERR] {message}");
      Log.Error("{Message:l}", message);
   }

   public void Error(Exception exception)
   {
      Console.Error.WriteLine($"[ERR] {exception.GetType().Name}: {exception.Message}");
      Log.Error(exception, "{Message:l}", exception.Message);
   }

   public void Response(ConsoleAppMessageInfo response)
   {
      var json = JsonSerializer.Serialize(response, JsonHelper.JsonSerializerOptions);
      // The default serializer writes no newlines, so this single line holds the whole response.
      Console.Out.WriteLine(json);
      Log.Information("Response: {Message:l}", json);
   }
}
