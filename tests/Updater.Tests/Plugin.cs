/*
 * Plays the plugin's side: a temporary plugin folder holding rules.json, and an HttpListener on a
 * free loopback port standing in for the repository, which records each file name asked for and
 * answers with a generated zip, an error status or bytes that are no zip. Run starts the updater
 * in-process with the start-up steps of Program.cs, captures standard output, then reads back and
 * deletes the day's file log. CheckRequest and ForceRequest build requests aimed at this folder
 * and repository; Dispose stops the listener and removes the folder.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Data.DTOs;
using Data.Enums;
using Data.Helpers;
using Serilog;
using Updater.Abstractions;
using Updater.Helpers;
using Xunit;

// The program's console and its file log are global: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Updater.Tests;

/// <summary>
/// A plugin's folder (LocalPath) with its rules.json, and a repository on 127.0.0.1 that answers each archive
/// asked for with a zip holding one file of the archive's name.
/// </summary>
internal sealed class Plugin : IDisposable
{
   /// <summary>
   /// The repository's HTTP server; Serve answers its requests until Dispose closes it.
   /// </summary>
   private readonly HttpListener _listener = new();

   public Plugin(string rules)
   {
      // LocalPath is created by its initializer, which runs before this body, so rules.json can be
      // written at once.
      File.WriteAllText(Path.Combine(LocalPath, "rules.json"), rules);
      // Port 0 lets the system pick a free port; the TCP listener is stopped right away so the
      // HttpListener can take that port.
      var freePort = new TcpListener(IPAddress.Loopback, 0);
      freePort.Start();
      Url = $"http://127.0.0.1:{((IPEndPoint)freePort.LocalEndpoint).Port}";
      freePort.Stop();
      _listener.Prefixes.Add(Url + "/");
      _listener.Start();
      // Serve runs on without being awaited, answering requests for the life of this object.
      _ = Serve();
   }

   public string LocalPath { get; } = Directory.CreateTempSubdirectory().FullName;
   public string Url { get; }
   /// <summary>
   /// Each file name asked for, in order, whatever the answer was.
   /// </summary>
   public List<string> Fetched { get; } = new();
   /// <summary>
   /// The status of every answer; a body is sent only with OK.
   /// </summary>
   public HttpStatusCode Status { get; set; } = HttpStatusCode.OK;
   /// <summary>
   /// When set, an OK answer carries bytes that are no zip, so the download succeeds and unpacking
   /// fails.
   /// </summary>
   public bool Broken { get; set; }

   /// <summary>
   /// The $$ prefix makes {{ }} the holes and keeps single braces literal. By default only main
   /// plugin 1.0.0 on SDK 8.0 has a rule, matching CheckRequest; Rules(instance: X) gives
   /// {"Instance":X,"Main":{"1.0.0":{"SdkVersion":"8.0"}},"Updater":{}}.
   /// </summary>
   public static string Rules(string instance = "{}", string main = """{"1.0.0":{"SdkVersion":"8.0"}}""", string updater = "{}") =>
      $$"""{"Instance":{{instance}},"Main":{{main}},"Updater":{{updater}}}""";

   public static byte[] Archive(string name)
   {
      var stream = new MemoryStream();
      // The archive must be disposed before ToArray, since the zip's closing records are written
      // then; leaveOpen true keeps the stream readable afterwards.
      using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
      using (var writer = new StreamWriter(zip.CreateEntry(name + ".txt").Open()))
      {
         writer.Write(name);
      }

      return stream.ToArray();
   }

   /// <summary>
   /// Starts the program as Program.cs does, with the plugin's three arguments.
   /// </summary>
   /// <returns>What it wrote on standard output, and its file log of the day.</returns>
   public static (string Output, string Log) Run(params string[] args)
   {
      // Console.Out is swapped for a StringWriter to capture the response line; the finally
      // restores it even when the run throws.
      var output = new StringWriter();
      var console = Console.Out;
      Console.SetOut(output);

      try
      {
         FileLogger.Initialize();
         SettingsHelper.CheckAndOverrideSettings();
         DependencyInjectionHelper.Initialize();
         DependencyInjectionHelper.GetService<IMainAppHandler>().Init(args).GetAwaiter().GetResult();
      }
      finally
      {
         Console.SetOut(console);
         // CloseAndFlush writes the file log out before it is read below.
         Log.CloseAndFlush();
      }

      // Deleting the log after reading it keeps the next test from seeing these lines.
      var logFile = Path.Combine(AppContext.BaseDirectory, "Logs", $"{DateTime.Now:yyyy-MM-dd}", "Updater.log");
      var log = File.ReadAllText(logFile);
      File.Delete(logFile);
      return (output.ToString(), log);
   }

   /// <summary>
   /// The third argument is the request message, serialized with the options the updater reads it
   /// with, so enums and the culture go by name.
   /// </summary>
   public (string Output, string Log) Run(ConsoleAppMethod method, object request) =>
      Run("Get.Front.Demo", "Updater", JsonSerializer.Serialize(
         new ConsoleAppMessageInfo(ConsoleAppMessageType.Request, method, request), JsonHelper.JsonSerializerOptions));

   /// <summary>
   /// The exact line a successful update answers with, newline included; under $$$ the JSON's
   /// single and double braces stay literal.
   /// </summary>
   public static string SuccessLine(ConsoleAppMethod method) =>
      $$$"""{"Type":"Response","Method":"{{{method}}}","Data":{"Success":true}}""" + Environment.NewLine;

   /// <summary>
   /// A check with no Instance installed, main plugin and updater at 1.0.0, SDK 8.0 running and
   /// supported, previews off, no terminal, both addresses this repository and a ru-RU culture.
   /// </summary>
   public ConsoleAppDataCheckUpdateRequest CheckRequest() => new()
   {
      LocalPath = LocalPath,
      PluginName = "Demo",
      PluginPathUrl = Url,
      UpdaterPathUrl = Url,
      CurrentSdkVersion = "8.0",
      SupportedSdkVersions = ["8.0"],
      MainPluginVersion = new Version(1, 0, 0),
      UpdaterPluginVersion = new Version(1, 0, 0),
      Culture = CultureInfo.GetCultureInfo("ru-RU"),
   };

   /// <summary>
   /// A force update toward version with all three parts installed at 1.0.0 and a process id that
   /// no process has.
   /// </summary>
   public ConsoleAppDataForceUpdateRequest ForceRequest(Version? version) => new()
   {
      LocalPath = LocalPath,
      PluginName = "Demo",
      FrontProcessId = int.MaxValue,
      PluginPathUrl = Url,
      UpdaterPathUrl = Url,
      Version = version,
      InstancePluginVersion = new Version(1, 0, 0),
      MainPluginVersion = new Version(1, 0, 0),
      UpdaterPluginVersion = new Version(1, 0, 0),
   };

   private async Task Serve()
   {
      while (_listener.IsListening)
      {
         var context = await _listener.GetContextAsync();
         // The file name is the last URL segment, such as Instance_1_1_0.zip; the zip then holds
         // Instance_1_1_0.txt.
         var name = context.Request.Url!.Segments[^1];
         Fetched.Add(name);
         context.Response.StatusCode = (int)Status;

         if (Status == HttpStatusCode.OK)
         {
            context.Response.OutputStream.Write(Broken ? "no zip"u8.ToArray() : Archive(Path.GetFileNameWithoutExtension(name)));
         }

         // Close ends and sends the answer.
         context.Response.Close();
      }
   }

   public void Dispose()
   {
      _listener.Close();
      // Removes the folder together with everything a run left in it.
      Directory.Delete(LocalPath, true);
   }
}
