namespace Data.DTOs;

/// <summary>
/// The rules in <c>rules.json</c>: for each part of the plugin, its versions and what each of them needs.
/// </summary>
public class UpdateRulesInfo
{
   /// <summary>
   /// Each map's keys are the versions as written in rules.json, such as "1.0.0".
   /// </summary>
   public Dictionary<Version, InstancePluginRuleInfo> Instance { get; set; } = new();
   public Dictionary<Version, MainPluginRuleInfo> Main { get; set; } = new();
   public Dictionary<Version, UpdaterPluginRuleInfo> Updater { get; set; } = new();
}
