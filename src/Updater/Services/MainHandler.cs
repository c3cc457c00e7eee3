/*
 * Runs a console updater that reads one JSON request from its third argument and acts on it: it
 * checks for updates, force-updates to a given instance version, or swaps in a new main plugin
 * package. Every check and force path first reads a local rules.json into UpdateRulesInfo. It then
 * filters rule entries by deprecation, preview permission, supported SDK versions and
 * plugin-version ranges, and downloads zip packages through a scoped IExternalServiceClient.
 * Results go back as ConsoleAppMessageInfo responses through the logger. Applying a main plugin
 * update stops the process given by id, extracts the package and restarts that process before
 * exiting.
 */
using Data.Abstractions;
using Data.DTOs;
using Data.Enums;
using Data.Extentions;
using Data.Helpers;
using Updater.Abstractions;
using Updater.Helpers;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using Serilog;

namespace Updater.Services
{
    /// <summary>
    /// Entry point for the updater's work. Its only state is the two injected services, so each
    /// call works from the request and the files under its LocalPath.
    /// </summary>
    public class MainHandler : IMainAppHandler
    {
        /// <summary>
        /// Used for progress and error lines and for the Response messages that carry results back.
        /// The process-handling methods log through the static Serilog Log instead.
        /// </summary>
        private readonly IConsoleLogger _logger;
        private readonly IShowMessageHandler _showMessageHandler;

        public MainHandler(
            IConsoleLogger logger,
            IShowMessageHandler showMessageHandler)
        {
            _logger = logger;
            _showMessageHandler = showMessageHandler;
        }

        /// <summary>
        /// Only the third argument is read, and it must hold the serialized request; the first two
        /// only count toward the required length of three. Any exception from parsing or from a
        /// handler is logged by the catch below and not rethrown, so the task still completes
        /// normally.
        /// </summary>
        public async Task Init(string[] arguments)
        {
            try
            {
                // An argument count other than three ends the call after an error log, and no
                // response is sent.
                if (arguments == null || arguments.Length != 3)
                {
                    _logger.Error("Incorrect arguments lenght");
                    return;
                }

                _logger.Info(arguments[2]);
                var json = arguments[2];
                // The Data payload must deserialize as the request type matching Method, because
                // each case below casts it with "as" to a specific request class.
                var pluginMessage = JsonSerializer.Deserialize<ConsoleAppMessageInfo>(json, JsonHelper.JsonSerializerOptions);

                if (pluginMessage == null)
                {
                    _logger.Error("Incorrect plugin message info");
                    return;
                }

                _logger.Info($"Processing '{pluginMessage.Method}' started.");

                // A null Data skips the handler but still logs the "processed" line. Methods other
                // than these three are accepted and do nothing.
                switch (pluginMessage.Method)
                {
                    case ConsoleAppMethod.CheckUpdateRequest:
                        if (pluginMessage.Data != null)
                        {
                            await CheckUpdates(pluginMessage.Data as ConsoleAppDataCheckUpdateRequest);
                        }
                        break;
                    case ConsoleAppMethod.UpdateMainRequest:
                        if (pluginMessage.Data != null)
                        {
                            UpdateMainPlugin(pluginMessage.Data as ConsoleAppDataUpdateMainRequest);
                        }
                        break;
                    case ConsoleAppMethod.ForceUpdateRequest:
                        if (pluginMessage.Data != null)
                        {
                            await ForceUpdate(pluginMessage.Data as ConsoleAppDataForceUpdateRequest);
                        }
                        break;
                    default:
                        break;
                }

                _logger.Info($"'{pluginMessage.Method}' processed.");
            }
            catch (Exception ex)
            {
                // This also catches exceptions rethrown by UpdateMainPlugin, unless that method
                // has already ended the process with Environment.Exit.
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Installs a specific instance version and, if its rule requires a newer main plugin, also
        /// fetches that plugin and a matching updater, then applies the plugin at once. Two early
        /// returns send no response: a null Version, and an installed instance already equal to it.
        /// When the flow ends in UpdateMainPlugin, that method sends the response. Every other path
        /// sends one ForceUpdateRequest response carrying the success flag.
        /// </summary>
        private async Task ForceUpdate(ConsoleAppDataForceUpdateRequest request)
        {
            var version = request.Version;

            if (version == null)
            {
                _logger.Warn("Version is null. ForceUpdate aborted.");
                return;
            }

            _logger.Info($"Force Update to '{version}'");

            // The client is created before the try so that the finally block can dispose it on
            // every path, including the early returns inside the try.
            var externalServiceClient = DependencyInjectionHelper.GetScopedService<IExternalServiceClient>();

            try
            {
                var path = request.LocalPath;
                var pluginPathUrl = request.PluginPathUrl;
                var updaterPathUrl = request.UpdaterPathUrl;
                // The "Get.Front." prefix builds the package base name, which is used to form the
                // main plugin zip name below.
                var pluginName = "Get.Front." + request.PluginName;

                // rules.json must exist in LocalPath. A missing or malformed file throws, and the
                // exception ends in the catch of Init without any response.
                var rulesInfo = JsonSerializer.Deserialize<UpdateRulesInfo>(
                    File.ReadAllText(request.LocalPath + "/rules.json"), JsonHelper.JsonSerializerOptions);

                if (rulesInfo == null)
                {
                    _logger.Error("Failed to deserialize rules info.");
                    return;
                }

                // Version equality means the requested instance is already active, so nothing is
                // downloaded.
                if (request.InstancePluginVersion != null && request.InstancePluginVersion.Equals(request.Version))
                {
                    _logger.Info($"Instance version is current '{version}'");
                    return;
                }

                var mainPluginVersion = request.MainPluginVersion;
                var success = true;

                // An existing Instance_ folder counts as already downloaded. Only a missing folder
                // triggers a download, and its result becomes the overall success flag.
                if (!Directory.Exists(path + "/Instance_" + version?.TransformVersion() + "/"))
                {
                    success = await externalServiceClient.TryGetZipFile(
                        pluginPathUrl, "Instance_" + version?.TransformVersion() + ".zip", path, path + "/Instance_" + version?.TransformVersion() + "/");
                }

                // If the requested version has no instance rule, or the instance download failed,
                // no main plugin step happens and the response reports the current success value.
                if (success && rulesInfo.Instance.TryGetValue(request.Version, out var instanceRule))
                {
                    // Example: installed main 1.4 with a rule requiring MinMainPluginVersion 1.6
                    // goes to the update branch. A rule requiring 1.4 or lower skips it and
                    // answers with success true.
                    if (instanceRule.MinMainPluginVersion > mainPluginVersion)
                    {
                        _logger.Info($"Updating MainPlugin to version {instanceRule.MinMainPluginVersion}");

                        // The main plugin zip is saved into LocalPath with an empty extraction
                        // folder. Unpacking happens later in UpdateMainPlugin.
                        success = await externalServiceClient.TryGetZipFile(
                            pluginPathUrl, pluginName + "_" + instanceRule.MinMainPluginVersion.TransformVersion() + ".zip", path, "");

                        // From here on the required minimum is treated as the installed main
                        // version, so the updater choice matches the plugin being installed.
                        mainPluginVersion = instanceRule.MinMainPluginVersion;

                        // Picks the highest updater version that is not deprecated, whose Min/Max
                        // main plugin range contains the new main version, and that is preview
                        // only when previews are allowed. A null MaxMainPluginVersion means no
                        // upper bound. Because the keys are a reference type, Max yields null when
                        // nothing matches.
                        var newUpdaterVersion = rulesInfo.Updater.Where(x =>
                        {
                            if (x.Value.Depricated) return false;

                            if (x.Value.MinMainPluginVersion <= mainPluginVersion)
                            {
                                if (x.Value.MaxMainPluginVersion != null)
                                {
                                    if (x.Value.MaxMainPluginVersion >= mainPluginVersion)
                                    {
                                        if (x.Value.IsPreview)
                                        {
                                            return request.AllowPreview;
                                        }

                                        return true;
                                    }
                                }
                                else
                                {
                                    if (x.Value.IsPreview)
                                    {
                                        return request.AllowPreview;
                                    }

                                    return true;
                                }
                            }

                            return false;
                        }).Max(x => x.Key);

                        // The updater download runs only when the chosen version differs from the
                        // running one and its folder does not exist yet.
                        if (newUpdaterVersion != request.UpdaterPluginVersion)
                        {
                            if (!Directory.Exists(path + "/Updater_" + newUpdaterVersion?.TransformVersion() + "/"))
                            {
                                // This download result is not stored, so an updater failure does
                                // not change the success flag.
                                await externalServiceClient.TryGetZipFile(
                                    updaterPathUrl, 
                                    "Updater_" + newUpdaterVersion?.TransformVersion() + ".zip", 
                                    path, 
                                    path + "/Updater_" + newUpdaterVersion?.TransformVersion() + "/");
                            }
                        }

                        // Only a successful main plugin download hands the request to
                        // UpdateMainPlugin. This relies on the force-update request type being
                        // usable as an update-main request.
                        if (success)
                        {
                            UpdateMainPlugin(request);
                            return;
                        }
                    }
                }

                // Reached when no main plugin step ran or when the main plugin download failed.
                // The flag tells the caller whether the instance step and the main download
                // succeeded.
                _logger.Response(new ConsoleAppMessageInfo(
                    ConsoleAppMessageType.Response,
                    ConsoleAppMethod.ForceUpdateRequest,
                    new ConsoleAppDataSuccesResponse(success)));
            }
            finally
            {
                if (externalServiceClient != null)
                {
                    externalServiceClient.Dispose();
                }
            }
        }

        /// <summary>
        /// Works out which components need updating and downloads what it can, then sends one
        /// CheckUpdateRequest response. The order matters. The instance step yields the main
        /// version its rule requires, the main plugin step uses that to choose a target, and the
        /// updater step is matched against the main version returned by the main plugin step.
        /// </summary>
        private async Task CheckUpdates(ConsoleAppDataCheckUpdateRequest request)
        {
            var response = new ConsoleAppDataCheckUpdateResponse();
            var path = request.LocalPath;
            // CurrentSdkVersion must not be null, because ToLower is called on it before the try
            // block.
            var sdkVersion = request.CurrentSdkVersion.ToLower();
            var pluginName = "Get.Front." + request.PluginName;
            var updaterPluginVersion = request.UpdaterPluginVersion;
            var instancePluginVersion = request.InstancePluginVersion;
            var mainPluginVersion = request.MainPluginVersion;
            var updaterPathUrl = request.UpdaterPathUrl;
            var pluginPathUrl = request.PluginPathUrl;
            var allowPreview = request.AllowPreview;
            // Read before the try, so a missing rules file throws before the client is used and
            // before the finally runs. The result is assumed non-null by the calls below.
            var rulesInfo = JsonSerializer.Deserialize<UpdateRulesInfo>(
                File.ReadAllText(path + "/rules.json"), JsonHelper.JsonSerializerOptions);
            var allowSdkVersions = request.SupportedSdkVersions;
            var terminalId = request.TerminalId;
            var externalServiceClient = DependencyInjectionHelper.GetScopedService<IExternalServiceClient>();

            try
            {
                // Tries to give the current Windows user full control over the package folder
                // before anything is downloaded into it. A failure is only logged.
                TryGrantAccessToCurrentUser(request.LocalPath);

                (var mainVersion, response.IsNeedUpdateInstance) = await NeedUpdateInstance(
                response,
                path,
                instancePluginVersion,
                mainPluginVersion,
                pluginPathUrl,
                allowPreview,
                rulesInfo!,
                allowSdkVersions,
                terminalId,
                externalServiceClient);

                (mainPluginVersion, response.IsNeedUpdateMainPlugin) = await NeedUpdateMainPlugin(
                    request,
                    response,
                    path,
                    pluginName,
                    mainPluginVersion,
                    mainVersion,
                    pluginPathUrl,
                    allowPreview,
                    rulesInfo!,
                    allowSdkVersions,
                    externalServiceClient);

                // Receives mainPluginVersion as reassigned by the main plugin step, which is the
                // target version and not necessarily the installed one.
                response.IsNeedUpdateUpdater = await NeedUpdateUpdater(
                    response, path, updaterPluginVersion, mainPluginVersion, updaterPathUrl, allowPreview, rulesInfo!, externalServiceClient);

                // Success means that at least one component was updated or is pending. When
                // nothing needs updating, the response carries false, not an error.
                // SuccessCameCase repeats the value in a second property.
                response.Success = response.IsNeedUpdateInstance || response.IsNeedUpdateUpdater || response.IsNeedUpdateMainPlugin;
                response.SuccessCameCase = response.Success;

                _logger.Response(new ConsoleAppMessageInfo(
                    ConsoleAppMessageType.Response,
                    ConsoleAppMethod.CheckUpdateRequest,
                    response));
            }
            finally
            {
                if (externalServiceClient != null)
                {
                    externalServiceClient.Dispose();
                }
            }
        }

        /// <summary>
        /// Decides the target instance version and downloads it when needed. It returns that
        /// target's MinMainPluginVersion, or the installed main version when no target rule is
        /// found, together with the update flag. The flag is also written to the shared response
        /// object.
        /// </summary>
        private async Task<(Version?, bool)> NeedUpdateInstance(
            ConsoleAppDataCheckUpdateResponse response,
            string path, 
            Version? instancePluginVersion, 
            Version? mainPluginVersion, 
            string pluginPathUrl, 
            bool allowPreview, 
            UpdateRulesInfo rulesInfo, 
            List<string> allowSdkVersions,
            Guid? terminalId,
            IExternalServiceClient externalServiceClient)
        {
            // A candidate rule must not be deprecated, must name an SDK version from the supported
            // list (compared ignoring case), and must be preview only when previews are allowed.
            // Its ForTerminals list must be null or contain this terminal's id.
            var instancesRules = rulesInfo.Instance.Where(x =>
            {
                if (x.Value.Depricated) return false;

                if (allowSdkVersions.Any(a =>
                    a.ToLower().Equals(x.Value.SdkVersion.ToLower())))
                {
                    if(x.Value.ForTerminals == null || 
                        terminalId != null && terminalId.HasValue && x.Value.ForTerminals != null && x.Value.ForTerminals.Any(t => terminalId.Equals(t)))
                    {
                        return x.Value.IsPreview ? allowPreview : true;
                    }
                }

                return false;
            });

            // Default for the returned main version when no candidate exists or the target has no
            // rule.
            var mainVersion = mainPluginVersion;

            if (instancesRules.Any())
            {
                // The installed instance is looked up among all rules, not only the candidates, so
                // that its UpdateTo pointer can be followed. Without a match, FirstOrDefault gives
                // a default pair whose Value is null.
                var currentInstance = rulesInfo.Instance.FirstOrDefault(i => instancePluginVersion != null && i.Key.Equals(instancePluginVersion));
                var versionToUpdate = instancesRules.FirstOrDefault(i => currentInstance.Value?.UpdateTo != null && i.Key.Equals(currentInstance.Value?.UpdateTo)).Key;
                // Priority: the UpdateTo target if it is itself a candidate, then the installed
                // version, then the highest candidate. For example, installed 1.2 without UpdateTo
                // keeps 1.2 and so downloads nothing. No installed instance picks the newest
                // candidate.
                var instanceVersion = versionToUpdate ?? instancePluginVersion ?? instancesRules.Max(x => x.Key);

                // The instance rule lookup is done on the full rule set, so the target's minimum
                // main version is used even for the installed version.
                if (instanceVersion != null && rulesInfo.Instance.TryGetValue(instanceVersion, out var instanceRule))
                {
                    mainVersion = instanceRule.MinMainPluginVersion;
                }

                // An existing target folder suppresses the download. The flag keeps the false it
                // had on the newly created response, and a warning is logged.
                if (Directory.Exists(path + "/Instance_" + instanceVersion?.TransformVersion() + "/"))
                {
                    if (!response.IsNeedUpdateInstance)
                    {
                        _logger.Warn($"Loading was cancelled for instance '" + instanceVersion?.TransformVersion() + "' because the folder containing the version instance exists.");
                    }
                }
                else
                {
                    // The download runs only when no instance is installed or the installed
                    // version is lower than the target. The flag equals the download result, so a
                    // failed download reports false.
                    response.IsNeedUpdateInstance = instancePluginVersion == null && instanceVersion != null ?
                    await externalServiceClient.TryGetZipFile(
                        pluginPathUrl,
                        "Instance_" + instanceVersion?.TransformVersion() + ".zip",
                        path,
                        path + "/Instance_" + instanceVersion?.TransformVersion() + "/")
                    : instanceVersion != null && instancePluginVersion < instanceVersion ?
                        await externalServiceClient.TryGetZipFile(
                            pluginPathUrl,
                            "Instance_" + instanceVersion?.TransformVersion() + ".zip",
                            path,
                            path + "/Instance_" + instanceVersion?.TransformVersion() + "/") : false;
                }
            }
            else
            {
                _logger.Warn($"Component 'Instance' does not need to be updated or does not meet download requirements.");
            }

            return (mainVersion, response.IsNeedUpdateInstance);
        }

        /// <summary>
        /// Chooses and downloads an updater version that suits the given main plugin version, and
        /// returns and stores whether the updater changes.
        /// </summary>
        private async Task<bool> NeedUpdateUpdater(
            ConsoleAppDataCheckUpdateResponse response, 
            string path, 
            Version? updaterPluginVersion, 
            Version? mainPluginVersion, 
            string updaterPathUrl, 
            bool allowPreview,
            UpdateRulesInfo rulesInfo,
            IExternalServiceClient externalServiceClient)
        {
            // Same eligibility as in ForceUpdate: not deprecated, the main version inside Min and
            // optional Max, and preview gated by allowPreview.
            var updaterRules = rulesInfo.Updater.Where(x =>
            {
                if (x.Value.Depricated) return false;

                if (x.Value.MinMainPluginVersion <= mainPluginVersion)
                {
                    if (x.Value.MaxMainPluginVersion != null)
                    {
                        if (x.Value.MaxMainPluginVersion >= mainPluginVersion)
                        {
                            return x.Value.IsPreview ? allowPreview : true;
                        }
                    }
                    else
                    {
                        return x.Value.IsPreview ? allowPreview : true;
                    }
                }

                return false;
            });

            if (updaterRules.Any())
            {
                var currentUpdater = rulesInfo.Updater.FirstOrDefault(i => updaterPluginVersion != null && i.Key.Equals(updaterPluginVersion));

                // Unlike the instance step, when there is no matching UpdateTo target this falls
                // back to the highest candidate rather than the installed version. So any newer
                // eligible updater is chosen, for example installed 2.0 with candidates 2.0 and
                // 2.2 picks 2.2.
                var versionToUpdate = updaterRules.FirstOrDefault(
                    i => currentUpdater.Value?.UpdateTo != null && i.Key.Equals(currentUpdater.Value?.UpdateTo)).Key 
                    ?? updaterRules?.Max(x => x.Key) ?? updaterPluginVersion;

                // With the target folder already present, nothing is downloaded, but the flag
                // still reports true when the installed updater is older than the target.
                if (Directory.Exists(path + "/Updater_" + versionToUpdate?.TransformVersion() + "/"))
                {
                    response.IsNeedUpdateUpdater = versionToUpdate != null && updaterPluginVersion < versionToUpdate;

                    if (!response.IsNeedUpdateUpdater)
                    {
                        _logger.Warn($"Loading was cancelled for updater '" + versionToUpdate?.TransformVersion() + "' because the folder containing the version updater exists.");
                    }
                }
                else
                {
                    // A missing folder triggers a download only for a first install or an older
                    // installed updater, and the flag is the download result.
                    response.IsNeedUpdateUpdater = updaterPluginVersion == null && versionToUpdate != null ?
                    await externalServiceClient.TryGetZipFile(
                        updaterPathUrl, "Updater_" + versionToUpdate?.TransformVersion() + ".zip", path, path + "/Updater_" + versionToUpdate?.TransformVersion() + "/")
                    : versionToUpdate != null && updaterPluginVersion < versionToUpdate ?
                        await externalServiceClient.TryGetZipFile(
                            updaterPathUrl,
                            "Updater_" + versionToUpdate?.TransformVersion() + ".zip",
                            path,
                            path + "/Updater_" + versionToUpdate?.TransformVersion() + "/") : false;
                }
            }
            else
            {
                _logger.Warn($"Component 'Updater' does not need to be updated or does not meet download requirements.");
            }

            return response.IsNeedUpdateUpdater;
        }

        /// <summary>
        /// Resolves the target main plugin version, downloads its zip if needed, and shows the user
        /// a warning about an available update or an unsupported version. It returns the target
        /// version, which becomes the main version for the updater step, and the update flag.
        /// </summary>
        private async Task<(Version?, bool)> NeedUpdateMainPlugin(
            ConsoleAppDataCheckUpdateRequest request, 
            ConsoleAppDataCheckUpdateResponse response, 
            string path, 
            string pluginName, 
            Version? mainPluginVersion, 
            Version? mainVersionFromInstanceRule, 
            string pluginPathUrl, 
            bool allowPreview, 
            UpdateRulesInfo rulesInfo, 
            List<string> allowSdkVersions,
            IExternalServiceClient externalServiceClient)
        {
            (var version, var isContainsNotSupportedSdkVersionPlugin) = GetMainPluginVersion(mainPluginVersion, mainVersionFromInstanceRule, allowSdkVersions, rulesInfo, allowPreview);

            // Presence is judged by the zip in LocalPath, not by a folder, because main plugin
            // zips are stored there unextracted until UpdateMainPlugin runs.
            if (File.Exists(path + "/" + pluginName + "_" + version.TransformVersion() + ".zip"))
            {
                response.IsNeedUpdateMainPlugin = version != null && mainPluginVersion < version;

                if (!response.IsNeedUpdateMainPlugin)
                {
                    _logger.Warn($"Loading was cancelled for {pluginName} '" + version?.TransformVersion() + "' because the folder containing the version " + pluginName + " exists.");
                }

            }
            else
            {
                // Downloads the zip only for a first install or when the target is newer. The
                // empty destination argument leaves it unextracted.
                response.IsNeedUpdateMainPlugin = mainPluginVersion == null && version != null ?
                    await externalServiceClient.TryGetZipFile(
                        pluginPathUrl, pluginName + "_" + version.TransformVersion() + ".zip", path, "")
                    : version != null && mainPluginVersion < version ?
                        await externalServiceClient.TryGetZipFile(
                            pluginPathUrl, pluginName + "_" + version.TransformVersion() + ".zip", path, "") : false;
            }

            // Returned even when no update happens, in which case it equals the installed version
            // or the version required by the instance rule.
            mainPluginVersion = version;

            // The unsupported-version warning is shown only when no update is pending, so the user
            // sees at most one of the two messages. Culture name "ru-RU" selects the Russian text
            // and any other culture selects English.
            if (isContainsNotSupportedSdkVersionPlugin && !response.IsNeedUpdateMainPlugin)
            {
                var message = request.Culture.Name.Equals("ru-RU") ? 
                    "Текущая версия приложения не поддерживает последнюю версию плагина. Обновите приложение." 
                    : "The current version of the application does not support the latest version of the plugin. Update the application.";
                _showMessageHandler.ShowWarnMessage(message);
            }

            // The Culture on the request must be set, since both message branches read
            // Culture.Name.
            if (response.IsNeedUpdateMainPlugin)
            {
                var message = request.Culture.Name.Equals("ru-RU") ? 
                    "Доступна новая версия плагина. Перезагрузите iikoFront или запустите процесс обновления плагина вручную через раздел \"Дополнения\"." 
                    : "Тew version of the plugin is available. Restart iikoFront or start the plugin update process manually through the \"Add-ons\" section.";
                _showMessageHandler.ShowWarnMessage(message);
            }

            return (mainPluginVersion, response.IsNeedUpdateMainPlugin);
        }

        /// <summary>
        /// Finds the highest main plugin version reachable from the installed one, following
        /// UpdateTo links and ForcedFor entries and dropping versions whose SDK is unsupported. The
        /// bool reports whether any newer version was skipped for SDK reasons. It calls itself on
        /// each newer version found, which stops because the version rises strictly each time.
        /// </summary>
        private (Version?, bool) GetMainPluginVersion(
            Version? mainPluginVersion, 
            Version? mainVersionFromInstanceRule, 
            List<string> allowSdkVersions, 
            UpdateRulesInfo rulesInfo,
            bool allowPreview,
            bool isContainsNotSupportedSdkVersionPlugin = false)
        {
            // A version required by the instance rule overrides the chain entirely and is returned
            // without any SDK check. When no instance candidate exists, both arguments are the
            // same value and this is skipped.
            if (mainPluginVersion != mainVersionFromInstanceRule)
            {
                return (mainVersionFromInstanceRule, false);
            }

            // Missing entries give a default pair with a null Value, which the null check on
            // UpdateTo below relies on.
            var currentMainPluginRule = rulesInfo.Main.FirstOrDefault(x => x.Key.Equals(mainPluginVersion));

            KeyValuePair<Version?, MainPluginRuleInfo>? updateToMainPluginsRules = null;

            if (currentMainPluginRule.Value?.UpdateTo != null)
            {
                // The UpdateTo target counts only if it exists, is not deprecated and passes the
                // preview rule. A failed search returns a default pair whose Key is null, not a
                // null nullable, hence the Key check.
                updateToMainPluginsRules = rulesInfo.Main.FirstOrDefault(
                    x => x.Key.Equals(currentMainPluginRule.Value.UpdateTo) && (x.Value.IsPreview ?
                    allowPreview : true) && !x.Value.Depricated);

                // A target built for an SDK version that is not supported is discarded and raises
                // the flag. The warning is logged only the first time the flag goes up across the
                // recursion.
                if (updateToMainPluginsRules.Value.Key != null && allowSdkVersions.All(
                    x => !x.ToLower().Equals(updateToMainPluginsRules.Value.Value.SdkVersion.ToLower())))
                {
                    if (!isContainsNotSupportedSdkVersionPlugin)
                    {
                        _logger.Warn($"Unsupported plugins [{updateToMainPluginsRules.Value.Key}] for this version iiko.");
                    }

                    isContainsNotSupportedSdkVersionPlugin = true;
                    updateToMainPluginsRules = null;
                }
            }

            // Forced upgrades are rules that list the installed version in ForcedFor, are not
            // deprecated, pass the preview rule and are strictly newer than the installed version.
            var mainRules = rulesInfo.Main.Where(x =>
            {
                if (!x.Value.Depricated && (x.Value.IsPreview ?
                    allowPreview : true) && x.Value.ForcedFor != null)
                {
                    if (x.Value.ForcedFor.Any(a => a.Equals(mainPluginVersion)))
                    {
                        return x.Key > mainPluginVersion;
                    }
                }

                return false;
            }).ToDictionary();

            // If any forced upgrade needs an unsupported SDK, the keys of those upgrades are
            // logged once, the flag is raised, and only the supported ones are kept.
            if (mainRules != null && mainRules.Count != 0 && mainRules.Any(mainRule =>
                allowSdkVersions.All(allow => !allow.ToLower().Equals(mainRule.Value.SdkVersion.ToLower()))))
            {
                if (!isContainsNotSupportedSdkVersionPlugin)
                {
                    _logger.Warn($"Unsupported plugins [{string.Join(";", mainRules.Where(mainRule =>
                            !mainRule.Value.Depricated &&
                            allowSdkVersions.All(allow =>
                            !allow.ToLower().Equals(mainRule.Value.SdkVersion.ToLower()))).ToDictionary().Keys)}] for this version iiko.");
                }

                isContainsNotSupportedSdkVersionPlugin = true;

                mainRules = mainRules.Where(mainRule => allowSdkVersions.Any(allow =>
                    allow.ToLower().Equals(mainRule.Value.SdkVersion.ToLower())))
                    .ToDictionary();
            }
            else if (mainRules == null)
            {
                mainRules = new Dictionary<Version, MainPluginRuleInfo>();
            }

            // The UpdateTo target joins the forced set unless it was discarded above or is already
            // present.
            if (updateToMainPluginsRules != null && updateToMainPluginsRules.HasValue)
            {
                if (updateToMainPluginsRules.Value.Key != null)
                {
                    if (!mainRules.ContainsKey(updateToMainPluginsRules.Value.Key))
                    {
                        mainRules.Add(updateToMainPluginsRules.Value.Key, updateToMainPluginsRules.Value.Value);
                    }
                }
            }

            // Example: installed 2.0 whose rule has UpdateTo 2.1, with 2.3 forced for 2.0, gives
            // 2.3. With no candidates the installed version is kept.
            var version = mainRules.Count != 0 ?
                mainRules.Max(x => x.Key) : mainPluginVersion;

            // A newer version is re-examined as if installed, so its own UpdateTo or ForcedFor
            // rules can lift the result further, and the SDK flag is carried along.
            if (version > mainPluginVersion)
            {
                (version, isContainsNotSupportedSdkVersionPlugin) = GetMainPluginVersion(version, version, allowSdkVersions, rulesInfo, allowPreview, isContainsNotSupportedSdkVersionPlugin);
            }

            return (version, isContainsNotSupportedSdkVersionPlugin);
        }

        /// <summary>
        /// Applies a downloaded main plugin. It reports success first, then stops the process whose
        /// id is given and extracts the package in LocalPath. When that process was stopped, it
        /// restarts it and ends the updater.
        /// </summary>
        private void UpdateMainPlugin(
            ConsoleAppDataUpdateMainRequest request)
        {
            bool needStart = false;
            // The executable path is taken before the process is stopped, because afterwards it
            // cannot be read. It is empty when the process is not found.
            string processPath = GetProcessPathById(request.FrontProcessId);

            try
            {
                // The success response goes out before any work is done, so the caller receives
                // true even if stopping or extraction later fails.
                _logger.Response(new ConsoleAppMessageInfo(
                    ConsoleAppMessageType.Response,
                    ConsoleAppMethod.UpdateMainRequest,
                    new ConsoleAppDataSuccesResponse(true)));

                // Stopping is attempted only when the path is known, and a restart is planned only
                // if the stop succeeded.
                needStart = !string.IsNullOrWhiteSpace(processPath) && StopProcessById(request.FrontProcessId);

                // LocalPath is both the zip source and the destination, and the plugin name is
                // passed in a one-item list.
                ZipFileHalper.ExtractToDirectory(
                    request.LocalPath,
                    new() { request.PluginName },
                    request.LocalPath,
                    true);
            }
            catch (FileNotFoundException ex)
            {
                // A missing package file is logged and swallowed. Any other failure is logged and
                // rethrown toward Init.
                Log.Error(ex, $"Error extract zip file to directory.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Error update main plugin.");
                throw;
            }
            finally
            {
                // Runs even while an exception is rethrown. Environment.Exit(0) then ends the
                // process, so that exception never reaches the caller's catch. Without a
                // successful stop, the updater simply returns.
                if (needStart)
                {
                    Thread.Sleep(TimeSpan.FromSeconds(3));
                    StartProcess(processPath);
                    Log.Information($"Front started. Exiting updater.");
                    System.Environment.Exit(0);
                }
            }
        }

        /// <summary>
        /// Returns the main module file name of the process, or an empty string on any failure.
        /// Callers also use an empty result to decide that the process has exited.
        /// </summary>
        private string GetProcessPathById(int id)
        {
            string path = string.Empty;

            try
            {
                using Process fronProcess = Process.GetProcessById(id);

                // GetProcessById throws ArgumentException when no process has this id, which the
                // first catch treats as "not found".
                path = fronProcess.MainModule.FileName;
            }
            catch (ArgumentException)
            {
                Log.Warning($"The process with the specified ID '{id}' was not found.");
            }
            catch (AccessViolationException)
            {
                Log.Error("Unable to access process information. The process may be owned by another account.");
            }
            catch(Exception ex)
            {
                Log.Error(ex, $"Error get process path by id. '{id}'");
            }

            return path;
        }

        /// <summary>
        /// Kills the process, then confirms it is gone by waiting and polling. It returns false on
        /// any exception, including failure to read MainModule before the kill.
        /// </summary>
        private bool StopProcessById(int id)
        {
            try
            {
                using Process fronProcess = Process.GetProcessById(id);

                Log.Information($"Front process path: \"{fronProcess.MainModule.FileName}\"");

                Log.Information($"Stopping process: '{fronProcess.ProcessName}' (ID: '{fronProcess.Id}')");

                fronProcess.Kill();

                // The first three-second pause gives the kill time to take effect before the
                // polling starts.
                Thread.Sleep(TimeSpan.FromSeconds(3));

                // The second check is a final probe after polling, so success means the id no
                // longer maps to a readable process.
                var success = ProcessStoppedSucces(id, fronProcess) || string.IsNullOrEmpty(GetProcessPathById(id));

                if (success)
                {
                    Log.Information($"Process '{id}' successfully stopped.");
                }
                else
                {
                    Log.Error($"Failed stoping process '{fronProcess.ProcessName}'.");
                }

                return success;
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Error stopping process with ID '{id}'");
            }

            return false;
        }

        /// <summary>
        /// Polls every five seconds while the id still resolves to a process path. On the
        /// thirteenth check, after twelve waits of about sixty seconds in total, it calls Kill
        /// again and stops waiting. The result is a fresh check that the process is gone.
        /// </summary>
        private bool ProcessStoppedSucces(int id, Process process)
        {
            var processStartingCount = 0;

            while (!string.IsNullOrEmpty(GetProcessPathById(id)))
            {
                if (processStartingCount >= 12)
                {
                    process.Kill();
                    break;
                }

                processStartingCount++;

                Thread.Sleep(5000);
            }

            return string.IsNullOrEmpty(GetProcessPathById(id));
        }

        /// <summary>
        /// Launches the executable through the shell with a visible window. Errors are only logged,
        /// and the caller ignores the returned bool.
        /// </summary>
        private bool StartProcess(string path)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true,
                    CreateNoWindow = false,
                });

                return true;
            }
            catch (Exception ex) 
            {
                Log.Error(ex, $"Error starting process '{path}'.");
            }

            return false;
        }

        /// <summary>
        /// Adds an Allow rule giving the current Windows user FullControl on the folder, inherited
        /// by files and subfolders. Any failure, such as lacking permission to change the folder's
        /// security, is logged and ignored.
        /// </summary>
        private static void TryGrantAccessToCurrentUser(string folderPath)
        {
            try
            {
                DirectoryInfo dInfo = new DirectoryInfo(folderPath);
                DirectorySecurity dSecurity = dInfo.GetAccessControl();
                // PropagationFlags.None lets the rule apply to the folder itself and to everything
                // below it.
                dSecurity.AddAccessRule(new FileSystemAccessRule(
                    WindowsIdentity.GetCurrent().User, FileSystemRights.FullControl, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                    PropagationFlags.None, AccessControlType.Allow));
                dInfo.SetAccessControl(dSecurity);
            }
            catch(Exception ex)
            {
                Log.Error(ex, "Error to set grant access.");
            }
        }
    }
}
