/*
 * Which parts are due and whether the check succeeded, the latter written both as "Success" and
 * "success".
 */
using System.Text.Json.Serialization;

namespace Data.DTOs;

public class ConsoleAppDataCheckUpdateResponse
{
   public bool IsNeedUpdateInstance { get; set; }
   public bool IsNeedUpdateMainPlugin { get; set; }
   public bool IsNeedUpdateUpdater { get; set; }
   public bool Success { get; set; }

   [JsonPropertyName("success")]
   public bool SuccessCameCase { get; set; }
}
