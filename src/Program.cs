/*
 * Starts the updater: file logging, settings and services first, then the handler receives the
 * command-line arguments.
 */
using Updater.Abstractions;
using Updater.Helpers;

FileLogger.Initialize();
SettingsHelper.CheckAndOverrideSettings();
DependencyInjectionHelper.Initialize();
await DependencyInjectionHelper.GetService<IMainAppHandler>().Init(args);
