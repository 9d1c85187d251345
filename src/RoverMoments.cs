namespace Veldalix
{
    // Pure detector over the rover's own physics: when to speak and which
    // family of line the moment is. No clock of its own: the caller owns dt
    // and the wheel facts.
    public class RoverMoments
    {
        public float fastTime;
        public float idleTime;
        public float cooldown;
        bool airDone;
        bool tiltDone;

        public void Reset()
        {
            fastTime = idleTime = cooldown = 0f;
            airDone = tiltDone = false;
        }

        // At most one moment per call; air and tilt re-arm only once the value
        // falls well below its threshold, so a flicker drives nothing.
        public string Update(float dt, bool rover, bool landed, float speed,
            float airTime, float tiltDeg, Tuning tu)
        {
            // NaN or negative dt would corrupt the timers, so it is treated as no time passed.
            if (float.IsNaN(dt) || dt < 0f) dt = 0f;
            // The cooldown keeps running even off the rover, so leaving and re-entering does not
            // skip it.
            if (cooldown > 0f) cooldown -= dt;
            if (!rover)
            {
                fastTime = idleTime = 0f;
                airDone = tiltDone = false;
                return null;
            }
            fastTime = speed > tu.roverFastSpeed ? fastTime + dt : 0f;
            // 0.3 is the speed below which a landed rover counts as idle.
            idleTime = landed && speed < 0.3f ? idleTime + dt : 0f;
            // Air re-arms at half the threshold and tilt at 60%, giving a hysteresis band, e.g. a
            // 2 s air threshold re-arms only under 1 s.
            if (airTime < tu.roverAirSec * 0.5f) airDone = false;
            if (tiltDeg < tu.roverTiltDeg * 0.6f) tiltDone = false;

            string ev = null;
            // The order sets priority: air beats tilt, tilt beats fast, fast beats idle.
            if (!airDone && airTime >= tu.roverAirSec) { airDone = true; ev = "air"; }
            else if (!tiltDone && landed && tiltDeg >= tu.roverTiltDeg) { tiltDone = true; ev = "tilt"; }
            else if (fastTime >= tu.roverFastSec) { fastTime = 0f; ev = "fast"; }
            else if (idleTime >= tu.roverIdleSec) { idleTime = 0f; ev = "idle"; }

            // A moment found during cooldown is still consumed: its flag or timer is already
            // reset, so it is lost and not deferred.
            if (ev == null || cooldown > 0f) return null;
            cooldown = tu.roverMomentCooldown;
            return ev;
        }
    }
}
