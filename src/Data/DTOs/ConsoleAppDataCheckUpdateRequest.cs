/*
 * The data of a check-update request: where the plugin lives and its repository addresses, the SDK
 * it runs on and supports, the installed version of each part, and whether previews and one
 * terminal's rules may be chosen.
 */
using System.Globalization;

namespace Data.DTOs;

public class ConsoleAppDataCheckUpdateRequest
{
   public string LocalPath { get; set; } = string.Empty;
   public string PluginName { get; set; } = string.Empty;
   public string PluginPathUrl { get; set; } = string.Empty;
   public string UpdaterPathUrl { get; set; } = string.Empty;
   public string CurrentSdkVersion { get; set; } = string.Empty;
   public List<string> SupportedSdkVersions { get; set; } = new();
   /// <summary>
   /// Null when no Instance is installed; the tests then expect the newest rule that the filters
   /// leave.
   /// </summary>
   public Version? InstancePluginVersion { get; set; }
   public Version? MainPluginVersion { get; set; }
   public Version? UpdaterPluginVersion { get; set; }
   public bool AllowPreview { get; set; }
   public Guid? TerminalId { get; set; }
   public CultureInfo Culture { get; set; } = CultureInfo.InvariantCulture;
}
