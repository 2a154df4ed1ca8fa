using System;
using System.IO;
using Xunit;

// The program keeps global state (the settings folder, EventHistory's queue), so tests run one
// at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace SentinelTrigger.Tests
{
    internal static class TestEnvironment
    {
        // Mono resolves LocalApplicationData from XDG_DATA_HOME on every call, so settings,
        // history and activation files written by tests land in a scratch folder, never in the
        // user's own.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void UseScratchFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "sentinel-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        }
    }
}
