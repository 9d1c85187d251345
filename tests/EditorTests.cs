/*
 * Tests the voiceline editor through launcher clicks and the craft dump, and calls
 * ModuleVeldalixVoicelines' static helpers on hand-built parts. It round-trips ActionVoiceConfig
 * encoding and checks the installer across restarts. It covers the welcome popup and settings file
 * and ProbeHistory saving, loading and capping. Tests that plant bad text or replace shared
 * objects undo this in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Veldalix.Tests
{
    /// <summary>The voiceline editor, its part module and installer, the welcome note and the probe history.</summary>
    public class EditorTests
    {
        static readonly string SettingsFile = Path.Combine(KSPUtil.ApplicationRootPath, "GameData/Veldalix/PluginData/settings.cfg");

        /// <summary>
        /// Counts occurrences by splitting; "x|x|" split on "x|" gives three pieces, so the count
        /// is 2.
        /// </summary>
        static int Count(string text, string part) { return text.Split(part).Length - 1; }

        /// <summary>
        /// Gives null for a part without the module, which the Where filter below relies on.
        /// </summary>
        static ModuleVeldalixVoicelines Module(Part p) { return p.FindModuleImplementing<ModuleVeldalixVoicelines>(); }

        /// <summary>
        /// Makes a part that is its own prefab, with the module linked back to the part and listed
        /// in Modules so FindModuleImplementing finds it.
        /// </summary>
        static Part CommandPart(string name, string voicelines)
        {
            Part p = new GameObject(name).AddComponent<Part>();
            p.partInfo = new AvailablePart { name = name, title = name, partPrefab = p };
            var m = p.gameObject.AddComponent<ModuleVeldalixVoicelines>();
            m.part = p; m.voicelines = voicelines;
            p.Modules.Add(m);
            return p;
        }

        [Fact]
        public void EditorAddsEditsDeletesAndPicksPresetsIntoThePartField()
        {
            Run.Lines("scene mainmenu", "scene spacecentre", "scene editor", "launcher", "click Custom 1");
            string o = Run.Lines("click + Add voiceline", "type Deploying the science bay", "click Save line", "frames 1", "craft");
            // Both command parts carry the module from the main menu and receive the line; the tank does not.
            Assert.Equal(2, Count(o, "custom01|any|auto||r|1|0|Deploying the science bay|"));
            // The dump shows the field carrying one saved line on the probe core.
            Assert.Contains("probeCoreOcto ModuleVeldalixVoicelines voicelines = 1;", o);
            Assert.DoesNotContain("fuelTank", o);
            Assert.DoesNotContain("[ERR]", o);
            o = Run.Lines("click Edit", "type Science bay open", "click Save line", "frames 1", "craft");
            Assert.Equal(2, Count(o, "|Science bay open|"));
            Assert.DoesNotContain("Deploying", o);
            o = Run.Lines("click Delete", "frames 1", "craft");
            // Deleting the only line leaves no custom01 entry on any part.
            Assert.DoesNotContain("custom01", o);
            o = Run.Lines("click Choose preset", "click Add", "frames 1", "craft");
            Assert.Equal(2, Count(o, "custom01|"));
            // The craft goes back to the built-in lines, so a launch after this test flies with those.
            o = Run.Lines("click Done", "click Reset whole craft", "frames 1", "craft");
            Assert.DoesNotContain("voicelines = 1;", o);
        }

        [Fact]
        public void PreviewSpeaksALineAndPlaysABeep()
        {
            // Leaving a scene may save its settings, so the file is removed after that.
            Run.Lines("scene mainmenu");
            Run.Fresh();
            string o = Run.Lines("scene spacecentre", "scene editor", "launcher", "click Preview");
            // Waits up to 10 s of game time for the preview voice to finish loading.
            for (int i = 0; i < 10 && !o.Contains("Voiceline preview:"); i++) o += Run.Lines("wait 1");
            Assert.Contains("[sound] Veldalix_previewCrew: rt", o);
            Assert.Contains("Voiceline preview:", o);
            o = Run.Lines("click Gear (2)", "click Probe beeps", "click Preview", "frames 1");
            Assert.Contains("[sound] Veldalix_previewControl: Veldalix/Sounds/beeps/probe_okto_happy", o);
        }

        [Fact]
        public void NewCommandPartGetsTheLinesAndUnreadableLinesStayUntouched()
        {
            Run.Lines("scene mainmenu", "scene spacecentre", "scene editor", "launcher", "click Custom 1",
                "click + Add voiceline", "type Hatch open", "click Save line", "frames 1");
            // A pod added to the craft is filled with the craft's lines.
            Part pod = CommandPart("mk1pod", string.Empty);
            // The part is added and the modified event fired by hand; the next frame lets the mod
            // fill the pod's field.
            EditorLogic.fetch.ship.parts.Add(pod);
            GameEvents.onEditorShipModified.Fire(EditorLogic.fetch.ship);
            Run.Lines("frames 1");
            Assert.Contains("|Hatch open|", Module(pod).voicelines);
            // Lines that do not decode are shown as the built-in ones and never written over.
            var carriers = EditorLogic.fetch.ship.parts.Select(Module).Where(m => m != null).ToList();
            foreach (ModuleVeldalixVoicelines m in carriers) m.voicelines = "garbage";
            // Runs the launcher twice, with a frame in between, before reading the GUI. The field
            // must still hold the undecodable text afterwards.
            try
            {
                string o = Run.Lines("launcher", "launcher", "frames 1", "gui");
                Assert.Contains("could not be read", o);
                Assert.Contains("This craft uses the built-in lines", o);
                Assert.All(carriers, m => Assert.Equal("garbage", m.voicelines));
            }
            finally { foreach (ModuleVeldalixVoicelines m in carriers) m.voicelines = string.Empty; }
        }

        [Fact]
        public void PartFieldFindsTheFirstTextAndWritesOnlyChanges()
        {
            // The list mixes a null entry, a part without the module, an empty field and a filled
            // field.
            Part empty = CommandPart("a", string.Empty), full = CommandPart("b", "1;"), plain = new GameObject("c").AddComponent<Part>();
            var parts = new System.Collections.Generic.List<Part> { null, plain, empty, full };
            // Find skips null and module-less parts and returns the first non-empty text.
            Assert.Equal("1;", ModuleVeldalixVoicelines.Find(parts));
            Assert.Equal(2, ModuleVeldalixVoicelines.Carriers(parts));
            // Only the empty carrier changes, because the filled one already holds "1;".
            Assert.Equal(1, ModuleVeldalixVoicelines.WriteAll(parts, "1;"));
            // Writing null clears both carriers to an empty string, so both count as changed.
            Assert.Equal(2, ModuleVeldalixVoicelines.WriteAll(parts, null));
            Assert.Equal(string.Empty, Module(full).voicelines);
        }

        [Fact]
        public void SavedLinesRoundTripWithTheirSpecialCharacters()
        {
            var c = new ActionVoiceConfig();
            c.Lines.Add(new ActionVoiceLine { Group = "gear", State = "on", Speaker = "kerbal", Kerbal = "Bill Kerman", Intercom = true,
                Text = "100% down; ¡sí! a:b", Spanish = "Tren abajo", ReplyOn = true, Reply = "Copy; 50%" });
            c.Beeps.Add(new ProbeBeepLine { Group = "custom03", State = "any", Mood = "proud", Words = "all good", Enabled = false, Reply = "Nice" });
            // A line with an unknown group is dropped on decoding, which is why Assert.Single
            // below sees only the gear line.
            c.Lines.Add(new ActionVoiceLine { Group = "nogroup", Text = "dropped" });
            ActionVoiceConfig d = ActionVoiceConfig.Decode(c.Encode());
            ActionVoiceLine l = Assert.Single(d.Lines);
            Assert.Equal(("gear", "on", "kerbal", "Bill Kerman", true), (l.Group, l.State, l.Speaker, l.Kerbal, l.Intercom));
            Assert.Equal(("100% down; ¡sí! a:b", "Tren abajo", true, "Copy; 50%"), (l.Text, l.Spanish, l.ReplyOn, l.Reply));
            ProbeBeepLine b = Assert.Single(d.Beeps);
            Assert.Equal(("custom03", "proud", "all good", false, "Nice"), (b.Group, b.Mood, b.Words, b.Enabled, b.Reply));
            // Undecodable text and a bare "0;" both decode to null rather than an empty config.
            Assert.Null(ActionVoiceConfig.Decode("garbage"));
            Assert.Null(ActionVoiceConfig.Decode("0;"));
        }

        [Fact]
        public void InstallerGivesEachCommandPrefabOneModule()
        {
            // The second start finds the module already on the prefabs and adds no second one.
            string o = Run.Lines("restart", "scene mainmenu", "restart", "scene mainmenu");
            // On the second start the module is already on both command prefabs, so none is added.
            Assert.Contains("2 command parts had the module (Module Manager), 0 got it now", o);
            foreach (AvailablePart ap in PartLoader.LoadedPartsList)
                Assert.Equal(ap.name == "fuelTank" ? 0 : 1, ap.partPrefab.Modules.Count(m => m is ModuleVeldalixVoicelines));
        }

        [Fact]
        public void WelcomeNoteShowsOnceAndWarmsTheVoices()
        {
            Run.Lines("scene mainmenu");
            Run.Fresh();
            // The popup appears on the first space-centre visit after a restart and records
            // welcomeShown in the settings file.
            string o = Run.Lines("restart", "scene spacecentre", "seconds 3");
            Assert.Contains("[popup] Veldalix 1.0.1: Your crew, Mission Control", o);
            Assert.Contains("Runtime voice: loading", o);
            Assert.Contains("welcomeShown = True", File.ReadAllText(SettingsFile));
            o = Run.Lines("restart", "scene mainmenu", "scene spacecentre", "seconds 3");
            // A later restart reads the saved flag and shows no popup.
            Assert.DoesNotContain("[popup]", o);
        }

        [Fact]
        public void UnreadableSettingsHideTheWelcomeNoteAndStayOnDisk()
        {
            Run.Lines("scene mainmenu");
            // Writes an unterminated settings node. The mod must not show the popup and must leave
            // the file as it is.
            File.WriteAllText(SettingsFile, "VELDALIX {");
            // Run.Fresh in the finally block runs even if an assert fails.
            try
            {
                string o = Run.Lines("restart", "scene spacecentre", "seconds 3");
                Assert.DoesNotContain("[popup]", o);
                Assert.Equal("VELDALIX {", File.ReadAllText(SettingsFile));
            }
            finally { Run.Fresh(); }
        }

        [Fact]
        public void ProbeFactsSurviveSceneChangesInTheSave()
        {
            Run.Lines("scene mainmenu");
            // A fresh Game gives the save a place for the ProbeHistory node that the save command
            // prints.
            HighLogic.CurrentGame = new Game();
            string o = Run.Lines("scene flight", "probe", "res ElectricCharge 0.05", "seconds 2",
                "scene spacecentre", "scene flight", "probe", "save");
            // The fact key is the vessel id with a low-power suffix, recorded after charge drops
            // to 0.05.
            string fact = FlightGlobals.ActiveVessel.id + ":low-power";
            Assert.Contains("ProbeHistory", o);
            Assert.Contains("fact = " + fact, o);
            Assert.True(ProbeHistory.Current.Has(fact));
        }

        [Fact]
        public void ProbeHistoryLoadReplacesFactsAndKeepsTheCap()
        {
            ProbeHistory keep = ProbeHistory.Current;
            try
            {
                ProbeHistory h = new GameObject("ProbeHistory").AddComponent<ProbeHistory>();
                // Remember returns true for a new fact and false for one already held.
                Assert.True(h.Remember("a"));
                Assert.False(h.Remember("a"));
                var node = new ConfigNode("ProbeHistory");
                node.AddValue("fact", "b");
                // Loading replaces the held facts instead of merging, so "a" is gone and "b"
                // remains.
                h.OnLoad(node);
                Assert.False(h.Has("a"));
                Assert.True(h.Has("b"));
                for (int i = 0; i < 20005; i++) node.AddValue("fact", "f" + i);
                // The node now holds 20006 facts. Only 20000 are kept, and at the cap Remember
                // refuses a new fact.
                h.OnLoad(node);
                var saved = new ConfigNode("ProbeHistory");
                h.OnSave(saved);
                Assert.Equal(20000, saved.GetValues("fact").Length);
                Assert.False(h.Remember("new"));
            }
            finally { ProbeHistory.Current = keep; }
        }
    }
}
