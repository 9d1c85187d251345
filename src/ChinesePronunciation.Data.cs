/*
 * Keeps one shared int-to-string table, filled by BuildReadings when the nested class first
 * initializes.
 */
using System.Collections.Generic;

namespace Veldalix
{
    internal static partial class ChinesePronunciation
    {
        private static class Data
        {
            /// <summary>
            /// Readonly only fixes the reference, so the dictionary's entries can still be changed.
            /// </summary>
            internal static readonly Dictionary<int, string> Readings = BuildReadings();
        }
    }
}
