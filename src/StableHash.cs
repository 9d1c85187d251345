using System;

namespace Veldalix
{
    // The one deterministic hash. String.GetHashCode is randomised per process on .NET 4
    // and Unity's RNG is process-global, so neither gives the same value across sessions.
    public static class StableHash
    {
        /// <summary>
        /// Standard 32-bit FNV-1a offset basis and prime. Changing either changes every stored
        /// hash.
        /// </summary>
        public const uint OffsetBasis = 0x811C9DC5u;
        public const uint Prime = 0x01000193u;

        // 32-bit FNV-1a over the UTF-8 bytes of a string.
        public static uint Fnv1a(string s)
        {
            uint h = OffsetBasis;
            // A null string hashes the same as an empty one.
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(s ?? string.Empty);
            for (int i = 0; i < bytes.Length; i++)
            {
                h ^= bytes[i];
                h *= Prime;
            }
            return h;
        }

        // Mixes an integer salt in as its invariant decimal text.
        public static uint Hash(string name, int salt)
        {
            // Example: name "a" with salt 12 hashes the text "a#12", and salt -3 hashes "a#-3".
            // The invariant culture keeps the text the same on every machine.
            return Fnv1a((name ?? string.Empty) + "#" + salt.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        // Uniform [0,1].
        public static double Unit(string name, int salt)
        {
            // Dividing by uint.MaxValue makes both 0 and 1 reachable.
            return Hash(name, salt) / 4294967295.0;
        }
    }
}
