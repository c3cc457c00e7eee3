using System.IO.Compression;

namespace Data.Helpers;

public static class ZipFileHalper
{
   /// <summary>
   /// Extracts each archive in <paramref name="sourceDirectory"/> whose file name holds one of <paramref name="names"/>
   /// into <paramref name="destinationDirectory"/>, then deletes it so that it is not installed twice.
   /// </summary>
   /// <exception cref="FileNotFoundException">No archive holds one of the names.</exception>
   public static void ExtractToDirectory(string sourceDirectory, List<string> names, string destinationDirectory, bool overwrite)
   {
      foreach (var name in names)
      {
         // Matches by substring, so "Demo" also takes "Get.Front.Demo_1_1_0.zip" and any other
         // archive whose name contains it.
         var archives = Directory.GetFiles(sourceDirectory, $"*{name}*.zip");

         if (archives.Length == 0)
         {
            // When this throws, the archives of earlier names are already extracted and deleted.
            throw new FileNotFoundException($"No archive of '{name}' in '{sourceDirectory}'.");
         }

         foreach (var archive in archives)
         {
            ZipFile.ExtractToDirectory(archive, destinationDirectory, overwrite);
            File.Delete(archive);
         }
      }
   }
}
