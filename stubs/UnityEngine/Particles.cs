// Stand-in for Unity's particle systems: the settings the mod's loggers read, and play/stop state.
namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }

    public class ParticleSystem : Component
    {
        public class MinMaxCurve
        {
            public float constantMin, constantMax;
        }

        public class MinMaxGradient
        {
            public Color color = Color.white;
        }

        public class MainModule
        {
            public bool loop = true;
            public float duration = 5f;
            public MinMaxCurve startLifetime = new() { constantMin = 5f, constantMax = 5f };
            public MinMaxCurve startSpeed = new() { constantMin = 5f, constantMax = 5f };
            public MinMaxCurve startSize = new() { constantMin = 1f, constantMax = 1f };
            public MinMaxGradient startColor = new();
        }

        public class EmissionModule
        {
            public MinMaxCurve rateOverTime = new() { constantMin = 10f, constantMax = 10f };
            public int burstCount;
        }

        public class SubEmittersModule
        {
            public bool enabled;
        }

        public MainModule main = new();
        public EmissionModule emission = new();
        public SubEmittersModule subEmitters = new();
        public bool isPlaying { get; private set; }

        /// <summary>
        /// Play in this stub starts only this system, unlike Unity, whose Play() also starts child
        /// systems.
        /// </summary>
        public void Play() => isPlaying = true;

        /// <summary>
        /// The stop behaviour is ignored here, whereas Unity clears live particles for
        /// StopEmittingAndClear.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem ps in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this })
                ps.isPlaying = false;
        }
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials = new Material[0];
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
    }
}
