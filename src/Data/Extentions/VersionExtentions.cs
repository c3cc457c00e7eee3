namespace Data.Extentions;

public static class VersionExtentions
{
   /// <summary>
   /// The form of a version in the names of archives and folders: 1.2.3 gives "1_2_3", null an empty string.
   /// </summary>
   public static string TransformVersion(this Version? version)
   {
      // Version.ToString keeps only the parts that are set, so 1.2 gives "1_2".
      return version?.ToString().Replace('.', '_') ?? string.Empty;
   }
}
