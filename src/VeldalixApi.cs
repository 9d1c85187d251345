using System;
using System.Collections.Generic;
using UnityEngine;

namespace Veldalix
{
    /// <summary>
    /// Public surface that lets a mod fire Veldalix lines. Never throws.
    /// </summary>
    public static class VeldalixApi
    {
        /// <summary>Bumped on incompatible change.</summary>
        public static int ApiVersion { get { return 1; } }

        /// <summary>True when the director is running and the addon is enabled.</summary>
        public static bool Available
        {
            get
            {
                // A getter that throws would break the never-throws promise of every caller that
                // checks availability first.
                try
                {
                    VeldalixAddon addon = VeldalixAddon.Instance;
                    // Every link is checked so an early call, before the addon or its director
                    // exists, reads as unavailable instead of throwing.
                    return addon != null && addon.director != null && addon.settings != null && addon.settings.enabled;
                }
                catch (Exception) { return false; }
            }
        }

        /// <summary>
        /// Offer a registered topic to the director. Returns true when accepted.
        /// </summary>
        /// <remarks>
        /// The optional dictionaries fill the topic's named slots; a null dictionary is ignored.
        /// </remarks>
        public static bool Trigger(string eventId, Vessel vessel, ProtoCrewMember kerbal, IDictionary<string, double> numbers, IDictionary<string, string> names)
        {
            try
            {
                // Checking availability first keeps a disabled addon from queuing lines that would
                // play once it is enabled again.
                if (!Available) { return false; }
                // OfferModEvent returns null on acceptance and a reason string otherwise, so
                // acceptance is tested as equality with null.
                return VeldalixAddon.Instance.director.OfferModEvent(eventId, vessel, kerbal, numbers, names) == null;
            }
            catch (Exception ex) { Log.Exception("VeldalixApi.Trigger", ex); return false; }
        }

        /// <summary>Offer a registered topic with no slot values.</summary>
        public static bool Trigger(string eventId, Vessel vessel, ProtoCrewMember kerbal)
        {
            // Null dictionaries are ignored by the full overload, so this is the same as offering
            // no slot values.
            return Trigger(eventId, vessel, kerbal, null, null);
        }

        /// <summary>Withdraw a topic you offered if it has not played yet.</summary>
        public static bool Cancel(string eventId)
        {
            try
            {
                VeldalixAddon addon = VeldalixAddon.Instance;
                // Cancel skips the enabled check, so a topic can still be withdrawn after the
                // addon is switched off.
                return addon != null && addon.director != null && addon.director.CancelModEvent(eventId);
            }
            catch (Exception ex) { Log.Exception("VeldalixApi.Cancel", ex); return false; }
        }

        /// <summary>True when the topic is not a registered one and either of its voices has lines (does not queue).</summary>
        public static bool HasLines(string eventId)
        {
            try
            {
                // Registered topics report false here even when they have lines, so only
                // unregistered topics can answer true.
                return !ModEvents.IsRegisteredTopic(PhraseClips.runtimeTemplates, eventId) && ModEvents.Info(PhraseClips.runtimeTemplates, eventId).HasLines;
            }
            catch (Exception) { return false; }
        }
    }
}
