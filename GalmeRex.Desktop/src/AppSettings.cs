/*
 * Stores the user's update preferences as indented JSON in a per-user data folder. Load falls back
 * to defaults when the file is missing, oversized, unreadable or malformed, while Save lets its
 * I/O errors reach the caller.
 */
using System.Text.Json;

namespace GalmeRex.Desktop;

public sealed class AppSettings
{
    /// <summary>
    /// Create asks for the folder to be made when missing; without it a new user's empty path would
    /// put the data in the working directory.
    /// </summary>
    public static string DataDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "GalmeRex");
    public static string SettingsPath => Path.Combine(DataDirectory, "settings.json");
    public bool AutomaticallyCheckForUpdates { get; set; } = true;
    public DateTimeOffset? LastUpdateCheck { get; set; }

    public static AppSettings Load(string? path = null)
    {
        path ??= SettingsPath;
        try
        {
            // Files over 64 KiB (65,536 bytes) are not read at all; defaults are returned instead.
            if (!File.Exists(path) || new FileInfo(path).Length > 64 * 1024)
                return new();
            // A file holding the JSON literal null deserializes to null, which also yields
            // defaults.
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path)) ?? new();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return new();
        }
    }

    public void Save(string? path = null)
    {
        path ??= SettingsPath;
        // Creates the parent of the fully resolved path, so a caller-supplied relative path such
        // as "x.json" also works.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Writing a sibling .tmp file and then moving it over the target replaces settings.json in
        // one step, instead of leaving it half-written when serialization or writing fails.
        string temporaryPath = path + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temporaryPath, path, true);
    }
}
