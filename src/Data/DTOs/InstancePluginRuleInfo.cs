/*
 * One Instance version's rule: needed SDK, lowest main plugin, successor, allowed terminals and
 * flags.
 */
namespace Data.DTOs;

public class InstancePluginRuleInfo
{
   public string SdkVersion { get; set; } = string.Empty;
   public Version? MinMainPluginVersion { get; set; }
   public Version? UpdateTo { get; set; }
   public List<Guid>? ForTerminals { get; set; }
   public bool IsPreview { get; set; }
   public bool Depricated { get; set; }
}
