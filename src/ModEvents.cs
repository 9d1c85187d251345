using System;
using System.Collections.Generic;

namespace Veldalix
{
    /// <summary>
    /// Metadata of a mod event topic.
    /// </summary>
    public sealed class ModEventInfo
    {
        public string Id;
        public bool HasChat;
        public bool HasMc;
        public double Cooldown = ModEvents.DefaultCooldown;
        public int Priority = 1;      // 0 low, 1 normal, 2 high
        public string Who = "any";
        /// <summary>True when either a chat or a mission control line will be tried.</summary>
        public bool HasLines { get { return (HasChat && Who != "mc") || (HasMc && Who != "crew"); } }
    }

    /// <summary>
    /// Pure helpers for the mod event rules. Mod events compete by priority, with their own cooldowns.
    /// </summary>
    public static class ModEvents
    {
        public const double DefaultCooldown = 120.0;   // a mod's own default cadence
        public const double GlobalGap = 30.0;          // quiet gap after any mod event before a normal or low one
        public const double MaxAge = 90.0;             // a waiting event expires
        public const int MaxPending = 6;               // a full queue declines new ones

        /// <summary>Valid mod event id: lower case letters, digits and underscores in exactly two parts separated by one period (mod.name).</summary>
        public static bool ValidId(string id)
        {
            if (string.IsNullOrEmpty(id)) { return false; }
            int sep = id.IndexOf('.');
            // The period must be neither first nor last and must appear only once, so "a.b" passes
            // while ".a", "a." and "a.b.c" fail.
            if (sep <= 0 || sep == id.Length - 1 || id.IndexOf('.', sep + 1) >= 0) { return false; }
            for (int i = 0; i < id.Length; i++)
            {
                char c = id[i];
                // The single separator is skipped here because it is not among the allowed
                // characters that follow.
                if (i == sep) { continue; }
                if ((c < 'a' || c > 'z') && (c < '0' || c > '9') && c != '_') { return false; }
            }
            return true;
        }

        /// <summary>
        /// Anything other than "low" or "high", null included, counts as normal priority.
        /// </summary>
        public static int PriorityOf(string p) { return p == "low" ? 0 : p == "high" ? 2 : 1; }

        /// <summary>Is id a mod topic some line registers?</summary>
        public static bool IsRegisteredTopic(IList<RuntimeTemplate> all, string id)
        {
            return RuntimeLines.RegisteredTopic(all, id) != null;
        }

        /// <summary>Metadata of id across the runtime templates: meta, chat and event lines that name it.</summary>
        public static ModEventInfo Info(IList<RuntimeTemplate> all, string id)
        {
            ModEventInfo info = new ModEventInfo { Id = id };
            if (all == null || id == null) { return info; }
            foreach (RuntimeTemplate t in all)
            {
                // Matching uses the template's On list; an event line counts as the mission
                // control voice.
                if (!t.On.Contains(id)) { continue; }
                if (t.Kind == "meta")
                {
                    // A negative meta cooldown means unset and keeps the default of 120 seconds.
                    if (t.Cooldown >= 0) { info.Cooldown = t.Cooldown; }
                    if (t.Priority != null) { info.Priority = PriorityOf(t.Priority); }
                    // Meta lines are applied in template order, so a later meta line overrides
                    // earlier values field by field.
                    if (t.Who != null) { info.Who = t.Who; }
                }
                else if (t.Kind == "chat") { info.HasChat = true; }
                else if (t.Kind == "event") { info.HasMc = true; }
            }
            return info;
        }

        /// <summary>Mod event ids the templates mention, minus the ones registration lines name, sorted.</summary>
        public static List<string> Ids(IList<RuntimeTemplate> all)
        {
            List<string> ids = new List<string>();
            if (all != null)
            {
                foreach (RuntimeTemplate t in all)
                {
                    foreach (string id in t.On)
                    {
                        // Duplicates are filtered with a linear search, which is fine for the
                        // small number of ids involved.
                        if (RuntimeLines.IsModEvent(id) && !ids.Contains(id)) { ids.Add(id); }
                    }
                }
            }
            if (all != null)
            {
                foreach (RuntimeTemplate t in all)
                {
                    // The first On entry of a registration line is its topic, so those topics are
                    // taken out of the mentioned ids.
                    if (RuntimeLines.IsRegKind(t.Kind)) { ids.Remove(t.On[0]); }
                }
            }
            // An ordinal sort keeps the result the same whatever the current culture.
            ids.Sort(StringComparer.Ordinal);
            return ids;
        }

        /// <summary>
        /// Split a display value into its shown part and its spoken part: "Display|Spoken"; a value without a | is used
        /// both ways. Null without a usable split.
        /// </summary>
        public static string[] SplitName(string value)
        {
            if (string.IsNullOrEmpty(value)) { return null; }
            int bar = value.IndexOf('|');
            // Only the first bar splits the value; later bars stay in the spoken part.
            string shown = (bar < 0 ? value : value.Substring(0, bar)).Trim();
            string spoken = (bar < 0 ? value : value.Substring(bar + 1)).Trim();
            // A bar with nothing on one side, such as "Name|", gives null rather than an empty
            // half.
            if (shown.Length == 0 || spoken.Length == 0) { return null; }
            return new string[] { shown, spoken };
        }
    }
}
