/*
 * Converts a message between plugin and updater to and from JSON with the fields Type, Method and
 * Data. Reading parses the whole object first, so Method is known before Data is turned into the
 * request class it names. Writing goes through an anonymous object, so this converter is not
 * called again and Data is written with all fields of the type it holds at run time.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Data.DTOs;
using Data.Enums;

namespace Data.Helpers;

/// <summary>
/// Reads a message's <see cref="ConsoleAppMessageInfo.Data"/> as the request class that its method names,
/// and writes the data with all the fields of its own class.
/// </summary>
public class ConsoleAppMessageInfoJsonConverter : JsonConverter<ConsoleAppMessageInfo>
{
   public override ConsoleAppMessageInfo Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
   {
      var message = JsonElement.ParseValue(ref reader);
      // GetProperty throws when Type or Method is absent; the enums are read with the given
      // options, by name under JsonStringEnumConverter.
      var type = message.GetProperty(nameof(ConsoleAppMessageInfo.Type)).Deserialize<ConsoleAppMessageType>(options);
      var method = message.GetProperty(nameof(ConsoleAppMessageInfo.Method)).Deserialize<ConsoleAppMethod>(options);
      // An unknown method leaves Data as a plain JsonElement.
      var dataType = method switch
      {
         ConsoleAppMethod.CheckUpdateRequest => typeof(ConsoleAppDataCheckUpdateRequest),
         ConsoleAppMethod.UpdateMainRequest => typeof(ConsoleAppDataUpdateMainRequest),
         ConsoleAppMethod.ForceUpdateRequest => typeof(ConsoleAppDataForceUpdateRequest),
         _ => typeof(object),
      };
      // A missing Data gives null, and so does a JSON null.
      var data = message.TryGetProperty(nameof(ConsoleAppMessageInfo.Data), out var element) ? element.Deserialize(dataType, options) : null;

      return new ConsoleAppMessageInfo(type, method, data);
   }

   public override void Write(Utf8JsonWriter writer, ConsoleAppMessageInfo value, JsonSerializerOptions options)
   {
      JsonSerializer.Serialize(writer, new { value.Type, value.Method, value.Data }, options);
   }
}
