/*
 * Runs scripted flights through Run.Lines and checks the printed voice, sound and subtitle lines
 * and the debug GUI for radio pacing, intercom chats, the sombre period and docking callouts.
 * Approach feeds a DockingWatcher directly in fixed 0.02 s steps. It collects each due callout
 * distance and resets it, so each call is counted once.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Xunit;

namespace Veldalix.Tests
{
    /// <summary>Radio chatter paced by stress, cabin chats on the intercom, the sombre stretch after a loss, docking callouts.</summary>
    public class ChatterTests
    {
        [Fact]
        public void StressShortensTheRadioGapAndBringsTenseChatter()
        {
            Run.Fresh();
            string calm = Run.Lines("scene mainmenu", "scene flight", "frames 50", "launcher", "click Advanced", "gui");
            // A calm craft shows the full 60 s radio gap.
            Assert.Contains("Radio gap now: 60 s", calm);
            string o = Run.Lines("fire situation FLYING", "set verticalSpeed 150", "set geeForce_immediate 6",
                "set ctrlState.mainThrottle 1", "seconds 40", "gui");
            // A single digit means stress has cut the gap below 10 s.
            Assert.Matches(@"Radio gap now: \d s", o);
            Assert.Matches(@"Runtime voice: ch_(tense|panic)_\w+_speech\d+ ", o);
            Assert.Contains("[sound] Veldalix_crew0: rt", o);
            Assert.Contains("[sound] Veldalix_control: rt", o);
            Assert.Contains("[subtitle] Mission Control", o);
        }

        [Fact]
        public void TestChatIsTwoCrewOnTheIntercomEachLineSynthesizedOnce()
        {
            Run.Fresh();
            string o = Run.Lines("scene mainmenu", "scene flight", "frames 50", "launcher", "click Debug", "click Test chat",
                "wait 3", "seconds 8");
            // The two captured names are the chat's crew, and the subtitles checked below must
            // carry both.
            Match m = Regex.Match(o, @"Runtime voice: chat \S+ \((\w+) Kerman, (\w+) Kerman, intercom\) ready");
            Assert.True(m.Success, o);
            // Later asserts look only at output after the chat was ready.
            string rest = o.Substring(m.Index);
            Assert.Contains("[sound] Veldalix_intercomClick", rest);
            Assert.Contains("[subtitle] " + m.Groups[1].Value + " Kerman", rest);
            Assert.Contains("[subtitle] " + m.Groups[2].Value + " Kerman", rest);
            Assert.Contains("[sound] Veldalix_crew0: rt", rest);
            // A line with its clip attached is never sent to Piper a second time when it plays.
            Assert.DoesNotMatch(@"Runtime voice: chat_\S+_speech\d+", o);
        }

        [Fact]
        public void CrewLossMakesTheCabinSombre()
        {
            Run.Fresh();
            string o = Run.Lines("scene mainmenu", "scene flight", "frames 50", "fire killed Bob", "seconds 5",
                "launcher", "click Debug", "click Test chat", "wait 3", "click Advanced", "gui");
            // A crew death starts a 180 s sombre period that blocks the test chat and the next
            // intercom.
            Assert.Contains("Somber for 180 s (crew lost)", o);
            Assert.Matches(@"Runtime voice: chat \S+ dropped \(the chat cannot start now\)", o);
            Assert.Contains("Next intercom: not now", o);
            Assert.DoesNotContain("[sound] Veldalix_intercomClick", o);
        }

        [Fact]
        public void ClosingTargetGetsRangeCalloutsApproachAndAirlock()
        {
            Run.Fresh();
            string o = Run.Lines("scene mainmenu", "scene flight", "fire situation ORBITING", "frames 50",
                "target 105 1.9", "seconds 4", "target 52 1.9", "seconds 14", "fire dock", "seconds 3", "fire undock", "seconds 3");
            Assert.Contains("Runtime voice: docking callout at 100 m queued", o);
            // Moving the target from 105 m to 52 m is reported as a 48 m approach.
            Assert.Contains("Docking approach: 48", o);
            Assert.Contains("Runtime voice: docking callout at 30 m queued", o);
            Assert.Contains("[subtitle] 100 meters", o);
            Assert.Contains("[sound] Veldalix_airlock: Veldalix/Sounds/sfx/airlock_dock/", o);
            Assert.Contains("Docking complete", o);
            Assert.Contains("[sound] Veldalix_airlock: Veldalix/Sounds/sfx/airlock_undock/", o);
        }

        /// <summary>Feeds the watcher a target closing at 1 m/s from start down to end; returns the squares called.</summary>
        static List<float> Approach(DockingWatcher w, object target, float start, float end, out int fired)
        {
            var tu = new Tuning();
            var called = new List<float>();
            fired = 0;
            // Steps 0.02 m per 0.02 s update, which is the 1 m/s closing rate. From 120 m down to
            // 2 m this is about 5900 updates.
            for (float d = start; d > end; d -= 0.02f)
            {
                if (w.Update(true, target, d, -1f, 1f, 0.02f, tu)) fired++;
                // Each due distance is recorded and reset to -1, so the same call is not counted
                // again on the next step.
                if (w.farCalloutDue > 0f) { called.Add(w.farCalloutDue); w.farCalloutDue = -1f; }
                if (w.calloutDue > 0f) { called.Add(w.calloutDue); w.calloutDue = -1f; }
            }
            return called;
        }

        [Fact]
        public void DockingWatcherCallsEachSquareOnceAndOnlyAfterSeeingTheTargetFar()
        {
            int fired;
            // One watcher serves both runs; the second run uses a different target object.
            var w = new DockingWatcher();
            // First seen already inside the approach distance: no call at all.
            Assert.Empty(Approach(w, "near", 45f, 2f, out fired));
            Assert.Equal(0, fired);
            // From beyond the re-arm distance: one approach call, every square once, in order.
            Assert.Equal(new List<float> { 100f, 30f, 15f, 5f }, Approach(w, "far", 120f, 2f, out fired));
            // Only one approach call fires, though four range squares are called.
            Assert.Equal(1, fired);
        }
    }
}
