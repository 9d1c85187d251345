using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Veldalix.Tests
{
    /// <summary>Runs host commands, as a player would type them, and returns what the host printed.</summary>
    static class Run
    {
        /// <summary>Starts from the default settings: the settings file a run leaves behind is removed.</summary>
        public static void Fresh()
        {
            File.Delete(Path.Combine(KSPUtil.ApplicationRootPath, "GameData/Veldalix/PluginData/settings.cfg"));
        }

        public static string Lines(params string[] lines)
        {
            var output = new StringWriter();
            TextWriter old = Console.Out;
            Console.SetOut(output);
            try { foreach (string l in lines) Host.Exec(l); }
            finally { Console.SetOut(old); }
            return output.ToString();
        }
    }
}
