using Data.Enums;

namespace Data.DTOs;

/// <summary>
/// A message between the plugin and the updater: a request in the third argument, a response on standard output.
/// </summary>
public class ConsoleAppMessageInfo
{
   public ConsoleAppMessageInfo(ConsoleAppMessageType type, ConsoleAppMethod method, object? data)
   {
      Type = type;
      Method = method;
      Data = data;
   }

   public ConsoleAppMessageType Type { get; }

   public ConsoleAppMethod Method { get; }

   /// <summary>
   /// Read as the request class that Method names, and null when the JSON has no Data.
   /// </summary>
   public object? Data { get; }
}
