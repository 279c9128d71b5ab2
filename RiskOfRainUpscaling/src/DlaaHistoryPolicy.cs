/*
 * Decides from one frame's camera change whether temporal history must be discarded, and returns
 * every cause that applies as a combinable flag set.
 */
using System;

namespace RiskOfRainUpscaling
{
    [Flags]
    internal enum DlaaResetReason
    {
        None = 0,
        FirstFrame = 1,
        FrameGap = 2,
        TimeGap = 4,
        PositionJump = 8,
        RotationJump = 16,
        FovChange = 32
    }

    /// <summary>
    /// Small movement keeps the DLAA history; frame gaps, time gaps,
    /// teleports and rapid cuts do not.
    /// </summary>
    internal static class DlaaHistoryPolicy
    {
        /// <summary>
        /// The allowed field-of-view change grows by 180 per unit of elapsed, with a floor of 5.
        /// Elapsed 0.016 gives 2.88, which is raised to 5; elapsed 0.1 gives 18; a negative elapsed
        /// counts as 0.
        /// </summary>
        internal static float FovCutThreshold(float elapsed)
            => Math.Max(5f, 180f * Math.Max(0f, elapsed));

        internal static DlaaResetReason Reasons(
            int previousFrame, int frame, float elapsed, float distance, float angle, float fovDelta)
        {
            // A previous frame of 0 means no frame was recorded, so FirstFrame is returned alone
            // and the other tests are skipped.
            if (previousFrame == 0) return DlaaResetReason.FirstFrame;
            DlaaResetReason reasons = DlaaResetReason.None;
            if (frame != previousFrame + 1) reasons |= DlaaResetReason.FrameGap;
            if (elapsed > .5f) reasons |= DlaaResetReason.TimeGap;
            if (distance > 5f) reasons |= DlaaResetReason.PositionJump;
            if (angle > 45f) reasons |= DlaaResetReason.RotationJump;
            if (fovDelta > FovCutThreshold(elapsed)) reasons |= DlaaResetReason.FovChange;
            return reasons;
        }
    }
}
