/*
 * Holds the mod's logging threshold from config, filters each message against it, and hands
 * passing messages to a BepInEx log source at the matching BepInEx level.
 */
using BepInEx.Configuration;
using BepInEx.Logging;

namespace RiskOfRainUpscaling;

internal enum ModLogLevel
{
    Off,
    Error,
    Warning,
    Info,
    Debug
}

internal sealed class LoggingSettings
{
    internal const string Section = "Diagnostics";
    internal readonly ConfigEntry<ModLogLevel> Level;
    internal LoggingSettings(ConfigFile config) => Level = config.Bind(Section, "Logging Level", ModLogLevel.Off, "Controls this mod's BepInEx output, managed.log and native.log. Off stops new messages; Error logs failures; Warning adds warnings; Info adds status; Debug adds detailed traces. Applies live and at startup. NVIDIA SDK log files are separate.");
    internal bool Allows(ModLogLevel severity) => Allows(Level.Value, severity);
    /// <summary>
    /// Off is rejected as a severity, and an Off level passes nothing because every accepted
    /// severity is at least Error. Example: level Warning allows Error and Warning but not Info or
    /// Debug.
    /// </summary>
    internal static bool Allows(ModLogLevel level, ModLogLevel severity) => severity >= ModLogLevel.Error && severity <= ModLogLevel.Debug && level >= severity;
    internal void Write(ManualLogSource source, ModLogLevel severity, string message)
    {
        if (!Allows(severity)) return;
        // Info and any other value fall through to LogLevel.Info.
        source.Log(severity switch { ModLogLevel.Error => LogLevel.Error, ModLogLevel.Warning => LogLevel.Warning, ModLogLevel.Debug => LogLevel.Debug, _ => LogLevel.Info }, message);
    }
}
