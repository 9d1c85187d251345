using System;
using System.Collections.Generic;

namespace Veldalix
{
    /// <summary>
    /// The per part voicelines module: an optional part-level source of command voicelines, saved with the part.
    /// </summary>
    public class ModuleVeldalixVoicelines : PartModule
    {
        /// <summary>The part's voicelines text.</summary>
        [KSPField(isPersistant = true)]
        public string voicelines = string.Empty;

        /// <summary>No part info text.</summary>
        public override string GetInfo()
        {
            return string.Empty;
        }

        public override string GetModuleDisplayName()
        {
            return "Veldalix voicelines";
        }

        /// <summary>The module on part, or null for a null part or one whose scan failed.</summary>
        private static ModuleVeldalixVoicelines Of(Part p)
        {
            // An exception from the module scan is treated as the module not being there, so one
            // bad part does not stop a whole scan.
            try
            { return p != null ? p.FindModuleImplementing<ModuleVeldalixVoicelines>() : null; }
            catch (Exception) { return null; }
        }

        /// <summary>First non-empty voicelines among parts: null list and null parts tolerated.</summary>
        public static string Find(IList<Part> parts)
        {
            if (parts == null) { return string.Empty; }
            for (int n = 0; n < parts.Count; n++)
            {
                ModuleVeldalixVoicelines m = Of(parts[n]);
                // Parts that carry the module but have empty text are passed over, so a later part
                // with text can still win.
                if (m != null && !string.IsNullOrEmpty(m.voicelines)) { return m.voicelines; }
            }
            return string.Empty;
        }

        /// <summary>How many parts carry the module (any content).</summary>
        public static int Carriers(IList<Part> parts)
        {
            int count = 0;
            if (parts != null)
            {
                for (int n = 0; n < parts.Count; n++) { if (Of(parts[n]) != null) { count++; } }
            }
            return count;
        }

        /// <summary>Set voicelines on every carrier; returns the number of parts changed.</summary>
        public static int WriteAll(IList<Part> parts, string data)
        {
            int changed = 0;
            if (parts == null) { return 0; }
            for (int n = 0; n < parts.Count; n++)
            {
                ModuleVeldalixVoicelines m = Of(parts[n]);
                // Parts that already hold the same text are not counted; comparing before the null
                // is replaced means null data differs from empty.
                if (m == null || m.voicelines == data) { continue; }
                // Null is stored as empty so the saved field is never null.
                m.voicelines = data ?? string.Empty;
                changed++;
            }
            return changed;
        }
    }

    /// <summary>
    /// Gives the module to every loaded part that has a command module, so a plain install is enough. Parts that
    /// already carry it (Module Manager configs) are left alone, so one part never gets two.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public sealed class VoicelineModuleInstaller : UnityEngine.MonoBehaviour
    {
        private void Start()
        {
            int added = 0, present = 0, failed = 0;
            try
            {
                // MainMenu with once set to true runs a single time per session, after part
                // loading has filled this list.
                if (PartLoader.LoadedPartsList == null) { return; }
                foreach (AvailablePart ap in PartLoader.LoadedPartsList)
                {
                    Part p = ap != null ? ap.partPrefab : null;
                    if (p == null || p.Modules == null) { continue; }
                    bool command = false, has = false;
                    for (int n = 0; n < p.Modules.Count; n++)
                    {
                        PartModule m = p.Modules[n];
                        if (m is ModuleCommand) { command = true; }
                        if (m is ModuleVeldalixVoicelines) { has = true; }
                    }
                    // Only command parts receive the module; having it already is checked after
                    // that, so non-command carriers are not counted.
                    if (!command) { continue; }
                    if (has) { present++; continue; }
                    try
                    {
                        // Modules are added to the prefab, so parts made from it after this point
                        // carry the module too.
                        if (p.AddModule(typeof(ModuleVeldalixVoicelines).Name, true) != null) { added++; } else { failed++; }
                    }
                    catch (Exception e) { failed++; Log.Debug("Voicelines module not added to " + ap.name + ": " + e.Message); }
                }
            }
            catch (Exception e) { Log.Exception("VoicelineModuleInstaller", e); }
            Log.Info("Action group voicelines: " + present + " command parts had the module (Module Manager), " + added + " got it now" + (failed > 0 ? ", " + failed + " failed" : string.Empty));
        }
    }
}
