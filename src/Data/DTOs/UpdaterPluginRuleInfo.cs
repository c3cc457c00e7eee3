/*
 * One updater version's rule: the main plugin range it serves, its successor, flags.
 */
namespace Data.DTOs;

public class UpdaterPluginRuleInfo
{
   public Version? MinMainPluginVersion { get; set; }
   public Version? MaxMainPluginVersion { get; set; }
   public Version? UpdateTo { get; set; }
   public bool IsPreview { get; set; }
   public bool Depricated { get; set; }
}
