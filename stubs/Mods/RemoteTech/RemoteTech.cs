// Stand-in for RemoteTech, the mod that replaces the game's CommNet with its own relay network: its
// API call HasConnectionToKSC, answered from a connection state the host sets
// (`set RemoteTech.API.API.connected false`).
using System;

namespace RemoteTech.API
{
    public static class API
    {
        /// <summary>Whether vessels have a link to KSC; set by the host.</summary>
        public static bool connected = true;

        public static bool HasConnectionToKSC(Guid id) { return connected; }
    }
}
