using System;
using System.IO;
using System.Text.Json;

namespace VelriVio.UI.Settings;

/// <summary>The user's contact details, kept in ui-settings.json in the user's application data folder.</summary>
public sealed class UiSettings
{
    public string? ContactName { get; set; }
    public string? ContactEmail { get; set; }

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelriVio", "ui-settings.json");

    /// <summary>Missing or unreadable settings give empty ones.</summary>
    public static UiSettings Load()
    {
        try
        {
            return File.Exists(FilePath) ? JsonSerializer.Deserialize<UiSettings>(File.ReadAllText(FilePath)) ?? new() : new();
        }
        catch (Exception)
        {
            return new();
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
    }
}
