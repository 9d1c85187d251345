using Xunit;

namespace Veldalix.Tests
{
    public class StartTests
    {
        [Fact]
        public void FlightStartsTheAddonAndOpensTheGate()
        {
            string o = Run.Lines("scene mainmenu", "scene flight", "frames 2");
            Assert.Contains("Started. Mute hotkey", o);
            Assert.Contains("Gate open", o);
        }
    }
}
