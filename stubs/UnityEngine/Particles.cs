// Stand-in for UnityEngine.ParticleSystem and ParticleSystemRenderer: settings and play state are stored; no particles are simulated.
namespace UnityEngine
{
    public sealed class ParticleSystem : Component
    {
        public ParticleSystem()
        {
            main = new MainModule(this);
            emission = new EmissionModule();
        }

        public MainModule main { get; private set; }

        public EmissionModule emission { get; private set; }

        public bool isPlaying { get; private set; }

        public bool isPaused { get; private set; }

        public void Play(bool withChildren)
        {
            isPlaying = true;
            isPaused = false;
            if (withChildren)
            {
                foreach (var child in Children())
                {
                    child.Play(false);
                }
            }
        }

        /// <summary>
        /// stopBehavior changes nothing here and is only passed on to the children; in Unity,
        /// StopEmitting lets live particles finish, while StopEmittingAndClear removes them at
        /// once.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            isPlaying = false;
            if (withChildren)
            {
                foreach (var child in Children())
                {
                    child.Stop(false, stopBehavior);
                }
            }
        }

        private System.Collections.Generic.IEnumerable<ParticleSystem> Children() =>
            gameObject.GetComponentsInChildren<ParticleSystem>(true).Where(p => p != this);

        internal override Object ShallowClone()
        {
            var copy = (ParticleSystem)base.ShallowClone();
            copy.main = main.CopyFor(copy);
            copy.emission = new EmissionModule { enabled = emission.enabled, rateOverTime = emission.rateOverTime };
            return copy;
        }

        public sealed class MainModule : Il2CppSystem.Object
        {
            internal MainModule(ParticleSystem owner)
            {
                Owner = owner;
            }

            internal ParticleSystem Owner { get; }

            public MinMaxGradient startColor { get; set; } = new(Color.white);

            public MinMaxCurve startSize { get; set; } = new(1f);

            public MinMaxCurve startSpeed { get; set; } = new(5f);

            public MinMaxCurve startLifetime { get; set; } = new(5f);

            public float duration { get; set; } = 5f;

            public bool loop { get; set; } = true;

            public bool playOnAwake { get; set; } = true;

            public int maxParticles { get; set; } = 1000;

            public float simulationSpeed { get; set; } = 1f;

            public ParticleSystemSimulationSpace simulationSpace { get; set; }

            internal MainModule CopyFor(ParticleSystem owner) => new(owner)
            {
                startColor = startColor,
                startSize = startSize,
                startSpeed = startSpeed,
                startLifetime = startLifetime,
                duration = duration,
                loop = loop,
                playOnAwake = playOnAwake,
                maxParticles = maxParticles,
                simulationSpeed = simulationSpeed,
                simulationSpace = simulationSpace,
            };
        }

        public sealed class EmissionModule : Il2CppSystem.Object
        {
            public bool enabled { get; set; } = true;

            public MinMaxCurve rateOverTime { get; set; } = new(10f);
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color)
            {
                mode = ParticleSystemGradientMode.Color;
                this.color = color;
                colorMin = color;
                colorMax = color;
            }

            public MinMaxGradient(Color min, Color max)
            {
                mode = ParticleSystemGradientMode.TwoColors;
                color = max;
                colorMin = min;
                colorMax = max;
            }

            public ParticleSystemGradientMode mode { get; set; }

            public Color color { get; set; }

            public Color colorMin { get; set; }

            public Color colorMax { get; set; }
        }

        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant)
            {
                this.constant = constant;
                constantMin = constant;
                constantMax = constant;
            }

            public float constant { get; set; }

            public float constantMin { get; set; }

            public float constantMax { get; set; }
        }
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear,
        StopEmitting,
    }

    public enum ParticleSystemGradientMode
    {
        Color,
        Gradient,
        TwoColors,
        TwoGradients,
        RandomColor,
    }

    public enum ParticleSystemSimulationSpace
    {
        Local,
        World,
        Custom,
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
    }
}
