/*
 * Tests the speech side of the mod in two ways: by driving the scripted host and reading what it
 * prints, and by calling the respelling, translation and dialogue-table code directly. The
 * host-driven tests call Run.Fresh first, so that settings saved by another test do not change the
 * result. They then check the transcript with Contains or a regular expression.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

namespace Veldalix.Tests
{
    public class SpeechTests
    {
        [Fact]
        public void RuntimeLineComesBackFromPiperAsAClip()
        {
            Run.Fresh();
            // The host passes through the main menu and the space centre before the call and the
            // flight scene, so the clip is requested outside flight and played once flight starts.
            string o = Run.Lines("scene mainmenu", "scene spacecentre", "call RuntimeVoice Missing mc", "scene flight", "seconds 5", "wait 12");
            // The echoed call is followed by "= " and an empty value, which means the call
            // returned nothing.
            Assert.Contains("> call RuntimeVoice Missing mc\n= \n", o);
            // The timing is matched with \d+, so any render time passes; only the message shape is
            // checked.
            Assert.Matches("Runtime voice: \\S+ \"[^\"]+\" ready in \\d+ ms", o);
            // The clip Piper made plays on a voice channel and holds speech, not a blank.
            Match clip = Regex.Match(o, "\\[sound\\] Veldalix_\\w+: rt\\d+ \\(([0-9.]+) s\\)");
            // Passing the transcript as the message prints all host output when no clip line is
            // found.
            Assert.True(clip.Success, o);
            // The clip length is parsed with the invariant culture so that a locale using a
            // decimal comma cannot break the parse; the clip must last longer than 0.3 s.
            Assert.True(double.Parse(clip.Groups[1].Value, CultureInfo.InvariantCulture) > 0.3);
        }

        [Fact]
        public void HanAndCyrillicNamesAreRespelled()
        {
            // MarkName tags a name so that Spoken respells it and drops the tag; the expected text
            // is compared exactly as written.
            Assert.Equal("aloH, Li Bai.", RuntimeSpeech.Spoken("Hola, " + RuntimeSpeech.MarkName("李白") + "."));
            // Respell also works on unmarked text, and here the trailing digit passes through
            // unchanged.
            Assert.Equal("Chen Chou 7", RuntimeSpeech.Respell("神舟7"));
            Assert.Equal("Yurii Gagarin", RuntimeSpeech.Spoken(RuntimeSpeech.MarkName("Юрий Гагарин")));
            Assert.Equal("Yelena", RuntimeSpeech.Respell("Елена"));
        }

        // A decimal point ends no sentence: the opening mark stays off the number and a name after it is marked.
        [Fact]
        public void TranslationTakesNoDecimalPointForASentenceEnd()
        {
            // The first row is a header, and each following row maps an English word to its
            // Spanish form.
            EnglishSpanish t = EnglishSpanish.Parse(new[] { "english\tspanish", "version\tversión", "ready\tlista" }, null);
            // "version" and "ready" come from the table, and the opening mark goes only before the
            // sentence start, not after "1.".
            Assert.Equal("¿Is versión 1.2 " + RuntimeSpeech.MarkName("Jeb") + " lista?", t.Translate("Is version 1.2 Jeb ready?"));
        }

        [Fact]
        public void DialogueTableRejectsABadConditionAndPicksTheWhenAlternative()
        {
            var errors = new List<string>();
            // All three rows share the line id t_report, so they are read as alternatives of one
            // line that differ only in their when condition.
            DialogueTable t = DialogueTable.Parse(new[]
            {
                "id\tline\tscene\tseq\tspeaker\ttrigger\twhen\tspanish\tenglish",
                "t_orbit\tt_report\tt_report\t1\tkerbal_a\treport\torbit\tEn órbita.\tIn orbit.",
                "t_landed\tt_report\tt_report\t1\tkerbal_a\treport\tlanded\tEn tierra.\tLanded.",
                "t_bad\tt_report\tt_report\t1\tkerbal_a\treport\taltitude>5\tArriba.\tUp.",
            }, "t.tsv", errors);
            // The row number counts the header as row 1, so the fourth input row is reported as
            // t.tsv:4.
            Assert.Equal(new[] { "t.tsv:4: invalid condition altitude>5" }, errors);
            DialogueLine line = Assert.Single(t.Lines);
            // The rejected row is dropped, and the orbit and landed rows remain as the two
            // alternatives.
            Assert.Equal(2, line.Alternatives.Count);
            // When tag_landed is set to 1, only alternative 1, the landed row, matches.
            Assert.Equal(new[] { 1 }, line.Matching(new Dictionary<string, double> { { "tag_landed", 1 } }, new Dictionary<string, string[]>()));
            // When no variables are set, no alternative matches, not even the orbit row.
            Assert.Empty(line.Matching(new Dictionary<string, double>(), new Dictionary<string, string[]>()));
        }

        [Fact]
        public void ActionGroupsSayTheirConfiguredLines()
        {
            Run.Fresh();
            try
            {
                // In the editor, Custom 1 is given a preset line before flight. Gear gets no line,
                // and the Light group is fired after "probe".
                string o = Run.Lines("scene mainmenu", "scene editor", "launcher", "click Custom 1", "click Choose preset", "click Add", "frames 2",
                    "scene flight", "frames 150", "fire ag Custom01", "wait 4", "fire ag Gear", "probe", "frames 150", "fire ag Light", "wait 4");
                Assert.Contains("Action group Custom 1: \"Group activated.\"", o);
                Assert.Contains("[subtitle] Group activated.", o);
                // This checks the reply as well as the line, so one action group produces two
                // spoken parts.
                Assert.Contains("Action group Custom 1: Mission Control answers \"Copy.\"", o);
                // Nothing on the ship is bound to Gear, so it says nothing.
                Assert.DoesNotContain("Action group Gear", o);
                Assert.Contains("[subtitle] [beeps lights on]", o);
            }
            finally { EditorLogic.fetch = null; }
        }
    }
}
