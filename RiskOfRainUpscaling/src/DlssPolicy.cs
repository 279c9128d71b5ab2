/*
 * Pure sizing and selection rules for the upscaler: the render scale for each quality and the
 * render dimension it yields, the backend chosen for Auto, quality cycling, and the jitter phase
 * count and mip bias derived from the render and output sizes.
 */
using System;

namespace RiskOfRainUpscaling
{
    internal enum DlaaPlacement { BeforePostProcessing, EndOfEffects }

    /// <summary>Pure DLSS rules, kept testable outside Unity and the GPU.</summary>
    internal static class DlssPolicy
    {
        internal const int NvidiaVendorId = 0x10DE;

        /// <summary>
        /// DLAA falls to the default arm and renders at scale 1; only Balanced differs between
        /// backends.
        /// </summary>
        internal static float Scale(DlssQuality quality, UpscalerBackend backend = UpscalerBackend.DLSS) => quality switch
        {
            DlssQuality.Quality => 2f / 3f,
            DlssQuality.Balanced => backend == UpscalerBackend.FSR ? 0.58823526f : 0.58f,
            DlssQuality.Performance => 0.5f,
            DlssQuality.UltraPerformance => 1f / 3f,
            _ => 1f
        };

        internal static int Dimension(int output, DlssQuality quality, UpscalerBackend backend = UpscalerBackend.DLSS)
        {
            if (output < 1) throw new ArgumentOutOfRangeException(nameof(output));
            // The result is rounded and never below 1. Output 1920 at Quality gives 1280, and at
            // FSR Balanced gives 1129; output 1 at Ultra Performance rounds to 0 and is raised to
            // 1.
            return Math.Max(1, (int)Math.Round(output * (double)Scale(quality, backend)));
        }

        internal static int NativePreset(DlssPreset preset) => preset switch
        {
            DlssPreset.K => 11,
            DlssPreset.M => 13,
            DlssPreset.L => 12,
            DlssPreset.J => 10,
            DlssPreset.E => 5,
            _ => 0
        };

        /// <summary>
        /// Auto takes autoKind when it is 1 or 2, which are the enum values of DLSS and FSR.
        /// Otherwise NVIDIA hardware gets DLSS and anything else gets FSR.
        /// </summary>
        internal static UpscalerBackend Resolve(UpscalerBackend requested, int autoKind, bool nvidia) => requested != UpscalerBackend.Auto
            ? requested
            : autoKind == 1 || autoKind == 2
                ? (UpscalerBackend)autoKind
                : nvidia ? UpscalerBackend.DLSS : UpscalerBackend.FSR;

        internal static bool BeforePostProcessing(DlssQuality quality, DlaaPlacement placement) =>
            placement == DlaaPlacement.BeforePostProcessing;

        /// <summary>
        /// DLAA renders at output size, so it never counts as upscaling, even when it is placed
        /// before post-processing.
        /// </summary>
        internal static bool UpscalesBeforePostProcessing(DlssQuality quality, DlaaPlacement placement) =>
            quality != DlssQuality.DLAA && BeforePostProcessing(quality, placement);

        /// <summary>
        /// Steps through the enum order and wraps Ultra Performance back to DLAA.
        /// </summary>
        internal static DlssQuality Next(DlssQuality quality) =>
            quality == DlssQuality.UltraPerformance ? DlssQuality.DLAA : quality + 1;

        internal static int JitterPhases(int render, int output)
        {
            if (render < 1 || output < render) throw new ArgumentOutOfRangeException(nameof(render));
            double scale = (double)output / render;
            // Eight times the squared output/render ratio, with a minimum of 8. 960 to 1920 gives
            // 32, 960 to 1440 gives 18, and equal sizes give 8. The epsilon stops an exact product
            // from rounding up to the next integer.
            return Math.Max(8, (int)Math.Ceiling(8 * scale * scale - 1e-6));
        }

        internal static float MipBias(int render, int output, float offset)
        {
            if (render < 1 || output < render) throw new ArgumentOutOfRangeException(nameof(render));
            // Native resolution gets no bias and ignores offset. Otherwise the result is
            // log2(render/output) plus offset, so 960 to 1920 with offset -1 gives -2.
            return render == output ? 0f : (float)(Math.Log(render / (double)output, 2) + offset);
        }
    }
}
