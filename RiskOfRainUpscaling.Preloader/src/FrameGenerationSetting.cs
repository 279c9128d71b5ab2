/*
 * Binds the Frame Generation config entries and tracks whether the D3D12 presentation runtime is
 * live for this session. The constructor snapshots the saved Enabled and Multiplier values. It
 * assumes the runtime is available exactly when Enabled was saved on, and SetPresentationState
 * later corrects that from native state codes. The derived properties combine the live request
 * with that availability, so a request made after starting Off reports RestartRequired rather than
 * LiveEnabled.
 */
using BepInEx.Configuration;

namespace RiskOfRainUpscaling;

internal enum FrameGenerationBackend
{
    Auto = 0,
    DLSS = 1,
    FSR = 2
}

internal sealed class FrameGenerationSetting
{
    internal const string Section = "Frame Generation";
    internal const string Description = "Off or 2x-6x Frame Generation (DLSS Frame Generation on supported NVIDIA GPUs, FSR Frame Generation elsewhere; see Backend). FSR generates one frame per rendered frame, so 3x-6x run at 2x. Frame generation requires the D3D12 presentation runtime to be active. This means enabling frame generation requires a restart. Turning Off keeps D3D12 for this session; restarting with Off saved starts D3D11. This feature requires upscaling to function. Unsupported multipliers use the highest supported mode.";
    internal readonly ConfigEntry<bool> Requested;
    internal readonly ConfigEntry<int> Multiplier;
    internal readonly ConfigEntry<FrameGenerationBackend> Backend;
    internal readonly bool EnabledAtStartup;
    internal readonly int MultiplierAtStartup;
    internal bool RuntimeAvailable { get; private set; }
    /// <summary>
    /// Example: a session started with Enabled off has RuntimeAvailable false, so turning Enabled
    /// on gives RestartRequired true, LiveEnabled false and LiveMultiplier 0.
    /// </summary>
    internal bool RestartRequired => Requested.Value && !RuntimeAvailable;
    internal bool LiveEnabled => RuntimeAvailable && Requested.Value;
    internal int LiveMultiplier => LiveEnabled ? Multiplier.Value : 0;
    internal void SetPresentationState(int state)
    {
        // State 1 leaves the flag as it stands, so the startup assumption holds while the bridge
        // is pending; 2 sets it true and any other code sets it false.
        if (state != 1) RuntimeAvailable = state == 2;
    }
    internal FrameGenerationSetting(ConfigFile config)
    {
        Requested = config.Bind(Section, "Enabled", false, Description);
        Multiplier = config.Bind(Section, "Multiplier", 2, new ConfigDescription("Total generated frames per rendered frame when Frame Generation is enabled (2–6). Off/On and multiplier changes apply live once the D3D12 presentation runtime is active. Enabling from Off requires a restart. Unsupported values fall back to the GPU/driver's maximum.", new AcceptableValueRange<int>(2, 6)));
        Backend = config.Bind(Section, "Backend", FrameGenerationBackend.Auto, "Frame Generation runtime. Auto uses DLSS Frame Generation on supported NVIDIA GPUs and AMD FSR Frame Generation on other GPUs. FSR generates one frame per rendered frame (2x) regardless of multiplier selected. FSR has no Reflex, so the game's FPS cap is used. Requires a restart.");
        EnabledAtStartup = Requested.Value;
        MultiplierAtStartup = Multiplier.Value;
        RuntimeAvailable = EnabledAtStartup;
    }
}
