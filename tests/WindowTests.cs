/*
 * Tests the settings window, hotkeys, countdown, subtitles, debug tools and settings migration.
 * Most tests drive the host and then read both its printed output and the settings.cfg it wrote.
 * Some tests run a second host batch without calling Run.Fresh, so the second batch loads what the
 * first one saved. The subtitle and migration checks also build Subtitles and Settings objects
 * directly.
 */
using System.IO;
using Xunit;

namespace Veldalix.Tests
{
    /// <summary>The settings window, the hotkeys, the countdown, subtitles and the debug tools.</summary>
    public class WindowTests
    {
        /// <summary>
        /// This folder holds settings.cfg, played.txt, the kerbal dump and the migration backup
        /// that the tests read or delete.
        /// </summary>
        static readonly string Data = Path.Combine(KSPUtil.ApplicationRootPath, "GameData/Veldalix/PluginData");

        [Fact]
        public void WindowToggleAndKeyCaptureAreSavedAndLoaded()
        {
            Run.Fresh();
            // Clicking "Telemetry beeps" turns beeps off. "Change" arms key capture, so the next
            // key chord becomes the countdown hotkey.
            string o = Run.Lines("scene mainmenu", "scene flight", "launcher", "click Telemetry beeps",
                "click Change", "key LeftControl+K", "cat GameData/Veldalix/PluginData/settings.cfg");
            Assert.Contains("beepsEnabled = False", o);
            Assert.Contains("Countdown hotkey set to LeftControl+K", o);
            Assert.Contains("countdownModifier = LeftControl", o);
            // Run.Fresh is not called here, so this batch reloads the file written above, and
            // "gui" lists the window's controls.
            o = Run.Lines("scene flight", "launcher", "gui");
            Assert.Contains("[ ]: Telemetry beeps", o);
            Assert.Contains("label: Key: LeftControl+K", o);
        }

        [Fact]
        public void ProbeVoiceEditorMakesANamedVoiceForThePart()
        {
            Run.Fresh();
            string o = Run.Lines("scene mainmenu", "scene flight", "launcher", "click Probes",
                "click (veldalix_new_voice)", "type Robo Dog", "click New voice", "gui", "cat GameData/Veldalix/PluginData/settings.cfg");
            // In this example the typed name "Robo Dog" becomes the id robo_dog, which is saved as
            // the part's voice.
            Assert.Contains("Made robo_dog (\"Robo Dog\") for this part", o);
            Assert.Contains("field: Robo Dog", o);
            Assert.Contains("voice = robo_dog", o);
        }

        [Fact]
        public void MuteHotkeyNeedsItsModifierAndIsSaved()
        {
            Run.Fresh();
            // Y pressed without its modifier must not mute.
            string o = Run.Lines("scene mainmenu", "scene flight", "frames 5", "key Y");
            Assert.DoesNotContain("Muted by hotkey", o);
            o = Run.Lines("key LeftAlt+Y", "cat GameData/Veldalix/PluginData/settings.cfg");
            Assert.Contains("Veldalix: muted", o);
            Assert.Contains("Gate closed: muted", o);
            Assert.Contains("muted = True", o);
            // The same chord pressed again unmutes and reopens the gate.
            o = Run.Lines("key LeftAlt+Y");
            Assert.Contains("Veldalix: unmuted", o);
            Assert.Contains("Gate open", o);
        }

        [Fact]
        public void CountdownByHotkeyCountsDownToLiftoffAndStages()
        {
            Run.Fresh();
            // A vessel in the LANDED situation is refused, because only the pad counts.
            string o = Run.Lines("scene mainmenu", "scene flight", "set situation LANDED", "frames 5", "key LeftAlt+C");
            Assert.Contains("Countdown not started: not on the launch pad", o);
            o = Run.Lines("set situation PRELAUNCH", "launcher", "click Stage on liftoff", "click Down (10 to 1)",
                "key LeftAlt+C", "seconds 12");
            Assert.Contains("Countdown started (auto stage on liftoff)", o);
            // Both IndexOf results must be found, and "Ten" must come before "One". If either one
            // is missing, IndexOf returns -1 and the range check fails.
            Assert.InRange(o.IndexOf("[subtitle] Ten."), 0, o.IndexOf("[subtitle] One."));
            Assert.Contains("[subtitle] Liftoff!", o);
            Assert.Contains("Countdown: liftoff, next stage activated", o);
        }

        [Fact]
        public void CountdownAbortsWhenStoppedOrOffThePad()
        {
            Run.Fresh();
            string o = Run.Lines("scene mainmenu", "scene flight", "set situation PRELAUNCH", "frames 5", "launcher",
                "click Start", "seconds 3", "click Stop", "seconds 2");
            Assert.Contains("Countdown stopped at 3: stopped by the player", o);
            Assert.Contains("[subtitle] Abort, abort!", o);
            // This run continues in the same state after the abort. Changing the situation to
            // FLYING mid-count stops the countdown at 3 with a different reason.
            o = Run.Lines("click Start", "seconds 3", "set situation FLYING", "frames 2");
            Assert.Contains("Countdown started", o);
            Assert.Contains("Countdown stopped at 3: vessel left the pad before liftoff", o);
        }

        [Fact]
        public void SubtitlesDrawAndTheLogKeepsTheNewest32()
        {
            Run.Fresh();
            string o = Run.Lines("scene mainmenu", "scene flight", "launcher", "click Subtitles", "click Preview", "frames 2");
            Assert.Contains("[subtitle] Copy that. Subtitles read fine down here.", o);
            var s = new Subtitles();
            // Forty plain lines are shown, followed by two lines whose last argument asks to merge
            // into the previous entry.
            for (int i = 1; i <= 40; i++) s.Show("MC", "line " + i, 1f);
            s.Show("MC", "merged a", 1f, 0f, true);
            s.Show("MC", "merged b", 1f, 0f, true);
            // The array holds more than the cap, so the returned count, not the array length,
            // limits the read.
            var log = new RpmLine[64];
            int n = s.CopyLog(log);
            Assert.Equal(Subtitles.LogCap, n);
            Assert.Equal("line 10", log[0].text);
            Assert.Equal("line 40", log[n - 2].text);
            Assert.Equal("merged b", log[n - 1].text);
        }

        [Fact]
        public void DebugToolsShowTheHudDumpTheJawAndForgetLines()
        {
            Run.Fresh();
            string o = Run.Lines("scene mainmenu", "scene flight", "launcher", "click Debug", "click Debug overlay", "gui",
                "click Dump kerbal bones", "frames 4", "click Test face (3 s)", "frames 30", "gui", "cat GameData/Veldalix/PluginData/kerbal_dump.txt");
            Assert.Contains("gate: open", o);
            Assert.Contains("jaw kerbal_Jebediah Kerman/bn_headPivot_b01/bn_lowerJaw01", o);
            Assert.Contains("=== Jaw probe", o);
            Assert.Contains("marker survived", o);
            Assert.Contains("face test: 3 kerbal(s)", o);
            Assert.Contains("TEST, override ok | Jebediah Kerman IVA mood", o);
            // The expression value must rise from 0.00 to a nonzero first decimal during the face
            // test.
            Assert.Matches(@"expr 0\.00->0\.[1-9]", o);
            string played = Path.Combine(Data, "played.txt");
            // A scene is stamped and saved so that the played file contains something for Forget
            // to remove.
            VeldalixAddon.LineMemory.Stamp("windowtests_scene");
            VeldalixAddon.SaveLineMemory();
            Assert.Contains("windowtests_scene", File.ReadAllText(played));
            o = Run.Lines("click Forget", "gui");
            Assert.Contains("Line memory: 0 scenes heard", o);
            // Forget clears both the in-memory count and the saved file.
            Assert.DoesNotContain("windowtests_scene", File.ReadAllText(played));
        }

        [Fact]
        public void OldQuindarSettingsAreAdoptedAndMigrated()
        {
            Run.Fresh();
            string legacy = Settings.LegacyDir;
            Directory.CreateDirectory(legacy);
            // This writes a QUINDAR settings file at tuning version 7 into the legacy folder.
            File.WriteAllText(Path.Combine(legacy, "settings.cfg"),
                "QUINDAR\n{\n\ttuningVersion = 7\n\tmasterVolume = 1.6\n\tlightDelay = True\n\tbeepsEnabled = False\n" +
                "\tTUNING\n\t{\n\t\tintercomInterval = 300\n\t\tmouthOpenDeg = 12\n\t\ttQuiet = 77\n\t}\n}\n");
            try
            {
                Settings s = Settings.Load();
                Assert.True(s.migrated);
                // After migration, tuningVersion is 19 and subtitlePos is set. Some legacy values
                // are replaced, such as volume 1.6 becoming 0.8, lightDelay turning False and
                // intercomInterval becoming 60, while mouthOpenDeg and tQuiet carry over
                // unchanged.
                Assert.Equal(19, s.tuningVersion);
                Assert.Equal(0.8f, s.masterVolume);
                Assert.False(s.lightDelay);
                Assert.False(s.beepsEnabled);
                Assert.Equal(60f, s.tuning.intercomInterval);
                Assert.Equal(12f, s.tuning.mouthOpenDeg);
                Assert.Equal(77f, s.tuning.tQuiet);
                Assert.Equal("above_navball", s.subtitlePos);
                // The backup name carries the old version number, v7.
                Assert.True(File.Exists(Path.Combine(Data, "settings.cfg.v7.bak")));
            }
            finally
            {
                // This deletes the parent of LegacyDir and everything under it, then the v7
                // backup, and Run.Fresh drops the migrated settings, so later tests start from
                // defaults.
                Directory.Delete(Path.GetDirectoryName(legacy), true);
                File.Delete(Path.Combine(Data, "settings.cfg.v7.bak"));
                Run.Fresh();
            }
        }
    }
}
