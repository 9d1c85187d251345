/*
 * Declares the shared enums, plain data structs, one interface and the event priority constants
 * that the rest of the program works with. There is no logic here, only types and values.
 */
namespace Veldalix
{
    public enum Band { Calm, Tense, Panic }

    /// <summary>
    /// The explicit values make an int cast give 0, 1 and 2, so compared as numbers the members
    /// order from Chatter lowest to Callout highest.
    /// </summary>
    public enum Priority { Chatter = 0, Warning = 1, Callout = 2 }

    public enum StageKind { Separation, Ignition, Any }

    public enum StagePollResult { None, Fired, Reordered }

    public enum RadioContext { Ship = 0, Station = 1, Eva = 2 }

    public enum StationAction { Check, Exchange }

    public enum RadioVoice { Off, Headset, Helmet, Control }

    public enum UttKind
    {
        CrewLine, ControlLine, ControlFx, BedStart, BedStop, StaticBurst,
        PingPattern, IntercomLine, IntercomClick, RadioOpen, RadioClose, RogerBeep,
        ProbeBeep, CabinBeep,
        SubtitleLine, DelayHiss,
    }

    public enum ChannelKind { Crew, Control, ControlBed, Beep, Static, IntercomClick, Breath, Sfx }

    public static class EventPriority
    {
        /// <summary>
        /// A higher number ranks above a lower one when these constants are compared. CrewLost and
        /// VesselLost both use 6, so neither outranks the other.
        /// </summary>
        public const int Soi = 1;
        public const int Science = 2;
        public const int Signal = 3;
        public const int Power = 4;
        public const int PartLost = 5;
        public const int CrewLost = 6;
        public const int VesselLost = 6;
    }

    public enum DescentPhase { Idle, Descent, Touchdown, Done }

    public enum SignalSource { None, Override, CommNet, RemoteTech, Distance }

    public enum BlackoutState { Clear, Static, Blackout, Recovering }

    public enum ChuteCallout { None, Semi, Full }

    public enum PhaseSituation
    {
        /// <summary>
        /// Each value is a distinct power of two, so situations can be combined and tested with
        /// bitwise operators, even though the enum has no Flags attribute. None is 0 and sets no
        /// bit.
        /// </summary>
        None = 0,
        LANDED = 1,
        SPLASHED = 2,
        PRELAUNCH = 4,
        FLYING = 8,
        SUB_ORBITAL = 16,
        ORBITING = 32,
        ESCAPING = 64,
        DOCKED = 128,
    }

    /// <summary>
    /// This is a value snapshot of a vessel's state. As a struct it is copied on assignment and
    /// when passed by value, so changes made to a copy never reach the original.
    /// </summary>
    public struct PhaseInput
    {
        public PhaseSituation situation;
        public double verticalSpeed;
        public double altitude;
        public double height;
        public double atmosphereDepth;
        public double atmDensity;
        public double mach;
        public double throttle;
        public bool isEva;
        public double srfSpeed;
    }

    public interface IActionLine
    {
        string GroupKey { get; }
        bool Usable { get; }
        bool Fits(bool onOff, bool on);
    }

    public struct SubColumn
    {
        public float x;
        public float w;
        public float anchorY;
        public float minY;
        public float maxY;
        public bool growUp;
    }

    public enum ProbeVoiceSource { Stock, Config, Settings }

    public enum ProbeEventPlan { Drop, Radio }

    public struct RpmUnicodeGlyph
    {
        public int code;
        public int column;
        public int row;
        public int cells;
        public uint color;
    }

    public struct RpmLine
    {
        public string who;
        public string text;
        public bool live;
        public bool note;
    }
}
