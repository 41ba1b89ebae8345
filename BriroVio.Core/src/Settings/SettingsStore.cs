using BriroVio.Core.Sync;
using Newtonsoft.Json;

namespace BriroVio.Core.Settings;

/// <summary>
/// Keeps <see cref="LauncherSettings"/> as JSON in <see cref="LauncherPaths.SettingsFile"/>. No file,
/// or one that cannot be read, gives the defaults.
/// </summary>
public sealed class SettingsStore(LauncherPaths paths) : ISettingsStore
{
    public LauncherSettings Load()
    {
        var file = paths.SettingsFile;
        if (!File.Exists(file)) return new LauncherSettings();
        try { return JsonConvert.DeserializeObject<LauncherSettings>(File.ReadAllText(file)) ?? new LauncherSettings(); }
        catch (JsonException) { return new LauncherSettings(); }
    }

    public void Save(LauncherSettings settings)
    {
        var file = paths.SettingsFile;
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var temp = file + ".tmp";
        File.WriteAllText(temp, JsonConvert.SerializeObject(settings, Formatting.Indented));
        File.Move(temp, file, overwrite: true);
    }
}
