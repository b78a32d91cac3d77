// Starts a new game for a test through the example's host, with its own user data folder, and builds
// the stand-in world a test asks for.
using System;
using System.IO;
using Example;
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
}
