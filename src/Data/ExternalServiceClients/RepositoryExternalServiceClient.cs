/*
 * Downloads one archive over HTTP into a folder and, when asked, unpacks it into a second folder
 * and deletes the archive. Any failure is logged as a warning, whatever was written is removed,
 * and false is returned.
 */
using System.IO.Compression;
using Data.Abstractions;

namespace Data.ExternalServiceClients;

/// <summary>
/// Fetches the plugin's archives from a repository, any HTTP server of static files.
/// </summary>
public class RepositoryExternalServiceClient : IExternalServiceClient
{
   private readonly ILoggerService _logger;
   /// <summary>
   /// One HttpClient serves every download of this client and is disposed with it.
   /// </summary>
   private readonly HttpClient _httpClient = new();

   public RepositoryExternalServiceClient(ILoggerService logger)
   {
      _logger = logger;
   }

   public async Task<bool> TryGetZipFile(string url, string fileName, string path, string extractPath)
   {
      // The address is url, a slash and fileName; the file keeps fileName inside path.
      var address = url + "/" + fileName;
      var filePath = Path.Combine(path, fileName);
      var extract = !string.IsNullOrEmpty(extractPath);

      try
      {
         // The block ends before extraction, so the archive's file stream is already closed when
         // the zip is opened.
         using (var response = await _httpClient.GetAsync(address))
         {
            // A non-success status throws here, before any file is created.
            response.EnsureSuccessStatusCode();
            await using var file = File.Create(filePath);
            await response.Content.CopyToAsync(file);
         }

         if (extract)
         {
            ZipFile.ExtractToDirectory(filePath, extractPath);
            File.Delete(filePath);
         }

         return true;
      }
      catch (Exception ex)
      {
         _logger.Warn($"Failed to get '{address}': {ex.Message}");

         // Removes a partly written archive and, with extraction, the target folder, so a failed
         // fetch leaves neither behind.
         if (File.Exists(filePath))
         {
            File.Delete(filePath);
         }

         if (extract && Directory.Exists(extractPath))
         {
            Directory.Delete(extractPath, true);
         }

         return false;
      }
   }

   public void Dispose()
   {
      _httpClient.Dispose();
   }
}
