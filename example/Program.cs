// The host's part: starts the plug-in in the stand-in host and runs two seconds of frames; the plug-in's log goes to the console.
using System;
using System.IO;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            Host host = Host.Start(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"));
            host.Run(2f);
        }
    }
}
