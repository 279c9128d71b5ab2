/*
 * Runs the game as a separate dotnet process on a throwaway copy of the build's BepInEx tree, so
 * each test gets its own plugins, config and logs. The constructor prepares the copy and must
 * finish before Play. Play sends a command script over standard input and keeps everything the
 * process printed. The read properties look at files the run left behind, and Dispose deletes the
 * copy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace RiskOfRainUpscaling.Tests;

/// <summary>Starts the game stand-in on a fresh copy of its game folder and plays a command script.</summary>
internal sealed class GameRun : IDisposable
{
    /// <summary>
    /// The build folder comes from the assembly metadata entry keyed GameFolder; Single throws when
    /// that entry is missing or repeated, so no run can start.
    /// </summary>
    private static readonly string Build = typeof(GameRun).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "GameFolder").Value;
    internal readonly string Folder = Directory.CreateTempSubdirectory("rorupscaling-game").FullName;
    internal string Output { get; private set; }

    internal GameRun(string config = null, bool riskOfOptions = true)
    {
        foreach (var file in Directory.GetFiles(Path.Combine(Build, "BepInEx"), "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(Folder, Path.GetRelativePath(Build, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
        Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "plugins", "RiskOfRainUpscaling", "runtimes"));
        // Removing this plugin folder lets a test run the game without Risk of Options installed.
        if (!riskOfOptions) Directory.Delete(Path.Combine(Folder, "BepInEx", "plugins", "RiskOfOptions"), true);
        if (config != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, config);
        }
    }

    internal string ConfigPath => Path.Combine(Folder, "BepInEx", "config", "telvivex.riskofrainupscaling.cfg");
    internal string Log => Read("BepInEx", "LogOutput.log");
    internal string Managed => Read("BepInEx", "RiskOfRainUpscaling-Diagnostics", "managed.log");
    internal string Native => Read("BepInEx", "RiskOfRainUpscaling-Diagnostics", "native.log");
    /// <summary>
    /// A file the run never wrote reads as an empty string, so a DoesNotContain check on it passes
    /// instead of throwing.
    /// </summary>
    internal string Read(params string[] path) { var file = Path.Combine(new[] { Folder }.Concat(path).ToArray()); return File.Exists(file) ? File.ReadAllText(file) : ""; }

    /// <summary>Plays the commands (one a line) with a small screen unless the script sets one, then quits.</summary>
    internal string Play(string script)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(Build, "RiskOfRain2.dll"));
        start.ArgumentList.Add(Folder);
        using var game = Process.Start(start);
        // Standard error is drained in the background while standard output is read to its end, so
        // a filled pipe on either side cannot stall the process.
        var error = game.StandardError.ReadToEndAsync();
        // A script without any "screen " command gets 320x180 first, semicolons become line
        // breaks, and quit is appended so the process exits. For example, "frames 1;hud" is sent
        // as screen 320x180, frames 1, hud, quit.
        game.StandardInput.Write((script.Contains("screen ") ? "" : "screen 320x180\n") + script.Replace(";", "\n") + "\nquit\n");
        game.StandardInput.Close();
        Output = game.StandardOutput.ReadToEnd();
        // ReadToEnd has already waited for standard output to close, so this limit only bounds the
        // exit that follows; a hung process is killed along with its child processes.
        if (!game.WaitForExit(180_000)) { game.Kill(true); throw new TimeoutException("game did not quit:\n" + Output); }
        Output += error.Result;
        return Output;
    }

    /// <summary>
    /// A folder that cannot be deleted yet is left in place rather than failing the test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Folder, true); } catch (IOException) { } }
}
