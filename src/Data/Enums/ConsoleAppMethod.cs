/*
 * The three calls the plugin can make, each with its request class.
 */
namespace Data.Enums;

public enum ConsoleAppMethod
{
   CheckUpdateRequest,
   UpdateMainRequest,
   ForceUpdateRequest,
}
