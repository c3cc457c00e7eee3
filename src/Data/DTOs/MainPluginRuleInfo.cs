/*
 * One main plugin version's rule: SDK, successor, versions it is forced for, flags.
 */
namespace Data.DTOs;

public class MainPluginRuleInfo
{
   public string SdkVersion { get; set; } = string.Empty;
   public Version? UpdateTo { get; set; }
   public List<Version>? ForcedFor { get; set; }
   public bool IsPreview { get; set; }
   public bool Depricated { get; set; }
}
