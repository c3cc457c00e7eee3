/*
 * Names the plugin folder and plugin, and a front process id.
 */
namespace Data.DTOs;

public class ConsoleAppDataUpdateMainRequest
{
   public string LocalPath { get; set; } = string.Empty;
   public string PluginName { get; set; } = string.Empty;
   public int FrontProcessId { get; set; }
}
