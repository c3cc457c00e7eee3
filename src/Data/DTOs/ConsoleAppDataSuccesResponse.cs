/*
 * The answer to an update, holding only whether it succeeded.
 */
namespace Data.DTOs;

public class ConsoleAppDataSuccesResponse
{
   public ConsoleAppDataSuccesResponse(bool success)
   {
      Success = success;
   }

   public bool Success { get; }
}
