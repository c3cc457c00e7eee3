namespace Data.Abstractions;

/// <summary>
/// Client of the repository that serves the plugin's archives.
/// </summary>
public interface IExternalServiceClient : IDisposable
{
   /// <summary>
   /// Downloads <paramref name="url"/>/<paramref name="fileName"/> into <paramref name="path"/> and, when
   /// <paramref name="extractPath"/> is not empty, extracts it there and deletes the archive.
   /// </summary>
   /// <returns>True when the archive was received (and extracted).</returns>
   Task<bool> TryGetZipFile(string url, string fileName, string path, string extractPath);
}
