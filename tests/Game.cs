// Starts a new game for a test through the example's host, with its own user data folder, and builds
// the stand-in world a test asks for.
using System;
using System.IO;
using Example;
using MelonLoader.Utils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

public static class Game
{
    public static Host Start(Action<Host> world = null)
    {
        string dir = Path.Combine(Path.GetTempPath(), "st-tests", Guid.NewGuid().ToString("N"));
        return Host.Start(dir, world);
    }

    /// <summary>Preferences saved by an earlier session, read back when the mod loads: lines of its category.</summary>
    public static void Prefs(params string[] lines) => File.WriteAllText(CfgPath, "[ScheduleTweaks]\n" + string.Join("\n", lines) + "\n");

    /// <summary>The saved preferences as they are now.</summary>
    public static string Cfg() => File.Exists(CfgPath) ? File.ReadAllText(CfgPath) : "";

    private static string CfgPath => Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");
}
