using System.IO;
using System.Text.Json;
using LorleVo.Models;

namespace LorleVo.Services;

/// <summary>
/// Reads and writes settings.json under the desk root. The JSON names come from AppSettings'
/// JsonPropertyName attributes.
/// </summary>
public sealed class SettingsStore
{
    private readonly AppPaths _paths;

    public SettingsStore(AppPaths paths) => _paths = paths;

    /// <summary>
    /// Read fresh on every call, so a change saved from Settings is seen at once. A missing or
    /// unreadable file gives the defaults.
    /// </summary>
    public AppSettings Load()
    {
        try
        {
            if (File.Exists(_paths.SettingsFile))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_paths.SettingsFile)) ?? new AppSettings();
        }
        catch (JsonException)
        {
            // A malformed file falls back to the defaults.
        }
        catch (IOException)
        {
        }
        return new AppSettings();
    }

    public void Save(AppSettings settings)
    {
        Directory.CreateDirectory(_paths.LocalDeskRoot);
        File.WriteAllText(_paths.SettingsFile,
            JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
    }
}
