using System.IO;
using System.Text.Json;
using InterviewCopilot.Models;

namespace InterviewCopilot.Services;

/// <summary>
/// Settings and the reference text live under %APPDATA%, never inside the install folder,
/// so upgrades and reinstalls cannot touch them. Each is kept in its own file.
///
///   %APPDATA%\InterviewCopilot\
///       settings.json
///       reference.json    (Background, Session context, Instructions)
///
/// Saves are atomic (temp file + replace) so a crash mid-write cannot wipe the settings.
/// </summary>
public sealed class SettingsService
{
    public static readonly string Dir =
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                               "InterviewCopilot");

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _settingsPath;
    private readonly string _referencePath;
    public SettingsService() : this(Dir) { }

    public AppSettings Settings { get; private set; } = new();
    public ReferenceData Reference { get; private set; } = new();

    /// <summary>
    /// Takes any folder; the public constructor passes Dir.
    /// </summary>
    internal SettingsService(string dir)
    {
        _settingsPath = System.IO.Path.Combine(dir, "settings.json");
        _referencePath = System.IO.Path.Combine(dir, "reference.json");
    }

    public void Load()
    {
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_settingsPath)!);
        // A missing or unreadable file yields null and falls back to defaults, so a damaged file
        // never stops startup.
        Settings = Read<AppSettings>(_settingsPath) ?? new();
        Reference = Read<ReferenceData>(_referencePath) ?? new();
    }

    public void Save() { Write(_settingsPath, Settings); }
    public void SaveReference() { Write(_referencePath, Reference); }

    /// <summary>
    /// Every failure is swallowed and reported as null; callers cannot tell a missing file from a
    /// malformed one.
    /// </summary>
    private static T? Read<T>(string path) where T : class
    {
        try
        {
            if (!System.IO.File.Exists(path)) return null;
            return JsonSerializer.Deserialize<T>(System.IO.File.ReadAllText(path), JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    private static void Write<T>(string path, T value)
    {
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        // The full JSON is written to a side file first; the real file is replaced only once that
        // write has completed.
        var tmp = path + ".tmp";
        System.IO.File.WriteAllText(tmp, JsonSerializer.Serialize(value, JsonOptions));
        // The overwrite-enabled move replaces the old file in one step, never leaving it half
        // written.
        System.IO.File.Move(tmp, path, overwrite: true);
    }
}
