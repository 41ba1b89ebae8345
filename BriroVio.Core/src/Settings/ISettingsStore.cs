namespace BriroVio.Core.Settings;

/// <summary>
/// The launcher's own settings.
/// </summary>
public interface ISettingsStore
{
    /// <summary>
    /// Returns the settings as a value, with no null case in its signature.
    /// </summary>
    LauncherSettings Load();
    void Save(LauncherSettings settings);
}
