/*
 * Looks for settings.json beside the executing assembly and, when it is present, deserializes it
 * into UpdaterSettings with the shared JsonHelper options.
 */
using System.Reflection;
using System.Text.Json;
using Data.Helpers;
using Updater.Dtos;

namespace Updater.Helpers
{
   internal static class SettingsHelper
   {
      internal static void CheckAndOverrideSettings()
      {
         var filePath = LocalPath + $"/{SettingsFileName}";

         // A missing file is skipped without error.
         if (!File.Exists(filePath))
         {
            return;
         }

         var updaterSettings = JsonSerializer.Deserialize<UpdaterSettings>(File.ReadAllText(filePath), JsonHelper.JsonSerializerOptions);
      }

      private const string SettingsFileName = "settings.json";
      /// <summary>
      /// Resolved once, at type initialization, from the assembly location.
      /// </summary>
      public static readonly string LocalPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
   }
}
