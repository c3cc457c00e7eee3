/*
 * Whether a message asks the updater or answers the plugin.
 */
namespace Data.Enums;

public enum ConsoleAppMessageType
{
   Request,
   Response,
}
