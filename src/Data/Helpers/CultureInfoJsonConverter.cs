using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Data.Helpers;

/// <summary>
/// Reads and writes a <see cref="CultureInfo"/> as its name, such as "ru-RU".
/// </summary>
public class CultureInfoJsonConverter : JsonConverter<CultureInfo>
{
   public override CultureInfo Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
   {
      // A null name throws, and so does a name that is not a known culture.
      return CultureInfo.GetCultureInfo(reader.GetString()!);
   }

   public override void Write(Utf8JsonWriter writer, CultureInfo value, JsonSerializerOptions options)
   {
      // Writes the Name, which Read turns back into the same culture.
      writer.WriteStringValue(value.Name);
   }
}
