/*
 * Acts as a BepInEx preloader patcher that rewrites no assemblies and uses Initialize only to
 * start the native startup observer early. Initialize reads the logging level and the
 * TraceGraphicsStartup switch from the mod's config file and returns early when the switch is off.
 * Otherwise it loads the native library beside this assembly, passes it the logging level, and
 * calls its Initialize with the diagnostics and runtimes folders. Any exception is caught and
 * logged, so startup continues.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Mono.Cecil;

namespace RiskOfRainUpscaling.Preloader;

public static class Patcher
{
    /// <summary>
    /// An empty target list and an empty Patch mean BepInEx hands this patcher no assemblies to
    /// rewrite.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<string> TargetDLLs => [];
    public static void Patch(AssemblyDefinition assembly) { }

    public static void Initialize()
    {
        ManualLogSource log = Logger.CreateLogSource("RiskOfRainUpscaling.Startup");
        LoggingSettings logging = null;
        try
        {
            string configFile = Path.Combine(Paths.ConfigPath, "telvivex.riskofrainupscaling.cfg");
            // The second argument saves the file on creation, so the defaults bound below are
            // written out.
            ConfigFile bootstrapConfig = new(configFile, true);
            // Logging is built first so that later messages, including the early-return warning,
            // go through the configured level.
            logging = new LoggingSettings(bootstrapConfig);
            ConfigEntry<bool> traceStartup = bootstrapConfig.Bind("Diagnostics", "TraceGraphicsStartup", true, "Install the early graphics hooks that the D3D12 presentation bridge and Frame Generation require (their startup is also logged to native.log). Disabling this keeps Frame Generation off. Requires restart.");
            if (!traceStartup.Value)
            {
                logging.Write(log, ModLogLevel.Warning, "Graphics startup tracing disabled; Frame Generation stays OFF. Enable TraceGraphicsStartup and restart to install early hooks.");
                return;
            }
            string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string runtimeRoot = PackagePaths.RuntimeFolder(Paths.PluginPath);
            FrameGenerationSetting frameGenerationSettings = new(bootstrapConfig);
            string frameGenerationStartup = frameGenerationSettings.EnabledAtStartup
                ? $"{frameGenerationSettings.MultiplierAtStartup}x; backend={frameGenerationSettings.Backend.Value}; D3D12 presentation"
                : "Off; D3D11 presentation";
            logging.Write(log, ModLogLevel.Info, $"Frame Generation startup={frameGenerationStartup}; Off/on and multipliers apply live in D3D12; enabling from D3D11 requires restart.");
            NativeApi.Load(Path.Combine(directory, "RiskOfRainUpscaling.Native.dll"));
            // The cast passes the enum's underlying value, Off as 0 up to Debug as 4, and is sent
            // before native Initialize so native startup logging follows it from the first
            // message.
            NativeApi.SetLoggingLevel((int)logging.Level.Value);
            int patched = NativeApi.Initialize(Path.Combine(Paths.BepInExRootPath, "RiskOfRainUpscaling-Diagnostics"), runtimeRoot, "preloader");
            // A result of zero or below counts as no hooks installed.
            if (patched <= 0)
            {
                logging.Write(log, ModLogLevel.Warning, "No new early graphics hooks installed; Frame Generation requires observed device and swap-chain creation. See RiskOfRainUpscaling-Diagnostics/native.log.");
            }
            else
            {
                logging.Write(log, ModLogLevel.Info, $"Startup observer installed; patched import slots={patched}. See RiskOfRainUpscaling-Diagnostics/native.log.");
            }
        }
        catch (Exception exception)
        {
            string message = "Startup observer unavailable; Frame Generation stays OFF and the original renderer continues. " + exception;
            // logging is still null only when the failure came before LoggingSettings was built,
            // so the error is logged directly; after that it obeys the level, and an Off level
            // hides it.
            if (logging == null)
            {
                log.LogError(message);
            }
            else
            {
                logging.Write(log, ModLogLevel.Error, message);
            }
        }
    }
}
