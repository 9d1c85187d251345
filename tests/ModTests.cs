using System;
using System.IO;
using Xunit;

namespace Veldalix.Tests
{
    /// <summary>The other mods the plug-in talks to: DeepFreeze, RemoteTech, RasterPropMonitor, the API, the old install.</summary>
    public class ModTests : IDisposable
    {
        static readonly string ModDir = Path.Combine(KSPUtil.ApplicationRootPath, "GameData/ModTests");

        /// <summary>A mod's line file, as another mod ships it under GameData/&lt;mod&gt;/Veldalix/.</summary>
        static void ModLines(string rows)
        {
            Directory.CreateDirectory(Path.Combine(ModDir, "Veldalix"));
            // The header gives the five tab-separated columns the loader reads, and each row
            // passed in must end with a newline.
            File.WriteAllText(Path.Combine(ModDir, "Veldalix/lines.tsv"), "id\tkind\twhen\tspanish\tenglish\n" + rows);
        }

        // Mods stay loaded for the whole process otherwise, and the lines stay read.
        public void Dispose()
        {
            AssemblyLoader.loadedAssemblies.RemoveAll(a => a.name == "DeepFreeze" || a.name == "RemoteTech" || a.name == "Quindar");
            HighLogic.CurrentGame.Parameters.Difficulty.EnableCommNet = true;
            RemoteTech.API.API.connected = true;
            DF.DeepFreeze.Instance.FrozenKerbals.Clear();
            // The whole folder is removed, since ModLines also creates the Veldalix subfolder.
            if (Directory.Exists(ModDir)) Directory.Delete(ModDir, true);
            PhraseClips.SetMutedMods("");
            // The reload comes after the folder is gone, so the mod lines written by a test are
            // dropped.
            PhraseClips.ReloadRuntimeTemplates();
        }

        [Fact]
        public void FreezingTwoGivesOneBatchedLineAndTakesThemOffTheAir()
        {
            Run.Fresh();
            // The templates are reloaded after the mod is loaded, since lines about a mod are read
            // only while it is present.
            string o = Run.Lines("mod DeepFreeze", "scene mainmenu", "scene flight", "call PhraseClips ReloadRuntimeTemplates", "frames 50",
                "call DF.DeepFreeze Freeze Jebediah", "frames 10", "call DF.DeepFreeze Freeze Valentina", "seconds 20");
            Assert.Contains("DeepFreeze found", o);
            Assert.Contains("Roster for Veldalix Test: 1 kerbal(s)", o);
            // The two freezes, ten frames apart, land in one frozen_two line; the trailing newline
            // shows that no third name follows.
            Assert.Contains("DeepFreeze deepfreeze.frozen_two: Jebediah, Valentina\n", o);
            Assert.Contains("[subtitle] Jebediah and Valentina are frozen.", o);
            // No single-kerbal frozen line is played for either kerbal.
            Assert.DoesNotContain("deepfreeze.frozen:", o);
        }

        // The thawed kerbal who speaks is swapped into x_frozen even when an earlier name is blank.
        [Fact]
        public void ThawSpeakerIsFirstNameAfterABlankName()
        {
            Run.Lines("mod DeepFreeze", "scene mainmenu", "scene flight", "call PhraseClips ReloadRuntimeTemplates", "frames 50");
            Part pod = FlightGlobals.ActiveVessel.rootPart;
            // The first thaw has a blank name, which must not take the speaker's place.
            DF.DFGameEvents.onKerbalThaw.Fire(pod, new ProtoCrewMember(" "));
            DF.DFGameEvents.onKerbalThaw.Fire(pod, new ProtoCrewMember("Bill Kerman"));
            DF.DFGameEvents.onKerbalThaw.Fire(pod, HighLogic.CurrentGame.CrewRoster["Valentina Kerman"]);
            string o = Run.Lines("seconds 5", "wait 2", "seconds 20");
            // The group line lists both woken kerbals, and the blank name is not among them.
            Assert.Contains("deepfreeze.thawed_group: Valentina, Bill", o);
            // The one who woke up says it, not Mission Control.
            Assert.Contains("[subtitle] Valentina Kerman\n[subtitle] Everyone is awake back here.", o);
        }

        [Fact]
        public void RemoteTechStateDrivesSignalLostAndBack()
        {
            Run.Fresh();
            string o = Run.Lines("mod RemoteTech", "scene mainmenu", "scene flight", "frames 50",
                "set RemoteTech.API.API.connected false", "seconds 20");
            Assert.Contains("Signal provider: None -> RemoteTech", o);
            Assert.Contains("Event signal_lost", o);
            Assert.Contains("Event signal_back", Run.Lines("set RemoteTech.API.API.connected true", "seconds 20"));
        }

        [Fact]
        public void CommsPageShowsTheLogAndItsButtonStartsTheCountdown()
        {
            Run.Fresh();
            // Button 2 on the comms page starts the countdown; the page is shown again after two
            // seconds to read the log.
            string o = Run.Lines("scene mainmenu", "scene flight", "frames 10", "rpm show", "rpm button 2", "seconds 2", "rpm show");
            Assert.Contains("Start countdown (ENTER)", o);
            Assert.Contains("Countdown started", o);
            // The page after the button: the step's subtitle from the log, and the stop prompt.
            Assert.Matches(@"Mission Control\n.*\w\.\n[\s\S]*Stop countdown \(ENTER\)", o.Substring(o.LastIndexOf("> rpm show")));
        }

        [Fact]
        public void ModLinesPlayThroughTheApiAndAreRefusedWhenMuted()
        {
            Run.Fresh();
            ModLines("mt_hello\tevent\ton=modtests.hello\tHola desde {x_ship}.\tHello from {x_ship}.\n");
            string o = Run.Lines("scene mainmenu", "scene flight", "call PhraseClips ReloadRuntimeTemplates", "frames 10",
                "api has modtests.hello", "api has modtests.nothing", "api trigger modtests.hello", "api cancel modtests.hello",
                "api trigger modtests.hello x_ship=Kestrel|Kestrel Two", "wait 2", "seconds 30");
            // Each api command echoes its return value on a line starting with "=".
            Assert.Contains("> api has modtests.hello\n= True", o);
            Assert.Contains("> api has modtests.nothing\n= False", o);
            Assert.Contains("Mod event modtests.hello cancelled by its mod", o);
            // The subtitle shows the shown half of the name, the voice says the spoken half.
            Assert.Contains("[subtitle] Hello from Kestrel.", o);
            Assert.Contains("Runtime voice: mt_hello_1 \"aloH edsed Kestrel Tuo.\"", o);
            // Once the mod is muted, a trigger returns False with the muting reason.
            o = Run.Lines("call PhraseClips SetMutedMods ModTests", "api trigger modtests.hello");
            Assert.Contains("dropped: the player muted the lines of this mod\n= False", o);
        }

        // Veldalix's own lines about a mod load only while that mod is installed.
        [Fact]
        public void CompatLinesLoadOnlyWithTheirMod()
        {
            string dir = Path.Combine(KSPUtil.ApplicationRootPath, "GameData/Veldalix/Compat/DeepFreeze");
            // The folder is removed afterwards only when this test created it.
            bool made = !Directory.Exists(dir);
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "modtests.tsv");
            File.WriteAllText(file, "id\tkind\twhen\tspanish\tenglish\nmt_compat\tevent\ton=modtests.compat\tHola.\tHello.\n");
            try
            {
                // Without DeepFreeze loaded the compat line is not read, even after a reload.
                Assert.Contains("= False", Run.Lines("call PhraseClips ReloadRuntimeTemplates", "api has modtests.compat"));
                Assert.Contains("= True", Run.Lines("mod DeepFreeze", "call PhraseClips ReloadRuntimeTemplates", "api has modtests.compat"));
            }
            finally
            {
                File.Delete(file);
                if (made) Directory.Delete(dir);
                // The parent Compat folder is removed only when this test made the DeepFreeze
                // folder and nothing else is left in it.
                if (made && Directory.GetFileSystemEntries(Path.GetDirectoryName(dir)).Length == 0) Directory.Delete(Path.GetDirectoryName(dir));
            }
        }

        [Fact]
        public void OldInstallKeepsTheAddonOff()
        {
            string o = Run.Lines("mod Quindar", "scene mainmenu", "scene flight", "seconds 20", "fire stage", "seconds 3");
            Assert.Contains("[screen 15 s] Veldalix: delete GameData/Quindar", o);
            Assert.DoesNotContain("[sound]", o);
            Assert.DoesNotContain("[subtitle]", o);
        }
    }
}
