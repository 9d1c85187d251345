using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Veldalix.Tests
{
    /// <summary>Runs host commands, as a player would type them, and returns what the host printed.</summary>
    static class Run
    {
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
