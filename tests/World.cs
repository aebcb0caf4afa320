// Test helper: each test starts the stand-in host afresh with its own config folder. The engine is one static
// world, so tests run one at a time.
using System.IO;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace quaternion.MrZippy.Tests
{
    internal static class World
    {
        private static string folder;

        internal static Host Start()
        {
            folder = Path.Combine(Path.GetTempPath(), "mrzippy-tests", Path.GetRandomFileName());
            return Host.Start(folder);
        }

        internal static string Config() { return Host.ConfigFile(folder); }
    }
}
