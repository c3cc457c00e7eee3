/*
 * Shows user messages at info, warning or error severity.
 */
namespace Updater.Abstractions;

public interface IShowMessageHandler
{
   void ShowInfoMessage(string message);
   void ShowWarnMessage(string message);
   void ShowErrorMessage(string message);
}
