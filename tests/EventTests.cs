using Xunit;

namespace Veldalix.Tests
{
    /// <summary>Event callouts and game-event reactions, and the rules they rest on.</summary>
    public class EventTests
    {
        // The closed-gate final call: an expired older entry removed during the search must not
        // shift the chosen one (it took the wrong event or threw).
        [Fact]
        public void FinalCallSkipsAnExpiredOlderEventAndSaysTheLiveOne()
        {
            Run.Lines("scene mainmenu", "scene flight", "frames 100", "fire pause");
            ChatterDirector d = UnityEngine.Object.FindObjectOfType<VeldalixAddon>().director;
            d.PlayEvent(EventWatchers.Make("vessel_lost", "tense", "any", "", false, 1f, 6));
            d.PlayEvent(EventWatchers.Make("crew_lost", "tense", "any", "", false, 60f, 6));
            string o = Run.Lines("seconds 2", "fire destroyed", "fire unpause", "seconds 10");
            System.IO.File.WriteAllText("/tmp/ev/t/o.txt", o);
            Assert.Contains("Event vessel_lost expired after 1 s", o);
            Assert.Contains("Final call (crew_lost) done", o);
        }
    }
}
