using System;
using UnityEngine;

namespace Veldalix
{
    // A RasterPropMonitor page handler that shows the subtitle log. screenWidth and
    // screenHeight clamp the page, and topRows moves it down that many rows.
    public class RpmCommsPage : InternalModule
    {
        [KSPField] public int screenWidth;    // Columns this terminal can show; 0 = use RPM's.
        [KSPField] public int screenHeight;   // Rows this terminal can show; 0 = use RPM's.
        [KSPField] public int topRows;        // Blank rows above this terminal's header.

        // RPM button ids; -1 = none.
        [KSPField] public int countdownButton = -1;            // Enter
        [KSPField] public string countdownButtonName = "ENTER";
        [KSPField] public int scrollUpButton = -1;             // UP
        [KSPField] public int scrollDownButton = -1;           // DOWN

        [KSPField] public string pageTitle = string.Empty;     // Empty = a generated "Comms" title.

        private readonly RpmLine[] lines = new RpmLine[32];
        private RpmUnicodeOverlay unicodeOverlay;
        private string response = string.Empty;
        private string displayResponse = string.Empty;
        private int lastVersion = -1, lastLive = -1, lastW = -1, lastH = -1, lastFlags = -1;
        private int lastCount = -1, lastAdded = -1, lastScroll = -1;
        private string footerStart, footerStop;
        private int scroll;             // Newer lines below the visible window.
        private bool olderHidden;       // Scrolling on may reveal another logged line.
        private Subtitles lastSource;   // Another flight's log carries the same count and version.
        private bool failed;

        public string ShowComms(int width, int height)
        {
            // After any exception the page stays frozen on its last rendered text and is never
            // rebuilt.
            if (failed) return displayResponse;
            try
            {
                var requestedWidth = width;
                var requestedHeight = height;
                // Width and height are narrowed only for layout; the overlay still receives the
                // size RPM asked for.
                if (screenWidth > 0) width = Math.Min(width, screenWidth);
                if (screenHeight > 0) height = Math.Min(height, screenHeight);
                var addon = VeldalixAddon.Instance;
                var settings = addon != null ? addon.settings : null;
                var source = addon != null ? addon.subtitles : null;
                // Fold every setting into one integer: 1 off, 2 on, +4 speaker, +8 colour.
                var flags = settings == null || source == null ? 0
                    : !settings.subtitles ? 1
                    : 2 + (settings.subtitleSpeaker ? 4 : 0) + (settings.subtitleColors ? 8 : 0);

                var count = 0;
                var liveMask = 0;
                if ((flags & 2) != 0)
                {
                    count = source.CopyLog(lines);
                    for (var i = 0; i < count; i++)
                    {
                        // One bit per log line, so a change in which lines are live forces a
                        // redraw; this holds for up to 32 lines, the size of the lines buffer.
                        if (lines[i].live) liveMask |= 1 << i;
                    }
                    // Lines logged while scrolled back keep the view in place.
                    if (lastAdded >= 0 && ReferenceEquals(source, lastSource))
                        scroll = RpmPageText.KeepPlace(scroll, source.LogAdded - lastAdded, count);
                    lastAdded = source.LogAdded;
                }
                scroll = RpmPageText.ClampScroll(scroll, count);
                var countdownState = CountdownState(addon);
                var version = source != null ? source.LogVersion : -1;
                // The page is rebuilt only when one of its inputs changes, so otherwise unchanged
                // calls cost almost nothing.
                if (version == lastVersion && liveMask == lastLive && flags == lastFlags
                    && width == lastW && height == lastH && countdownState == lastCount
                    && scroll == lastScroll && ReferenceEquals(source, lastSource)) return displayResponse;
                lastVersion = version;
                lastLive = liveMask;
                lastFlags = flags;
                lastW = width;
                lastH = height;
                lastCount = countdownState;
                lastScroll = scroll;
                lastSource = source;

                // The footer labels name the configured button.
                if (footerStart == null)
                {
                    footerStart = "Start countdown (" + countdownButtonName + ")";
                    footerStop = "Stop countdown (" + countdownButtonName + ")";
                }
                var footer = countdownState == 2 ? footerStop : countdownState == 1 ? footerStart : null;
                if (scroll > 0)
                {
                    // While scrolled back, the scroll hint replaces the countdown footer.
                    footer = scroll + (scroll == 1 ? " newer line" : " newer lines") + " below (DOWN)";
                }
                var page = (flags & 1) != 0 ? RpmPageText.Off(width, pageTitle)
                    : RpmPageText.Build(lines, count - scroll, width, height, pageTitle,
                        (flags & 4) != 0, (flags & 8) != 0, footer, out olderHidden);
                // The off page has no history to scroll through.
                if ((flags & 1) != 0) olderHidden = false;
                response = RpmPageText.Pad(page, topRows);
                displayResponse = unicodeOverlay != null
                    ? unicodeOverlay.SetPage(response, requestedWidth, requestedHeight)
                    : response;
            }
            catch (Exception e)
            {
                failed = true;
                Log.Exception("RPM comms page", e);
            }
            return displayResponse;
        }

        public void HandlerReferences(MonoBehaviour pageHandler, MonoBehaviour backgroundHandler)
        {
            var next = backgroundHandler as RpmUnicodeOverlay;
            if (ReferenceEquals(next, unicodeOverlay)) return;

            unicodeOverlay = next;
            // A value that version never takes, so the next ShowComms call redraws for the new
            // overlay.
            lastVersion = -999; // Refresh the existing page once the new quad handler initializes.
        }

        // Scroll and countdown buttons; any other button is ignored.
        public void ButtonProcessor(int buttonID)
        {
            if (buttonID < 0) return;
            Log.Info("RPM comms page: button " + buttonID);

            if (buttonID == scrollUpButton)
            {
                // Scrolling up is allowed only when Build reported older text above the window,
                // one step for each rendered page.
                if (olderHidden)
                {
                    scroll++;
                    olderHidden = false;
                }
                return;
            }
            if (buttonID == scrollDownButton)
            {
                if (scroll > 0) scroll--;
                return;
            }
            if (buttonID != countdownButton) return;

            try
            {
                var addon = VeldalixAddon.Instance;
                if (addon == null) return;
                Log.Info("Countdown button on an RPM screen");
                addon.ToggleCountdown();
            }
            catch (Exception e)
            {
                Log.Exception("RPM countdown button", e);
            }
        }

        // Entering the page catches up; an open page already re-renders on every log line.
        public void PageActive(bool active, int pageNumber)
        {
            if (active) scroll = 0;
        }

        // 0 = no countdown prompt, 1 = can start, 2 = running.
        private int CountdownState(VeldalixAddon host)
        {
            // No prompt appears when no button is configured or no countdown exists.
            if (countdownButton < 0 || host == null || host.countdown == null) return 0;
            if (host.countdown.Running) return 2;
            // Shows "Start" only when WhyNot finds no reason against counting down the active
            // vessel.
            return host.countdown.WhyNot(FlightGlobals.ActiveVessel) == null ? 1 : 0;
        }
    }
}
