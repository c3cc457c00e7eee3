/*
 * A force-update request: the main-update data plus the Instance version wanted, both repository
 * addresses, the installed version of each part and whether previews are allowed.
 */
namespace Data.DTOs;

public class ConsoleAppDataForceUpdateRequest : ConsoleAppDataUpdateMainRequest
{
   public Version? Version { get; set; }
   public string PluginPathUrl { get; set; } = string.Empty;
   public string UpdaterPathUrl { get; set; } = string.Empty;
   public Version? InstancePluginVersion { get; set; }
   public Version? MainPluginVersion { get; set; }
   public Version? UpdaterPluginVersion { get; set; }
   public bool AllowPreview { get; set; }
}
