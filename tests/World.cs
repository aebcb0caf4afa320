// Test helper: each test starts the stand-in host afresh with its own config folder. The engine is one static
// world, so tests run one at a time.
using System.IO;
using Example;
using UnityEngine;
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

        /// <summary>
        /// The worn harness's carabiner taken from the chest and clipped onto the level's grab point.
        /// </summary>
        internal static void Attach(Host host, Player player, ZippyHarness harness)
        {
            player.TakeCarabiner(host.Right, harness);
            player.ClipOnto(host.Right, harness, host.GrabPoint.transform.position);
            player.Reach(host.Right, host.Rig.transform.TransformPoint(new Vector3(0.25f, 1.2f, 0.3f)));
        }
    }
}
