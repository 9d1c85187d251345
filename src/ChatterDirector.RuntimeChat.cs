using System;
using System.Collections.Generic;
using UnityEngine;

namespace Veldalix
{
    /// <summary>
    /// The ChatterDirector part that speaks lines made at runtime: crew-to-crew chatter,
    /// mission control's lines and the crew's replies, the landing line, science and
    /// contract lines, the sunrise. A line is filled from a template and voiced by the
    /// runtime voice. When its clip is ready it joins the mission queue like any other
    /// line, and if the moment has passed by then it does not play.
    /// </summary>
    public partial class ChatterDirector
    {
        // -- pair values -------------------------------------------------------------------

        /// <summary>What two kerbals pass to each other over the link while one is outside.</summary>
        void PairValues(KerbalVoice k, KerbalVoice other,
            Dictionary<string, double> nums, Dictionary<string, string[]> names)
        {
            nums["a_eva"] = k.onEva ? 1 : 0;
            nums["b_eva"] = other.onEva ? 1 : 0;
            Vessel mine = VesselOf(k), his = VesselOf(other);
            // the astronaut outside reads his jetpack and the ship near him
            nums.Remove("jet"); nums.Remove("ship_m");
            names.Remove("my_ship"); names.Remove("their_ship");
            if (mine != null && k.onEva)
            {
                double eva = ResourcePercent(mine, "EVA Propellant");
                if (double.IsNaN(eva)) eva = ResourcePercent(mine, "MonoPropellant");
                Put(nums, "jet", eva);
                double m;
                if (ShipNear(mine, out m) != null) nums["ship_m"] = Math.Round(m);
            }
            string[] dasShip = mine != null && !k.onEva ? NamesOfVessel(mine) : null;
            string[] deinShip = his != null && !other.onEva ? NamesOfVessel(his) : null;
            if (dasShip != null) names["my_ship"] = dasShip;
            if (deinShip != null) names["their_ship"] = deinShip;
            // how far apart they are while they are not in the same vessel
            try
            {
                if (mine != null && his != null && !object.ReferenceEquals(mine, his))
                    nums["pair_m"] = Math.Round(Vector3d.Distance(mine.GetWorldPos3D(), his.GetWorldPos3D()));
            }
            catch (Exception) { }
        }

        // -- kerbal chat ---------------------------------------------------------------------

        /// <summary>
        /// One line of kerbal-to-kerbal chatter, made at the moment: two kerbals talking to
        /// each other. Returns false when no pair can talk, so the director can pass.
        /// </summary>
        bool TryEvaChat()
        {
            KerbalVoice first = PickRested();
            if (!CanChat(first)) return false;
            // who might answer: a kerbal on his own radio, and on EVA the crew too
            List<KerbalVoice> partners = new List<KerbalVoice>(host.roster.radio);
            if (host.evaMode) partners.AddRange(host.roster.voices);
            partners.RemoveAll(delegate (KerbalVoice k)
            {
                return object.ReferenceEquals(k, first) || !CanChat(k)
                    // a pair on the intercom does not use the radio
                    || WayOf(first, k) == ChatWay.Intercom;
            });
            if (partners.Count == 0) return false;
            return TryRuntimeChat(first, partners[rng.Next(partners.Count)], true);
        }

        /// <summary>Someone to talk over: another signalling kerbal, or two kerbals afoot together.</summary>
        bool HasRadioPartners
        {
            get
            {
                for (int i = 0; i < host.roster.radio.Count; i++)
                    if (CanChat(host.roster.radio[i])) return true;
                return host.evaMode && host.roster.SpeakableCount() >= 2;
            }
        }

        // -- the landing line, science and contracts ----------------------------------------

        /// <summary>The landing guide: one calm line while descending between 50 m and 1.5 km above the ground.</summary>
        void RuntimeLandCheck()
        {
            Vessel v = ActiveVessel;
            if (v == null) return;
            double h = v.heightFromTerrain;
            // Above 5 km or on the ground the flag clears, so a later descent can earn the line
            // again; between 1.5 and 5 km nothing re-arms it.
            if (v.LandedOrSplashed || h > 5000) { landSaid = false; return; }   // re-arm after a hop or a climb out
            if (landSaid || h <= 50 || h > 1500 || v.verticalSpeed > -2) return;
            if (v.situation != Vessel.Situations.FLYING &&
                v.situation != Vessel.Situations.SUB_ORBITAL) return;
            // The flag is set before the 60% roll and the radio checks, so a descent that loses
            // the roll or finds the radio busy stays silent until the flag re-arms.
            landSaid = true;
            // The line needs room for about seven more queue slots, its own clip and a possible
            // reply, before it is worth voicing.
            if (rng.NextDouble() >= 0.60 || count + 7 > Capacity ||
                radioSilent || mcBlackout || !host.signal.connected) return;
            var nums = new Dictionary<string, double> { { "height_m", h }, { "vspeed_ms", -v.verticalSpeed } };
            var names = new Dictionary<string, string[]>();
            string[] body = BodyNames(Names.OfBody(v.mainBody));
            if (body != null) names["body"] = body;
            string[] vessel = VesselNames();
            if (vessel != null) names["vessel"] = vessel;
            QueueKind("land", SituationOf(v), nums, names, 0.2f, false, ReplyChance);
        }

        /// <summary>Science recovered: mission control's line about the data and what it is worth.</summary>
        public void RuntimeScience(string subjectId, float dataAmount, string bodyName, bool always = false)
        {
            if (!RuntimeOn || !host.settings.runtimeScience || McUnreachable ||
                (!always && rng.NextDouble() >= RuntimeScienceChance)) return;
            var nums = new Dictionary<string, double>();
            var names = new Dictionary<string, string[]>();
            FlightValues(nums, names);
            ScienceValues(subjectId, dataAmount, bodyName, nums, names);
            float delay = ResponseDelay(host.stress.stress) + 0.8f;
            // with recovery points known, the line names their value first and falls back
            // to the unspecific one
            runtimeTopic = RuntimeLines.ScienceTopic(PhraseClips.runtimeTemplates, subjectId);
            try
            {
                // When the run banked no number ("sci" absent) or no "science_pts" template fits,
                // the unspecific "science" line is tried instead.
                if (!nums.ContainsKey("sci") || !QueueKind("science_pts", null, nums, names, delay, false, ReplyChance))
                    QueueKind("science", null, nums, names, delay, false, ReplyChance);
            }
            finally { runtimeTopic = null; }
        }

        /// <summary>Contract done: mission control's line, with the money it pays and what comes from it.</summary>
        public void RuntimeContract(bool completed, double funds, double sci, double rep, string contractType = null)
        {
            if (!RuntimeOn || !host.settings.runtimeScience) return;
            // In probe mode a probe topic line takes the place of the contract line when one fits.
            if (host.probeMode && TryRuntimeProbeTopic("contract")) return;
            var nums = new Dictionary<string, double>();
            var names = new Dictionary<string, string[]>();
            FlightValues(nums, names);
            // Amounts below these floors (1 fund, 0.05 science, 0.5 reputation) are left out so no
            // line reads a rounded zero.
            if (funds >= 1) nums["funds"] = funds;
            if (completed && sci >= 0.05) nums["con_sci"] = sci;
            if (rep >= 0.5) nums["con_rep"] = rep;
            string[] tipo = RuntimeLines.ContractWords(PhraseClips.runtimeTemplates, contractType);
            if (tipo != null)
                names["contract"] = new[] { VeldalixText.ReverseText(tipo[0]), tipo[1] };
            // A failed contract always uses "contract_failed"; a completed one with funds tries
            // "contract_funds" and falls back to "contract_done" below.
            string prefix = !completed ? "contract_failed" :
                (nums.ContainsKey("funds") ? "contract_funds" : "contract_done");
            runtimeTopic = RuntimeLines.ContractTopic(PhraseClips.runtimeTemplates, contractType);
            try
            {
                if (!QueueKind(prefix, null, nums, names, ResponseDelay(host.stress.stress), false, ReplyChance)
                    && prefix == "contract_funds")
                    QueueKind("contract_done", null, nums, names, ResponseDelay(host.stress.stress), false, ReplyChance);
            }
            finally { runtimeTopic = null; }
        }

        /// <summary>The current flight's numeric and name values, for lines spoken from a caller's event.</summary>
        void FlightValues(Dictionary<string, double> nums, Dictionary<string, string[]> names)
        {
            Vessel v = ActiveVessel;
            if (v == null) return;
            // A throw while reading values leaves nums and names partly filled, and the caller
            // still speaks with whatever they hold.
            try { CollectValues(v, SituationOf(v) ?? "other", nums, names, false); }
            catch (Exception e) { Log.Debug("Runtime voice values: " + e.Message); }
        }
        // -- speaking runtime lines through the queue ----------------------------------

        /// <summary>Fill one template's line, voice it at runtime and queue it, with a crew reply when one is planned.</summary>
        void QueueRuntimeOnly(RuntimeTemplate t, Dictionary<string, double> nums, Dictionary<string, string[]> names,
            float delay, bool report, double replyChance = ReplyChance)
        {
            string spanish, english;
            // only the versions that fill here
            List<int> open = RuntimeLines.FillableVersions(t, nums, names);
            // vi is an index into t.Versions; a negative result means no version fills with these
            // values.
            int vi = PickRuntimeVersion(t, open, NamesRecent);
            if (vi < 0 || !RuntimeLines.Fill(t, vi, nums, names, out spanish, out english)) return;
            // a report, a landing line or an eva line is checked again when it is queued:
            // the same vessel, the line still fits, and an eva line needs the astronaut still out
            Vessel reportVessel = (t.Kind == "eva" || t.Kind == "report" || t.Kind == "land")
                ? ActiveVessel : null;
            Func<bool> contextValid = reportVessel == null ? null : delegate
            {
                Vessel now = ActiveVessel;
                // The check runs again when the clip is ready and when it is queued, so switching
                // vessels or ending the EVA in between drops the line.
                if (now == null || !object.ReferenceEquals(now, reportVessel) ||
                    (t.Kind == "eva" && !now.isEVA)) return false;
                string it = SituationOf(now) ?? "other";
                var nn = new Dictionary<string, double>();
                var nm = new Dictionary<string, string[]>();
                CollectValues(now, it, nn, nm, false);
                if (t.Kind == "land")
                {
                    nn["height_m"] = now.heightFromTerrain;
                    nn["vspeed_ms"] = -now.verticalSpeed;
                }
                // The version chosen earlier must still fill with fresh values, otherwise the
                // spoken text would name something no longer there.
                if (!RuntimeLines.Holds(t, it, nn) ||
                    !RuntimeLines.FillableVersions(t, nn, nm).Contains(vi)) return false;
                // a number already said must not have drifted far by the time it is heard
                string said = t.Versions[vi][0] + t.Versions[vi][1];
                // Allowed drift per value, e.g. a line saying {alt_km} at 80 is dropped once the
                // altitude reads above 81 or below 79.
                foreach (var d in new[] {
                    new DriftLimit<string, double>("alt_km", 1), new DriftLimit<string, double>("speed", 25),
                    new DriftLimit<string, double>("fuel", 2), new DriftLimit<string, double>("height_m", 20),
                    new DriftLimit<string, double>("vspeed_ms", 2) })
                    if (said.Contains("{" + d.key + "}") && nums.ContainsKey(d.key) && nn.ContainsKey(d.key)
                        && Math.Abs(nn[d.key] - nums[d.key]) > d.drift) return false;
                return true;
            };
            // The last four template ids are kept so PickRuntimeVersion and the pickers can avoid
            // saying them again too soon.
            recentRuntime.Enqueue(t.Id);
            while (recentRuntime.Count > 4) recentRuntime.Dequeue();
            PhraseEntry entry = new PhraseEntry
            {
                ClipKey = t.Id + "_" + (++runtimeAsked),
                Event = "chatter",
                // the template states its own register, calm chatter otherwise
                Severity = t.Dialogue != null ? t.Dialogue.Get("severity") : "chatter",
                Band = t.Dialogue != null ? t.Dialogue.Get("band") : "calm",
                Role = "mc", Scene = t.Id, Seq = 1, Gender = "m", Phase = "any", Cause = "any",
                Spanish = RuntimeSpeech.Unmarked(spanish),
                VeldalixText = RuntimeSpeech.Spoken(spanish),
                English = english
            };
            entry.Folder = PhraseTable.FolderFor(entry.Role, entry.Severity, entry.Band, entry.Event);
            // reportPending stays set until mission control's clip comes back, so the sunrise line
            // and others wait behind the report.
            if (report) reportPending = true;
            // a line about warp is marked to play only under warp
            bool aboutWarp = t.AboutWarp && host.warpChatter;
            if (aboutWarp) MarkWarpOnly(entry.ClipKey);

            // The reply is planned now, from the same numbers, and held until mission
            // control's clip is queued.
            ChatterDirector.Reply rp = PlanReply(t, nums, names, replyChance);
            if (runtimeTextOnly)
            {
                // with the runtime voice off the lines are shown as subtitles only
                if (report) reportPending = false;
                // Subtitles need eight free slots, room for the line and its reply.
                if (count + 8 > Capacity) return;
                QueueSubtitle(null, entry, delay);
                if (rp != null && CanChat(rp.speaker)) QueueSubtitle(rp.speaker, rp.entry, LocalResponseDelay(host.stress.stress));
                Log.Info("Runtime voice off: " + t.Id + " shown as a subtitle" +
                    (rp != null ? ", with a reply" : string.Empty));
                return;
            }
            // The reply carries the same warp-only mark as the line it answers.
            if (rp != null && aboutWarp) MarkWarpOnly(rp.entry.ClipKey);
            bool mcDone = false, mcQueued = false;
            Action reply = delegate
            {
                // The reply is queued only once both clips have come back, whichever finishes
                // last; rp is set to null so it runs once.
                if (rp == null || !mcDone || !rp.done) return;
                Reply q = rp;
                rp = null;
                if (q.clip == null) return;
                // A reply is dropped when mission control's line was never queued, so the crew
                // never answers a line that was not heard.
                if (!mcQueued || (contextValid != null && !contextValid()) ||
                    !CanChat(q.speaker) || count + 4 > Capacity || radioSilent ||
                    !host.signal.connected || !host.settings.radioEnabled)
                {
                    // Runtime clips are Unity objects and are destroyed by hand when not queued.
                    UnityEngine.Object.Destroy(q.clip);
                    return;
                }
                PhraseClips.SetRuntimeClip(q.entry, q.clip);
                runtimeOnly++;
                // count before the enqueue marks where the new entries start, for GuardQueued.
                int from = count;
                EnqueueCrew(q.entry.Folder, LocalResponseDelay(host.stress.stress), 0f, q.speaker, q.entry, null);
                GuardQueued(from, contextValid);
                Log.Info("Runtime voice: reply " + q.entry.ClipKey + " (" +
                    q.speaker.displayName + ") to " + t.Id);
            };

            // The two clips are requested together.
            if (rp != null)
                Voice.Request(RuntimeDelivery.KindFor(KindFor(rp.speaker), rp.entry.Band,
                    rp.entry.Severity, rp.entry.Event), rp.spanish, delegate (RuntimeVoice.Result r)
                {
                    // rp is null once the reply was handed over or dropped, so a late clip is only
                    // destroyed.
                    if (rp == null) { if (r.clip != null) UnityEngine.Object.Destroy(r.clip); return; }
                    rp.clip = r.clip;
                    rp.done = true;
                    if (r.clip == null) runtimeFailed++;
                    reply();
                });

            Voice.Request(RuntimeDelivery.KindFor("mc", entry.Band, entry.Severity, entry.Event), spanish, delegate (RuntimeVoice.Result r)
            {
                // reportPending clears on any result, even a failed or dropped clip, so reports
                // never stay blocked.
                if (report) reportPending = false;
                mcDone = true;
                // A failed clip still calls reply(), which then destroys the reply clip because
                // mcQueued is false.
                if (r.clip == null) { runtimeFailed++; reply(); return; }
                if (count + 7 > Capacity || (contextValid != null && !contextValid()) || radioSilent || mcBlackout ||
                    !host.signal.connected || !host.settings.radioEnabled)
                {
                    UnityEngine.Object.Destroy(r.clip);
                    Log.Info("Runtime voice: " + entry.ClipKey + " dropped, the radio is busy or cut");
                    reply();
                    return;
                }
                PhraseClips.SetRuntimeClip(entry, r.clip);
                runtimeOnly++;
                int from = count;
                EnqueueMc(entry.Folder, delay, entry, null);
                GuardQueued(from, contextValid);
                mcQueued = true;
                Log.Info("Runtime voice: " + entry.ClipKey + " \"" + r.spoken + "\" ready in " +
                    r.queueToReadyMs.ToString("0") + " ms (Piper " + r.piperMs.ToString("0") +
                    " ms), " + r.clip.length.ToString("0.00") + " s");
                reply();
            });
        }

        /// <summary>Attach the context check to every line queued since start.</summary>
        void GuardQueued(int start, Func<bool> contextValid)
        {
            if (contextValid == null) return;
            for (int i = start; i < count; i++)
                queue[(head + i) % Capacity].contextValid = contextValid;
        }

        /// <summary>The crew's answer to a line, worked out now.</summary>
        Reply PlanReply(RuntimeTemplate line, Dictionary<string, double> nums,
            Dictionary<string, string[]> names, double chance = ReplyChance)
        {
            KerbalVoice reportRider = reportKerbal != null && CanChat(reportKerbal) ? reportKerbal : null;
            if (reportRider != null && reportRider.persona.IsTourist &&
                Persona.JobForLine(line.Id) != null) reportRider = null;
            // A kerbal the line names answers more often (0.85), but only when the caller kept the
            // default chance.
            if (reportRider != null && line.NamesKerbal && chance == ReplyChance) chance = AddressedReplyChance;
            // No reply under stress above 0.35, in a somber mood, in probe mode or without crew;
            // debugForce skips only the dice roll.
            if (!RuntimeOn || host.probeMode || host.roster.voices.Count == 0 ||
                host.stress.stress > 0.35f || Somber || (!debugForce && rng.NextDouble() >= chance))
                return null;
            KerbalVoice speaker = reportRider;
            // the reply usually comes from a kerbal with the job the line talks about,
            // and from a rested kerbal otherwise
            if (speaker == null)
            {
                string job = Persona.JobForLine(line.Id);
                // A kerbal with the line's job answers 80% of the time when one can talk;
                // otherwise a rested kerbal does.
                if (job != null && rng.NextDouble() < 0.8 && host.roster.AnyWithTrait(job, CanChat))
                    speaker = host.roster.PickWithTrait(job, rng, CanChat);
            }
            if (speaker == null) speaker = PickRested();
            if (!CanChat(speaker) || RuntimeVoice.Missing(KindFor(speaker)) != null) return null;
            string[] call = FirstNames(speaker);
            if (call == null) return null;
            Vessel active = ActiveVessel;
            string situation = active != null ? (SituationOf(active) ?? "other") : "other";
            // a reply names its own speaker
            var replyNames = new Dictionary<string, string[]>(names ?? new Dictionary<string, string[]>());
            replyNames["self"] = call;
            replyNames["kerbal"] = call;
            // and reads the speaker's own values
            var replyNums = new Dictionary<string, double>(nums ?? new Dictionary<string, double>());
            CrewValues(speaker, active, replyNums);
            List<RuntimeTemplate> all = RuntimeLines.Replies(PhraseClips.runtimeTemplates, line,
                situation, replyNums, replyNames);
            // a tourist only says the lines written for tourists
            if (speaker.persona.IsTourist) all.RemoveAll(delegate (RuntimeTemplate x) { return !RuntimeLines.ForTourist(x); });
            List<RuntimeTemplate> fits = all.FindAll(delegate (RuntimeTemplate x) {
                return !recentReplies.Contains(x.Id); });
            if (fits.Count == 0) return null;
            RuntimeTemplate pick = fits[rng.Next(fits.Count)];
            string spanish, english;
            // a version that fills with the reply's values
            List<int> open = RuntimeLines.FillableVersions(pick, replyNums, replyNames);
            // Passing true to PickRuntimeVersion, in the place where QueueRuntimeOnly passes
            // NamesRecent, for every reply.
            int vp = PickRuntimeVersion(pick, open, true);
            if (vp < 0 || !RuntimeLines.Fill(pick, vp, replyNums, replyNames, out spanish, out english)) return null;
            // Reply ids are remembered eight deep, wider than the four kept for mission control
            // lines.
            recentReplies.Enqueue(pick.Id);
            while (recentReplies.Count > 8) recentReplies.Dequeue();
            PhraseEntry re = new PhraseEntry
            {
                ClipKey = pick.Id + "_" + (++runtimeAsked),
                Event = "chatter",
                Severity = pick.Dialogue != null ? pick.Dialogue.Get("severity") : "chatter",
                Band = pick.Dialogue != null ? pick.Dialogue.Get("band") : "calm",
                Role = "crew", Scene = line.Id, Seq = 2, Gender = "both", Phase = "any", Cause = "any",
                Spanish = RuntimeSpeech.Unmarked(spanish), VeldalixText = RuntimeSpeech.Spoken(spanish), English = english
            };
            re.Folder = PhraseTable.FolderFor(re.Role, re.Severity, re.Band, re.Event);
            re.IsReply = true;
            return new Reply { speaker = speaker, entry = re, spanish = spanish };
        }

        // -- sunrise on the dark side of an orbit -----------------------------------------

        /// <summary>Watch for the first light in an orbit; sometimes say so in Spanish.</summary>
        void SunriseTick()
        {
            if (clock < sunCheckAt) return;
            // The shadow test runs at most once a second of clock time.
            sunCheckAt = clock + 1f;
            Vessel v = ActiveVessel;
            if (v == null) return;
            if (v.id != sunVessel)
            {
                // a new vessel starts its own count
                sunVessel = v.id;
                sunrises = 0;
                sunKnown = false;
            }
            bool lit;
            try
            {
                CelestialBody body = v.mainBody;
                CelestialBody star = StarOf(body);
                // Around a star itself, or with no star found, there is no sunrise; sunKnown
                // resets so the next valid reading cannot count as one.
                if (star == null || body == null || object.ReferenceEquals(star, body))
                {
                    sunKnown = false;
                    return;
                }
                Vector3d s = v.GetWorldPos3D() - body.position;
                Vector3d sun = star.position - body.position;
                lit = !DcMath.InShadow(s.x, s.y, s.z, sun.x, sun.y, sun.z, body.Radius);
            }
            catch (Exception) { return; }
            // A rise needs one earlier known reading in shadow, so the first reading after a
            // vessel switch or load never counts.
            bool rise = sunKnown && !wasLit && lit;
            sunKnown = true;
            wasLit = lit;
            // sunrises counts every rise in orbit, even those that stay silent below.
            if (!rise || v.situation != Vessel.Situations.ORBITING) return;
            sunrises++;
            if (!debugForce)
            {
                // not under warp chatter, not too often, and about half the time
                if (host.warpChatter || clock - lastSunriseLine < SunriseGap ||
                    rng.NextDouble() >= SunriseChance) return;
            }
            QueueSunrise(v);
        }

        /// <summary>The star a body orbits, found up its chain of reference bodies; the home Sun otherwise.</summary>
        static CelestialBody StarOf(CelestialBody b)
        {
            // The walk stops after 16 steps or at a body that is its own reference, so a looped
            // chain cannot hang it.
            for (int i = 0; b != null && i < 16; i++)
            {
                if (b.isStar) return b;
                CelestialBody r = b.referenceBody;
                if (r == null || object.ReferenceEquals(r, b)) break;
                b = r;
            }
            return Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
        }

        bool QueueSunrise(Vessel v)
        {
            // The sunrise is only said on an empty queue with no report pending and stress at or
            // below 0.35.
            if (count > 0 || reportPending || host.stress.stress > 0.35f || !host.signal.connected ||
                radioSilent || mcBlackout || !host.settings.radioEnabled) return false;
            var nums = new Dictionary<string, double>();
            var names = new Dictionary<string, string[]>();
            CollectValues(v, "orbit", nums, names, true);
            if (!QueueKind("sunrise", "orbit", nums, names, DelayHissVolume, true, ReplyChance))
                return false;
            lastSunriseLine = clock;
            return true;
        }

        // -- recorded lines: a reply asked at runtime and voiced now --------

        /// <summary>
        /// A recorded calm chatter line from mission control sometimes gets a crew reply
        /// made at runtime, voiced now. A line that asks a question gets none.
        /// </summary>
        void RecordedReply(PhraseScene sc, PhraseEntry last, KerbalVoice sp)
        {
            if (!RuntimeOn || sc == null || last == null) return;
            if (last.Role != "mc" || sc.IsProbe || sc.Event != "chatter" || sc.Band != "calm") return;
            string spanish = (last.Spanish ?? string.Empty).Trim();
            // A line ending in "?" is a question and gets no reply from here.
            if (spanish.Length == 0 || spanish.EndsWith("?", StringComparison.Ordinal)) return;
            // the Debug tab forces the line
            if (!debugForce && rng.NextDouble() >= RecordedReplyChance) return;
            Vessel v = ActiveVessel;
            if (v == null) return;
            var nums = new Dictionary<string, double>();
            var names = new Dictionary<string, string[]>();
            try { CollectValues(v, SituationOf(v) ?? "other", nums, names, false); }
            catch (Exception) { return; }
            // the reply comes from the kerbal of the recorded scene
            reportKerbal = sp;
            Reply rp;
            try { rp = PlanReply(new RuntimeTemplate(sc.Id, "recorded", string.Empty, string.Empty), nums, names, 1.0); }
            finally { reportKerbal = null; }
            if (rp == null) return;
            float asked = clock;
            Voice.Request(RuntimeDelivery.KindFor(KindFor(rp.speaker), rp.entry.Band,
                rp.entry.Severity, rp.entry.Event), rp.spanish, delegate (RuntimeVoice.Result r)
            {
                if (r.clip == null) { runtimeFailed++; return; }
                // too late, or the speaker or the radio is gone
                if (clock - asked > RecordedReplyMaxWait || !CanChat(rp.speaker) ||
                    count + 4 > Capacity || radioSilent || !host.signal.connected ||
                    !host.settings.radioEnabled)
                {
                    UnityEngine.Object.Destroy(r.clip);
                    return;
                }
                PhraseClips.SetRuntimeClip(rp.entry, r.clip);
                runtimeOnly++;
                EnqueueCrew(rp.entry.Folder, LocalResponseDelay(host.stress.stress), 0f, rp.speaker, rp.entry, null);
                Log.Info("Runtime voice: reply " + rp.entry.ClipKey + " (" +
                    rp.speaker.displayName + ") to the recorded scene " + sc.Id);
            });
        }

        // -- the Debug tab's runtime lines ---------------------------

        string DebugCheck()
        {
            string miss = RuntimeVoice.Missing("mc");
            if (miss != null) return "runtime voice: " + miss;
            if (ActiveVessel == null) return "no vessel";
            // Clearing the recent lists lets a debug trigger pick any template, even one just
            // said.
            recentRuntime.Clear();
            recentReplies.Clear();
            return null;
        }

        /// <summary>One crew-to-crew chat, forced from the Debug tab.</summary>
        public string DebugRuntimeChat()
        {
            string miss = DebugCheck();
            if (miss != null) return miss;
            if (host.roster.voices.Count < 2) return "a chat needs two kerbals aboard";
            debugForce = true;
            try
            {
                KerbalVoice a = host.roster.voices[rng.Next(host.roster.voices.Count)];
                KerbalVoice b;
                // Needs two voices, checked above, or this loop would never end.
                do { b = host.roster.voices[rng.Next(host.roster.voices.Count)]; }
                while (object.ReferenceEquals(a, b));
                return TryRuntimeChat(a, b, false)
                    ? "chat requested (" + a.displayName + ", " + b.displayName + ")"
                    : "no chat fits here";
            }
            finally { debugForce = false; }
        }

        /// <summary>One report of where the vessel is, with a crew reply forced on it.</summary>
        public string DebugRuntimeReply()
        {
            string miss = DebugCheck();
            if (miss != null) return miss;
            if (host.roster.voices.Count == 0 || host.probeMode) return "a reply needs crew aboard";
            debugForce = true;
            try { return QueueReport() ? "report and reply requested" : "no report fits here (on the pad, or no vessel)"; }
            finally { debugForce = false; }
        }

        public string DebugWarpLine()
        {
            string miss = DebugCheck();
            if (miss != null) return miss;
            Vessel v = ActiveVessel;
            var nums = new Dictionary<string, double>();
            var names = new Dictionary<string, string[]>();
            string sit = SituationOf(v) ?? "other";
            // DebugCheck has already returned for a null vessel, so v is set here.
            CollectValues(v, sit, nums, names, true);
            // in_warp is forced to 1 so warp templates fill even without time warp.
            nums["in_warp"] = 1;
            return QueueKind("warp", sit, nums, names, DelayHissVolume, true, ReplyChance)
                ? "warp line requested" : "no warp line fits here";
        }

        /// <summary>The sunrise line, as often as wanted, while the vessel is in orbit.</summary>
        public string DebugSunrise()
        {
            string miss = DebugCheck();
            if (miss != null) return miss;
            Vessel v = ActiveVessel;
            if (v.situation != Vessel.Situations.ORBITING) return "only in orbit";
            if (v.id != sunVessel)
            {
                sunVessel = v.id;
                sunrises = 0;
                sunKnown = false;
            }
            sunrises++;
            return QueueSunrise(v)
                ? "sunrise line requested (sunrise " + sunrises + ")" : "the radio is busy, try again";
        }

        public string DebugRuntimeReport()
        {
            string miss = RuntimeVoice.Missing("mc");
            if (miss != null) return "runtime voice: " + miss;
            recentRuntime.Clear();
            Log.Info("Runtime voice: report from the Debug tab");
            if (!QueueReport()) return "no report fits here (on the pad, or no vessel)";
            return "report requested";
        }

        /// <summary>Count an experiment run for this flight and remember what it was worth.</summary>
        public void NoteExperiment(string subjectId, float dataAmount)
        {
            Vessel v = ActiveVessel;
            if (v == null) return;
            // An EVA kerbal's vessel does not reset the flight's tally, so science taken outside
            // adds to the ship's flight.
            if (!v.isEVA && v.id != sciFlightVessel)
            {
                sciFlightVessel = v.id;
                sciFlight = 0;
                expRuns.Clear();
                sciSnaps.Clear();
            }
            string xkey = RuntimeLines.ExperimentId(subjectId).ToLowerInvariant();
            int xRun;
            expRuns.TryGetValue(xkey, out xRun);
            expRuns[xkey] = xRun + 1;
            double pts, left;
            bool first, fresh;
            if (SciencePoints(subjectId, dataAmount, out pts, out left, out first, out fresh))
            {
                sciFlight += pts;
                // At most 256 subjects are kept; past that only subjects already stored are
                // updated.
                if (subjectId != null && (sciSnaps.Count < 256 || sciSnaps.ContainsKey(subjectId)))
                    sciSnaps[subjectId] = new SciSnap { pts = pts, left = left, first = first, fresh = fresh };
            }
            SnapshotProbeScience(subjectId, dataAmount);
        }

        /// <summary>
        /// What one recovery is worth now: the points it banks, how much more science the
        /// subject still allows after it, and whether the subject is new to this save.
        /// </summary>
        bool SciencePoints(string subjectId, float dataAmount, out double pts, out double left,
            out bool first, out bool fresh)
        {
            pts = left = double.NaN;
            first = fresh = false;
            try
            {
                if (ResearchAndDevelopment.Instance == null) return false;
                ScienceSubject s = ResearchAndDevelopment.GetSubjectByID(subjectId);
                if (s == null && debugSubject != null && debugSubject.id == subjectId) s = debugSubject;
                if (s == null) return false;
                float mult = HighLogic.CurrentGame.Parameters.Career.ScienceGainMultiplier;
                // Points are scaled by the career science multiplier, like left below, so both
                // read in the save's terms.
                pts = ResearchAndDevelopment.GetScienceValue(dataAmount, s) * mult;
                int runsDone;
                string exp = RuntimeLines.ExperimentId(subjectId);
                expRuns.TryGetValue(exp.ToLowerInvariant(), out runsDone);
                // first = the subject has banked nothing, this is the experiment's first run
                // this flight, and no other subject of the experiment has banked either
                fresh = s.science < 0.01f;
                // runsDone includes this run, since NoteExperiment counts it before calling, so 1
                // means the first run this flight.
                first = fresh && runsDone <= 1;
                List<ScienceSubject> subjects = first ? ResearchAndDevelopment.GetSubjects() : null;
                if (subjects != null)
                    foreach (ScienceSubject o in subjects)
                        if (o != null && o.id != subjectId && o.science >= 0.01f &&
                            o.id.StartsWith(exp + "@", StringComparison.OrdinalIgnoreCase)) { first = false; break; }
                // What the subject can still pay after this run, e.g. cap 30, banked 10,
                // multiplier 1, pts 8 gives left 12.
                left = (s.scienceCap - s.science) * mult - pts;
                return true;
            }
            catch (Exception) { pts = left = double.NaN; first = fresh = false; return false; }
        }

        /// <summary>The last run of a subject measured the same way, when there is one this flight.</summary>
        bool SciencePointsAtRun(string subjectId, float dataAmount, out double pts, out double left,
            out bool first, out bool fresh)
        {
            SciSnap snap;
            if (subjectId != null && sciSnaps.TryGetValue(subjectId, out snap))
            {
                pts = snap.pts; left = snap.left; first = snap.first; fresh = snap.fresh;
                return true;
            }
            return SciencePoints(subjectId, dataAmount, out pts, out left, out first, out fresh);
        }

        /// <summary>
        /// The values for one recovery: this run's points and how much more science the
        /// subject still pays, the experiment's runs this flight, the situation, the body,
        /// and the temperature, pressure and gravity around the vessel.
        /// </summary>
        void ScienceValues(string subjectId, float dataAmount, string bodyName,
            Dictionary<string, double> nums, Dictionary<string, string[]> names)
        {
            double pts, left;
            bool first, fresh;
            // A stored snapshot is preferred so the line reads the run's value from when it was
            // made, not after it was banked.
            if (SciencePointsAtRun(subjectId, dataAmount, out pts, out left, out first, out fresh))
            {
                // a run worth less than 0.05 gets no number
                if (pts >= 0.05) nums["sci"] = pts;
                // left can go below zero when a run pays more than the cap allows, so it is
                // clamped to 0.
                nums["sci_left"] = Math.Max(0, left);
                nums["sci_first"] = first ? 1 : 0;
                // the subject never banked in this save
                nums["sci_new"] = fresh ? 1 : 0;
            }
            int sit = RuntimeLines.ScienceSituation(subjectId);
            if (sit > 0) nums["sci_sit"] = sit;
            // {exp} names the experiment
            names["exp"] = ExpNames(subjectId);
            string[] where = BodyNames(bodyName);
            if (where != null) { names["body"] = where; names["here"] = where; }
            if (sciFlight >= 0.05) nums["sci_flight"] = sciFlight;
            if (!double.IsNaN(sciSentNow)) nums["data_sent"] = sciSentNow;
            int runsOfExp;
            string xkey = RuntimeLines.ExperimentId(subjectId).ToLowerInvariant();
            if (expRuns.TryGetValue(xkey, out runsOfExp)) nums["exp_runs"] = runsOfExp;
            Vessel v = ActiveVessel;
            if (v == null) return;
            // Temperatures at or below 1 K are taken as no reading; the rest are turned from
            // kelvin to Celsius.
            try { if (v.externalTemperature > 1) nums["temp_c"] = v.externalTemperature - 273.15; }
            catch (Exception) { }
            try { nums["press_kpa"] = Math.Max(0, v.staticPressurekPa); } catch (Exception) { }
            try
            {
                CelestialBody b = v.mainBody;
                double rr = b != null ? (v.CoMD - b.position).magnitude : 0;
                // Surface gravity in g: GM/r² over standard gravity, e.g. GM 3.5316e12 at r 600 km
                // gives about 9.81 m/s², 1.0 g.
                if (rr > 1) nums["grav_g"] = b.gravParameter / (rr * rr) / 9.80665;
            }
            catch (Exception) { }
        }
    }
}
