/*
 * Probe-mode radio talk: turns live vessel readings into spoken context and science exchanges,
 * queues probe scenes as MC lines plus probe beeps, and plays those beeps through the radio band
 * with a carrier bed and squelch around them. Science flows in stages. SnapshotProbeScience stores
 * per-subject measurements and points. ProbeScience either defers reports into pendingProbeScience
 * or speaks them. Received subjects collect in receivedSubjects until FlushProbeReceipts announces
 * them once the link is quiet. Playback state is shared through carrierRunning: StartProbe sets it
 * via StartProbeCarrier, and UpdateProbeRadio clears it and closes the carrier once the beep
 * channel stops. Remembered flags such as "science:" and "node-planned" carry facts between calls
 * so that lines are not repeated.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Veldalix
{
    public partial class ChatterDirector
    {
        /// <summary>
        /// Builds one status exchange for the active vessel and returns ContextExchange's result,
        /// or false when there is no vessel. ProbeContext.Topic proposes a topic. Contact and
        /// relief may then replace it, the template chain below picks the text, and a crew member's
        /// trait can override both topic and text.
        /// </summary>
        private bool BuildContextProbe(bool hail, KerbalVoice crew)
        {
            Vessel vessel = ActiveVessel;
            if (vessel == null)
                return false;

            var nums = new Dictionary<string, double>();
            var words = new Dictionary<string, string[]>();
            string situation = SituationOf(vessel) ?? "other";
            CollectValues(vessel, situation, nums, words, true);
            words["probe"] = new string[] { RuntimeSpeech.Respell(host.ProbeDisplayName), host.ProbeDisplayName };
            // When no "ec" value was collected, 100 is used, so Topic sees a full battery rather
            // than a flat one.
            double ec = nums.ContainsKey("ec") ? nums["ec"] : 100d;
            string topic = ProbeContext.Topic(ec,
                Known("low-power") && !Known("power-recovered"),
                host.settings.probePlanTalk && nums.ContainsKey("node_min"),
                host.settings.probeStressTalk && vessel.angularVelocity.magnitude > 0.5,
                vessel.LandedOrSplashed,
                words.ContainsKey("biome"));

            string es, en;
            string asideEs = null;
            string asideEn = null;

            // Contact outranks relief, and neither replaces a power or recovery topic. Relief is
            // only offered once the probe is no longer tense.
            if (topic != "power" && topic != "recovery" && Known("out-of-contact") && !Known("contact-returned"))
                topic = "contact";
            else if (!ProbeTense && topic != "power" && topic != "recovery" && Known("stressed") && !Known("relieved"))
                topic = "relief";

            if (topic == "recovery")
            {
                es = "Batería al {ec} por ciento. ¿Más ganas de hablar?";
                en = "Battery at {ec} percent. Feeling more talkative?";
            }
            else if (topic == "power")
            {
                es = "{probe}, batería al {ec} por ciento. Ahorra fuerzas.";
                en = "{probe}, battery at {ec} percent. Save your strength.";
            }
            else if (topic == "spin")
            {
                es = "Vemos el giro, {probe}. Vamos a estabilizarte.";
                en = "We see the spin, {probe}. Let us get you steady.";
            }
            else if (topic == "node")
            {
                es = "Maniobra de {node_dv} metros por segundo en {node_min} minutos. ¿Listo?";
                en = "A {node_dv} meters per second maneuver in {node_min} minutes. Ready?";
            }
            else if (host.settings.probePlanTalk && Known("node-planned") && !Known("node-finished") && !nums.ContainsKey("node_min"))
            {
                topic = "node-finished";
                es = "El nodo ya no está en el plan. Revisamos la órbita.";
                en = "The node is no longer on the plan. Checking the orbit.";
            }
            else if (topic == "contact")
            {
                es = "Ahí estás, {probe}. Volvemos a escucharte.";
                en = "There you are, {probe}. We can hear you again.";
            }
            else if (topic == "relief")
            {
                es = "Todo más tranquilo, {probe}. Buen trabajo.";
                en = "Things have settled down, {probe}. Good work.";
            }
            else if (topic == "biome")
            {
                es = "Datos de posición: {biome}, en {body}. Buen sitio para investigar.";
                en = "Position report: {biome}, on {body}. A good place to investigate.";
            }
            else if (host.settings.probeMilestones && nums.ContainsKey("day") && nums["day"] >= 10d && !Known("anniversary:" + (int)nums["day"]))
            {
                topic = "anniversary";
                es = "Día {day} alrededor de {body}, {probe}. Ya eres un veterano.";
                en = "Day {day} at {body}, {probe}. You're a veteran now.";
            }
            else if (situation == "orbit")
            {
                es = "{probe}, periapsis a {pe_km} kilómetros sobre {body}.";
                en = "{probe}, periapsis {pe_km} kilometers above {body}.";
            }
            else
            {
                es = "Día {day} de misión en {body}, {probe}. Seguimos contigo.";
                en = "Mission day {day} at {body}, {probe}. We're still with you.";
            }

            // A crew override replaces any earlier topic, including power. The resulting "crew-*"
            // topics match none of the memory cases in the completion lambda, so no flags are set
            // for them.
            if (crew != null)
            {
                string trait = crew.persona != null ? crew.persona.trait : string.Empty;
                if (trait == "engineer" && nums.ContainsKey("ec"))
                {
                    topic = "crew-power";
                    es = "Batería al {ec} por ciento. Gracias por el informe.";
                    en = "Battery at {ec} percent. Thanks for the report.";
                }
                else if (trait == "scientist" && words.ContainsKey("biome"))
                {
                    topic = "crew-science";
                    es = "Estamos sobre {biome}. Veamos qué podemos medir.";
                    en = "We're over the {biome} area. Let's see what we can measure.";
                }
                else if (trait == "pilot" && nums.ContainsKey("node_min"))
                {
                    topic = "crew-node";
                    es = "{node_min} minutos hasta la maniobra. Tenemos tiempo.";
                    en = "{node_min} minutes until the maneuver. We have time.";
                }
            }

            // Personality asides are added only to unprompted probe talk: no crew speaker, not a
            // hail, and not during a serious flight phase. The "rover" aside additionally needs
            // the vessel landed or splashed.
            if (crew == null && !hail && !FlightPhase.IsSerious(CurrentPhase))
            {
                switch (ProbeContext.Personality(Core))
                {
                    case "precision":
                        asideEs = "Sí, puedes conservar los decimales.";
                        asideEn = "Yes, you can keep the decimal places.";
                        break;
                    case "brave":
                        asideEs = "Pequeño, pero valiente.";
                        asideEn = "Small, but brave.";
                        break;
                    case "rover":
                        if (vessel.LandedOrSplashed)
                        {
                            asideEs = "Con calma por ahí abajo.";
                            asideEn = "Take it easy down there.";
                        }
                        break;
                    case "confident":
                        asideEs = "Sí, ya sabemos que lo tienes controlado.";
                        asideEn = "Yes, we know you've got it under control.";
                        break;
                }
            }

            // The two lambdas read chosen, the final topic after any crew override.
            string chosen = topic;
            // The first lambda compares the live vessel with the snapshot and fails when it no
            // longer matches. For example, ec 40 with a live charge of 44 fails the 3-point
            // tolerance. A spin line fails once angular speed is 0.5 or below, and a node line
            // fails when no maneuver nodes remain. The second lambda writes the memory flags for
            // the chosen topic.
            return ContextExchange(topic, es, en, ProbeContext.Mood(topic), nums, words, hail, asideEs, asideEn, crew,
                () =>
                {
                    double percent = ResourcePercent(ActiveVessel, "ElectricCharge");
                    // Written as a negated "less than", so a NaN percentage also fails the check.
                    if (nums.ContainsKey("ec") && !(Math.Abs(percent - ec) < 3d))
                        return false;
                    if (chosen == "spin" && !(ActiveVessel.angularVelocity.magnitude > 0.5))
                        return false;
                    return chosen != "node"
                        || (ActiveVessel.patchedConicSolver != null && ActiveVessel.patchedConicSolver.maneuverNodes.Count > 0);
                },
                () =>
                {
                    // Remembering node-planned and forgetting node-finished arms the "node no
                    // longer on the plan" branch, so a later disappearance of the node is
                    // announced once.
                    if (chosen == "node")
                    {
                        Remember("node-planned");
                        Forget("node-finished");
                    }
                    if (chosen == "anniversary")
                        Remember("anniversary:" + (int)nums["day"]);
                    if (chosen == "recovery")
                        Remember("power-recovered");
                    if (chosen == "contact")
                        Remember("contact-returned");
                    if (chosen == "relief")
                        Remember("relieved");
                    if (chosen == "node-finished")
                        Remember(chosen);
                },
                null, "calm");
        }

        /// <summary>
        /// Returns true whenever the report was handled: stored as flags while out of contact,
        /// deferred into pendingProbeScience while the air is busy, or spoken now. It returns false
        /// only when the vessel is missing or runtime science is switched off.
        /// </summary>
        private bool ProbeScience(string subject, float amount, string body, SciBatch batch)
        {
            Vessel vessel = ActiveVessel;
            if (vessel == null || !RuntimeOn || !host.settings.runtimeScience || !host.settings.eventScience)
                return false;

            // Without a link nothing is spoken; the subject is only flagged as stored and as seen,
            // so a later report of it counts as a repeat.
            if (!ProbeLink)
            {
                Remember("stored:" + subject);
                Remember("science:" + subject);
                return true;
            }

            // While another exchange is playing or pending, reports pile up in one pending batch
            // rather than being spoken on top of each other.
            if (!AirFree || probeContextPending)
            {
                if (pendingProbeScience == null)
                {
                    // A caller-supplied batch itself becomes the pending object and keeps its own
                    // body and dataSent. Later calls passing that same batch are then ignored by
                    // the ReferenceEquals check.
                    pendingProbeScience = batch ?? new SciBatch { body = body, dataSent = sciSentNow };
                    if (batch == null)
                    {
                        pendingProbeScience.subjects.Add(subject);
                        pendingProbeScience.amounts.Add(amount);
                    }
                    pendingProbeScienceAt = clock;
                }
                else if (!ReferenceEquals(batch, pendingProbeScience))
                {
                    if (batch != null)
                    {
                        for (int i = 0; i < batch.subjects.Count; i++)
                        {
                            // The 32-subject cap is applied per item, so extra subjects are
                            // dropped while their sent entries below are still merged.
                            if (pendingProbeScience.subjects.Count < 32)
                            {
                                pendingProbeScience.subjects.Add(batch.subjects[i]);
                                pendingProbeScience.amounts.Add(batch.amounts[i]);
                            }
                        }
                        foreach (string sent in batch.sent)
                            pendingProbeScience.sent.Add(sent);
                    }
                    else if (pendingProbeScience.subjects.Count < 32)
                    {
                        pendingProbeScience.subjects.Add(subject);
                        pendingProbeScience.amounts.Add(amount);
                    }
                    // Merging data whose send time differs from the pending batch's marks dataSent
                    // as NaN, meaning the batch has no single send time.
                    if (pendingProbeScience.dataSent != sciSentNow)
                        pendingProbeScience.dataSent = double.NaN;
                }
                return true;
            }

            var nums = new Dictionary<string, double>();
            var words = new Dictionary<string, string[]>();
            CollectValues(vessel, SituationOf(vessel) ?? "other", nums, words, true);
            ScienceValues(subject, amount, body, nums, words);
            Dictionary<string, double> measured;
            // Measurements kept by SnapshotProbeScience replace same-named values from
            // ScienceValues.
            if (probeMeasurements.TryGetValue(subject, out measured))
            {
                foreach (KeyValuePair<string, double> pair in measured)
                    nums[pair.Key] = pair.Value;
            }
            if (batch != null)
                BatchValues(batch, nums, words);
            // Subjects the batch already sent join the receipt list, and resetting receivedAt
            // delays FlushProbeReceipts by another 2 seconds.
            if (batch != null && batch.sent.Count > 0)
            {
                foreach (string sent in batch.sent)
                    receivedSubjects.Add(sent);
                receivedAt = clock;
            }

            // The "science:" flag is set by this method's own completion lambda, so the second
            // report of a subject is treated as a repeat.
            bool repeat = Known("science:" + subject);
            nums["x_repeat"] = repeat ? 1 : 0;
            nums["x_stored"] = SciKept ? 1 : 0;
            string scienceTopic = RuntimeLines.ScienceTopic(PhraseClips.runtimeTemplates, subject);
            string es = "Experimento de {exp} completado en {body}.";
            string en = "{exp} experiment completed at {body}.";
            // Template precedence: a multi-subject batch, then a repeat, then a scan whose reading
            // is present, then goo or lab, else the generic line. A temperature scan with no
            // "temp_c" value falls back to the generic line.
            if (batch != null && batch.subjects.Count > 1)
            {
                es = "{exp_count} experimentos completados: {exp_list}. Buen trabajo.";
                en = "{exp_count} experiments completed: {exp_list}. Good work.";
            }
            else if (repeat)
            {
                es = "Otra lectura de {exp} en el mismo lugar. Muy meticuloso.";
                en = "Another {exp} reading at the same location. Very thorough.";
            }
            else if (scienceTopic == "temperaturescan" && nums.ContainsKey("temp_c"))
            {
                es = "Temperatura local: {temp_c} grados. Lectura registrada.";
                en = "Local temperature: {temp_c} degrees Celsius. Reading recorded.";
            }
            else if (scienceTopic == "barometerscan" && nums.ContainsKey("press_kpa"))
            {
                es = "Presión local: {press_kpa} kilopascales. Confirmado.";
                en = "Local pressure: {press_kpa} kilopascals. Confirmed.";
            }
            else if (scienceTopic == "gravityscan" && nums.ContainsKey("grav_g"))
            {
                es = "Gravedad local: {grav_g}. Buena medición.";
                en = "Local gravity: {grav_g} g. Good measurement.";
            }
            else if (scienceTopic == "mysterygoo")
            {
                es = "Observación de moco en {body} completada. Gracias por vigilar el bote.";
                en = "Goo observation at {body} complete. Thanks for watching the canister.";
            }
            else if (scienceTopic == "mobilematerialslab")
            {
                es = "Estudio de materiales en {body} completado. Buen trabajo con la bahía.";
                en = "Materials study at {body} complete. Nice work with the bay.";
            }

            string asideEs = null;
            string asideEn = null;
            // The first-observation aside is only for a single new subject. SciKept is assigned
            // after it, so the stored-aboard aside replaces it.
            if (!repeat && nums.ContainsKey("sci_first") && nums["sci_first"] == 1d && batch == null)
            {
                asideEs = "Primera observación de este experimento aquí. Bien hecho.";
                asideEn = "First observation of this experiment here. Well done.";
            }
            if (SciKept)
            {
                asideEs = "Datos guardados a bordo. Los recibiremos cuando los mandes.";
                asideEn = "Data stored aboard. We'll receive it when you send it.";
            }

            bool first = !repeat;
            // The exchange key is "science-batch" for multi-subject batches, otherwise "science-"
            // plus the scan topic. Repeats are spoken in a bored mood.
            return ContextExchange("science-" + (batch != null && batch.subjects.Count > 1 ? "batch" : scienceTopic),
                es, en, repeat ? "bored" : "proud", nums, words, true, asideEs, asideEn, null, null,
                () =>
                {
                    if (batch != null)
                    {
                        foreach (string s in batch.subjects)
                            Remember("science:" + s);
                    }
                    else
                    {
                        Remember("science:" + subject);
                    }
                    if (first)
                        Remember("science-first:" + body);
                },
                null, "calm");
        }

        /// <summary>
        /// Only records the receipt; resetting receivedAt on each one makes the flush wait until 2
        /// seconds after the latest receipt.
        /// </summary>
        private void ProbeScienceReceived(string subject)
        {
            if (!host.probeMode || subject == null || !RuntimeOn || !host.settings.runtimeScience)
                return;
            receivedSubjects.Add(subject);
            receivedAt = clock;
        }

        /// <summary>
        /// Announces all collected receipts as one exchange after 2 quiet seconds, with the link up
        /// and nothing pending.
        /// </summary>
        private void FlushProbeReceipts()
        {
            if (receivedSubjects.Count == 0 || clock - receivedAt < 2f || !ProbeLink || probeContextPending)
                return;

            // Works on a copy, so receipts that arrive while the exchange plays are not removed by
            // its completion lambda.
            var subjects = new List<string>(receivedSubjects);
            var spoken = new List<string>();
            var shown = new List<string>();
            foreach (string subject in subjects)
            {
                string[] labels = ExperimentLabels(subject);
                // Subjects that share a display label (labels[1]) are listed once; ListWords then
                // builds the list, passing 4 as its limit.
                if (!shown.Contains(labels[1]))
                {
                    spoken.Add(labels[0]);
                    shown.Add(labels[1]);
                }
            }
            string[] list = RuntimeLines.ListWords(spoken, shown, 4);

            var nums = new Dictionary<string, double>();
            var words = new Dictionary<string, string[]>();
            words["exp_list"] = new string[] { VeldalixText.ReverseText(list[0]), list[1] };

            double total = 0d;
            bool allKnown = true;
            foreach (string subject in subjects)
            {
                double points;
                if (receivedPoints.TryGetValue(subject, out points))
                    total += points;
                else
                    allKnown = false;
            }
            // The points aside appears only when every subject has known points and they sum above
            // zero. Points of 5 and 7.5 give 12.5, but one unknown subject drops the aside
            // entirely.
            if (allKnown && total > 0d)
                nums["sci"] = total;

            string asideEs = nums.ContainsKey("sci") ? "Valor científico estimado: {sci} puntos." : null;
            string asideEn = nums.ContainsKey("sci") ? "Estimated science value: {sci} points." : null;
            if (ContextExchange("science-received",
                "Datos de {exp_list} recibidos. Gracias por cuidarlos.",
                "{exp_list} data received. Thanks for keeping it safe.",
                "happy", nums, words, true, asideEs, asideEn, null, null,
                () =>
                {
                    foreach (string subject in subjects)
                    {
                        receivedSubjects.Remove(subject);
                        receivedPoints.Remove(subject);
                    }
                },
                null, "calm"))
            {
                // receivedAt is reset only when the exchange was accepted, restarting the 2-second
                // wait.
                receivedAt = clock;
            }
        }

        /// <summary>
        /// Drops the aborted subject from the receipt list (null is mapped to an empty string) and
        /// speaks a fixed interruption line. It passes no check or completion callbacks, so no
        /// memory flags change.
        /// </summary>
        public void ProbeTransmissionAborted(string subject)
        {
            if (!host.probeMode || !host.settings.probeTransmit || !RuntimeOn || !host.settings.runtimeScience)
                return;
            receivedSubjects.Remove(subject ?? string.Empty);
            var nums = new Dictionary<string, double>();
            var words = new Dictionary<string, string[]>();
            ContextExchange("science-interrupted",
                "La transmisión se ha interrumpido. Revisamos el enlace y la energía.",
                "Transmission interrupted. Checking the link and power.",
                "scared", nums, words, true, null, null, null, null, null, null, "calm");
        }

        /// <summary>
        /// Keeps only the temperature, pressure and gravity readings for later science lines. New
        /// subjects are added only while fewer than 256 are held, but subjects already held are
        /// always updated.
        /// </summary>
        private void SnapshotProbeScience(string subject, float amount)
        {
            if (!host.probeMode)
                return;

            var nums = new Dictionary<string, double>();
            var words = new Dictionary<string, string[]>();
            ScienceValues(subject, amount, BodyName, nums, words);
            var kept = new Dictionary<string, double>();
            foreach (string key in new string[] { "temp_c", "press_kpa", "grav_g" })
            {
                double value;
                if (nums.TryGetValue(key, out value))
                    kept[key] = value;
            }
            if (probeMeasurements.Count < 256 || probeMeasurements.ContainsKey(subject))
                probeMeasurements[subject] = kept;

            double points, cap;
            bool known, stored;
            // Points are stored only when SciencePointsAtRun succeeds; its other outputs are
            // discarded.
            if (SciencePointsAtRun(subject, amount, out points, out cap, out known, out stored))
                receivedPoints[subject] = points;
        }

        /// <summary>
        /// carrierRunning is set even when no loop or squelch plays, so UpdateProbeRadio will still
        /// run its close-down once the beep ends.
        /// </summary>
        private void StartProbeCarrier()
        {
            carrierRunning = true;
            VoiceChannel bed = host.controlBed;
            if (!bed.Busy && host.settings.radioStatic > 0f && host.CanStartAudio)
            {
                AudioClip loop = ClipLibrary.Next("sfx/loop", rng);
                if (loop != null)
                    bed.Play(loop, RadioNoise.ControlLevel(Tu.controlBedVolume, host.StaticLevel, host.settings.weakSignalVolume), 1f, true, 0.04f);
            }
            AudioClip squelch = ClipLibrary.Next("sfx/squelch", rng);
            if (squelch != null && !host.keyCh.Busy)
            {
                // The opening squelch plays at 0.35 of key volume and pitch 1.5; the closing one
                // in UpdateProbeRadio uses pitch 1.
                host.keyCh.Play(squelch, Tu.radioKeyVolume * 0.35f, 1.5f, false, 0f);
                host.keyCh.keySound = true;
            }
        }

        /// <summary>
        /// Keeps a playing probe beep in line with the current radio profile, static and dropout.
        /// When the beep channel stops or stops being a probe beep, it closes the carrier once.
        /// </summary>
        private void UpdateProbeRadio()
        {
            VoiceChannel beep = host.beep[1];
            bool beeping = host.probeMode && beep.Busy && beep.probeBeep && carrierRunning;
            if (beeping)
            {
                beep.SetBand(Profile.HighPassHz, Profile.LowPassHz);
                // For example, profile distortion 0.4, static 0.5 and weak-signal volume 1 give
                // max(0.08, 0.2) + 0.15 = 0.35. The 0.08 floor keeps some distortion even on a
                // clean profile.
                beep.baseDistortion = Math.Max(0.08f, 0.5f * Profile.Distortion) + 0.3f * host.StaticLevel * host.settings.weakSignalVolume;
                beep.extraDistortion = staticChop ? Tu.staticExtraDistortion : 0f;
                beep.dropout = host.Dropout;
                // Losing the link fades the beep out; the carrier closes on a later call, once the
                // channel is no longer busy.
                if (!ProbeLink)
                    beep.FadeOutOnce(0.04f);
            }
            if (carrierRunning && !beeping)
            {
                carrierRunning = false;
                // The bed is left playing while the control channel is busy.
                if (!host.control.Busy)
                    host.controlBed.FadeOutOnce(0.1f);
                AudioClip squelch = ClipLibrary.Next("sfx/squelch", rng);
                // The closing squelch is skipped when the link is down.
                if (squelch != null && !host.keyCh.Busy && ProbeLink && host.CanStartAudio)
                {
                    host.keyCh.Play(squelch, Tu.radioKeyVolume * 0.35f, 1f, false, 0f);
                    host.keyCh.keySound = true;
                }
            }
        }

        private string Core
        {
            // Falls back to "generic" when no core key is set.
            get { return host.probeCoreKey ?? "generic"; }
        }

        private bool ProbeAsleep
        {
            get { return host.probeSleepState == ProbeSleepState.Asleep; }
        }

        private bool ProbeDrowsy
        {
            get { return host.probeSleepState == ProbeSleepState.Drowsy; }
        }

        private bool ProbeTense
        {
            // Tense means stress at or above the mcTenseHi threshold; BuildContextProbe withholds
            // relief talk and StartProbe adjusts beep mood while it holds.
            get { return host.stress.stress >= Tu.mcTenseHi; }
        }

        private bool ProbeStationChecks
        {
            get
            {
                return host.probeMode && ProbeRules.StationChecks(host.stationMode, host.settings.stationStyle, host.stress.stress, Tu.mcTenseHi, Tu.burstBand);
            }
        }

        private bool ProbeLink
        {
            // The link needs a connected signal, no radio silence and no blackout phase;
            // StartProbe and the science methods stay quiet without it.
            get { return host.signal.connected && !radioSilent && !InBlackoutPhase; }
        }

        private static bool IsIntercomItem(UttKind k)
        {
            return k == UttKind.IntercomLine || k == UttKind.IntercomClick || k == UttKind.CabinBeep;
        }

        /// <summary>
        /// Example: core "generic", drowsy, hailLeft 30 at RadioRate 2 gives "generic drowsy, hail
        /// 15 s". A negative hailLeft shows "-", and station-check mode shows the seconds remaining
        /// instead.
        /// </summary>
        public string ProbeStatus
        {
            get
            {
                if (!host.probeMode)
                    return "off";
                return Core + " " + host.probeSleepState.ToString().ToLowerInvariant()
                    + (ProbeStationChecks
                        ? ", station check " + Math.Max(0f, stationMcLeft).ToString("0") + " s"
                        : ", hail " + (hailLeft < 0f ? "-" : Math.Max(0f, hailLeft / RadioRate).ToString("0") + " s"));
            }
        }

        private void ResetProbe()
        {
            // After a reset the first hail comes at half a normal gap.
            hailLeft = NextHailGap() * 0.5f;
        }

        private float NextHailGap()
        {
            // With hailInterval 60 the gap is 36 to 84, never below 10.
            return Math.Max(10f, Tu.hailInterval * U(0.6f, 1.4f));
        }

        private float RadioRate
        {
            // The user rate multiplier is clamped to 0.25 through 4, so the hail countdown shown
            // in ProbeStatus is scaled by at most those factors.
            get { return DcMath.Clamp(host.settings.rateMultiplier, 0.25f, 4f); }
        }

        /// <summary>
        /// Returns null when clips are not loaded or nothing passes the filters. Otherwise it
        /// records the pick in lastSceneId and Mem, which influences later picks.
        /// </summary>
        private PhraseScene PickProbe(string ev, Predicate<PhraseScene> filter, string topic = null)
        {
            if (!PhraseClips.Loaded)
                return null;

            List<PhraseScene> scenes = PhraseClips.table.ProbeScenesFor(ev, Core, CurrentPhase, false,
                sc => PhraseClips.Playable(sc)
                    && (filter == null || filter(sc))
                    && SlotsOk(sc)
                    && probeRepeat.Allowed(sc.Id, sc.Event, sc.Cause, clock, Tu.causeRepeatGap, Tu.calmRepeatGap));
            if (scenes.Count == 0)
                return null;

            // A specific topic narrows the list to scenes on that topic; if none match, it falls
            // back to scenes whose own topic is the any-key.
            if (!IsAnyKey(topic))
            {
                List<PhraseScene> onTopic = scenes.FindAll(x => x.Topic == topic);
                scenes = onTopic.Count > 0 ? onTopic : scenes.FindAll(x => IsAnyKey(x.Topic));
            }

            PhraseScene picked = ProbeRules.PickWeighted(Mem.Freshest(scenes), Core, rng, lastSceneId);
            if (picked != null)
            {
                lastSceneId = picked.Id;
                Mem.Stamp(picked.Id);
            }
            return picked;
        }

        /// <summary>
        /// True when any probe-role line in the scene uses the given beep mood.
        /// </summary>
        private static bool HasProbeMood(PhraseScene sc, string mood)
        {
            for (int i = 0; i < sc.Lines.Count; i++)
            {
                if (sc.Lines[i].Role == "probe" && sc.Lines[i].Beep == mood)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Queues a scene as MC lines and probe beeps and returns whether anything was queued.
        /// mcOnly drops probe lines, and firstOnly stops after the first queued line. Scenes with
        /// crew lines are refused, and the repeat stamp is written only on success.
        /// </summary>
        private bool EnqueueProbeScene(PhraseScene sc, float delay, bool mcOnly = false, bool firstOnly = false)
        {
            if (sc == null || !probeRepeat.Allowed(sc.Id, sc.Event, sc.Cause, clock, Tu.causeRepeatGap, Tu.calmRepeatGap))
                return false;

            List<PhraseEntry> lines = PlayLines(sc);
            if (lines.Count == 0)
                return false;

            ProbeShape shape = ProbeRules.ShapeOf(lines);
            if (shape.crew > 0)
                return false;

            // Queue cost is 8 plus 7 per MC line and 1 per other line, counted before any lines
            // are skipped. MC, probe, MC costs 8 + 7 + 1 + 7 = 23.
            int needed = 8;
            for (int i = 0; i < lines.Count; i++)
                needed += lines[i].Role == "mc" ? 7 : 1;
            if (count + needed > Capacity)
                return false;

            Tuning tu = Tu;
            PhraseScene sayAgain = null;
            if (host.settings.probeSayAgain && !mcOnly && !firstOnly && !ProbeAsleep && shape.mc > 0 && shape.probe > 0
                && ProbeRules.SayAgainDue(host.signal.signal, host.signal.connected, tu.sayAgainSignal, rng.NextDouble(), tu.sayAgainChance, clock - lastSayAgain, tu.sayAgainCooldown))
            {
                // PickProbe overwrites lastSceneId, so it is restored to keep the main scene
                // recorded as the last one.
                string keepScene = lastSceneId;
                sayAgain = PickProbe("probe_say_again",
                    x => x.Lines.Count == 2 && x.Lines[0].Role == "mc" && x.Lines[1].Role == "probe", null);
                lastSceneId = keepScene;
            }

            float stress = host.stress.stress;
            bool firstLine = true;
            string prevRole = null;
            int queued = 0;
            for (int i = 0; i < lines.Count; i++)
            {
                PhraseEntry line = lines[i];
                string role = line.Role;
                // Skipped probe lines leave firstLine and prevRole unchanged, so with mcOnly the
                // first MC line still gets the caller's delay.
                if (role == "probe" && (mcOnly || ProbeAsleep))
                    continue;

                float pause;
                if (firstLine)
                    pause = delay;
                else if (role == "mc")
                    pause = ResponseDelay(stress);
                else
                    pause = prevRole == "mc" ? U(0.3f, 0.7f) : U(0.2f, 0.5f);

                if (role == "mc")
                {
                    EnqueueMc(line.Folder, pause, line, null);
                }
                else
                {
                    Utterance beep = Enqueue(UttKind.ProbeBeep, null, pause, 0f, null);
                    if (beep != null)
                        beep.entry = line;
                    // The say-again pair goes right after the first probe beep that answers an MC
                    // line: MC asks again, then the probe repeats in RepeatMood of the original
                    // beep. Clearing sayAgain limits it to once per scene.
                    if (sayAgain != null && prevRole == "mc")
                    {
                        EnqueueMc(sayAgain.Lines[0].Folder, ResponseDelay(stress), sayAgain.Lines[0], null);
                        Utterance repeatBeep = Enqueue(UttKind.ProbeBeep, ProbeRules.RepeatMood(line.Beep), U(0.3f, 0.7f), 0f, null);
                        if (repeatBeep != null)
                            repeatBeep.entry = sayAgain.Lines[1];
                        lastSayAgain = clock;
                        Log.Info("Say again inserted into " + sc.Id + " (" + sayAgain.Id + "), signal " + host.signal.signal.ToString("0.00"));
                        sayAgain = null;
                    }
                }

                firstLine = false;
                prevRole = role;
                queued++;
                if (firstOnly)
                    break;
            }

            if (queued == 0)
                return false;

            probeRepeat.Stamp(sc.Id, sc.Event, sc.Cause, clock);
            Log.Debug("Probe scene " + sc.Id + " (" + sc.Event + ", core " + sc.Core + ") queued for " + Core + (mcOnly ? ", MC only" : string.Empty));
            return true;
        }

        private void ShowProbeSubtitle(string who, string text, float seconds)
        {
            if (string.IsNullOrEmpty(text) || !host.settings.subtitles || host.subtitles == null)
                return;
            host.subtitles.Show(who, text, seconds);
        }

        /// <summary>
        /// Starts one queued probe beep. It returns Skip when the item does not belong here or the
        /// probe cannot answer, Wait while the beep channel is busy, Instant when only a subtitle
        /// is shown, and Started with ch set when audio plays.
        /// </summary>
        private StartResult StartProbe(Utterance u, out VoiceChannel ch)
        {
            ch = null;
            Settings settings = host.settings;
            Tuning tu = Tu;
            PhraseEntry entry = u.entry;
            if (!host.probeMode)
                return StartResult.Skip;
            if (u.who != UttKind.ProbeBeep)
                return StartResult.Skip;

            if (!ProbeLink || ProbeAsleep)
                return StartResult.Skip;

            VoiceChannel beep = host.beep[1];
            if (beep.Busy)
                return StartResult.Wait;

            // Data streams are recognised by folder or entry event; they always use the happy mood
            // and prefer the data clip folder.
            bool data = u.folder == "beeps/probe_data" || (entry != null && entry.Event == "probe_data");
            string wanted = u.folder != null && !data ? u.folder : entry != null ? entry.Beep : null;
            string mood = data ? "happy" : ProbeRules.BeepMood(wanted, ProbeTense);

            string subtitle;
            // The entry's own subtitle is kept only when BeepMood left the mood unchanged or the
            // clip is an action beep. Otherwise the generic subtitle for the actual mood is used,
            // so the text follows the sound.
            if (data)
                subtitle = entry != null ? PhraseClips.Subtitle(entry) : "[beeps a data stream]";
            else if (entry != null && (mood == wanted || IsActionBeep(entry)))
                subtitle = PhraseClips.Subtitle(entry);
            else
                subtitle = ProbeRules.BeepSubtitle(mood);

            string name = host.ProbeDisplayName;
            AudioClip clip = null;
            if (settings.beepsEnabled && data)
                clip = ClipLibrary.Next("beeps/probe_data", rng);
            if (settings.beepsEnabled && clip == null)
                clip = VoiceClip(host.probeVoice, mood);
            // With beeps disabled or no clip found, the subtitle alone stands in for the beep.
            if (clip == null)
            {
                ShowProbeSubtitle(name, subtitle, 2.5f);
                return StartResult.Instant;
            }

            float pitch = ProbeRules.BeepPitch(host.stress.stress, ProbeDrowsy, tu.probeBeepPitchMax);
            RadioProfile profile = Profile;
            beep.SetBand(profile.HighPassHz, profile.LowPassHz);
            beep.Play(clip, 0.7f, pitch, false, 0f);
            beep.probeBeep = true;
            StartProbeCarrier();
            beep.baseDistortion = Math.Max(0.08f, 0.5f * profile.Distortion) + 0.3f * host.StaticLevel * settings.weakSignalVolume;
            beep.dropout = host.Dropout;
            // Static chop cuts the clip short; the cut point is multiplied by pitch.
            if (staticChop)
                beep.TruncateAt(U(tu.chopMin, tu.chopMax) * pitch);
            ShowProbeSubtitle(name, subtitle, Math.Max(2.5f, beep.duration + 1f));
            lastLine = name + ": " + mood + " beeps (" + beep.clipName + ", pitch " + pitch.ToString("0.00") + ")";
            Audit.Add("probe " + lastLine);
            ch = beep;
            return StartResult.Started;
        }

        private static bool IsActionBeep(PhraseEntry e)
        {
            return e.ClipKey != null && e.ClipKey.StartsWith("action_beep_", StringComparison.Ordinal);
        }

        /// <summary>
        /// Plays one blackout beep directly, outside the queue, and returns true when a beep or its
        /// subtitle was shown. It is quieter (0.55), has a 0.2 distortion floor with no static
        /// term, and starts no carrier.
        /// </summary>
        public bool PlayProbeBlackoutBeep()
        {
            if (!host.probeMode || !host.CanStartAudio || !host.settings.radioEnabled || ProbeAsleep)
                return false;

            VoiceChannel beep = host.beep[1];
            if (beep.Busy)
                return false;

            PhraseScene scene = PickProbe("probe_blackout", x => x.Lines.Count == 1, null);
            PhraseEntry entry = scene != null ? scene.Lines[0] : null;
            // Falls back to the scared mood when no single-line blackout scene or beep mood is
            // available.
            string mood = entry != null && !string.IsNullOrEmpty(entry.Beep) ? entry.Beep : "scared";
            string subtitle = entry != null ? PhraseClips.Subtitle(entry) : ProbeRules.BeepSubtitle(mood);
            string name = host.ProbeDisplayName;
            AudioClip clip = host.settings.beepsEnabled ? VoiceClip(host.probeVoice, mood) : null;
            if (clip == null)
            {
                ShowProbeSubtitle(name, subtitle, 2.5f);
                return true;
            }

            float pitch = ProbeRules.BeepPitch(host.stress.stress, ProbeDrowsy, Tu.probeBeepPitchMax);
            RadioProfile profile = Profile;
            beep.SetBand(profile.HighPassHz, profile.LowPassHz);
            beep.Play(clip, 0.55f, pitch, false, 0f);
            beep.probeBeep = true;
            beep.baseDistortion = Math.Max(0.2f, 0.5f * profile.Distortion);
            beep.dropout = host.Dropout;
            ShowProbeSubtitle(name, subtitle, Math.Max(2.5f, beep.duration + 1f));
            lastLine = name + ": " + mood + " blackout beeps (" + beep.clipName + ")";
            Audit.Add("probe " + lastLine);
            Log.Info("Probe blackout beep: " + (scene != null ? scene.Id : mood));
            return true;
        }

        /// <summary>
        /// Picks a clip from one of three sources. With no spec it uses the core's folder; a spec
        /// using stock clips uses its name's folder; otherwise it tries the spec's voice bank and
        /// then the folder named by v.Lines.
        /// </summary>
        private AudioClip VoiceClip(ProbeVoiceSpec v, string mood)
        {
            if (v == null)
                return ClipLibrary.Next(ProbeCores.Folder(Core, mood), rng);
            if (host.probeVoices.UsesStockClips(v))
                return ClipLibrary.Next(ProbeCores.Folder(v.Name, mood), rng);
            return ProbeVoiceBank.Next(v, mood, rng) ?? ClipLibrary.Next(ProbeCores.Folder(v.Lines, mood), rng);
        }

        /// <summary>
        /// Plays a preview on the beep channel, stopping whatever is there, at pitch 1 with no
        /// dropout and no carrier. It returns a label, or "no clip" without touching the channel.
        /// </summary>
        public string PreviewProbeVoice(ProbeVoiceSpec v, string mood)
        {
            AudioClip clip = VoiceClip(v, mood);
            if (clip == null)
                return "no clip";

            VoiceChannel beep = host.beep[1];
            if (beep.Busy)
                beep.Stop();
            RadioProfile profile = Profile;
            beep.SetBand(profile.HighPassHz, profile.LowPassHz);
            beep.Play(clip, 0.7f, 1f, false, 0f);
            beep.probeBeep = true;
            beep.baseDistortion = Math.Max(0.08f, 0.5f * profile.Distortion);
            beep.dropout = 0f;
            // The label suffix is empty for stock voices, " (changed)" for a stock name not using
            // stock clips, and " (custom)" otherwise.
            string kind = v == null || host.probeVoices.UsesStockClips(v)
                ? string.Empty
                : host.probeVoices.IsStockName(v.Name) ? " (changed)" : " (custom)";
            return (v != null ? v.Name : Core) + " " + mood + kind;
        }
    }
}
