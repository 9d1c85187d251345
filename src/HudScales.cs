/*
 * Holds five HUD scale factors; Sanitized returns a corrected copy built field by field through
 * Fix and leaves the original value unchanged.
 */
namespace Veldalix
{
    // The settable HUD scales. Sanitized maps invalid values to 1 and clamps the rest
    // to [0.3, 3].
    public struct HudScales
    {
        public float ui;
        public float navball;
        public float staging;
        public float time;
        public float crew;

        public HudScales(float ui, float navball, float staging, float time, float crew)
        {
            this.ui = ui;
            this.navball = navball;
            this.staging = staging;
            this.time = time;
            this.crew = crew;
        }

        public static HudScales One
        {
            get { return new HudScales(1f, 1f, 1f, 1f, 1f); }
        }

        public HudScales Sanitized()
        {
            return new HudScales(Fix(ui), Fix(navball), Fix(staging), Fix(time), Fix(crew));
        }

        static float Fix(float v)
        {
            // Zero or negative input gives 1, not the 0.3 floor. For example, 0 gives 1, 0.1 gives
            // 0.3 and 5 gives 3.
            if (float.IsNaN(v) || float.IsInfinity(v) || v <= 0f) return 1f;
            return v < 0.3f ? 0.3f : v > 3f ? 3f : v;
        }
    }
}
