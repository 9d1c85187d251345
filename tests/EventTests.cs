/*
 * Drives the add-on through scripted flights and through its watcher classes directly, checking
 * that each game event gives the expected callout, scene or subtitle. Most scenario tests begin
 * with Run.Fresh, pass command lines to Run.Lines and search the returned text. The unit tests
 * call a watcher with explicit times and thresholds and check each return value in turn. Times are
 * set just either side of a gap, so each assertion pins one edge of a rule.
 */
using Xunit;

namespace Veldalix.Tests
{
    /// <summary>Event callouts and game-event reactions, and the rules they rest on.</summary>
    public class EventTests
    {
        [Fact]
        public void LaunchGivesLiftoffStagingFuelChuteAndPlanCallouts()
        {
            Run.Fresh();
            // The script climbs to 3000 m, drops LiquidFuel to 0.05, semi-deploys a chute and adds
            // a node, with pauses between so each callout has time to play.
            string o = Run.Lines("scene mainmenu", "scene flight", "frames 100", "set ctrlState.mainThrottle 1", "fire stage",
                "fire situation FLYING", "set altitude 3000", "set verticalSpeed 100", "seconds 12", "res LiquidFuel 0.05", "seconds 4",
                "chute SEMIDEPLOYED", "seconds 4", "node 40 100", "seconds 10");
            Assert.Contains("Exchange liftoff: liftoff_", o);
            Assert.Contains("Callout (stage 1, Separation)", o);
            // The 0.05 resource level set above is what shows here as 5.0%.
            Assert.Contains("Low fuel: 5.0% in the burning stage 1", o);
            Assert.Contains("Exchange fuel_low: fuel_low_", o);
            Assert.Contains("Callout (parachute semi-deployed x1)", o);
            Assert.Contains("Burn warning queued", o);
            Assert.Contains("Pre-planning exchange queued", o);
        }

        [Fact]
        public void GameEventsGetReactionsAndALostProbeItsFinalCall()
        {
            Run.Fresh();
            // Science fires twice (the second with 3) so both are batched into one talk; then come
            // a part loss, low power, a signal cut by a 1e9 distance offset, a contract, a crew
            // loss and finally a probe's destruction.
            string o = Run.Lines("scene mainmenu", "scene flight", "frames 100", "fire science", "fire science 3", "seconds 8",
                "fire partdie decoupler", "res ElectricCharge 0.02", "seconds 8", "set Connection.Comm.distanceOffset 1e9", "seconds 5", "set Connection.Comm.distanceOffset 0",
                "fire contract complete", "fire killed Bob", "seconds 8", "probe", "seconds 3", "fire partdie batteryPack", "fire destroyed", "seconds 8");
            Assert.Contains("science talk st_batch_1 queued", o);
            Assert.Contains("[subtitle] Control, several experiments complete.", o);
            Assert.Contains("[subtitle] Great, we'll review them.", o);
            Assert.Contains("Event part_lost: scene part_lost_", o);
            Assert.Contains("Event power_low: scene power_low_", o);
            // Only the prefix is checked for the signal event, since the scene id after it is not
            // fixed.
            Assert.Contains("Event signal_lost: ", o);
            Assert.Contains("rt_contract_funds", o);
            Assert.Contains("Event crew_lost: scene crew_lost_mc", o);
            Assert.Contains("[subtitle] We have lost a crew member.", o);
            // The battery part dies just before the vessel is destroyed, and the final call still
            // finishes.
            Assert.Contains("Final call (vessel_lost) done", o);
        }

        // Far from home with light delay on, Mission Control's answer waits the delay once: the static
        // burst takes it, and the answer follows the burst at once.
        [Fact]
        public void MissionControlAnswersOneLightDelayAfterTheCrew()
        {
            Run.Fresh();
            // The launcher clicks turn on the Crew and Light delay options, and the body is moved
            // 1e9 away so that the delay is long.
            string o = Run.Lines("scene mainmenu", "scene flight", "launcher", "click Crew", "click Light delay", "launcher",
                "set mainBody.position 0,0,-1e9", "seconds 20", "fire science", "wait 2", "seconds 12");
            // Only output after the science event is checked, so sounds from the earlier twenty
            // seconds cannot satisfy the asserts.
            o = o.Substring(o.IndexOf("> fire science"));
            Assert.Contains("sfx/burst", o);
            Assert.Contains("beeps/quindar_in", o);
        }

        // The closed-gate final call: an expired older entry removed during the search must not
        // shift the chosen one (it threw, or took the wrong event).
        [Fact]
        public void FinalCallSkipsAnExpiredOlderEventAndSaysTheLiveOne()
        {
            // There is no Run.Fresh here, so the session carries on from whatever state earlier
            // runs left.
            Run.Lines("scene mainmenu", "scene flight", "frames 100", "fire pause");
            ChatterDirector d = UnityEngine.Object.FindObjectOfType<VeldalixAddon>().director;
            // The vessel_lost entry is given 1 s to live and crew_lost 60 s, so after the two
            // seconds below only crew_lost is still live when the gate closes.
            d.PlayEvent(EventWatchers.Make("vessel_lost", "tense", "any", "", false, 1f, 6));
            d.PlayEvent(EventWatchers.Make("crew_lost", "tense", "any", "", false, 60f, 6));
            // The game is paused while the events are queued and unpaused after destruction, so
            // the final-call search runs with the expired entry still in the list.
            string o = Run.Lines("seconds 2", "fire destroyed", "fire unpause");
            Assert.Contains("Event vessel_lost expired after 1 s", o);
            Assert.DoesNotContain("Exception", o);
            Assert.True(d.FinalCallActive);
            // The call runs to the end only after ten more seconds, and it speaks the live
            // crew_lost event.
            Assert.Contains("Final call (crew_lost) done", Run.Lines("seconds 10"));
        }

        // EVA scenes just out of the hatch fit only early on, the ones about the ship only near it.
        [Fact]
        public void EvaStartAndNearShipScenesKeepTheirRules()
        {
            Run.Fresh();
            Run.Lines("scene mainmenu", "scene flight", "frames 100", "eva Jebediah");
            string[] ruled = { "eva_check_03", "ev_eva_08", "ev_eva_03", "ev_eva_04" };
            // Each ruled id must exist under eva_check; otherwise the DoesNotContain checks below
            // would pass without testing anything.
            foreach (string id in ruled) Assert.Contains(PhraseClips.table.Scenes, s => s.Id == id && s.Event == "eva_check");
            // Long out of the hatch, and 300 m from the ship.
            FlightGlobals.ActiveVessel.transform.position = new UnityEngine.Vector3(0, 0, 300);
            // The offset is raised to 20000 for 200 s so that the time out of the hatch counts as
            // long, and is then set back.
            string far = Run.Lines("set Planetarium.offset 20000", "seconds 200", "set Planetarium.offset 10000");
            // An eva_check scene still plays, so the ruled ids are missing because of their rules
            // and not because nothing was said.
            Assert.Contains("eva_check_", far);
            foreach (string id in ruled) Assert.DoesNotContain(id, far);
        }

        [Fact]
        public void ChuteCalloutsKeepTheirGroupGapsAndTheSharedGap()
        {
            var g = new CalloutGate();
            // The arguments after the time are the semi and full counts, then gaps of 5, 3 and
            // 1.5; the full opening at 12 falls 2 s after the semi and is refused, while at 18 it
            // passes.
            Assert.Equal(ChuteCallout.Semi, g.OnChutes(10f, 1, 0, 5f, 3f, 1.5f));
            // A full opening right after the semi one stays silent, later it is called.
            Assert.Equal(ChuteCallout.None, g.OnChutes(12f, 0, 1, 5f, 3f, 1.5f));
            Assert.Equal(ChuteCallout.Full, g.OnChutes(18f, 0, 1, 5f, 3f, 1.5f));
            // A semi refused by the shared gap still takes its group's gap.
            Assert.True(g.TryShared(30f, 1.5f));
            // The shared gap taken at 30 refuses the semi at 30.5, yet at 33 the semi is still
            // refused, so the refused semi at 30.5 started its group's gap.
            Assert.Equal(ChuteCallout.None, g.OnChutes(30.5f, 1, 0, 5f, 3f, 1.5f));
            Assert.Equal(ChuteCallout.None, g.OnChutes(33f, 1, 0, 5f, 3f, 1.5f));
            // A refused try does not push the shared gap on.
            Assert.False(g.TryShared(31f, 1.5f));
            // At 31.6 the gap is 1.6 s from the taken try at 30, above 1.5; the refused try at 31
            // did not reset it.
            Assert.True(g.TryShared(31.6f, 1.5f));
        }

        [Fact]
        public void ThrottleFullNeedsALowFirstAndRepeatsWaitTheGap()
        {
            var w = new ThrottleWatch();
            string Hold(float level, int steps)
            {
                string got = null;
                // Hold keeps the last non-null word from the run, so a word returned mid-run is
                // not lost when later calls return null.
                for (int i = 0; i < steps; i++) got = w.Update(0.1f, level, true) ?? got;
                return got;
            }
            // Full throttle with no low before it gives nothing.
            Assert.Null(Hold(1f, 20));
            Assert.Equal("cut", Hold(0f, 5));
            Assert.Equal("full", Hold(1f, 8));
            // A second cut straight after the full gives null, because repeats wait for the gap.
            Assert.Null(Hold(0f, 5));
        }

        [Fact]
        public void StageDropIsProvenByEnginesOrTimeAndNotWhenTheEventWasSeen()
        {
            var p = new StagePoll();
            // Before Scan there is nothing to compare, so a drop in the second argument gives
            // None.
            Assert.Equal(StagePollResult.None, p.Poll(0f, 3, 10, 1));
            p.Scan(10, 1);
            // After Scan(10, 1), the drop from 3 to 2 alone is not enough; at 5.5 the last
            // argument also rises from 1 to 2, and the result is Fired.
            Assert.Equal(StagePollResult.None, p.Poll(5f, 2, 10, 1));
            Assert.Equal(StagePollResult.Fired, p.Poll(5.5f, 2, 10, 2));
            Assert.Equal(StagePollResult.None, p.Poll(10f, 1, 10, 2));
            // A further drop with nothing else changed gives None at 10 and Reordered by 11.6, so
            // time alone settles it.
            Assert.Equal(StagePollResult.Reordered, p.Poll(11.6f, 1, 10, 2));
            p.Activated(20f);
            // After Activated at 20, a drop seen half a second later is taken as that activation
            // and leaves nothing pending.
            Assert.Equal(StagePollResult.None, p.Poll(20.5f, 0, 8, 2));
            Assert.False(p.Pending);
        }

        [Fact]
        public void PhaseTakesLiftoffAtOnceHoldsOtherChangesAndKeepsReentry()
        {
            var f = new FlightPhaseClassifier();
            var pad = new PhaseInput { situation = PhaseSituation.PRELAUNCH, atmosphereDepth = 70000 };
            var climb = new PhaseInput { situation = PhaseSituation.FLYING, verticalSpeed = 50, altitude = 500, height = 500, atmosphereDepth = 70000, throttle = 1 };
            Assert.Equal(FlightPhase.Prelaunch, f.Update(pad, 0));
            // Liftoff changes the phase within one second.
            Assert.Equal(FlightPhase.Launch, f.Update(climb, 1));
            climb.altitude = climb.height = 5000;
            // The Ascent values are set at 30 and are still Launch at 34, then Ascent at 35, so
            // other changes are held for a span between 4 and 5 s.
            Assert.Equal(FlightPhase.Launch, f.Update(climb, 30));
            Assert.Equal(FlightPhase.Launch, f.Update(climb, 34));
            Assert.Equal(FlightPhase.Ascent, f.Update(climb, 35));

            var fall = new PhaseInput { situation = PhaseSituation.FLYING, verticalSpeed = -300, altitude = 40000, height = 40000, atmosphereDepth = 70000, mach = 4 };
            var r = new FlightPhaseClassifier();
            // A fresh classifier at Mach 4 and falling at 300 m/s enters Reentry at once.
            Assert.Equal(FlightPhase.Reentry, r.Update(fall, 0));
            fall.mach = 2;
            Assert.Equal(FlightPhase.Reentry, r.Update(fall, 10));
            fall.mach = 1;
            // Reentry holds at Mach 2 and Mach 1, and gives way to Descent only five seconds after
            // Mach 1 is seen.
            Assert.Equal(FlightPhase.Reentry, r.Update(fall, 11));
            Assert.Equal(FlightPhase.Descent, r.Update(fall, 16));
            fall.mach = 2;
            // At Mach 2 a fresh classifier gives Descent, so Mach 2 can keep Reentry but cannot
            // start it.
            Assert.Equal(FlightPhase.Descent, new FlightPhaseClassifier().Update(fall, 0));
        }

        // Without a CommNet connection the signal comes from the distance to the space centre.
        [Fact]
        public void WithoutCommNetTheSignalFollowsTheDistanceToTheSpaceCentre()
        {
            Run.Fresh();
            // With Connection set to null the provider falls back, and the debug overlay prints
            // the values that are checked below.
            string o = Run.Lines("scene mainmenu", "scene flight", "frames 100", "set Connection null", "frames 300",
                "launcher", "click Debug", "click Debug overlay", "frames 20", "gui");
            Assert.Contains("Signal provider: CommNet -> Distance", o);
            // The vessel is at the space centre, so the distance is 0 km and the signal is full,
            // with no static.
            Assert.Contains("signal Distance 1.00  static 0.00  KSC 0 km", o);
        }

        [Fact]
        public void SignalChangeMustHoldAndALossNotAnnouncedComesBackSilently()
        {
            var w = new SignalWatcher();
            EventRequest r;
            // The asserts behave as a 3 s hold and a 45 s cooldown: flips each second never hold,
            // so nothing fires until the loss seen at 3 is still there at 6.5.
            Assert.False(w.Update(0, true, false, 3, 45, out r));
            Assert.False(w.Update(1, false, false, 3, 45, out r));
            Assert.False(w.Update(2, true, false, 3, 45, out r));
            Assert.False(w.Update(3, false, false, 3, 45, out r));
            Assert.True(w.Update(6.5, false, false, 3, 45, out r));
            Assert.Equal("signal_lost", r.ev);
            Assert.False(w.Update(7, true, false, 3, 45, out r));
            // The return seen at 7 fires at 10, after the 3 s hold.
            Assert.True(w.Update(10, true, false, 3, 45, out r));
            Assert.Equal("signal_back", r.ev);
            // A loss inside the cooldown is taken silently, and so is its return.
            Assert.False(w.Update(11, false, false, 3, 45, out r));
            // The loss at 11 falls inside the 45 s cooldown, so at 14 it is taken without an
            // event, yet connected still turns false.
            Assert.False(w.Update(14, false, false, 3, 45, out r) || w.connected);
            Assert.False(w.Update(15, true, false, 3, 45, out r));
            // The return of a silent loss is silent as well, and connected is true again.
            Assert.False(w.Update(18, true, false, 3, 45, out r) || !w.connected);
        }

        [Fact]
        public void ScienceWaitsInTurnDropsRepeatsAndStaleResults()
        {
            var s = new ScienceWatcher();
            EventRequest r;
            // The first result plays at once; later results wait their turn in a queue.
            Assert.True(s.OnExperiment(0, "crewReport@KerbinSrfLanded", "kerbin", 30, 60, 600, out r));
            Assert.Equal("crewreport", r.topic);
            Assert.False(s.OnExperiment(5, "temperatureScan@KerbinSrfLanded", "kerbin", 30, 60, 600, out r));
            // A crew report from another situation is dropped as a repeat topic, so only two
            // results are queued.
            Assert.False(s.OnExperiment(6, "crewReport@KerbinFlyingLow", "kerbin", 30, 60, 600, out r));
            Assert.False(s.OnExperiment(7, "barometerScan@KerbinSrfLanded", "kerbin", 30, 60, 600, out r));
            Assert.Equal(2, s.QueuedCount);
            // The queued results come out 30 s apart: at 31, then nothing at 40, then at 61.
            Assert.True(s.Tick(31, 30, out r));
            Assert.Equal("temperaturescan", r.topic);
            Assert.False(s.Tick(40, 30, out r));
            Assert.True(s.Tick(61, 30, out r));
            Assert.Equal("barometerscan", r.topic);
            // A result waiting longer than MaxWait is dropped.
            Assert.False(s.OnExperiment(70, "seismicScan@KerbinSrfLanded", "kerbin", 30, 60, 600, out r));
            // The result queued at 70 has waited 130 s by 200, and it is dropped rather than
            // played.
            Assert.False(s.Tick(200, 30, out r));
        }

        [Fact]
        public void LossesLandAsOneWave()
        {
            var parts = new PartLossWatcher();
            EventRequest r;
            parts.OnPartLost(0, 1);
            parts.OnPartLost(1, 1);
            // The wave closes 1.5 s after its first loss: at 1.4 it is open, and the loss at 1.45
            // joins it.
            Assert.False(parts.Tick(1.4, 1.5, 20, false, out r));
            parts.OnPartLost(1.45, 1);
            Assert.True(parts.Tick(1.6, 1.5, 20, false, out r));
            // Three parts in one wave give the panic band.
            Assert.Equal("panic", r.band);
            Assert.Equal(3, parts.lastCount);
            parts.OnPartLost(5, 1);
            // A loss at 5, inside the 20 s after the wave at 1.6, gives nothing.
            Assert.False(parts.Tick(10, 1.5, 20, false, out r));
            parts.OnPartLost(22, 1);
            // The loss at 22 starts a new wave that closes at 23.5; a single part gives only the
            // tense band.
            Assert.True(parts.Tick(23.6, 1.5, 20, false, out r));
            Assert.Equal("tense", r.band);

            var crew = new CrewLossWatcher();
            crew.Know("Jebediah Kerman");
            crew.Know("Bill Kerman");
            // Names not passed to Know are ignored.
            Assert.False(crew.OnLost(0, "Valentina Kerman"));
            Assert.True(crew.OnLost(10, "Jebediah Kerman"));
            Assert.True(crew.OnLost(12, "Bill Kerman"));
            // A known name lost again before the report is not counted twice.
            Assert.False(crew.OnLost(12.5, "Jebediah Kerman"));
            Assert.False(crew.Tick(14, 5, 600, n => n != "Bill Kerman", out r));
            // The report comes 5 s after the first loss, and the predicate removes the name it
            // rejects from lastNames.
            Assert.True(crew.Tick(15, 5, 600, n => n != "Bill Kerman", out r));
            Assert.Equal(new[] { "Jebediah Kerman" }, crew.lastNames);
            // A name filtered out of the report can be counted as lost again later.
            Assert.True(crew.OnLost(20, "Bill Kerman"));
        }
    }
}
