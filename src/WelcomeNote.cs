/*
 * Shows a one-time welcome popup at the Space Centre. Start waits two seconds, then Show reads the
 * saved settings, marks the note as shown and opens a dialog whose text comes from Text, including
 * the current mute key combination. Exceptions in either step are logged rather than thrown.
 */
using UnityEngine;

namespace Veldalix
{
    /// <summary>
    /// With the second argument true, KSP creates this addon only once per game session, so Start
    /// runs at most once for each launch of the game.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.SpaceCentre, true)]
    public sealed class WelcomeNote : MonoBehaviour
    {
        private const float ShowDelay = 2f;

        private void Start()
        {
            try
            {
                // Invoke looks the method up by this name string, so renaming Show without
                // changing the string means the note is silently never shown.
                Invoke("Show", ShowDelay);
            }
            catch (System.Exception e)
            {
                Log.Exception("WelcomeNote.Start", e);
            }
        }

        // Once, on the first run. The flag is saved before the popup spawns, so the note
        // does not come back on a later start. Any answer counts as read.
        private void Show()
        {
            try
            {
                Settings s = Settings.Load();
                // A failed load returns before the flag is set, so settings that could not be read
                // are never overwritten with a saved flag.
                if (s.loadFailed || s.welcomeShown)
                    return;
                s.welcomeShown = true;
                s.Save();
                var opt = new MultiOptionDialog("VeldalixWelcome", Text(s), "Veldalix 1.0.1", HighLogic.UISkin,
                    new DialogGUIBase[] { new DialogGUIButton("Got it", () => { }, true) });
                PopupDialog.SpawnPopupDialog(new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), opt, false,
                    HighLogic.UISkin, true, string.Empty);
                Log.Info("Welcome note shown");
            }
            catch (System.Exception e)
            {
                Log.Exception("WelcomeNote.Show", e);
            }
        }

        private static string Text(Settings s)
        {
            // The modifier prefix is dropped when it is KeyCode.None. LeftControl with M gives
            // "LeftControl+M", while no modifier with M gives just "M".
            string key = (s.MuteModifierCode == KeyCode.None ? string.Empty : s.MuteModifierCode + "+") + s.MuteKeyCode;
            return "Your crew, Mission Control and your probes now talk on the radio, with subtitles."
                + "\n\nThe settings are behind the Veldalix button in the toolbar during a flight."
                + " In the VAB and SPH the Veldalix button sets up voicelines for action groups."
                + "\n\nThe voices are made on this computer, nothing goes online."
                + " The first lines of a flight can take a moment while the voices load."
                + "\n\n" + key + " mutes or unmutes Veldalix during a flight."
                + "\n\nSomething wrong? Lines starting with [Veldalix] in KSP.log help a lot in a bug report.";
        }
    }
}
