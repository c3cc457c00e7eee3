/*
 * Runs the updater's main-plugin update and force-update calls against a Plugin and checks the
 * response line, the archives asked for and the files left in the plugin folder. The shared rules
 * leave Main empty, so any main plugin version fetched comes from an Instance rule's
 * MinMainPluginVersion, and the updater is then chosen against that version.
 */
using System.Net;
using Data.DTOs;
using Data.Enums;
using Xunit;

namespace Updater.Tests;

public class UpdateTests
{
   // No process has this id: the tests never stop a live process, whose restart would end the test run.
   private const int NoProcess = int.MaxValue;

   /// <summary>
   /// Instance 2.0.0 needs main 1.0.0, already installed; Instance 3.0.0 needs 1.1.0, which updater
   /// 1.0.0 and 2.0.0 hold, 3.0.0 does not as it ends at 1.0.5, and 4.0.0 is Depricated, so 2.0.0
   /// is the newest.
   /// </summary>
   private const string Rules = """
      {
        "Instance": {
          "1.0.0": { "SdkVersion": "8.0", "MinMainPluginVersion": "1.0.0" },
          "2.0.0": { "SdkVersion": "8.0", "MinMainPluginVersion": "1.0.0" },
          "3.0.0": { "SdkVersion": "8.0", "MinMainPluginVersion": "1.1.0" }
        },
        "Main": {},
        "Updater": {
          "1.0.0": { "MinMainPluginVersion": "1.0.0" },
          "2.0.0": { "MinMainPluginVersion": "1.1.0" },
          "3.0.0": { "MinMainPluginVersion": "1.0.0", "MaxMainPluginVersion": "1.0.5" },
          "4.0.0": { "MinMainPluginVersion": "1.0.0", "Depricated": true }
        }
      }
      """;

   [Fact]
   public void UpdateMainExtractsTheMainPluginArchive()
   {
      using var plugin = new Plugin(Rules);
      // The archive is placed where a check would leave it, in LocalPath under the main plugin's
      // file name.
      var archive = Path.Combine(plugin.LocalPath, "Get.Front.Demo_1_1_0.zip");
      File.WriteAllBytes(archive, Plugin.Archive("Get.Front.Demo_1_1_0"));

      var (output, _) = plugin.Run(ConsoleAppMethod.UpdateMainRequest,
         new ConsoleAppDataUpdateMainRequest { LocalPath = plugin.LocalPath, PluginName = "Demo", FrontProcessId = NoProcess });

      Assert.Equal(Plugin.SuccessLine(ConsoleAppMethod.UpdateMainRequest), output);
      // It is unpacked straight into LocalPath, not into a folder of its own, and then removed.
      Assert.True(File.Exists(Path.Combine(plugin.LocalPath, "Get.Front.Demo_1_1_0.txt")));
      Assert.False(File.Exists(archive));
   }

   [Fact]
   public void UpdateMainWithoutAnArchiveLogsTheError()
   {
      using var plugin = new Plugin(Rules);

      var (output, log) = plugin.Run(ConsoleAppMethod.UpdateMainRequest,
         new ConsoleAppDataUpdateMainRequest { LocalPath = plugin.LocalPath, PluginName = "Demo", FrontProcessId = NoProcess });

      // Without an archive the error is logged, yet the answer still reports success and the call
      // is logged as processed.
      Assert.Equal(Plugin.SuccessLine(ConsoleAppMethod.UpdateMainRequest), output);
      Assert.Contains("[ERR] - Error extract zip file to directory.", log);
      Assert.Contains("'UpdateMainRequest' processed.", log);
   }

   [Fact]
   public void ForceUpdateFetchesTheInstanceWhenTheMainPluginSuffices()
   {
      using var plugin = new Plugin(Rules);

      var (output, _) = plugin.Run(ConsoleAppMethod.ForceUpdateRequest, plugin.ForceRequest(new Version(2, 0, 0)));

      Assert.Equal(Plugin.SuccessLine(ConsoleAppMethod.ForceUpdateRequest), output);
      // Instance 2.0.0 needs main 1.0.0, which ForceRequest already has, so neither main plugin
      // nor updater is asked for.
      Assert.Equal(["Instance_2_0_0.zip"], plugin.Fetched);
      Assert.True(File.Exists(Path.Combine(plugin.LocalPath, "Instance_2_0_0", "Instance_2_0_0.txt")));
   }

   [Fact]
   public void ForceUpdateInstallsTheMainPluginAndUpdaterThatTheInstanceNeeds()
   {
      using var plugin = new Plugin(Rules);

      var (output, _) = plugin.Run(ConsoleAppMethod.ForceUpdateRequest, plugin.ForceRequest(new Version(3, 0, 0)));

      // Once a main plugin was installed as well, the answer names UpdateMainRequest rather than
      // ForceUpdateRequest.
      Assert.Equal(Plugin.SuccessLine(ConsoleAppMethod.UpdateMainRequest), output);
      // Main has no rules, yet 1.1.0 is fetched because Instance 3.0.0 needs it, and updater 2.0.0
      // is the newest that holds it.
      Assert.Equal(["Instance_3_0_0.zip", "Get.Front.Demo_1_1_0.zip", "Updater_2_0_0.zip"], plugin.Fetched);
      Assert.True(File.Exists(Path.Combine(plugin.LocalPath, "Updater_2_0_0", "Updater_2_0_0.txt")));
      // The main archive is unpacked into LocalPath and removed, as in
      // UpdateMainExtractsTheMainPluginArchive.
      Assert.True(File.Exists(Path.Combine(plugin.LocalPath, "Get.Front.Demo_1_1_0.txt")));
      Assert.False(File.Exists(Path.Combine(plugin.LocalPath, "Get.Front.Demo_1_1_0.zip")));
   }

   [Theory]
   [InlineData(false, new[] { "Instance_3_0_0.zip" })]
   [InlineData(true, new[] { "Get.Front.Demo_1_1_0.zip", "Updater_2_0_0.zip" })]
   public void ForceUpdateAnswersFailureWhenTheRepositoryLacksAnArchive(bool instanceThere, string[] fetched)
   {
      using var plugin = new Plugin(Rules);
      plugin.Status = HttpStatusCode.NotFound;
      if (instanceThere)
      {
         // An existing Instance_3_0_0 folder counts as the Instance being present: it is not asked
         // for, and the main plugin and updater are still asked for despite their 404s.
         Directory.CreateDirectory(Path.Combine(plugin.LocalPath, "Instance_3_0_0"));
      }

      var (output, _) = plugin.Run(ConsoleAppMethod.ForceUpdateRequest, plugin.ForceRequest(new Version(3, 0, 0)));

      // Either way the answer is ForceUpdateRequest with Success false; without the folder the
      // Instance's 404 ends the run.
      Assert.Equal("""{"Type":"Response","Method":"ForceUpdateRequest","Data":{"Success":false}}""" + Environment.NewLine, output);
      Assert.Equal(fetched, plugin.Fetched);
   }

   [Theory]
   [InlineData(null, "[WRN] - Version is null. ForceUpdate aborted.")]
   [InlineData("1.0.0", "[INF] - Instance version is current '1.0.0'")]
   public void ForceUpdateEndsEarly(string? version, string logged)
   {
      using var plugin = new Plugin(Rules);

      // A null Version stops at once, and 1.0.0 equals the installed Instance; neither writes an
      // answer or asks the repository for anything.
      var (output, log) = plugin.Run(ConsoleAppMethod.ForceUpdateRequest, plugin.ForceRequest(version == null ? null : Version.Parse(version)));

      Assert.Empty(output);
      Assert.Empty(plugin.Fetched);
      Assert.Contains(logged, log);
   }
}
