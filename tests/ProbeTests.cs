/*
 * Tests the probe voices at two levels: scripted flights that make the probe beep for events,
 * data, rover moves, milestones and low charge, and direct calls into the synthesizer, the mood
 * note parser, the voice picker and the small state machines behind each moment. Voices written as
 * cfg files into a GameData folder are read only after ReadGameDataAgain reloads the database and
 * clears the cached voices, and Dispose deletes the folder and reloads again so later tests hear
 * the stock voices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Veldalix.Tests
{
    /// <summary>Probe voices: beeps per mood, the probe's moments in flight, and the rules they rest on.</summary>
    public class ProbeTests : IDisposable
    {
        static readonly string VoiceDir = Path.Combine(KSPUtil.ApplicationRootPath, "GameData/ProbeTests");

        // GameData is read once a game session: the voices read from it are kept for the whole process.
        static void ReadGameDataAgain()
        {
            GameDatabase.Reload();
            // The cached voices live in a private static field, so they are cleared through
            // reflection; setting it to null lets the next flight read GameData again.
            typeof(VeldalixAddon).GetField("configVoices", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        public void Dispose()
        {
            if (Directory.Exists(VoiceDir)) Directory.Delete(VoiceDir, true);
            ReadGameDataAgain();
        }

        [Fact]
        public void ProbeAnswersMcWithItsStockMoodBeeps()
        {
            Run.Fresh();
            // The "probe" command makes the vessel a probe, and entering the Mun's sphere of
            // influence gives a curious mood that answers Mission Control.
            string o = Run.Lines("scene mainmenu", "scene flight", "probe", "seconds 1", "fire soi Mun", "seconds 8");
            Assert.Contains("Probe mode: core okto", o);
            // The stock okto core plays recorded clips from the curious folder.
            Assert.Contains("[sound] Veldalix_beep1: Veldalix/Sounds/beeps/probe_okto_curious/", o);
            Assert.Contains("[subtitle] [beeps curiously]", o);
            Assert.Contains("[subtitle] Mission Control", o);
        }

        // A GameData voice that changes a stock core's sound is synthesized instead of using the recordings.
        [Fact]
        public void ChangedVoiceFromGameDataIsSynthesized()
        {
            Run.Fresh();
            Directory.CreateDirectory(VoiceDir);
            File.WriteAllText(Path.Combine(VoiceDir, "voices.cfg"),
                "VELDALIX_PROBE_VOICE\n{\n\tname = okto\n\tbaseHz = 1000\n\twave = saw\n\tMOOD\n\t{\n\t\tname = curious\n\t\tnotes = 0>12 rest:0.1 7\n\t}\n}\n");
            ReadGameDataAgain();
            string o = Run.Lines("scene mainmenu", "scene flight", "probe", "seconds 1", "fire soi Mun", "seconds 8");
            Assert.Contains("Probe voices from GameData: 1", o);
            // The clip name no longer points at the recorded folder, because a changed voice is
            // rendered.
            Assert.Contains("[sound] Veldalix_beep1: probe_okto_curious_", o);
            Assert.Contains("[subtitle] [beeps curiously]", o);
        }

        [Fact]
        public void DataRoverMilestoneAndSleepMomentsPlay()
        {
            Run.Fresh();
            string o = Run.Lines("scene mainmenu", "scene flight", "probe", "seconds 1",
                "fire transmit 2", "seconds 6",
                "set vesselType Rover", "fire situation LANDED", "set srfSpeed 10", "seconds 6", "set srfSpeed 0",
                "set vesselType Probe", "fire situation ORBITING", "seconds 6",
                "res ElectricCharge 0.05", "seconds 2", "res ElectricCharge 0.01", "seconds 2");
            Assert.Contains("[sound] Veldalix_beep1: Veldalix/Sounds/beeps/probe_data/", o);
            Assert.Contains("Probe rover moment: fast", o);
            Assert.Contains("Probe milestone: orbit (kerbin)", o);
            Assert.Contains("Probe drowsy (EC 5%)", o);
            Assert.Contains("Probe asleep (EC 1%)", o);
        }

        // A stock voice sings a mood at the loudness target and under the peak ceiling.
        [Fact]
        public void AStockVoiceRendersAMoodAtTheTarget()
        {
            // The peak limit in dB becomes a linear amplitude as 10^(dB/20); the 1e-6 allows for
            // float rounding at the ceiling.
            double ceiling = Math.Pow(10, ProbeSynth.PeakLimitDb / 20) + 1e-6;
            float[] x = ProbeSynth.Render(ProbeVoiceSpec.Stock()[0], ProbeCores.Moods[0], 1, null);
            // At least a tenth of a second of samples must be rendered.
            Assert.True(x.Length > ProbeSynth.SampleRate / 10);
            Assert.True(x.All(s => Math.Abs(s) <= ceiling));
            // The gated loudness may fall up to 1.5 dB below the target but only 0.5 dB above it.
            Assert.InRange(ProbeSynth.GatedRmsDb(x.Select(s => (double)s).ToArray()), ProbeSynth.TargetRmsDb - 1.5, ProbeSynth.TargetRmsDb + 0.5);
            // An unknown mood name throws rather than returning silence.
            Assert.Throws<ArgumentException>(() => ProbeSynth.Beep(new ProbeVoiceSpec(), "grumpy", 0, null));
        }

        [Fact]
        public void MoodNotesParseSkipBadTokensAndKeepStockWhenEmpty()
        {
            var errors = new List<string>();
            var knobs = new Dictionary<string, string> { { "name", "Happy" }, { "length", "0.2" } };
            // The notes line holds a glide with length and level, a rest, a bad token and a bare
            // pitch; "zap" is the voice name used in error messages.
            ProbeMoodSpec m = ProbeMoodSpec.FromValues(knobs, new[] { "0>5:0.1@0.5 rest:0.3 x 7" }, "zap", errors);
            Assert.Equal("happy", m.Name);
            // The name is lowercased, and the bad token is skipped rather than failing the mood.
            List<ProbeNote> n = m.NotesFor(1);
            Assert.Equal(2, n.Count);
            // Variant 1 of a single line is 2 semitones up; the rest adds to the gap; the last note has none.
            Assert.Equal((2.0, 7.0, 0.1, 0.5), (n[0].st0, n[0].st1, n[0].dur, n[0].amp));
            Assert.Equal(0.34, n[0].gap, 9);
            // The bare 7 becomes 9 in variant 1, takes its length 0.2 from the length knob, and
            // has level 1 and no gap, being the last note.
            Assert.Equal((9.0, 0.2, 0.0, 1.0), (n[1].st0, n[1].dur, n[1].gap, n[1].amp));
            Assert.Contains("zap happy: bad note 'x', use start>end:length@level", errors);
            // A line with only a rest and a bad token leaves no notes, and the mood is null.
            Assert.Null(ProbeMoodSpec.FromValues(knobs, new[] { "rest:0.1 y" }, "zap", errors));
            // A mood named grumpy is null even with a valid note.
            Assert.Null(ProbeMoodSpec.FromValues(new Dictionary<string, string> { { "name", "grumpy" } }, new[] { "0" }, "zap", errors));
        }

        // The player's pick by part beats a module voice, the higher module priority wins, a known core beats generic.
        [Fact]
        public void VoicePickFollowsPlayerThenModuleThenStockPart()
        {
            var reg = ProbeVoiceRegistry.Build(null, new[] { new ProbeVoiceSpec("zap", 1200, "square", "even", 0) });
            var cores = new List<ProbeCorePart>
            {
                new ProbeCorePart("probeCoreOcto", null, 0),
                new ProbeCorePart("modCore", "hecs", 1),
                new ProbeCorePart("modCore2", "qbe", 5, " Buzz ", "nosuchlines"),
            };
            int i; ProbeVoicePick.Why why;
            // The player's map is keyed "modcore" in lowercase and still matches the part modCore.
            Assert.Equal("zap", ProbeVoicePick.Resolve(cores, new Dictionary<string, string> { { "modcore", "zap" } }, reg, out i, out why).Name);
            Assert.Equal(ProbeVoicePick.Why.Player, why);
            // With no player pick, qbe at priority 5 beats hecs at 1.
            Assert.Equal("qbe", ProbeVoicePick.Resolve(cores, null, reg, out i, out why).Name);
            Assert.Equal(ProbeVoicePick.Why.Module, why);
            // The module's display name comes back with its spaces trimmed.
            Assert.Equal("Buzz", ProbeVoicePick.ModuleName(cores, i));
            // The line set "nosuchlines" is not registered, so the voice's own name is used for
            // lines.
            Assert.Equal("qbe", ProbeVoicePick.LinesFor(cores, i, why, reg.Get("qbe")));
            // The stock part probeCoreOcto, with no module voice, maps to okto.
            Assert.Equal("okto", ProbeVoicePick.Resolve(cores.Take(1).ToList(), null, reg, out i, out why).Name);
            Assert.Equal(ProbeVoicePick.Why.StockPart, why);
            // A module voice that is not registered falls back to generic.
            Assert.Equal("generic", ProbeVoicePick.Resolve(new[] { new ProbeCorePart("odd", "nobody", 0) }, null, reg, out i, out why).Name);
            Assert.True(reg.UsesStockClips(reg.Get("okto")));
            Assert.False(reg.UsesStockClips(reg.Get("zap")));
        }

        [Fact]
        public void SleepWakesOnlyAboveTheMargin()
        {
            var s = new ProbeSleep();
            // With 0.15 as the drowsy level and 0.03 as the asleep level, charge at 0.10 gives
            // Drowsy and at 0.02 gives Asleep.
            Assert.Equal(ProbeSleepState.Drowsy, s.Update(0.10, 0.15f, 0.03f));
            Assert.Equal(ProbeSleepState.Asleep, s.Update(0.02, 0.15f, 0.03f));
            // At 0.18, above the drowsy level, the probe stays asleep; it wakes only by 0.21.
            Assert.Equal(ProbeSleepState.Asleep, s.Update(0.18, 0.15f, 0.03f));
            Assert.Equal(ProbeSleepState.Awake, s.Update(0.21, 0.15f, 0.03f));
            // With the two extra arguments, even full charge returns Asleep.
            Assert.Equal(ProbeSleepState.Asleep, s.Update(1, 0.15f, 0.03f, 0.05f, true));
        }

        // A vessel's first sighting only records what it has; later each milestone comes once, the strongest day first.
        [Fact]
        public void MilestonesComeOnceAndNotForWhatWasThereAtFirstSight()
        {
            var m = new ProbeMilestones();
            // A day is 21600 s; the first sighting at day 15 only records state, and repeating it
            // gives nothing.
            Assert.Null(m.Update("v", 15 * 21600, 21600, true, false, "Kerbin"));
            Assert.Null(m.Update("v", 15 * 21600, 21600, true, false, "Kerbin"));
            // Crossing day 100 since day 15 gives day100 once; orbiting a new body then gives
            // orbit.
            Assert.Equal("day100", m.Update("v", 101 * 21600, 21600, true, false, "Kerbin"));
            Assert.Equal("orbit", m.Update("v", 101 * 21600, 21600, true, false, "Mun"));
            Assert.Null(m.Update("v", 102 * 21600, 21600, true, false, "Mun"));
            Assert.True(m.TakeLanding("v", "Mun"));
            // A landing on a body is taken only once per vessel.
            Assert.False(m.TakeLanding("v", "Mun"));
            var told = new HashSet<string> { "w:milestone:orbit:Mun" };
            // The remembered store is given through delegates, so a milestone said in an earlier
            // session is not said again.
            var n = new ProbeMilestones { WasRemembered = told.Contains, Remember = k => told.Add(k) };
            n.Update("w", 0, 21600, false, false, "Mun");
            // The orbit at Mun is already remembered, so nothing is said.
            Assert.Null(n.Update("w", 0, 21600, true, false, "Mun"));
            Assert.Equal("day1", n.Update("w", 21600, 21600, true, false, "Mun"));
            // A milestone that is said is also written to the store under its vessel-prefixed key.
            Assert.Contains("w:milestone:day1", told);
        }

        [Fact]
        public void RoverMomentsPreferAirAndWaitOutTheCooldown()
        {
            var tu = new Tuning();
            var r = new RoverMoments();
            Assert.Null(r.Update(1f, true, false, 20f, 0.1f, 0f, tu));
            // Both air and fast thresholds are met here, and air is chosen.
            Assert.Equal("air", r.Update(tu.roverFastSec, true, false, 20f, tu.roverAirSec, 60f, tu));
            // Inside the cooldown the moment is not queued; it is lost.
            Assert.Null(r.Update(tu.roverFastSec, true, true, 20f, 0f, 60f, tu));   // tilt and fast, in the cooldown: lost
            // After the cooldown the fast moment plays.
            Assert.Equal("fast", r.Update(tu.roverMomentCooldown, true, true, 20f, 0f, 60f, tu));
        }

        [Fact]
        public void DataBeepsOpenAtOnceThenPaceUpToTheMax()
        {
            var d = new DataBeeps();
            bool first;
            // The first beep plays at once and is marked first.
            Assert.True(d.Update(0.5f, true, 2f, 3, out first) && first);
            Assert.False(d.Update(1f, true, 2f, 3, out first));
            // The beep comes on the second 1 s step and not the first, consistent with a 2 s pace
            // counted from the opening beep.
            Assert.True(d.Update(1f, true, 2f, 3, out first) && !first);
            Assert.True(d.Update(5f, true, 2f, 3, out first));
            // After three beeps, the maximum of 3, no more play, even after a long step.
            Assert.False(d.Update(5f, true, 2f, 3, out first));
            Assert.False(d.Update(0.5f, false, 2f, 3, out first));
            // Stopping resets the count, so the next transmission opens at once and is marked
            // first again.
            Assert.True(d.Update(0.5f, true, 2f, 3, out first) && first);
        }
    }
}
