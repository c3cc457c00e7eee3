/*
 * Checks that a start with two arguments, a message of JSON null or an empty third argument is
 * logged as an error and writes nothing on standard output.
 */
using Xunit;

namespace Updater.Tests;

public class StartTests
{
   [Theory]
   [InlineData(new[] { "Get.Front.Demo", "Updater" }, "Incorrect arguments lenght")]
   [InlineData(new[] { "Get.Front.Demo", "Updater", "null" }, "Incorrect plugin message info")]
   [InlineData(new[] { "Get.Front.Demo", "Updater", "" }, "System.Text.Json.JsonException")]
   public void AWrongStartIsLoggedAndEndsQuietly(string[] args, string logged)
   {
      var (output, log) = Plugin.Run(args);

      Assert.Empty(output);
      Assert.Contains("[ERR] - ", log);
      Assert.Contains(logged, log);
   }
}
