using System.Diagnostics;
using System.Text.RegularExpressions;

/// <summary>Runs the example host in a process of its own, since the plug-in keeps its state in statics.</summary>
internal static class Host
{
    internal const string Level = "box 0 -0.5 0 60 1 60\npoint 12 0 12\npoint -12 0 -12\n";

    internal static readonly string Plugins = Path.Combine(Root(AppContext.BaseDirectory), "BepInEx", "plugins");

    private static string Root(string dir) =>
        Directory.Exists(Path.Combine(dir, "BepInEx", "plugins")) ? dir : Root(Path.GetDirectoryName(dir)!);

    /// <summary>
    /// Writes the config (state changes logged) and the scenario into the folder, runs the host on them and returns what
    /// it printed.
    /// </summary>
    internal static string Run(string scenario, string config = "", string? folder = null, string? plugins = null, params string[] args)
    {
        folder ??= Directory.CreateTempSubdirectory().FullName;
        var cfg = Path.Combine(folder, "rrambaduli.twinheads.cfg");
        if (!File.Exists(cfg)) File.WriteAllText(cfg, "[Debug]\nDebugLogging = true\n" + config);
        File.WriteAllText(Path.Combine(folder, "scenario.txt"), scenario);
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = folder };
        foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "Example.dll"), "--config", folder, "--plugins", plugins ?? Plugins }
                     .Concat(args).Append(Path.Combine(folder, "scenario.txt")))
            start.ArgumentList.Add(a);
        using var host = Process.Start(start)!;
        var output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        return output;
    }

    /// <summary>How often the pattern occurs.</summary>
    internal static int Count(this string output, string pattern) => Regex.Matches(output, pattern).Count;

    /// <summary>What the host printed after the scenario's line.</summary>
    internal static string After(this string output, string line) => output.Split("> " + line, 2)[1];

    /// <summary>Asserts that the patterns match, one after the other.</summary>
    internal static void InOrder(this string output, params string[] patterns) =>
        Xunit.Assert.Matches(new Regex(string.Join(".*", patterns), RegexOptions.Singleline), output);

    /// <summary>A copy of the plug-in's folder with another bundle, or none.</summary>
    internal static string PluginsWith(string? bundle)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        foreach (var dll in Directory.GetFiles(Plugins, "*.dll")) File.Copy(dll, Path.Combine(folder, Path.GetFileName(dll)));
        if (bundle != null) File.WriteAllText(Path.Combine(folder, "rrambaduli"), bundle);
        return folder;
    }
}
