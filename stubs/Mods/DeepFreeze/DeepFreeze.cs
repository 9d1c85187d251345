// Stand-in for DeepFreeze, the mod that freezes crew in their seats: its game events (DF.DFGameEvents)
// and its list of the kerbals it holds (DF.DeepFreeze.Instance.FrozenKerbals). The host freezes, thaws
// or makes a kerbal comatose with `call DF.DeepFreeze Freeze|Thaw|Comatose <first name>`; each changes
// the crew and the list, then fires the mod's events.
using System;
using System.Collections.Generic;

namespace DF
{
    public static class DFGameEvents
    {
        public static EventData<Part, ProtoCrewMember> onKerbalFrozen = new EventData<Part, ProtoCrewMember>("onKerbalFrozen");
        public static EventData<Part, ProtoCrewMember> onKerbalThaw = new EventData<Part, ProtoCrewMember>("onKerbalThaw");
        public static EventData<Part, ProtoCrewMember> onKerbalSetComatose = new EventData<Part, ProtoCrewMember>("onKerbalSetComatose");
        public static EventData<Part, ProtoCrewMember> onKerbalUnSetComatose = new EventData<Part, ProtoCrewMember>("onKerbalUnSetComatose");
        public static EventData<Part, string> onKerbalFreezing = new EventData<Part, string>("onKerbalFreezing");
        public static EventData<Part, string> onKerbalThawing = new EventData<Part, string>("onKerbalThawing");
        public static EventData<Part, string> onKerbalFreezeAbort = new EventData<Part, string>("onKerbalFreezeAbort");
        public static EventData<Part, string> onKerbalThawAbort = new EventData<Part, string>("onKerbalThawAbort");
        public static EventData<ProtoCrewMember> onFrozenKerbalDied = new EventData<ProtoCrewMember>("onFrozenKerbalDied");
    }

    /// <summary>One kerbal the mod holds: the vessel it belongs to, and Tourist when comatose.</summary>
    public class KerbalInfo
    {
        public Guid vesselID;
        public ProtoCrewMember.KerbalType type;
        internal Part part;
    }

    public class DeepFreeze
    {
        public static DeepFreeze Instance = new DeepFreeze();

        public Dictionary<string, KerbalInfo> FrozenKerbals { get; } = new Dictionary<string, KerbalInfo>();

        /// <summary>Takes a kerbal of the active vessel out of its seat into the freezer.</summary>
        public void Freeze(string first)
        {
            ProtoCrewMember k = Aboard(first, out Part p);
            DFGameEvents.onKerbalFreezing.Fire(p, k.name);
            p.protoModuleCrew.Remove(k);
            FrozenKerbals[k.name] = new KerbalInfo { vesselID = p.vessel.id, type = ProtoCrewMember.KerbalType.Unowned, part = p };
            DFGameEvents.onKerbalFrozen.Fire(p, k);
            GameEvents.onVesselCrewWasModified.Fire(p.vessel);
        }

        /// <summary>Puts a frozen kerbal back in its seat.</summary>
        public void Thaw(string first)
        {
            string name = null;
            foreach (string n in FrozenKerbals.Keys) if (n.StartsWith(first)) name = n;
            if (name == null) throw new ArgumentException(first + " is not frozen");
            Part p = FrozenKerbals[name].part;
            ProtoCrewMember k = HighLogic.CurrentGame.CrewRoster[name];
            DFGameEvents.onKerbalThawing.Fire(p, name);
            FrozenKerbals.Remove(name);
            p.protoModuleCrew.Add(k);
            DFGameEvents.onKerbalThaw.Fire(p, k);
            GameEvents.onVesselCrewWasModified.Fire(p.vessel);
        }

        /// <summary>Leaves a kerbal of the active vessel in its seat but comatose: listed as a Tourist.</summary>
        public void Comatose(string first)
        {
            ProtoCrewMember k = Aboard(first, out Part p);
            FrozenKerbals[k.name] = new KerbalInfo { vesselID = p.vessel.id, type = ProtoCrewMember.KerbalType.Tourist, part = p };
            DFGameEvents.onKerbalSetComatose.Fire(p, k);
        }

        static ProtoCrewMember Aboard(string first, out Part part)
        {
            foreach (Part p in FlightGlobals.ActiveVessel.parts)
                foreach (ProtoCrewMember k in p.protoModuleCrew)
                    if (k.name.StartsWith(first)) { part = p; return k; }
            throw new ArgumentException("no " + first + " aboard");
        }
    }
}
