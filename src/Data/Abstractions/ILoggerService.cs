namespace Data.Abstractions;

/// <summary>
/// Writes the updater's log.
/// </summary>
public interface ILoggerService
{
   /// <summary>
   /// Three levels of plain text, plus an overload that logs an exception.
   /// </summary>
   void Info(string message);
   void Warn(string message);
   void Error(string message);
   void Error(Exception exception);
}
