/*
 * Logger contract that adds reporting of console app message responses to ILoggerService.
 */
using Data.Abstractions;
using Data.DTOs;

namespace Updater.Abstractions;

public interface IConsoleLogger : ILoggerService
{
   void Response(ConsoleAppMessageInfo response);
}
