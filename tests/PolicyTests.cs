/*
 * Pins the expected outputs of the pure policy helpers with fixed inputs and no engine state.
 * Covered are the upscaler's per-axis render size, jitter phase count, mip bias, backend
 * resolution, quality cycling, upscale placement and preset numbers, plus the DLAA history-reset
 * flags and the camera and world-routing predicates. Each case checks a single static call, so the
 * tests do not depend on their order.
 */
using System;
using RiskOfRainUpscaling;
using Xunit;

namespace RiskOfRainUpscaling.Tests;

public class DlssPolicyTests
{
    /// <summary>
    /// The cases give the render size per axis from the output size. Performance at 1920 gives 960,
    /// and Quality at 1080 gives 720. Balanced at 1440 gives 835 for DLSS but 847 for FSR, so the
    /// backend matters. DLAA keeps the full 1080, and an output of 1 still yields 1 rather than 0.
    /// </summary>
    [Theory]
    [InlineData(1920, DlssQuality.Performance, UpscalerBackend.DLSS, 960)]
    [InlineData(1080, DlssQuality.Quality, UpscalerBackend.DLSS, 720)]
    [InlineData(1440, DlssQuality.Balanced, UpscalerBackend.DLSS, 835)]
    [InlineData(1440, DlssQuality.Balanced, UpscalerBackend.FSR, 847)]
    [InlineData(2160, DlssQuality.UltraPerformance, UpscalerBackend.FSR, 720)]
    [InlineData(1, DlssQuality.UltraPerformance, UpscalerBackend.DLSS, 1)]
    [InlineData(1080, DlssQuality.DLAA, UpscalerBackend.FSR, 1080)]
    public void Dimension_follows_quality_and_backend(int output, object quality, object backend, int expected)
        => Assert.Equal(expected, DlssPolicy.Dimension(output, (DlssQuality)quality, (UpscalerBackend)backend));

    /// <summary>
    /// The two-argument overload is also used here, so the backend parameter has a default.
    /// </summary>
    [Fact]
    public void Dimension_rejects_an_empty_output() => Assert.Throws<ArgumentOutOfRangeException>(() => DlssPolicy.Dimension(0, DlssQuality.DLAA));

    /// <summary>
    /// The cases fit 8 times the squared ratio of output to render size. Equal sizes give 8, 1080
    /// to 2160 gives 8 × 2² = 32, and 720 to 1080 gives 8 × 1.5² = 18.
    /// </summary>
    [Theory]
    [InlineData(1080, 1080, 8)]
    [InlineData(1080, 2160, 32)]
    [InlineData(720, 1080, 18)]
    public void Jitter_phases_grow_with_the_area_ratio(int render, int output, int phases) => Assert.Equal(phases, DlssPolicy.JitterPhases(render, output));

    [Fact]
    public void Mip_bias_is_zero_at_native_size_and_log2_plus_offset_below()
    {
        Assert.Equal(0f, DlssPolicy.MipBias(1080, 1080, -1f));
        // The offset is not applied at native size (the line above expects 0 with an offset of
        // -1). Below it, log2(1080/2160) = -1 plus the offset -1 gives -2.
        Assert.Equal(-2f, DlssPolicy.MipBias(1080, 2160, -1f), 4);
        Assert.Equal(-1f, DlssPolicy.MipBias(540, 1080, 0f), 4);
        // A render size above the output size is rejected, as is a zero render size for the jitter
        // count.
        Assert.Throws<ArgumentOutOfRangeException>(() => DlssPolicy.MipBias(2160, 1080, -1f));
        Assert.Throws<ArgumentOutOfRangeException>(() => DlssPolicy.JitterPhases(0, 1080));
    }

    /// <summary>
    /// An explicit DLSS or FSR request is returned unchanged whatever the kind and vendor flag. For
    /// Auto, kind 1 gives DLSS and kind 2 gives FSR, overriding the vendor. Only kind 0 falls back
    /// to the flag, which maps true to DLSS and false to FSR.
    /// </summary>
    [Theory]
    [InlineData(UpscalerBackend.DLSS, 2, false, UpscalerBackend.DLSS)]
    [InlineData(UpscalerBackend.FSR, 1, true, UpscalerBackend.FSR)]
    [InlineData(UpscalerBackend.Auto, 1, false, UpscalerBackend.DLSS)]
    [InlineData(UpscalerBackend.Auto, 2, true, UpscalerBackend.FSR)]
    [InlineData(UpscalerBackend.Auto, 0, true, UpscalerBackend.DLSS)]
    [InlineData(UpscalerBackend.Auto, 0, false, UpscalerBackend.FSR)]
    public void Auto_resolves_from_the_native_kind_then_the_vendor(object requested, int kind, bool nvidia, object expected)
        => Assert.Equal((UpscalerBackend)expected, DlssPolicy.Resolve((UpscalerBackend)requested, kind, nvidia));

    /// <summary>
    /// Five calls of Next starting from DLAA visit every quality once and land back on DLAA.
    /// </summary>
    [Fact]
    public void Quality_cycle_steps_in_order_and_wraps_to_DLAA()
    {
        var seen = new System.Collections.Generic.List<DlssQuality>();
        var quality = DlssQuality.DLAA;
        for (int i = 0; i < 5; i++) { seen.Add(quality); quality = DlssPolicy.Next(quality); }
        Assert.Equal(new[] { DlssQuality.DLAA, DlssQuality.Quality, DlssQuality.Balanced, DlssQuality.Performance, DlssQuality.UltraPerformance }, seen);
        Assert.Equal(DlssQuality.DLAA, quality);
    }

    /// <summary>
    /// Upscaling before post-processing needs both a quality below DLAA and the
    /// BeforePostProcessing placement; failing either one gives false.
    /// </summary>
    [Fact]
    public void Only_below_DLAA_and_before_post_processing_upscales_before_post()
    {
        Assert.True(DlssPolicy.UpscalesBeforePostProcessing(DlssQuality.Performance, DlaaPlacement.BeforePostProcessing));
        Assert.False(DlssPolicy.UpscalesBeforePostProcessing(DlssQuality.DLAA, DlaaPlacement.BeforePostProcessing));
        Assert.False(DlssPolicy.UpscalesBeforePostProcessing(DlssQuality.Performance, DlaaPlacement.EndOfEffects));
        // BeforePostProcessing differs from UpscalesBeforePostProcessing: DLAA with the default
        // placement still counts as before post-processing.
        Assert.True(DlssPolicy.BeforePostProcessing(DlssQuality.DLAA, default));
    }

    /// <summary>
    /// Default maps to 0, and lettered presets map to fixed native numbers, for example E to 5 and
    /// K to 11.
    /// </summary>
    [Theory]
    [InlineData(DlssPreset.Default, 0)]
    [InlineData(DlssPreset.K, 11)]
    [InlineData(DlssPreset.E, 5)]
    public void Presets_map_to_the_native_numbers(object preset, int native) => Assert.Equal(native, DlssPolicy.NativePreset((DlssPreset)preset));
}

public class DlaaHistoryPolicyTests
{
    /// <summary>
    /// A previous frame of 0 reports FirstFrame alone, even though the gap, time and camera deltas
    /// would otherwise raise other flags.
    /// </summary>
    [Fact]
    public void First_frame_reports_only_FirstFrame() => Assert.Equal(DlaaResetReason.FirstFrame, DlaaHistoryPolicy.Reasons(0, 40, 9f, 99f, 180f, 90f));

    [Fact]
    public void Small_movement_keeps_history() => Assert.Equal(DlaaResetReason.None, DlaaHistoryPolicy.Reasons(10, 11, 0.016f, 0.5f, 3f, 1f));

    /// <summary>
    /// Consecutive frames 10 and 11 with 0.016 s elapsed are the baseline. Changing one input at a
    /// time shows each flag on its own, and the position and rotation jumps combine as bit flags.
    /// </summary>
    [Fact]
    public void Each_cut_is_its_own_flag_and_they_combine()
    {
        Assert.Equal(DlaaResetReason.FrameGap, DlaaHistoryPolicy.Reasons(10, 12, 0.016f, 0, 0, 0));
        Assert.Equal(DlaaResetReason.TimeGap, DlaaHistoryPolicy.Reasons(10, 11, 0.6f, 0, 0, 0));
        Assert.Equal(DlaaResetReason.PositionJump | DlaaResetReason.RotationJump, DlaaHistoryPolicy.Reasons(10, 11, 0.016f, 6f, 50f, 0));
        // The flags enum's ToString joins names with ", ", so this pins both the flag names and
        // their order.
        Assert.Equal("PositionJump|RotationJump", (DlaaResetReason.PositionJump | DlaaResetReason.RotationJump).ToString().Replace(", ", "|"));
    }

    /// <summary>
    /// The threshold has a floor of 5 degrees (0.01 s gives 5) and reaches 18 at 0.1 s. So a
    /// 6-degree change in 0.016 s cuts the history, but 17 degrees in 0.1 s does not.
    /// </summary>
    [Fact]
    public void Fov_threshold_grows_with_elapsed_time_but_not_below_five_degrees()
    {
        Assert.Equal(5f, DlaaHistoryPolicy.FovCutThreshold(0.01f));
        Assert.Equal(18f, DlaaHistoryPolicy.FovCutThreshold(0.1f), 3);
        Assert.Equal(DlaaResetReason.FovChange, DlaaHistoryPolicy.Reasons(10, 11, 0.016f, 0, 0, 6f));
        Assert.Equal(DlaaResetReason.None, DlaaHistoryPolicy.Reasons(10, 11, 0.1f, 0, 0, 17f));
    }
}

public class CameraPolicyTests
{
    /// <summary>
    /// Starting from the all-true case, setting the fourth or fifth argument to true, or the third
    /// to false, makes it fail.
    /// </summary>
    [Fact]
    public void Gameplay_needs_every_condition()
    {
        Assert.True(CameraPolicy.IsGameplay(true, true, true, false, false, true, true, true));
        Assert.False(CameraPolicy.IsGameplay(true, true, true, true, false, true, true, true));
        Assert.False(CameraPolicy.IsGameplay(true, true, true, false, true, true, true, true));
        Assert.False(CameraPolicy.IsGameplay(true, true, false, false, false, true, true, true));
    }

    [Fact]
    public void Menus_need_the_setting_and_no_run()
    {
        // For the main menu, the second argument false or the fifth true each prevent a match. For
        // character select, the fourth argument true does.
        Assert.True(CameraPolicy.IsMainMenu(true, true, true, true, false, false, true, true, true));
        Assert.False(CameraPolicy.IsMainMenu(true, false, true, true, false, false, true, true, true));
        Assert.False(CameraPolicy.IsMainMenu(true, true, true, true, true, false, true, true, true));
        Assert.True(CameraPolicy.IsCharacterSelect(true, true, true, false, false, true, true, true));
        Assert.False(CameraPolicy.IsCharacterSelect(true, true, true, true, false, true, true, true));
    }

    /// <summary>
    /// Only the three integers and the last flag vary here. Order 0 then 1 passes, but swapping to
    /// 1 then 0 fails. An eighth value of 2 fails only while the final flag is true. Setting the
    /// third flag to true also blocks routing.
    /// </summary>
    [Fact]
    public void Routing_needs_the_HUD_after_the_scene_and_an_active_sky_before_it()
    {
        Assert.True(WorldRoutingPolicy.CanRoute(true, true, false, false, false, 0, 1, -1, true));
        Assert.False(WorldRoutingPolicy.CanRoute(true, true, false, false, false, 0, 1, 2, true));
        Assert.True(WorldRoutingPolicy.CanRoute(true, true, false, false, false, 0, 1, 2, false));
        Assert.False(WorldRoutingPolicy.CanRoute(true, true, false, false, false, 1, 0, -1, true));
        Assert.False(WorldRoutingPolicy.CanRoute(true, true, true, false, false, 0, 1, -1, true));
    }
}
