/*
 * Stand-in for Unity's ParticleSystem as plain data: the main, emission, colour-over-lifetime,
 * colour-by-speed, trails and texture-sheet modules are structs that read and write through to the
 * system, and MinMaxGradient holds a colour, two colours, a gradient or two gradients.
 */
namespace UnityEngine
{
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemScalingMode { Hierarchy, Local }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        private MinMaxGradient m_startColor = new MinMaxGradient(Color.white);
        private ParticleSystemScalingMode m_scalingMode = ParticleSystemScalingMode.Local;
        /// <summary>
        /// m_overLifetime, m_bySpeed and m_trails are never assigned, so those three modules always
        /// report enabled as false. In Unity each module's enabled can be set.
        /// </summary>
        private bool m_emission = true, m_overLifetime, m_bySpeed, m_trails, m_sheet;
        private MinMaxGradient m_lifetimeColor = new MinMaxGradient(new Gradient()), m_speedColor = new MinMaxGradient(new Gradient());
        private MinMaxGradient m_trailLifetime = new MinMaxGradient(Color.white), m_trailOverTrail = new MinMaxGradient(Color.white);

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule(this);
        public TrailModule trails => new TrailModule(this);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);

        public struct MainModule
        {
            private readonly ParticleSystem p;
            internal MainModule(ParticleSystem ps) { p = ps; }
            public MinMaxGradient startColor { get => p.m_startColor; set => p.m_startColor = value; }
            public ParticleSystemScalingMode scalingMode { get => p.m_scalingMode; set => p.m_scalingMode = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem p;
            internal EmissionModule(ParticleSystem ps) { p = ps; }
            public bool enabled { get => p.m_emission; set => p.m_emission = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem p;
            internal ColorOverLifetimeModule(ParticleSystem ps) { p = ps; }
            public bool enabled => p.m_overLifetime;
            public MinMaxGradient color { get => p.m_lifetimeColor; set => p.m_lifetimeColor = value; }
        }

        public struct ColorBySpeedModule
        {
            private readonly ParticleSystem p;
            internal ColorBySpeedModule(ParticleSystem ps) { p = ps; }
            public bool enabled => p.m_bySpeed;
            public MinMaxGradient color { get => p.m_speedColor; set => p.m_speedColor = value; }
        }

        public struct TrailModule
        {
            private readonly ParticleSystem p;
            internal TrailModule(ParticleSystem ps) { p = ps; }
            public bool enabled => p.m_trails;
            public MinMaxGradient colorOverLifetime { get => p.m_trailLifetime; set => p.m_trailLifetime = value; }
            public MinMaxGradient colorOverTrail { get => p.m_trailOverTrail; set => p.m_trailOverTrail = value; }
        }

        public struct TextureSheetAnimationModule
        {
            private readonly ParticleSystem p;
            internal TextureSheetAnimationModule(ParticleSystem ps) { p = ps; }
            public bool enabled { get => p.m_sheet; set => p.m_sheet = value; }
        }

        [System.Serializable]
        public struct MinMaxGradient
        {
            private Color m_colorMin, m_colorMax;
            private Gradient m_gradientMin, m_gradientMax;
            public ParticleSystemGradientMode mode { get; set; }

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; m_colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; m_colorMin = min; m_colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; m_gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; m_gradientMin = min; m_gradientMax = max; }

            public Color color => m_colorMax;
            public Color colorMin => m_colorMin;
            public Color colorMax => m_colorMax;
            public Gradient gradient => m_gradientMax;
            public Gradient gradientMin => m_gradientMin;
            public Gradient gradientMax => m_gradientMax;
        }
    }
}
