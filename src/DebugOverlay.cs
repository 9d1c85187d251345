/*
 * Builds a multi-line text snapshot of the addon's live state and paints it as a boxed label. Tick
 * runs each frame and counts down a quarter-second timer on unscaled time; only when it expires
 * does it call Rebuild. Rebuild reads the host's stress model, flight sample, signal, director,
 * roster, event hub and voice channels into one shared StringBuilder, then stores the resulting
 * string and its line count. Draw only paints that cached string, sizing the box from the stored
 * count, so painting never re-reads game state. Two optional director members are located by
 * reflection once and read on every rebuild.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace Veldalix
{
    /// <summary>
    /// Debug HUD drawn top-left: stress model, flight sample, signal, director, crew voices and busy
    /// channels. Rebuilt into a reused StringBuilder every 0.25 s while debug display is enabled.
    /// </summary>
    public class DebugOverlay
    {
        /// <summary>
        /// Invariant culture keeps decimal points as '.' regardless of the player's locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// This is the source of every value shown in the overlay.
        /// </summary>
        private readonly VeldalixAddon host;
        /// <summary>
        /// The builder is reused across rebuilds; Rebuild resets its Length instead of allocating a
        /// new one.
        /// </summary>
        private readonly StringBuilder sb = new StringBuilder(2048);
        /// <summary>
        /// Holds the seconds until the next rebuild; it starts at 0, so the first enabled Tick
        /// rebuilds at once.
        /// </summary>
        private float timer;
        private GUIStyle style;
        /// <summary>
        /// Holds the last built snapshot, which Draw paints between rebuilds.
        /// </summary>
        private string text = string.Empty;
        /// <summary>
        /// Holds the number of lines in text, one more than its newline count, and Draw sizes the
        /// box from it.
        /// </summary>
        private int lines = 1;

        public DebugOverlay(VeldalixAddon host)
        {
            this.host = host;
        }

        /// <summary>
        /// Nothing is rebuilt while showDebug is off, and the timer then stays where it was.
        /// </summary>
        public void Tick(float dt)
        {
            if (!this.host.settings.showDebug)
            {
                return;
            }

            // Unscaled delta time keeps the quarter-second refresh in real time, independent of
            // Time.timeScale.
            this.timer -= Time.unscaledDeltaTime;
            if (this.timer > 0f)
            {
                return;
            }

            this.timer = 0.25f;
            // A failing read only logs the exception, and text and lines keep the previous
            // snapshot because they are assigned only at the end of Rebuild.
            try
            {
                Rebuild();
            }
            catch (Exception e)
            {
                Log.Exception("DebugOverlay.Rebuild", e);
            }
        }

        /// <summary>
        /// Appends 'name value' with two decimals and no separator, so callers add their own
        /// spacing.
        /// </summary>
        private void F(string name, double v)
        {
            this.sb.Append(name).Append(' ').Append(v.ToString("0.00", Inv));
        }

        /// <summary>
        /// Each section appends to sb in a fixed order, and the string is only materialized at the
        /// end, so a partial build never reaches Draw.
        /// </summary>
        private void Rebuild()
        {
            StressModel m = this.host.stress;
            // Clearing Length keeps the builder's capacity for reuse.
            this.sb.Length = 0;
            this.sb.Append("Veldalix ").Append("1.0.1").Append('\n');
            this.sb.Append("gate: ").Append(this.host.gateReason).Append("  gain ").Append(this.host.gateGain.ToString("0.00", Inv));
            this.sb.Append("  paused ").Append(this.host.paused).Append("  gameGain ").Append(this.host.gameGain.ToString("0.00", Inv)).Append('\n');

            F("stress", m.stress);
            this.sb.Append("  ");
            F("raw", m.raw);
            this.sb.Append("  ");
            F("gStrain", m.gStrain);
            // A negative warmup countdown is shown as 0.0.
            this.sb.Append("  warmup ").Append(Math.Max(0f, m.warmupLeft).ToString("0.0", Inv)).Append('\n');
            // Lists the first ten stress components as value, weight and product, so the Names,
            // comp and weight arrays must each hold at least ten entries.
            for (int i = 0; i < 10; i++)
            {
                this.sb.Append("  ").Append(StressModel.Names[i]).Append(' ')
                    .Append(m.comp[i].ToString("0.00", Inv)).Append(" x ").Append(m.weight[i].ToString("0.00", Inv))
                    .Append(" = ").Append((m.comp[i] * m.weight[i]).ToString("0.00", Inv)).Append('\n');
            }

            FlightSample s = this.host.sample;
            this.sb.Append("omega ").Append(s.omega.ToString("0.00", Inv)).Append(" rad/s  g ").Append(s.g.ToString("0.0", Inv))
                .Append("  q ").Append(s.qKPa.ToString("0.0", Inv)).Append(" kPa  vs ").Append(s.vs.ToString("0.0", Inv))
                .Append("  h ").Append(s.h.ToString("0", Inv)).Append('\n');
            this.sb.Append("heat ").Append(s.heatRatio.ToString("0.00", Inv))
                .Append("  fuel ").Append(s.fuelFrac.ToString("0.00", Inv))
                .Append("  throttle ").Append(s.throttle.ToString("0.00", Inv)).Append('\n');
            this.sb.Append("plasma p ").Append(m.plasma.ToString("0.00", Inv)).Append(" (raw ").Append(m.plasmaRaw.ToString("0.00", Inv))
                .Append(")  qv ").Append(m.qv.ToString("0", Inv)).Append('\n');
            // When shockTempValid is false, the temperature is labelled as a fallback value.
            this.sb.Append("shockTemp ").Append(s.shockTemp.ToString("0", Inv)).Append(s.shockTempValid ? " K" : " K (fallback)")
                .Append("  extTemp ").Append(s.extTemp.ToString("0", Inv)).Append(" K  inPlasmaStock ").Append(s.inPlasmaStock).Append('\n');

            Settings cfg = this.host.settings;
            this.sb.Append("groups: radio ").Append(cfg.radioEnabled)
                .Append("  intercom ").Append(cfg.intercomEnabled)
                .Append("  beeps ").Append(cfg.beepsEnabled)
                .Append("  chutes ").Append(this.host.chutes.Count).Append('\n');

            if (this.host.stationMode)
            {
                this.sb.Append("station MC check-in in ").Append(this.host.director.stationMcLeft.ToString("0", Inv)).Append(" s\n");
            }

            this.sb.Append("mode: ").Append(this.host.stationMode ? "station/base" : "normal")
                .Append("  rails warp ").Append(this.host.railsWarp).Append(this.host.warpChatter ? " (chatter)" : string.Empty)
                .Append('\n');

            DockingWatcher dock = this.host.docking;
            // The docking line appears only while a target is tracked, and its guard time is shown
            // only when InGuard reports true for the current tuning.
            if (dock.hasTarget)
            {
                this.sb.Append("docking: target ").Append(dock.distance.ToString("0.0", Inv))
                    .Append(" m (port ").Append(dock.guardDistance.ToString("0.0", Inv))
                    .Append(" m), rel ").Append(dock.relSpeed.ToString("0.00", Inv))
                    .Append(" m/s, range rate ").Append(dock.rangeRate.ToString("0.00", Inv))
                    .Append(", seenFar ").Append(dock.seenFar)
                    .Append(", armed ").Append(dock.armed)
                    .Append(dock.InGuard(this.host.settings.tuning) ? ", guard " + dock.guardTime.ToString("0.0", Inv) + " s" : string.Empty)
                    .Append(dock.guardBroken ? ", guard broken" : string.Empty)
                    .Append(dock.closePhase ? ", CLOSE" : string.Empty)
                    .Append(", ").Append(DockIntent.Describe(this.host.DockIntentFlags)).Append('\n');
            }

            // This line is shown only while the motion-quiet countdown is positive.
            if (m.motionQuietLeft > 0f)
            {
                this.sb.Append("docking motion quiet ").Append(m.motionQuietLeft.ToString("0.0", Inv)).Append(" s\n");
            }

            ChatterDirector cd = this.host.director;
            // A null profile prints '-', and the launch band cap is printed only during the launch
            // phase.
            this.sb.Append("v2: profile ").Append(this.host.profile != null ? this.host.profile.Name : "-")
                .Append(this.host.evaMode ? "  EVA radio" : string.Empty)
                .Append("  launch cap ").Append(this.host.launchPhase ? this.host.roster.maxBand.ToString() : "off")
                .Append("  panic offset ").Append(this.host.roster.panicOffset.ToString("0.00", Inv)).Append('\n');
            this.sb.Append("signal ").Append(this.host.signal.source).Append(' ')
                .Append(this.host.signal.signal.ToString("0.00", Inv))
                .Append(this.host.signal.connected ? string.Empty : " NO LINK")
                .Append(this.host.signal.occluded ? " occluded" : string.Empty)
                .Append(this.host.signal.relayName != null ? "  via " + this.host.signal.relayName + " " + this.host.signal.relayKm.ToString("0.00", Inv) + " km" : string.Empty)
                .Append("  static ").Append(this.host.StaticLevel.ToString("0.00", Inv))
                .Append("  KSC ").Append(this.host.signal.distanceKm.ToString("0", Inv)).Append(" km")
                .Append("  delay ").Append(this.host.LightDelay.ToString("0.00", Inv))
                .Append(" s  dropout ").Append(this.host.Dropout.ToString("0.00", Inv)).Append('\n');
            this.sb.Append("hold ").Append(cd.Holding ? "yes" : "no")
                .Append("  panic downgrades ").Append(cd.panicDowngrades)
                .Append("  rate limited ").Append(cd.bucketDenied)
                .Append("  dock contact ").Append(this.host.lastDockSpeed.ToString("0.00", Inv)).Append(" m/s\n");
            this.sb.Append("plan nodes ").Append(this.host.plan.nodeCount);
            // A negative nextBurnIn omits the burn countdown.
            if (this.host.plan.nextBurnIn >= 0d)
            {
                this.sb.Append("  burn in ").Append(this.host.plan.nextBurnIn.ToString("0", Inv)).Append(" s");
            }

            this.sb.Append("  descent ").Append(this.host.beeps.descent.Phase)
                .Append("  Veldalix ").Append(PhraseClips.status).Append('\n');
            this.sb.Append("last: ").Append(cd.lastLine).Append('\n');
            this.sb.Append("blackout: ").Append(this.host.blackout.state);
            // The duration is appended only in the Blackout state.
            if (this.host.blackout.state == BlackoutState.Blackout)
            {
                this.sb.Append(' ').Append(this.host.blackout.blackoutDuration.ToString("0.0", Inv)).Append(" s");
            }

            // A negative blackout intercom countdown prints '-'.
            this.sb.Append("  intercom ")
                .Append(cd.blackoutIntercomLeft < 0f ? "-" : "in " + Math.Max(0f, cd.blackoutIntercomLeft).ToString("0.0", Inv) + " s")
                .Append('\n');

            // Null phase, cause and body strings print '-', and a null forced phase prints 'auto'.
            this.sb.Append("phase ").Append(cd.CurrentPhase ?? "-")
                .Append(" (classifier ").Append(cd.ClassifiedPhase ?? "-").Append(", force ").Append(cd.forcePhase ?? "auto").Append(")")
                .Append("  cause ").Append(cd.DominantCause ?? "-")
                .Append("  body ").Append(s.body ?? "-").Append('\n');
            this.sb.Append("probe: ").Append(this.host.probeMode ? "on" : "off")
                .Append("  core ").Append(this.host.probeCoreKey ?? "-")
                .Append("  voice ").Append(this.host.probeVoice != null ? this.host.probeVoice.Name + " (" + this.host.probeVoiceWhy + ")" : "-")
                .Append("  sleep ").Append(this.host.probeSleepState)
                .Append("  EC ").Append((s.ecFrac * 100d).ToString("0", Inv)).Append('%')
                .Append("  asleep flag ").Append(s.probeAsleep).Append('\n');
            // The director's probe status line is added only in probe mode.
            if (this.host.probeMode)
            {
                this.sb.Append("  ").Append(cd.ProbeStatus).Append('\n');
            }
            this.sb.Append("crew ").Append(this.host.roster.Count).Append('\n');
            // Each crew voice gets two lines: identity, stress level, band and pitch first, then
            // persona traits.
            for (int i = 0; i < this.host.roster.voices.Count; i++)
            {
                KerbalVoice v = this.host.roster.voices[i];
                this.sb.Append("  ").Append(v.displayName).Append(v.isPilot ? " [pilot]" : string.Empty)
                    .Append("  sk ").Append(v.sk.ToString("0.00", Inv)).Append(' ').Append(v.BandName)
                    .Append("  pitch ").Append(v.basePitch.ToString("0.000", Inv));
                if (v.outDueToG)
                {
                    this.sb.Append("  OUT (G)");
                }

                this.sb.Append('\n');
                // 'escalated' appears when PanicNow exceeds panicAt by more than 0.005, for
                // example panicAt 0.60 with PanicNow 0.62.
                this.sb.Append("    persona ").Append(v.persona != null ? v.persona.ToString() : "-")
                    .Append("  courage ").Append(v.courage.ToString("0.00", Inv))
                    .Append("  stupidity ").Append(v.stupidity.ToString("0.00", Inv))
                    .Append("  tenseAt ").Append(v.tenseAt.ToString("0.00", Inv))
                    .Append("  panicAt ").Append(v.panicAt.ToString("0.00", Inv))
                    .Append(v.PanicNow > (v.panicAt + 0.005f) ? " (voice " + v.PanicNow.ToString("0.00", Inv) + ", escalated)" : string.Empty)
                    .Append(v.personaEffects ? string.Empty : "  (effects off)").Append('\n');
            }

            // A null face driver prints 'no face driver', while a driver with a null status prints
            // '-'.
            this.sb.Append("face: ").Append(this.host.face != null ? this.host.face.Status ?? "-" : "no face driver").Append('\n');

            GameEventHub hub = this.host.events;
            if (hub != null)
            {
                this.sb.Append("events: sent ").Append(hub.sent).Append("  accepted ").Append(hub.accepted)
                    .Append("  last ").Append(string.IsNullOrEmpty(hub.lastEvent) ? "-" : hub.lastEvent)
                    .Append("  clock ").Append(hub.Now.ToString("0", Inv)).Append(" s\n");
            }
            else
            {
                this.sb.Append("events: no hub\n");
            }

            AppendDirectorEvents(this.host.director);

            ChatterDirector dir = this.host.director;
            // A negative TimeToNext prints 'radio silent' instead of a countdown.
            float nxt = dir.TimeToNext;
            this.sb.Append("next call ").Append(nxt < 0f ? "radio silent" : nxt.ToString("0.0", Inv) + " s")
                .Append("  T ").Append(dir.currentInterval.ToString("0.0", Inv)).Append(" s")
                .Append("  queue ").Append(dir.QueueCount).Append("  crew cap ").Append(dir.CrewCap()).Append('\n');

            // Likewise, a negative intercom countdown prints 'off'.
            float intercomNxt = dir.IntercomTimeToNext;
            this.sb.Append("intercom ")
                .Append(intercomNxt < 0f ? "off" : "next " + intercomNxt.ToString("0", Inv) + " s")
                .Append("  mean interval ").Append(dir.intercomInterval.ToString("0", Inv))
                .Append(" s  quiet coast ").Append(dir.QuietCoast)
                .Append(" (").Append(dir.quietTimer.ToString("0", Inv)).Append(" s)\n");

            // Descent beep progress appears only while descent beeps are active.
            if (this.host.beeps.descentActive)
            {
                this.sb.Append("descent beeps d ").Append(this.host.beeps.descentD.ToString("0.00", Inv)).Append('\n');
            }

            this.sb.Append("channels:\n");
            // Only busy channels are listed, and idle ones add no line.
            for (int c = 0; c < this.host.allChannels.Length; c++)
            {
                VoiceChannel ch = this.host.allChannels[c];
                if (!ch.Busy)
                {
                    continue;
                }

                this.sb.Append("  ").Append(ch.label).Append(ch.intercom ? " [intercom] " : " ").Append(ch.clipName);
                if (ch.speaker != null)
                {
                    this.sb.Append(" (").Append(ch.speaker.displayName).Append(')');
                }

                // Channels without an audio source print '-' for volume.
                this.sb.Append(" vol ").Append(ch.src != null ? ch.src.volume.ToString("0.00", Inv) : "-").Append('\n');
            }

            // Draw's box height comes from this count. Because the text ends with a newline, lines
            // is one more than the visible text lines, which leaves one spare row.
            this.text = this.sb.ToString();
            this.lines = 1;
            for (int i = 0; i < this.text.Length; i++)
            {
                if (this.text[i] == '\n')
                {
                    this.lines++;
                }
            }
        }

        // --- reflective read of optional director event state ---
        private MemberInfo hookPending;
        /// <summary>
        /// Together with hookPending, holds the resolved EventStatus and SomberLeft members; either
        /// stays null when the director's runtime type lacks it.
        /// </summary>
        private MemberInfo hookSomber;
        /// <summary>
        /// Set after the first lookup, so reflection runs once per overlay even when both lookups
        /// fail.
        /// </summary>
        private bool hookResolved;

        /// <summary>
        /// Looks for a public instance property first and falls back to a public instance field of
        /// the same name; it returns null if neither exists.
        /// </summary>
        private static MemberInfo FindMember(Type t, string name)
        {
            MemberInfo m = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (m == null)
            {
                m = t.GetField(name, BindingFlags.Public | BindingFlags.Instance);
            }

            return m;
        }

        /// <summary>
        /// Reads a property through its getter or a field directly; any other member kind yields
        /// null.
        /// </summary>
        private static object ReadMember(MemberInfo m, object o)
        {
            PropertyInfo p = m as PropertyInfo;
            if (p != null)
            {
                return p.GetValue(o, null);
            }

            FieldInfo f = m as FieldInfo;
            return f != null ? f.GetValue(o) : null;
        }

        /// <summary>
        /// Appends the 'director events' line only when at least one of the two members exists on
        /// the director's runtime type.
        /// </summary>
        private void AppendDirectorEvents(ChatterDirector cd)
        {
            if (cd == null)
            {
                return;
            }

            if (!this.hookResolved)
            {
                this.hookResolved = true;
                // Uses the runtime type, so members declared on a subclass of ChatterDirector are
                // found too.
                Type dt = cd.GetType();
                this.hookPending = FindMember(dt, "EventStatus");
                this.hookSomber = FindMember(dt, "SomberLeft");
            }

            if (this.hookPending == null && this.hookSomber == null)
            {
                return; // members not present: nothing to show
            }

            this.sb.Append("director events:");
            if (this.hookPending != null)
            {
                object p = ReadMember(this.hookPending, cd);
                this.sb.Append(" pending ").Append(p != null ? p.ToString() : "-");
            }

            if (this.hookSomber != null)
            {
                object s = ReadMember(this.hookSomber, cd);
                // The somber value is converted with invariant culture. A null value counts as 0
                // and, like any non-positive value, prints 'off'. A value Convert cannot turn into
                // a double throws here, and the try in Tick catches it.
                double sv = s != null ? Convert.ToDouble(s, CultureInfo.InvariantCulture) : 0d;
                this.sb.Append("  somber ").Append(sv > 0 ? sv.ToString("0", Inv) + " s" : "off");
            }

            this.sb.Append('\n');
        }

        /// <summary>
        /// Builds the label style lazily on the first call, since GUI.skin can only be read during
        /// Unity's GUI pass, and then paints the cached text without rebuilding it.
        /// </summary>
        public void Draw()
        {
            if (this.style == null)
            {
                this.style = new GUIStyle(GUI.skin.label);
                this.style.fontSize = 11;
                this.style.wordWrap = false;
                this.style.normal.textColor = Color.white;
            }

            // The height grows by 14 px per counted line plus 8 px of padding, so 40 lines give
            // 568 px. The box is fixed at 470 px wide, and with wrapping off, long lines do not
            // wrap.
            float h = 8f + (this.lines * 14f);
            Rect r = new Rect(8f, 40f, 470f, h);
            GUI.Box(r, GUIContent.none);
            GUI.Label(new Rect(r.x + 6f, r.y + 2f, r.width - 8f, h), this.text, this.style);
        }
    }
}
