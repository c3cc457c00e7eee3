/*
 * Runs the updater's check-update call against a local repository and checks the line it answers
 * on standard output, the archives it asks for and where they end up. The cases walk each part's
 * rules with concrete versions: Instance, main plugin and updater, then a main plugin the SDK
 * cannot run, then a repository that answers 404 or sends bytes that are no zip. Every test builds
 * a new Plugin, so each starts from an empty temporary folder and an empty list of requests.
 */
using System.Globalization;
using System.Net;
using Data.Enums;
using Xunit;

namespace Updater.Tests;

public class CheckUpdateTests
{
   /// <summary>
   /// Instance 1.0.0 points to 1.1.0, which needs main plugin 1.1.0, and updater 1.1.0 needs that
   /// main plugin as well; so an installed Instance at 1.0.0 pulls all three parts up to 1.1.0.
   /// </summary>
   private const string Rules = """
      {
        "Instance": {
          "1.0.0": { "SdkVersion": "8.0", "MinMainPluginVersion": "1.0.0", "UpdateTo": "1.1.0" },
          "1.1.0": { "SdkVersion": "8.0", "MinMainPluginVersion": "1.1.0" }
        },
        "Main": { "1.0.0": { "SdkVersion": "8.0" }, "1.1.0": { "SdkVersion": "8.0" } },
        "Updater": { "1.0.0": { "MinMainPluginVersion": "1.0.0" }, "1.1.0": { "MinMainPluginVersion": "1.1.0" } }
      }
      """;

   /// <summary>
   /// Only 1.0.0 and 1.1.0 pass every filter: 2.0.0 is Depricated, 3.0.0 a preview, 4.0.0 on SDK
   /// 9.0, which CheckRequest does not list, and 5.0.0 for one terminal only.
   /// </summary>
   private const string Instances = """
      {"1.0.0":{"SdkVersion":"8.0","UpdateTo":"1.1.0"},"1.1.0":{"SdkVersion":"8.0"},"2.0.0":{"SdkVersion":"8.0","Depricated":true},
       "3.0.0":{"SdkVersion":"8.0","IsPreview":true},"4.0.0":{"SdkVersion":"9.0"},
       "5.0.0":{"SdkVersion":"8.0","ForTerminals":["0f8fad5b-d9cb-469f-a165-70867728950e"]}}
      """;

   /// <summary>
   /// The main chain runs 1.0.0, 1.1.0, 1.2.0; 1.3.0 and 1.4.0 are forced for 1.2.0, but 1.3.0 is
   /// reached only with previews allowed and 1.4.0, being Depricated, never.
   /// </summary>
   private const string Mains = """
      {"1.0.0":{"SdkVersion":"8.0","UpdateTo":"1.1.0"},"1.1.0":{"SdkVersion":"8.0","UpdateTo":"1.2.0"},"1.2.0":{"SdkVersion":"8.0"},
       "1.3.0":{"SdkVersion":"8.0","IsPreview":true,"ForcedFor":["1.2.0"]},"1.4.0":{"SdkVersion":"8.0","Depricated":true,"ForcedFor":["1.2.0"]}}
      """;

   /// <summary>
   /// Against main plugin 1.0.0, the default of CheckRequest: 1.0.0, 1.5.0 and 2.0.0 hold it, 3.0.0
   /// stops at 0.9.0, 4.0.0 starts at 1.1.0, 5.0.0 is a preview and 6.0.0 is Depricated.
   /// </summary>
   private const string Updaters = """
      {"1.0.0":{"MinMainPluginVersion":"1.0.0","UpdateTo":"1.5.0"},"1.5.0":{"MinMainPluginVersion":"1.0.0"},
       "2.0.0":{"MinMainPluginVersion":"0.1.0","MaxMainPluginVersion":"1.5.0"},"3.0.0":{"MinMainPluginVersion":"0.1.0","MaxMainPluginVersion":"0.9.0"},
       "4.0.0":{"MinMainPluginVersion":"1.1.0"},"5.0.0":{"MinMainPluginVersion":"1.0.0","IsPreview":true},"6.0.0":{"MinMainPluginVersion":"1.0.0","Depricated":true}}
      """;

   [Fact]
   public void FetchesAndReportsEachPartThatIsDue()
   {
      using var plugin = new Plugin(Rules);
      var request = plugin.CheckRequest();
      request.InstancePluginVersion = new Version(1, 0, 0);

      var (output, log) = plugin.Run(ConsoleAppMethod.CheckUpdateRequest, request);

      Assert.Equal("""{"Type":"Response","Method":"CheckUpdateRequest","Data":{"IsNeedUpdateInstance":true,"IsNeedUpdateMainPlugin":true,"IsNeedUpdateUpdater":true,"Success":true,"success":true}}""" + Environment.NewLine, output);
      // Asked for in the order Instance, main plugin, updater. The main plugin reaches 1.1.0 with
      // no UpdateTo of its own because Instance 1.1.0 requires it, and updater 1.1.0 is picked
      // against that new main version, not the installed 1.0.0.
      Assert.Equal(["Instance_1_1_0.zip", "Get.Front.Demo_1_1_0.zip", "Updater_1_1_0.zip"], plugin.Fetched);
      // Instance and updater archives are unpacked into a folder named after the archive, while
      // the main plugin's archive stays packed in LocalPath.
      Assert.True(File.Exists(Path.Combine(plugin.LocalPath, "Instance_1_1_0", "Instance_1_1_0.txt")));
      Assert.True(File.Exists(Path.Combine(plugin.LocalPath, "Updater_1_1_0", "Updater_1_1_0.txt")));
      Assert.True(File.Exists(Path.Combine(plugin.LocalPath, "Get.Front.Demo_1_1_0.zip")));
      // The request's culture, ru-RU, gives the notice of a new version in Russian.
      Assert.Contains("Доступна новая версия плагина", log);
   }

   /// <summary>
   /// Traced: Instances with previews gives 3.0.0 because 5.0.0 still lacks its terminal; Mains
   /// from 1.0.0 walks to 1.2.0 and with previews on to the forced 1.3.0; Updaters at 0.5.0, a
   /// version with no rule, takes the newest that holds main 1.0.0, 2.0.0 or with previews 5.0.0;
   /// updater 1.0.0 goes to 1.5.0 even with 5.0.0 allowed.
   /// </summary>
   [Theory]
   // Instance: a first install takes the newest rule left after Depricated, IsPreview, SdkVersion and ForTerminals; an installed one follows its UpdateTo.
   [InlineData("Instance", Instances, null, false, null, "Instance_1_1_0.zip")]
   [InlineData("Instance", Instances, null, true, null, "Instance_3_0_0.zip")]
   [InlineData("Instance", Instances, null, false, "0f8fad5b-d9cb-469f-a165-70867728950e", "Instance_5_0_0.zip")]
   [InlineData("Instance", Instances, "1.0.0", true, null, "Instance_1_1_0.zip")]
   // Main plugin: the UpdateTo chain, then a rule ForcedFor the version reached, unless Depricated or IsPreview.
   [InlineData("Main", Mains, "1.0.0", false, null, "Get.Front.Demo_1_2_0.zip")]
   [InlineData("Main", Mains, "1.0.0", true, null, "Get.Front.Demo_1_3_0.zip")]
   // Updater: the newest rule whose Min/MaxMainPluginVersion hold the main plugin, unless Depricated or IsPreview; an installed one follows its UpdateTo.
   [InlineData("Updater", Updaters, "0.5.0", false, null, "Updater_2_0_0.zip")]
   [InlineData("Updater", Updaters, "0.5.0", true, null, "Updater_5_0_0.zip")]
   [InlineData("Updater", Updaters, "1.0.0", true, null, "Updater_1_5_0.zip")]
   public void FollowsTheRulesOfEachPart(string part, string rules, string? installed, bool allowPreview, string? terminal, string fetched)
   {
      // Only the part under test gets the given rules; the other parts keep the defaults of
      // Plugin.Rules, under which nothing else is due.
      using var plugin = new Plugin(part switch
      {
         "Instance" => Plugin.Rules(instance: rules),
         "Main" => Plugin.Rules(main: rules),
         _ => Plugin.Rules(updater: rules),
      });
      var request = plugin.CheckRequest();
      var version = installed == null ? null : Version.Parse(installed);
      // The version goes to the part under test; MainPluginVersion stays 1.0.0 otherwise, and the
      // updater rules are measured against it.
      switch (part)
      {
         case "Instance": request.InstancePluginVersion = version; break;
         case "Main": request.MainPluginVersion = version; break;
         default: request.UpdaterPluginVersion = version; break;
      }
      request.AllowPreview = allowPreview;
      request.TerminalId = terminal == null ? null : Guid.Parse(terminal);

      var (output, _) = plugin.Run(ConsoleAppMethod.CheckUpdateRequest, request);

      Assert.Equal([fetched], plugin.Fetched);
      Assert.Contains("\"Success\":true", output);
   }

   [Fact]
   public void MovesAMainPluginWithoutARuleByTheRuleForcedForIt()
   {
      // Neither the installed Instance nor the installed main plugin has a rule of its own.
      using var plugin = new Plugin(Plugin.Rules(
         instance: """{"1.0.0":{"SdkVersion":"8.0","MinMainPluginVersion":"1.0.0"}}""",
         main: """{"1.1.0":{"SdkVersion":"8.0","ForcedFor":["0.9.0"]}}"""));
      var request = plugin.CheckRequest();
      request.InstancePluginVersion = new Version(0, 9, 0);
      request.MainPluginVersion = new Version(0, 9, 0);

      var (output, _) = plugin.Run(ConsoleAppMethod.CheckUpdateRequest, request);

      // Main 0.9.0 has no rule, yet 1.1.0 is forced for it and fetched; Instance 0.9.0, also
      // without a rule, stays where it is and Instance 1.0.0 is not installed in its place.
      Assert.Equal(["Get.Front.Demo_1_1_0.zip"], plugin.Fetched);
      Assert.Contains("\"IsNeedUpdateInstance\":false,\"IsNeedUpdateMainPlugin\":true", output);
   }

   [Theory]
   [InlineData("ru-RU", "Текущая версия приложения не поддерживает последнюю версию плагина. Обновите приложение.")]
   [InlineData("en-US", "The current version of the application does not support the latest version of the plugin. Update the application.")]
   public void WarnsOfAMainPluginThatTheSdkDoesNotSupport(string culture, string warning)
   {
      // Main 1.0.0 leads to 1.1.0 and to the forced 1.2.0, both on SDK 9.0 while the request runs
      // and supports only 8.0, so neither is fetched and only the warning remains.
      using var plugin = new Plugin(Plugin.Rules(main: """
         {"1.0.0":{"SdkVersion":"8.0","UpdateTo":"1.1.0"},"1.1.0":{"SdkVersion":"9.0"},"1.2.0":{"SdkVersion":"9.0","ForcedFor":["1.0.0"]}}
         """));
      var request = plugin.CheckRequest();
      // The request's culture decides the language of the warning.
      request.Culture = CultureInfo.GetCultureInfo(culture);

      var (output, log) = plugin.Run(ConsoleAppMethod.CheckUpdateRequest, request);

      Assert.Empty(plugin.Fetched);
      Assert.Contains("\"IsNeedUpdateMainPlugin\":false", output);
      Assert.Contains("[WRN] - " + warning, log);
   }

   [Theory]
   [InlineData(HttpStatusCode.NotFound, false, """{"IsNeedUpdateInstance":false,"IsNeedUpdateMainPlugin":false,"IsNeedUpdateUpdater":false,"Success":false,"success":false}""")]
   [InlineData(HttpStatusCode.OK, true, """{"IsNeedUpdateInstance":false,"IsNeedUpdateMainPlugin":true,"IsNeedUpdateUpdater":false,"Success":true,"success":true}""")]
   public void LeavesNothingOfWhatTheRepositoryFailedToGive(HttpStatusCode status, bool broken, string data)
   {
      using var plugin = new Plugin(Rules);
      // NotFound makes every archive request fail; Broken answers 200 with bytes that are no zip,
      // so the download succeeds and unpacking fails.
      plugin.Status = status;
      plugin.Broken = broken;
      var request = plugin.CheckRequest();
      request.InstancePluginVersion = new Version(1, 0, 0);

      var (output, log) = plugin.Run(ConsoleAppMethod.CheckUpdateRequest, request);

      // A 404 gives Success false with no part due. Broken bytes still give Success true with the
      // main plugin due, its archive being stored unopened, while Instance and updater are not
      // due.
      Assert.Equal($$$"""{"Type":"Response","Method":"CheckUpdateRequest","Data":{{{data}}}}""" + Environment.NewLine, output);
      Assert.Contains($"[WRN] - Failed to get '{plugin.Url}/Instance_1_1_0.zip'", log);
      // In both cases no extraction folder and no Instance archive are left in LocalPath.
      Assert.Empty(Directory.GetDirectories(plugin.LocalPath));
      Assert.False(File.Exists(Path.Combine(plugin.LocalPath, "Instance_1_1_0.zip")));
   }
}
