using System.Text.Json;
using System.Text.Json.Serialization;

namespace Data.Helpers;

public static class JsonHelper
{
   /// <summary>
   /// The options of every message and of <c>rules.json</c>: enums and cultures by name, a message's data by its method.
   /// </summary>
   public static JsonSerializerOptions JsonSerializerOptions { get; } = new()
   {
      Converters = { new JsonStringEnumConverter(), new CultureInfoJsonConverter(), new ConsoleAppMessageInfoJsonConverter() },
   };
}
