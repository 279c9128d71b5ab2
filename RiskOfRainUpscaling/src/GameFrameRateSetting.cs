/*
 * Wraps a string-backed setting as an integer frame-rate value that is read and written with
 * invariant culture.
 */
using System;
using System.Globalization;
namespace RiskOfRainUpscaling;
internal sealed class GameFrameRateSetting
{
    internal const string Description = "Replace the game's limiter with NVIDIA Reflex while DLSS is enabled and VSync is off. With frame generation enabled, this is your base FPS.";
    private readonly Func<string> read;
    private readonly Action<string> write;
    internal GameFrameRateSetting(Func<string> read, Action<string> write) { this.read = read; this.write = write; }
    /// <summary>
    /// Writes are clamped to at least -1. Reads throw if the stored text is not an integer.
    /// </summary>
    internal int Value { get => int.Parse(read(), CultureInfo.InvariantCulture); set => write(Math.Max(-1, value).ToString(CultureInfo.InvariantCulture)); }
}
