/*
 * Keeps the plugin's user settings in one object and moves them to and from a ConfigNode file
 * under the game root. Load first copies files over from the legacy folder if the current file is
 * missing. It then either writes a fresh default file, or reads the VELDALIX (or legacy QUINDAR)
 * node key by key, with its PROBE_VOICE, PROBE_PART and TUNING child nodes, and runs Migrate when
 * the stored tuning version is below 19. Every path out of Load ends in Clamp, which forces values
 * into their ranges and allowed words. The loadFailed flag links Load to Save: a file that could
 * not be read is copied to a .bad backup by the next Save before it is overwritten.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Veldalix
{
    // All user configurable state, stored as a ConfigNode in
    // GameData/Veldalix/PluginData/settings.cfg
    //
    // A missing file is created with defaults, an unreadable one falls back to
    // defaults and is backed up before the next save.
    public class Settings
    {
        public bool muted = false;                  // plugin is muted

        public bool landingTones = false;           // the low altitude cue set
        public bool stageTone = false;              // the remaining stage count cues
        public bool showDebug = false;              // show the in sim debug window

        public bool verboseLog       = false;       // log every write and read for debugging
        public bool countdownAutoStage = false;     // auto fire staging at ignition
        public bool countdownDown    = false;       // hear and log every remaining second to 0
        public bool lightDelay       = false;       // two way light delay on radio calls

        public bool modTools         = false;       // draw the Mod Tools surface
        public bool mouthDebug       = false;       // trace the mouth animation, for tuning
        public bool welcomeShown     = false;       // the first enable dialog played, set once

        public bool intercomRadioFx  = false;       // radio effect on intercom chatter

        /// <summary>
        /// Neither flag is written by Save or read by Load; loadFailed is set by Load on an
        /// unreadable file and cleared by Save after it makes the .bad backup, and migrated is set
        /// by Migrate.
        /// </summary>
        [NonSerialized]
        public bool loadFailed;                     // the file could not be read, back it up before the next save
        [NonSerialized]
        public bool migrated;                       // tuning defaults were migrated during this load

        public bool enabled = true;                 // global kill switch
        public float masterVolume = 0.8f;
        public float crewVolume = 1f;
        public float controlVolume = 0.8f;
        public float beepVolume = 0.6f;
        public float sfxVolume = 1f;
        public float blackoutStaticVolume = 0.8f;   // the blackout static only, separate from the launch control static
        /// <summary>
        /// Still read by Load, and used by the version 14 step of MigrateValues together with
        /// radioStatic to derive the new radioStatic value.
        /// </summary>
        public float staticVolume = 0.5f;
        /// <summary>
        /// Shared default for the individual effect volumes below; Clamp still passes each of them
        /// through MixMath.ClampVolume.
        /// </summary>
        public const float SfxVolumeDefault = 0.8f;
        public float hatchVolume = SfxVolumeDefault;
        public float footstepVolume = SfxVolumeDefault;
        public bool footstepSfx      = true;        // EVA walk footsteps on and off
        public float thudVolume = SfxVolumeDefault;
        public bool thudSfx          = true;        // EVA landing thud on and off
        public float dockingVolume = SfxVolumeDefault;
        public float jetpackVolume = SfxVolumeDefault;
        public float breathVolume = SfxVolumeDefault;
        public float cabinVolume = SfxVolumeDefault;
        public float cabinThrustVolume = SfxVolumeDefault;
        public float cabinSeparationVolume = SfxVolumeDefault;
        public float weakSignalVolume = 0.4f;
        public float intercomVolume = 0.8f;
        public bool intercomEnabled = true;
        public bool radioEnabled = true;
        public bool beepsEnabled = true;

        /// <summary>
        /// A new Settings starts at the current revision 19, so the defaults written for a missing
        /// file never trigger migration; Load replaces it with the stored value, or 2 when the key
        /// is absent, and MigrateValues raises it back to 19.
        /// </summary>
        public int tuningVersion     = 19;          // defaults revision of the persisted tuning table

        /// <summary>
        /// Clamp resets a NaN or infinite value to 1, then limits it to 0.25 thru 4, so a stored 10
        /// becomes 4.
        /// </summary>
        public float rateMultiplier  = 1f;

        // rebindable hotkeys
        public string muteKey        = "Y";         // KeyCode name
        /// <summary>
        /// Clamp turns an empty modifier into the literal None, which ParseKey reads as
        /// KeyCode.None, so a file saved after Clamp holds a name rather than a blank.
        /// </summary>
        public string muteModifier   = "LeftAlt";   // KeyCode name, empty or None = no modifier
        public string countdownKey   = "C";         // KeyCode name, empty or None = unbound
        public string countdownModifier = "LeftAlt"; // KeyCode name, empty or None = no modifier

        public bool useGameVolume    = true;
        public bool useDsp           = true;

        public int maxCrewVoices     = 2;           // clamped to 1 thru 3

        /// <summary>
        /// Clamp limits both coordinates to 0 thru 8000, so a stored position beyond that comes
        /// back at the bound.
        /// </summary>
        public float windowX         = 200f;        // last position of the debug window
        public float windowY         = 120f;        // last position of the debug window

        public float calloutVolume   = 1f;
        public float voiceBoostDb    = 6f;          // clamped to 0 thru 12 dB
        public bool voiceCompressor  = true;

        public bool throttleCallouts = true;
        public bool roverStress      = true;
        /// <summary>
        /// Clamp trims and lowercases this and the other word settings below through OneOf, and an
        /// unknown word falls back to auto.
        /// </summary>
        public string stationStyle   = "auto";      // auto, check or exchange
        public string radioProfile   = "auto";      // auto, station, ship or eva
        public bool evaRadio         = true;
        public bool warpChatter      = true;
        public bool evaGroup         = true;
        public bool evaRelay         = true;
        public float evaRadioVolume  = 0.8f;
        public bool planChatter      = true;
        public string signalMode     = "auto";      // auto, off or fixed
        public float signalFixed     = 0.7f;
        public bool signalOcclusion  = true;
        public bool subtitles        = true;
        public bool rogerBeep        = true;
        /// <summary>
        /// Load sets this to true without reading the file, and Save does not write it, so a change
        /// made at run time lasts only until the next load.
        /// </summary>
        public bool runtimeVoice     = true;        // always on, forced on at load
        public bool runtimeReports   = true;
        public bool runtimeScience   = true;

        public bool actionVoicelines = true;
        public bool actionVoiceDefaults = true;
        public float actionVoiceCooldown = 3f;
        /// <summary>
        /// Save writes an empty string in place of null.
        /// </summary>
        public string mutedMods = string.Empty;

        public bool signalDropouts   = true;
        public bool masterAlarm      = true;
        public bool dockingSfx       = true;
        public bool evaBreathing      = true;
        public bool flagSfx          = true;
        public bool hatchSfx         = true;
        public bool jetpackLoopSfx   = true;
        public bool jetpackSfx       = true;

        public bool soiSfx           = true;
        public bool cabinSfx         = true;
        public bool mouthAnimation   = true;
        public bool personalityEffects = true;
        public bool faceExpressions  = true;
        public bool headTurn         = true;
        public bool subtitleSpeaker  = true;
        public bool subtitleColors   = true;
        public bool eventSoi         = true;        // SoI boundary
        public bool eventScience     = true;
        public bool eventPartLoss    = true;
        public bool eventPower       = true;
        public bool eventSignal      = true;
        public bool eventCrewLoss    = true;
        public bool eventVesselLoss  = true;
        /// <summary>
        /// Clamp replaces any value not in SubtitlePresets with above_navball; MigrateValues may
        /// switch it between above_navball and custom for files older than version 9.
        /// </summary>
        public string subtitlePos    = "above_navball"; // one of SubtitlePresets
        public float subtitleX       = 0.5f;        // stored with the custom preset
        public float subtitleY       = 0.78f;
        public float subtitleSize    = 1f;
        public float subtitleOpacity = 0.55f;       // background backing under the text
        /// <summary>
        /// Clamp limits it to 1 thru SubtitleMaxEntriesCap, so 0 becomes 1 and 9 becomes 4.
        /// </summary>
        public int subtitleMaxEntries = 2;
        public float subtitleWidth = 1f;
        public float subtitleHold    = 0.6f;        // extra seconds
        /// <summary>
        /// Derived from staticVolume and its own stored value when migrating a file older than
        /// version 14.
        /// </summary>
        public float radioStatic     = 0.5f;
        public bool probeMode        = true;        // master gate for the probe voices
        public bool probePetTalk     = true;
        public bool probeHail        = true;
        public bool probeCallouts    = true;
        public bool probePlanTalk    = true;
        public bool probeStressTalk  = true;
        public bool probeSayAgain    = true;
        public bool probeCrewChats   = true;
        public bool probeMilestones  = true;       // major mission milestones like achieving orbit or landing
        public bool probeRover       = true;
        public bool probeTransmit    = true;
        public bool probeSleep       = true;
        /// <summary>
        /// Load overwrites its public float fields from the TUNING child node by name; Clamp
        /// replaces a null instance with defaults before calling Sanitize.
        /// </summary>
        public Tuning tuning = new Tuning();
        /// <summary>
        /// Filled from PROBE_VOICE child nodes in file order; Clamp drops null or unnamed entries
        /// and keeps only the last entry of each name.
        /// </summary>
        public List<ProbeVoiceSpec> probeVoices = new List<ProbeVoiceSpec>();
        /// <summary>
        /// Maps a part name, passed through ProbeCores.Normalise, to a voice name stored trimmed
        /// and lowercased; a later PROBE_PART for the same part replaces an earlier one.
        /// </summary>
        public Dictionary<string, string> probeParts = new Dictionary<string, string>();

        public const int SubtitleMaxEntriesCap = 4;

        public const string ProbeVoiceNodeName = "PROBE_VOICE";
        public const string ProbePartNodeName = "PROBE_PART";
        public const string NodeName = "VELDALIX";
        /// <summary>
        /// Load looks for VELDALIX first and uses this node only when that is absent; Save writes
        /// under VELDALIX, so a file saved once is read by the new name afterwards.
        /// </summary>
        public const string LegacyNodeName = "QUINDAR";   // node name used before the rename
        public const string TuningNodeName = "TUNING";

        /// <summary>
        /// The first entry is the value Clamp falls back to, so reordering this array changes what
        /// an invalid subtitlePos becomes.
        /// </summary>
        public static readonly string[] SubtitlePresets = new string[] { "above_navball", "custom", "top_left", "bottom_left" };

        /// <summary>
        /// The file lives under the game root in GameData/Veldalix/PluginData/settings.cfg. Backups
        /// are written next to it with a suffix added to this path.
        /// </summary>
        public static string FilePath
        {
            // Built fresh on each read; Load and Save each fetch it, Load hands it to
            // AdoptLegacyFiles, which copies into its directory, and to Migrate, which puts
            // version backups beside it.
            get { return Path.Combine(Path.Combine(KSPUtil.ApplicationRootPath, "GameData/Veldalix/PluginData"), "settings.cfg"); }
        }

        public static string LegacyDir
        {
            // AdoptLegacyFiles copies from this folder when the new settings file does not exist
            // yet.
            get { return Path.Combine(KSPUtil.ApplicationRootPath, "GameData/Quindar/PluginData"); }
        }

        public KeyCode MuteKeyCode
        {
            // Falls back to Y, the field's default, when the name is empty or unknown; the other
            // three key properties fall back to KeyCode.None.
            get { return ParseKey(muteKey, KeyCode.Y); }
        }

        public KeyCode MuteModifierCode
        {
            get { return ParseKey(muteModifier, KeyCode.None); }
        }

        public KeyCode CountdownKeyCode
        {
            get { return ParseKey(countdownKey, KeyCode.None); }
        }

        public KeyCode CountdownModifierCode
        {
            get { return ParseKey(countdownModifier, KeyCode.None); }
        }

        /// <summary>
        /// Turns a stored KeyCode name into the enum value, ignoring case and surrounding spaces,
        /// so " leftalt " parses as KeyCode.LeftAlt. Null or empty yields the fallback with no log;
        /// a name that does not parse logs a warning and yields the fallback. Enum.Parse also
        /// accepts a numeric string, which is cast to KeyCode as it stands.
        /// </summary>
        private static KeyCode ParseKey(string name, KeyCode fallback)
        {
            if (string.IsNullOrEmpty(name))
                return fallback;
            try
            {
                return (KeyCode)Enum.Parse(typeof(KeyCode), name.Trim(), true);
            }
            catch (Exception)
            {
                Log.Warn("Unknown KeyCode '" + name + "', using " + fallback);
                return fallback;
            }
        }

        /// <summary>
        /// Linear search by exact, case-sensitive name; returns the first match, or null when there
        /// is none. After Clamp the list holds at most one voice per name, so the first match is
        /// the only one.
        /// </summary>
        public ProbeVoiceSpec SettingsVoice(string name)
        {
            for (int i = 0; i < probeVoices.Count; i++)
            {
                if (probeVoices[i].Name == name)
                    return probeVoices[i];
            }
            return null;
        }

        // Every tuning value that still equals a previous default is reset to the
        // new one, custom values are kept. Returns one line per changed value.
        public List<string> MigrateValues(int fromVersion)
        {
            // Each step whose threshold is above fromVersion runs, in the order written, so a
            // version 2 file is checked by every step and a version 17 file only by the steps for
            // 18 and 19. Steps change fields in memory only; nothing here writes the file.
            List<string> changes = new List<string>();
            // Version 19 or above is left untouched, tuningVersion included, and yields an empty
            // list.
            if (fromVersion >= 19)
                return changes;

            // A fresh Tuning supplies the current defaults to compare against and copy from.
            Tuning defaults = new Tuning();
            if (fromVersion < 3)
            {
                // Unlike ResetIfOld, this step resets every listed field that differs from the
                // default, whatever its stored value, and skips names that no longer exist on
                // Tuning.
                foreach (string fieldName in Tuning.ChangedInV3)
                {
                    FieldInfo field = typeof(Tuning).GetField(fieldName);
                    if (field == null)
                        continue;
                    float current = (float)field.GetValue(tuning);
                    float fresh = (float)field.GetValue(defaults);
                    if (current != fresh)
                    {
                        field.SetValue(tuning, fresh);
                        changes.Add(field.Name + " " + current.ToString(CultureInfo.InvariantCulture) + " -> " + fresh.ToString(CultureInfo.InvariantCulture));
                    }
                }
                // A stored 3 is lowered to 2; any other value is left for Clamp.
                if (maxCrewVoices == 3)
                {
                    maxCrewVoices = 2;
                    changes.Add("maxCrewVoices 3 -> 2");
                }
            }
            if (fromVersion < 4)
            {
                // Each ResetIfOld call names up to two earlier defaults, and only a value matching
                // one of them is replaced. intercomInterval is checked again by the version 11
                // step against 300, so a value written here is looked at a second time.
                ResetIfOld(changes, "intercomInterval", 600f, 240f);
                // Passing the same number twice checks a single old default.
                ResetIfOld(changes, "intercomMaxStress", 0.35f, 0.35f);
                ResetIfOld(changes, "intercomAbortStress", 0.5f, 0.5f);
            }
            if (fromVersion < 5)
            {
                ResetIfOld(changes, "lightDelayMax", 2f, 2f);
            }
            if (fromVersion < 6)
            {
                ResetIfOld(changes, "spinLo", 0.35f, 0.35f);
                ResetIfOld(changes, "spinHi", 2.5f, 2.5f);
                ResetIfOld(changes, "attackTau", 0.35f, 0.35f);
            }
            if (fromVersion < 7)
            {
                ResetIfOld(changes, "mouthOpenDeg", 12f, 12f);
            }
            // The version 8 and 9 steps run in this order for one old file: a version 7 file at
            // above_navball with subtitleX 0.5 and subtitleY 0.78 is switched to custom here, then
            // back to above_navball by the version 9 step because its coordinates are still the
            // defaults, and changes receives subtitlePos twice.
            if (fromVersion < 8 && subtitlePos == "above_navball")
            {
                subtitlePos = "custom";
                changes.Add("subtitlePos");
            }
            if (fromVersion < 10)
            {
                ResetIfOld(changes, "crewStressSemitones", 2f, 2f);
                ResetIfOld(changes, "crewPitchMax", 1.2f, 1.2f);
            }
            // Only the exact default coordinates switch back; any moved position keeps the custom
            // preset.
            if (fromVersion < 9 && subtitlePos == "custom" && subtitleX == 0.5f && subtitleY == 0.78f)
            {
                subtitlePos = "above_navball";
                changes.Add("subtitlePos");
            }
            if (fromVersion < 11)
            {
                ResetIfOld(changes, "intercomInterval", 300f, 300f);
                ResetIfOld(changes, "probeRateFactor", 1.5f, 1.5f);
                ResetIfOld(changes, "scienceTopicCooldown", 300f, 300f);
                ResetIfOld(changes, "throttleMinGap", 20f, 20f);
                ResetIfOld(changes, "intercomStationBoost", 2.5f, 2.5f);
                ResetIfOld(changes, "intercomQuietBoost", 2f, 2f);
                // Subtitles are forced on for files older than version 11, whatever the user had
                // chosen.
                if (!subtitles)
                {
                    subtitles = true;
                    changes.Add("subtitles off -> on");
                }
            }
            // Load has already set runtimeVoice to true before Migrate runs, so when reached from
            // Load this branch finds it on and adds nothing.
            if (fromVersion < 12 && !runtimeVoice)
            {
                runtimeVoice = true;
                changes.Add("runtimeVoice off -> on");
            }
            if (fromVersion < 13)
            {
                ResetIfOld(changes, "crewStressSemitones", 0.5f, 0.5f);
            }
            if (fromVersion < 14)
            {
                // RadioNoise.FromLegacy derives the single radioStatic value from the old
                // staticVolume and the stored radioStatic; the change is logged even when the
                // result equals the old value.
                radioStatic = RadioNoise.FromLegacy(staticVolume, radioStatic);
                changes.Add("radioStatic");
            }
            if (fromVersion < 15)
            {
                ResetIfOld(changes, "stationMcMin", 150f, 150f);
                ResetIfOld(changes, "stationMcMax", 300f, 300f);
            }
            if (fromVersion < 16)
            {
                // The thrust volume starts from the user's cabin volume, so a file with
                // cabinVolume 0.5 gets cabinThrustVolume 0.5 instead of the 0.8 default.
                cabinThrustVolume = cabinVolume;
                changes.Add("cabinThrustVolume");
            }
            if (fromVersion < 17)
            {
                // tQuiet has two old defaults, 110 and 120; stationMcMin and stationMcMax are
                // checked again after the version 15 step, which may already have reset them.
                ResetIfOld(changes, "tQuiet", 110f, 120f);
                ResetIfOld(changes, "stationMcMin", 120f, 120f);
                ResetIfOld(changes, "stationMcMax", 120f, 120f);
            }
            if (fromVersion < 18 && masterVolume > 1f)
            {
                float oldMaster = masterVolume;
                // Halves a master volume above 1 and caps the result at 1: 1.6 becomes 0.8 and 3
                // becomes 1. Values at or below 1 are left as they are.
                masterVolume = Math.Min(1f, masterVolume * 0.5f);
                changes.Add("masterVolume " + oldMaster.ToString(CultureInfo.InvariantCulture) + " -> " + masterVolume.ToString(CultureInfo.InvariantCulture));
            }
            // Light delay is switched off once for files older than version 19; a later choice by
            // the user survives because the stored version is then 19.
            if (fromVersion < 19 && lightDelay)
            {
                lightDelay = false;
                changes.Add("lightDelay on -> off");
            }
            // Marks the values as current, so the next Save writes 19 and, once saved, the next
            // Load skips migration.
            tuningVersion = 19;
            return changes;
        }

        /// <summary>
        /// Resets one Tuning field, found by name through reflection, to its value in a fresh
        /// Tuning when the current value equals old1 or old2, and adds a line of the form "name old
        /// -&gt; new". With current 0.35 and old values 0.35, a new default of 0.35 changes
        /// nothing, while any other default replaces it. Unknown names are skipped.
        /// </summary>
        private void ResetIfOld(List<string> reset, string field, float old1, float old2)
        {
            FieldInfo info = typeof(Tuning).GetField(field);
            if (info == null)
                return;
            float current = (float)info.GetValue(tuning);
            // Exact comparison: a value that differs even slightly from both old defaults is
            // treated as the user's own and kept.
            if (current != old1 && current != old2)
                return;
            // When the default has not changed from the old value, the field is left alone and no
            // line is added.
            float fresh = (float)info.GetValue(new Tuning());
            if (current == fresh)
                return;
            info.SetValue(tuning, fresh);
            reset.Add(field + " " + current.ToString(CultureInfo.InvariantCulture) + " -> " + fresh.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Brings loaded or default values into a usable state: volumes and fractions into their
        /// ranges, NaN or infinite subtitle and rate numbers back to their defaults, free-text
        /// choices into their allowed words, null collections into empty ones, and duplicate probe
        /// voices removed. Load calls it on each exit path, so code reading Settings after Load
        /// sees these ranges.
        /// </summary>
        public void Clamp()
        {
            // DcMath.Finite is applied before the range clamp here; the subtitle fields below
            // instead replace NaN and infinity with their own defaults explicitly.
            masterVolume = DcMath.Clamp(DcMath.Finite(masterVolume), 0f, 1f);
            // Limited to 1 thru 30, so a stored 0 becomes 1 and 45 becomes 30.
            actionVoiceCooldown = DcMath.Clamp(DcMath.Finite(actionVoiceCooldown), 1f, 30f);
            crewVolume = MixMath.ClampVolume(crewVolume);
            controlVolume = MixMath.ClampVolume(controlVolume);
            beepVolume = MixMath.ClampVolume(beepVolume);
            sfxVolume = MixMath.ClampVolume(sfxVolume);
            blackoutStaticVolume = DcMath.Clamp(DcMath.Finite(blackoutStaticVolume), 0f, 1f);
            staticVolume = DcMath.Clamp(DcMath.Finite(staticVolume), 0f, 1f);
            thudVolume = MixMath.ClampVolume(thudVolume);
            footstepVolume = MixMath.ClampVolume(footstepVolume);
            hatchVolume = MixMath.ClampVolume(hatchVolume);
            dockingVolume = MixMath.ClampVolume(dockingVolume);
            jetpackVolume = MixMath.ClampVolume(jetpackVolume);
            breathVolume = MixMath.ClampVolume(breathVolume);
            cabinVolume = MixMath.ClampVolume(cabinVolume);
            cabinThrustVolume = MixMath.ClampVolume(cabinThrustVolume);
            cabinSeparationVolume = MixMath.ClampVolume(cabinSeparationVolume);
            weakSignalVolume = MixMath.ClampVolume(weakSignalVolume);
            intercomVolume = MixMath.ClampVolume(intercomVolume);

            // Checked first so a NaN or infinity becomes 1 instead of being handed to the clamp.
            if (float.IsNaN(rateMultiplier) || float.IsInfinity(rateMultiplier))
                rateMultiplier = 1f;
            rateMultiplier = DcMath.Clamp(rateMultiplier, 0.25f, 4f);

            if (maxCrewVoices < 1)
                maxCrewVoices = 1;
            if (maxCrewVoices > 3)
                maxCrewVoices = 3;

            windowX = DcMath.Clamp(DcMath.Finite(windowX), 0f, 8000f);
            windowY = DcMath.Clamp(DcMath.Finite(windowY), 0f, 8000f);

            // Blank key names become names ParseKey understands: Y for the mute key, None for the
            // others, which ParseKey reads as KeyCode.None.
            if (string.IsNullOrEmpty(muteKey))
                muteKey = "Y";
            if (string.IsNullOrEmpty(muteModifier))
                muteModifier = "None";
            if (string.IsNullOrEmpty(countdownKey))
                countdownKey = "None";
            if (string.IsNullOrEmpty(countdownModifier))
                countdownModifier = "None";

            calloutVolume = MixMath.ClampVolume(calloutVolume);
            voiceBoostDb = DcMath.Clamp(DcMath.Finite(voiceBoostDb), 0f, 12f);
            evaRadioVolume = MixMath.ClampVolume(evaRadioVolume);
            signalFixed = DcMath.Clamp(DcMath.Finite(signalFixed), 0f, 1f);
            // OneOf trims and lowercases, so " Check " is stored as check; an unknown word such as
            // loud becomes auto.
            stationStyle = OneOf(stationStyle, "auto", "auto", "check", "exchange");
            radioProfile = OneOf(radioProfile, "auto", "auto", "station", "ship", "eva");
            signalMode = OneOf(signalMode, "auto", "auto", "off", "fixed");
            subtitlePos = OneOf(subtitlePos, SubtitlePresets[0], SubtitlePresets);

            // Non-finite coordinates go back to their defaults before the 0 thru 1 clamp; finite
            // values outside are pulled to the edge, so 1.3 becomes 1.
            if (float.IsNaN(subtitleX) || float.IsInfinity(subtitleX))
                subtitleX = 0.5f;
            if (float.IsNaN(subtitleY) || float.IsInfinity(subtitleY))
                subtitleY = 0.78f;
            subtitleX = DcMath.Clamp(subtitleX, 0f, 1f);
            subtitleY = DcMath.Clamp(subtitleY, 0f, 1f);

            if (float.IsNaN(subtitleSize) || float.IsInfinity(subtitleSize))
                subtitleSize = 1f;
            subtitleSize = DcMath.Clamp(subtitleSize, 0.7f, 1.6f);

            if (float.IsNaN(subtitleOpacity) || float.IsInfinity(subtitleOpacity))
                subtitleOpacity = 0.55f;
            subtitleOpacity = DcMath.Clamp(subtitleOpacity, 0f, 1f);

            if (float.IsNaN(subtitleWidth) || float.IsInfinity(subtitleWidth))
                subtitleWidth = 1f;
            subtitleWidth = DcMath.Clamp(subtitleWidth, 0.5f, 1.6f);

            if (float.IsNaN(subtitleHold) || float.IsInfinity(subtitleHold))
                subtitleHold = 0.6f;
            subtitleHold = DcMath.Clamp(subtitleHold, 0f, 10f);

            radioStatic = MixMath.ClampVolume(radioStatic);

            if (subtitleMaxEntries < 1)
                subtitleMaxEntries = 1;
            if (subtitleMaxEntries > SubtitleMaxEntriesCap)
                subtitleMaxEntries = SubtitleMaxEntriesCap;

            // A null tuning is replaced with defaults so Sanitize always has an instance to work
            // on.
            if (tuning == null)
                tuning = new Tuning();
            tuning.Sanitize();

            // Null collections are replaced with empty ones so Save, SettingsVoice and the loop
            // below can iterate them.
            if (probeVoices == null)
                probeVoices = new List<ProbeVoiceSpec>();
            if (probeParts == null)
                probeParts = new Dictionary<string, string>();

            // drop empty and duplicate voices, the last one of a name wins
            HashSet<string> seen = new HashSet<string>();
            // Walks backwards so RemoveAt does not shift entries still to be visited, and so the
            // last entry of each name is the one kept: [A, B, A2], with A and A2 sharing a name,
            // becomes [B, A2].
            for (int i = probeVoices.Count - 1; i >= 0; i--)
            {
                ProbeVoiceSpec voice = probeVoices[i];
                if (voice == null || string.IsNullOrEmpty(voice.Name) || !seen.Add(voice.Name))
                    probeVoices.RemoveAt(i);
            }
        }

        /// <summary>
        /// Returns the trimmed, lowercased value when it equals one of allowed, otherwise def
        /// unchanged. The allowed words must already be lowercase to match anything.
        /// </summary>
        private static string OneOf(string value, string def, params string[] allowed)
        {
            if (string.IsNullOrEmpty(value))
                return def;
            string normalized = value.Trim().ToLowerInvariant();
            for (int i = 0; i < allowed.Length; i++)
            {
                if (allowed[i] == normalized)
                    return normalized;
            }
            return def;
        }

        // copies the files of the former install when this one has no settings yet
        private static void AdoptLegacyFiles(string path)
        {
            // Runs only when the new settings file is missing and the old folder holds a
            // settings.cfg, so once a file exists here later loads do not copy again.
            if (File.Exists(path))
                return;
            string legacyDir = LegacyDir;
            if (!Directory.Exists(legacyDir) || !File.Exists(Path.Combine(legacyDir, "settings.cfg")))
                return;
            try
            {
                string targetDir = Path.GetDirectoryName(path);
                Directory.CreateDirectory(targetDir);
                int copied = 0;
                // Only the old folder's top-level files are copied, and a file whose name already
                // exists in the target is skipped rather than overwritten.
                foreach (string source in Directory.GetFiles(legacyDir))
                {
                    string target = Path.Combine(targetDir, Path.GetFileName(source));
                    if (File.Exists(target))
                        continue;
                    File.Copy(source, target);
                    copied++;
                }
                Log.Info("Rename to Veldalix: copied " + copied + " file(s) from " + legacyDir + " to " + targetDir);
            }
            catch (Exception ex)
            {
                // A failure partway keeps whatever was already copied and is only logged; Load
                // then checks for the settings file as usual.
                Log.Warn("Rename to Veldalix: could not copy the old settings (" + ex.Message + ")");
            }
        }

        /// <summary>
        /// Returns a Settings instance in each case: a missing file gives defaults that are also
        /// written to disk, a file without a usable node gives clamped defaults flagged loadFailed,
        /// and an exception while reading gives a fresh default instance flagged loadFailed.
        /// </summary>
        public static Settings Load()
        {
            Settings settings = new Settings();
            string path = FilePath;
            try
            {
                // Must run before the existence check so a file copied from the old folder is read
                // in this same call.
                AdoptLegacyFiles(path);
                if (!File.Exists(path))
                {
                    Log.Info("No settings file at " + path + ", writing defaults");
                    // Defaults are clamped and written at once so a file exists to edit;
                    // tuningVersion is already 19, so no migration is needed.
                    settings.Clamp();
                    settings.Save();
                    return settings;
                }

                ConfigNode file = ConfigNode.Load(path);
                // A file ConfigNode cannot load, or one with neither node name, is handled the
                // same as an unreadable file.
                ConfigNode node = file != null ? (file.GetNode(NodeName) ?? file.GetNode(LegacyNodeName)) : null;
                if (node == null)
                {
                    Log.Warn("Settings file could not be parsed or has no VELDALIX node, using defaults: " + path);
                    settings.Clamp();
                    // Makes the next Save keep a .bad copy of this file before replacing it.
                    settings.loadFailed = true;
                    return settings;
                }

                // Each TryGetValue leaves the constructor default in place when its key is
                // missing, so a file without newer keys loads with defaults for them.
                node.TryGetValue("enabled", ref settings.enabled);
                node.TryGetValue("muted", ref settings.muted);
                node.TryGetValue("masterVolume", ref settings.masterVolume);
                node.TryGetValue("crewVolume", ref settings.crewVolume);
                node.TryGetValue("controlVolume", ref settings.controlVolume);
                node.TryGetValue("beepVolume", ref settings.beepVolume);
                node.TryGetValue("sfxVolume", ref settings.sfxVolume);
                node.TryGetValue("blackoutStaticVolume", ref settings.blackoutStaticVolume);
                node.TryGetValue("staticVolume", ref settings.staticVolume);
                node.TryGetValue("hatchVolume", ref settings.hatchVolume);
                node.TryGetValue("footstepVolume", ref settings.footstepVolume);
                node.TryGetValue("footstepSfx", ref settings.footstepSfx);
                node.TryGetValue("thudVolume", ref settings.thudVolume);
                node.TryGetValue("thudSfx", ref settings.thudSfx);
                node.TryGetValue("dockingVolume", ref settings.dockingVolume);
                node.TryGetValue("jetpackVolume", ref settings.jetpackVolume);
                node.TryGetValue("breathVolume", ref settings.breathVolume);
                node.TryGetValue("cabinVolume", ref settings.cabinVolume);
                node.TryGetValue("cabinThrustVolume", ref settings.cabinThrustVolume);
                node.TryGetValue("cabinSeparationVolume", ref settings.cabinSeparationVolume);
                node.TryGetValue("weakSignalVolume", ref settings.weakSignalVolume);
                node.TryGetValue("intercomVolume", ref settings.intercomVolume);
                node.TryGetValue("intercomEnabled", ref settings.intercomEnabled);
                node.TryGetValue("radioEnabled", ref settings.radioEnabled);
                node.TryGetValue("beepsEnabled", ref settings.beepsEnabled);
                node.TryGetValue("landingTones", ref settings.landingTones);
                node.TryGetValue("stageTone", ref settings.stageTone);

                // files written before versioning count as version 2
                int version = 2;
                node.TryGetValue("tuningVersion", ref version);
                settings.tuningVersion = version;

                node.TryGetValue("rateMultiplier", ref settings.rateMultiplier);
                node.TryGetValue("showDebug", ref settings.showDebug);
                node.TryGetValue("muteKey", ref settings.muteKey);
                node.TryGetValue("countdownKey", ref settings.countdownKey);
                node.TryGetValue("countdownModifier", ref settings.countdownModifier);
                node.TryGetValue("muteModifier", ref settings.muteModifier);
                node.TryGetValue("useGameVolume", ref settings.useGameVolume);
                node.TryGetValue("useDsp", ref settings.useDsp);
                node.TryGetValue("maxCrewVoices", ref settings.maxCrewVoices);
                node.TryGetValue("verboseLog", ref settings.verboseLog);
                node.TryGetValue("windowX", ref settings.windowX);
                node.TryGetValue("windowY", ref settings.windowY);
                node.TryGetValue("calloutVolume", ref settings.calloutVolume);
                node.TryGetValue("voiceBoostDb", ref settings.voiceBoostDb);
                node.TryGetValue("voiceCompressor", ref settings.voiceCompressor);
                node.TryGetValue("throttleCallouts", ref settings.throttleCallouts);
                node.TryGetValue("roverStress", ref settings.roverStress);
                node.TryGetValue("stationStyle", ref settings.stationStyle);
                node.TryGetValue("radioProfile", ref settings.radioProfile);
                node.TryGetValue("evaRadio", ref settings.evaRadio);
                node.TryGetValue("warpChatter", ref settings.warpChatter);
                node.TryGetValue("evaGroup", ref settings.evaGroup);
                node.TryGetValue("evaRelay", ref settings.evaRelay);
                node.TryGetValue("evaRadioVolume", ref settings.evaRadioVolume);
                node.TryGetValue("planChatter", ref settings.planChatter);
                node.TryGetValue("signalMode", ref settings.signalMode);
                node.TryGetValue("signalFixed", ref settings.signalFixed);
                node.TryGetValue("signalOcclusion", ref settings.signalOcclusion);
                node.TryGetValue("subtitles", ref settings.subtitles);
                node.TryGetValue("countdownAutoStage", ref settings.countdownAutoStage);
                node.TryGetValue("countdownDown", ref settings.countdownDown);
                node.TryGetValue("rogerBeep", ref settings.rogerBeep);
                node.TryGetValue("lightDelay", ref settings.lightDelay);
                settings.runtimeVoice = true;
                node.TryGetValue("runtimeReports", ref settings.runtimeReports);
                node.TryGetValue("runtimeScience", ref settings.runtimeScience);
                node.TryGetValue("actionVoicelines", ref settings.actionVoicelines);
                node.TryGetValue("actionVoiceDefaults", ref settings.actionVoiceDefaults);
                node.TryGetValue("actionVoiceCooldown", ref settings.actionVoiceCooldown);
                node.TryGetValue("mutedMods", ref settings.mutedMods);
                node.TryGetValue("modTools", ref settings.modTools);
                node.TryGetValue("signalDropouts", ref settings.signalDropouts);
                node.TryGetValue("masterAlarm", ref settings.masterAlarm);
                node.TryGetValue("dockingSfx", ref settings.dockingSfx);
                node.TryGetValue("soiSfx", ref settings.soiSfx);
                node.TryGetValue("cabinSfx", ref settings.cabinSfx);
                node.TryGetValue("hatchSfx", ref settings.hatchSfx);
                node.TryGetValue("flagSfx", ref settings.flagSfx);
                node.TryGetValue("jetpackSfx", ref settings.jetpackSfx);
                node.TryGetValue("jetpackLoopSfx", ref settings.jetpackLoopSfx);
                node.TryGetValue("evaBreathing", ref settings.evaBreathing);
                node.TryGetValue("mouthAnimation", ref settings.mouthAnimation);
                node.TryGetValue("mouthDebug", ref settings.mouthDebug);
                node.TryGetValue("personalityEffects", ref settings.personalityEffects);
                node.TryGetValue("faceExpressions", ref settings.faceExpressions);
                node.TryGetValue("headTurn", ref settings.headTurn);
                node.TryGetValue("subtitleSpeaker", ref settings.subtitleSpeaker);
                node.TryGetValue("subtitleColors", ref settings.subtitleColors);
                node.TryGetValue("eventSoi", ref settings.eventSoi);
                node.TryGetValue("eventScience", ref settings.eventScience);
                node.TryGetValue("eventPartLoss", ref settings.eventPartLoss);
                node.TryGetValue("eventPower", ref settings.eventPower);
                node.TryGetValue("eventSignal", ref settings.eventSignal);
                node.TryGetValue("eventCrewLoss", ref settings.eventCrewLoss);
                node.TryGetValue("eventVesselLoss", ref settings.eventVesselLoss);
                node.TryGetValue("welcomeShown", ref settings.welcomeShown);
                node.TryGetValue("subtitlePos", ref settings.subtitlePos);
                node.TryGetValue("subtitleX", ref settings.subtitleX);
                node.TryGetValue("subtitleY", ref settings.subtitleY);
                node.TryGetValue("subtitleSize", ref settings.subtitleSize);
                node.TryGetValue("subtitleOpacity", ref settings.subtitleOpacity);
                node.TryGetValue("subtitleMaxEntries", ref settings.subtitleMaxEntries);
                node.TryGetValue("subtitleWidth", ref settings.subtitleWidth);
                node.TryGetValue("subtitleHold", ref settings.subtitleHold);
                node.TryGetValue("radioStatic", ref settings.radioStatic);
                node.TryGetValue("intercomRadioFx", ref settings.intercomRadioFx);
                node.TryGetValue("probeMode", ref settings.probeMode);
                node.TryGetValue("probePetTalk", ref settings.probePetTalk);
                node.TryGetValue("probeHail", ref settings.probeHail);
                node.TryGetValue("probeCallouts", ref settings.probeCallouts);
                node.TryGetValue("probePlanTalk", ref settings.probePlanTalk);
                node.TryGetValue("probeStressTalk", ref settings.probeStressTalk);
                node.TryGetValue("probeSayAgain", ref settings.probeSayAgain);
                node.TryGetValue("probeCrewChats", ref settings.probeCrewChats);
                node.TryGetValue("probeMilestones", ref settings.probeMilestones);
                node.TryGetValue("probeRover", ref settings.probeRover);
                node.TryGetValue("probeTransmit", ref settings.probeTransmit);
                node.TryGetValue("probeSleep", ref settings.probeSleep);

                // ProbeVoiceNodes.FromNode reports problems through the list, which are logged per
                // voice; a null result is skipped, and duplicate names are left for Clamp to drop.
                foreach (ConfigNode voiceNode in node.GetNodes(ProbeVoiceNodeName))
                {
                    List<string> problems = new List<string>();
                    ProbeVoiceSpec voice = ProbeVoiceNodes.FromNode(voiceNode, problems);
                    foreach (string problem in problems)
                        Log.Warn("settings.cfg PROBE_VOICE: " + problem);
                    if (voice != null)
                        settings.probeVoices.Add(voice);
                }

                foreach (ConfigNode partNode in node.GetNodes(ProbePartNodeName))
                {
                    string part = partNode.GetValue("part");
                    string voice = partNode.GetValue("voice");
                    // Entries with a blank part or voice are skipped.
                    if (!string.IsNullOrEmpty(part) && !string.IsNullOrEmpty(voice))
                        settings.probeParts[ProbeCores.Normalise(part)] = voice.Trim().ToLowerInvariant();
                }

                ConfigNode tuningNode = node.GetNode(TuningNodeName);
                if (tuningNode != null)
                {
                    // Only public instance float fields take part, the same set Save writes, so
                    // each TUNING key is matched to a field by exact name and other keys are
                    // ignored.
                    FieldInfo[] fields = typeof(Tuning).GetFields(BindingFlags.Instance | BindingFlags.Public);
                    for (int i = 0; i < fields.Length; i++)
                    {
                        if (fields[i].FieldType != typeof(float))
                            continue;
                        // The current default is passed in so a missing key keeps it.
                        float value = (float)fields[i].GetValue(settings.tuning);
                        if (tuningNode.TryGetValue(fields[i].Name, ref value))
                            fields[i].SetValue(settings.tuning, value);
                    }
                }

                Log.Info("Settings loaded from " + path + " (tuning version " + settings.tuningVersion + ")");
                // Migration runs on the values just read and before Clamp, so its comparisons see
                // stored values Clamp has not yet altered; it does not save the result.
                if (settings.tuningVersion < 19)
                    settings.Migrate(path);
            }
            catch (Exception ex)
            {
                Log.Warn("Could not parse settings (" + ex.Message + "), using defaults");
                // Everything read so far is discarded, including values read before the failure.
                settings = new Settings();
                settings.loadFailed = true;
            }
            // Reached after a normal read and after the exception path.
            settings.Clamp();
            return settings;
        }

        /// <summary>
        /// Writes the current values to FilePath and returns whether ConfigNode.Save reported
        /// success; any exception is logged and reported as false. Values are written as they
        /// stand, without calling Clamp.
        /// </summary>
        public bool Save()
        {
            string path = FilePath;
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // Runs once after a failed load: the unreadable file is copied to
                // settings.cfg.bad, replacing any earlier .bad copy, and the flag is cleared so
                // later saves do not copy the defaults written here over that backup.
                if (loadFailed)
                {
                    if (File.Exists(path))
                    {
                        string backup = path + ".bad";
                        File.Copy(path, backup, true);
                        Log.Warn("Unreadable settings file backed up to " + backup + " before writing defaults");
                    }
                    loadFailed = false;
                }

                ConfigNode node = new ConfigNode(NodeName);
                node.AddValue("enabled", enabled);
                node.AddValue("muted", muted);
                // Floats go through F so the text uses a dot and reads back as the same number
                // whatever the machine's culture.
                node.AddValue("masterVolume", F(masterVolume));
                node.AddValue("crewVolume", F(crewVolume));
                node.AddValue("controlVolume", F(controlVolume));
                node.AddValue("beepVolume", F(beepVolume));
                node.AddValue("sfxVolume", F(sfxVolume));
                node.AddValue("blackoutStaticVolume", F(blackoutStaticVolume));
                node.AddValue("hatchVolume", F(hatchVolume));
                node.AddValue("footstepVolume", F(footstepVolume));
                node.AddValue("footstepSfx", footstepSfx);
                node.AddValue("thudVolume", F(thudVolume));
                node.AddValue("thudSfx", thudSfx);
                node.AddValue("dockingVolume", F(dockingVolume));
                node.AddValue("jetpackVolume", F(jetpackVolume));
                node.AddValue("breathVolume", F(breathVolume));
                node.AddValue("cabinVolume", F(cabinVolume));
                node.AddValue("cabinThrustVolume", F(cabinThrustVolume));
                node.AddValue("cabinSeparationVolume", F(cabinSeparationVolume));
                node.AddValue("weakSignalVolume", F(weakSignalVolume));
                node.AddValue("intercomVolume", F(intercomVolume));
                node.AddValue("intercomEnabled", intercomEnabled);
                node.AddValue("radioEnabled", radioEnabled);
                node.AddValue("beepsEnabled", beepsEnabled);
                node.AddValue("landingTones", landingTones);
                node.AddValue("stageTone", stageTone);
                // Written as held in memory, so a stored value above 19 is written back unchanged.
                node.AddValue("tuningVersion", tuningVersion);
                node.AddValue("rateMultiplier", F(rateMultiplier));
                node.AddValue("showDebug", showDebug);
                node.AddValue("muteKey", muteKey);
                node.AddValue("countdownKey", countdownKey);
                node.AddValue("countdownModifier", countdownModifier);
                node.AddValue("muteModifier", muteModifier);
                node.AddValue("useGameVolume", useGameVolume);
                node.AddValue("useDsp", useDsp);
                node.AddValue("maxCrewVoices", maxCrewVoices);
                node.AddValue("verboseLog", verboseLog);
                node.AddValue("windowX", F(windowX));
                node.AddValue("windowY", F(windowY));
                node.AddValue("calloutVolume", F(calloutVolume));
                node.AddValue("voiceBoostDb", F(voiceBoostDb));
                node.AddValue("voiceCompressor", voiceCompressor);
                node.AddValue("throttleCallouts", throttleCallouts);
                node.AddValue("roverStress", roverStress);
                node.AddValue("stationStyle", stationStyle);
                node.AddValue("radioProfile", radioProfile);
                node.AddValue("evaRadio", evaRadio);
                node.AddValue("warpChatter", warpChatter);
                node.AddValue("evaGroup", evaGroup);
                node.AddValue("evaRelay", evaRelay);
                node.AddValue("evaRadioVolume", F(evaRadioVolume));
                node.AddValue("planChatter", planChatter);
                node.AddValue("signalMode", signalMode);
                node.AddValue("signalFixed", F(signalFixed));
                node.AddValue("signalOcclusion", signalOcclusion);
                node.AddValue("subtitles", subtitles);
                node.AddValue("countdownAutoStage", countdownAutoStage);
                node.AddValue("countdownDown", countdownDown);
                node.AddValue("rogerBeep", rogerBeep);
                node.AddValue("lightDelay", lightDelay);
                node.AddValue("runtimeReports", runtimeReports);
                node.AddValue("runtimeScience", runtimeScience);
                node.AddValue("actionVoicelines", actionVoicelines);
                node.AddValue("actionVoiceDefaults", actionVoiceDefaults);
                node.AddValue("actionVoiceCooldown", F(actionVoiceCooldown));
                node.AddValue("mutedMods", mutedMods ?? string.Empty);
                node.AddValue("modTools", modTools);
                node.AddValue("signalDropouts", signalDropouts);
                node.AddValue("masterAlarm", masterAlarm);
                node.AddValue("dockingSfx", dockingSfx);
                node.AddValue("soiSfx", soiSfx);
                node.AddValue("cabinSfx", cabinSfx);
                node.AddValue("hatchSfx", hatchSfx);
                node.AddValue("flagSfx", flagSfx);
                node.AddValue("jetpackSfx", jetpackSfx);
                node.AddValue("jetpackLoopSfx", jetpackLoopSfx);
                node.AddValue("evaBreathing", evaBreathing);
                node.AddValue("mouthAnimation", mouthAnimation);
                node.AddValue("mouthDebug", mouthDebug);
                node.AddValue("personalityEffects", personalityEffects);
                node.AddValue("faceExpressions", faceExpressions);
                node.AddValue("headTurn", headTurn);
                node.AddValue("subtitleSpeaker", subtitleSpeaker);
                node.AddValue("subtitleColors", subtitleColors);
                node.AddValue("eventSoi", eventSoi);
                node.AddValue("eventScience", eventScience);
                node.AddValue("eventPartLoss", eventPartLoss);
                node.AddValue("eventPower", eventPower);
                node.AddValue("eventSignal", eventSignal);
                node.AddValue("eventCrewLoss", eventCrewLoss);
                node.AddValue("eventVesselLoss", eventVesselLoss);
                node.AddValue("welcomeShown", welcomeShown);
                node.AddValue("subtitlePos", subtitlePos);
                node.AddValue("subtitleX", F(subtitleX));
                node.AddValue("subtitleY", F(subtitleY));
                node.AddValue("subtitleSize", F(subtitleSize));
                node.AddValue("subtitleOpacity", F(subtitleOpacity));
                node.AddValue("subtitleMaxEntries", subtitleMaxEntries);
                node.AddValue("subtitleWidth", F(subtitleWidth));
                node.AddValue("subtitleHold", F(subtitleHold));
                node.AddValue("radioStatic", F(radioStatic));
                node.AddValue("intercomRadioFx", intercomRadioFx);
                node.AddValue("probeMode", probeMode);
                node.AddValue("probePetTalk", probePetTalk);
                node.AddValue("probeHail", probeHail);
                node.AddValue("probeCallouts", probeCallouts);
                node.AddValue("probePlanTalk", probePlanTalk);
                node.AddValue("probeStressTalk", probeStressTalk);
                node.AddValue("probeSayAgain", probeSayAgain);
                node.AddValue("probeCrewChats", probeCrewChats);
                node.AddValue("probeMilestones", probeMilestones);
                node.AddValue("probeRover", probeRover);
                node.AddValue("probeTransmit", probeTransmit);
                node.AddValue("probeSleep", probeSleep);

                // Each voice becomes a PROBE_VOICE child, which Load reads back through
                // ProbeVoiceNodes.FromNode.
                foreach (ProbeVoiceSpec voice in probeVoices)
                    node.AddNode(ProbeVoiceNodes.ToNode(voice, ProbeVoiceNodeName));

                // Dictionary order decides the order of the PROBE_PART children; Load does not
                // depend on it because the keys are unique.
                foreach (KeyValuePair<string, string> entry in probeParts)
                {
                    ConfigNode partNode = node.AddNode(ProbePartNodeName);
                    partNode.AddValue("part", entry.Key);
                    partNode.AddValue("voice", entry.Value);
                }

                // Written by reflection over the same public float fields Load reads, so a float
                // field added to Tuning is saved and loaded with no change here.
                ConfigNode tuningNode = node.AddNode(TuningNodeName);
                FieldInfo[] fields = typeof(Tuning).GetFields(BindingFlags.Instance | BindingFlags.Public);
                for (int i = 0; i < fields.Length; i++)
                {
                    if (fields[i].FieldType != typeof(float))
                        continue;
                    tuningNode.AddValue(fields[i].Name, F((float)fields[i].GetValue(tuning)));
                }

                // The settings node is wrapped in an unnamed root. This gives the file a top-level
                // VELDALIX block that Load finds with GetNode.
                ConfigNode root = new ConfigNode();
                root.AddNode(node);
                // Both a false result and an exception give false to the caller.
                bool saved = root.Save(path);
                if (!saved)
                    Log.Warn("ConfigNode.Save returned false for " + path);
                else
                    Log.Debug("Settings saved to " + path);
                return saved;
            }
            catch (Exception ex)
            {
                Log.Warn("Could not save settings to " + path + ": " + ex.Message);
                return false;
            }
        }

        // backs the file up once per old version, then resets stale defaults
        private void Migrate(string path)
        {
            // The version is captured before MigrateValues sets tuningVersion to 19, so the backup
            // name and the log keep the old number.
            int fromVersion = tuningVersion;
            List<string> changes = MigrateValues(fromVersion);
            try
            {
                // The name carries the old version, for example settings.cfg.v12.bak for a version
                // 12 file. The file on disk has not been rewritten yet, so the copy holds the
                // pre-migration contents.
                string backup = path + ".v" + fromVersion + ".bak";
                // An existing backup for the same version is never overwritten, so the first
                // pre-migration copy survives repeated loads of a file that was not saved in
                // between.
                if (File.Exists(path) && !File.Exists(backup))
                    File.Copy(path, backup, false);
                Log.Info("Settings migrated from tuning version " + fromVersion + " to " + 19 + ", backup: " + backup);
            }
            catch (Exception ex)
            {
                Log.Warn("Could not back up settings before migration: " + ex.Message);
            }
            // The changes are logged even when the backup failed, because the in-memory resets
            // have already happened.
            for (int i = 0; i < changes.Count; i++)
                Log.Info("  reset to new default: " + changes[i]);
            // Left set on this instance; nothing here clears it.
            migrated = true;
        }

        /// <summary>
        /// The R format gives text that parses back to the same float, and the invariant culture
        /// fixes the decimal point, so 0.55f is written as 0.55 on any locale.
        /// </summary>
        private static string F(float value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }
    }
}
