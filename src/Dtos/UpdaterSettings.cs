/*
 * Target type that SettingsHelper deserializes settings.json into.
 */
using System.Text.Json.Serialization;
using Data.DTOs;

namespace Updater.Dtos;

internal class UpdaterSettings
{
}
