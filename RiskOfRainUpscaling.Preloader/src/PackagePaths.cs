/*
 * Finds single installed files by name anywhere under the plugin folder and derives the runtimes
 * folder beside the main plugin assembly.
 */
using System;
using System.IO;

namespace RiskOfRainUpscaling;

// Locates RiskOfRainUpscaling files under the plugin folder.
internal static class PackagePaths
{
    internal static string FindFile(string root, string name)
    {
        string[] matches = Directory.GetFiles(root, name, SearchOption.AllDirectories);
        // No match and duplicate installs both throw, so callers never pick one copy at random.
        if (matches.Length != 1) throw new InvalidOperationException($"Expected one {name} under {root}; found {matches.Length}. Check for missing or duplicate installations.");
        return matches[0];
    }

    // The "runtimes" folder beside RiskOfRainUpscaling.dll.
    internal static string RuntimeFolder(string pluginRoot) => Path.Combine(Path.GetDirectoryName(FindFile(pluginRoot, "RiskOfRainUpscaling.dll"))!, "runtimes");
}
