// Stand-in for small engine objects: ScriptableObject, Font and ParticleSystem.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            StandIn.EngineLoop.Awaken(so);
            return so;
        }
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public sealed class Font : Object
    {
        public string[] fontNames { get; set; } = new string[0];
        public int fontSize { get; private set; }
        public Font() { }
        public Font(string name) { this.name = name; }
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => CreateDynamicFontFromOSFont(new[] { fontname }, size);
        /// <summary>
        /// No operating-system font is loaded; the font only records the names and size asked for,
        /// and it takes the first name as its own.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font(fontnames.Length > 0 ? fontnames[0] : "") { fontNames = fontnames, fontSize = size };
    }

    /// <summary>A particle system keeps the particles emitted into it and ages them each frame it is asked.</summary>
    public sealed class ParticleSystem : Component
    {
        public struct Particle { public Vector3 position, velocity; public float startSize, startLifetime, remainingLifetime; public Color32 startColor; }

        public struct MinMaxGradient
        {
            public Color color { get; set; }
            public MinMaxGradient(Color color) { this.color = color; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct MinMaxCurve
        {
            public float constant { get; set; }
            public MinMaxCurve(float constant) { this.constant = constant; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MainModule
        {
            readonly ParticleSystem owner;
            internal MainModule(ParticleSystem owner) { this.owner = owner; }
            public MinMaxGradient startColor { get => owner.startColorValue; set => owner.startColorValue = value; }
            public float startSizeMultiplier { get => owner.startSizeValue; set => owner.startSizeValue = value; }
            public MinMaxCurve startSize { get => owner.startSizeValue; set => owner.startSizeValue = value.constant; }
            public float startLifetimeMultiplier { get => owner.startLifetimeValue; set => owner.startLifetimeValue = value; }
            public MinMaxCurve startLifetime { get => owner.startLifetimeValue; set => owner.startLifetimeValue = value.constant; }
            public int maxParticles { get => owner.maxParticlesValue; set => owner.maxParticlesValue = value; }
        }

        public struct EmitParams
        {
            internal bool hasPosition, hasVelocity, hasSize, hasLifetime, hasColor;
            Vector3 p, v; float s, l; Color32 c;
            public Vector3 position { get => p; set { p = value; hasPosition = true; } }
            public Vector3 velocity { get => v; set { v = value; hasVelocity = true; } }
            public float startSize { get => s; set { s = value; hasSize = true; } }
            public float startLifetime { get => l; set { l = value; hasLifetime = true; } }
            public Color32 startColor { get => c; set { c = value; hasColor = true; } }
        }

        internal MinMaxGradient startColorValue = new MinMaxGradient(Color.white);
        internal float startSizeValue = 1f, startLifetimeValue = 5f;
        internal int maxParticlesValue = 1000;
        readonly List<Particle> particles = new List<Particle>();
        float agedAt;

        public MainModule main => new MainModule(this);
        public int particleCount { get { Age(); return particles.Count; } }
        public bool isPlaying { get; private set; }
        /// <summary>
        /// Play and Stop only set isPlaying; particles appear only through Emit, while a playing
        /// Unity system also emits by itself from its emission module.
        /// </summary>
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
        public void Clear() => particles.Clear();
        public void Emit(int count) => Emit(new EmitParams(), count);
        public void Emit(EmitParams p, int count)
        {
            Age();
            for (int i = 0; i < count && particles.Count < maxParticlesValue; i++)
            {
                float life = p.hasLifetime ? p.startLifetime : startLifetimeValue;
                // Unset parameters fall back to the transform's position and zero velocity,
                // whereas Unity places and launches default particles through its shape module and
                // start speed.
                particles.Add(new Particle
                {
                    position = p.hasPosition ? p.position : transform.position, velocity = p.hasVelocity ? p.velocity : Vector3.zero,
                    startSize = p.hasSize ? p.startSize : startSizeValue, startLifetime = life, remainingLifetime = life,
                    startColor = p.hasColor ? p.startColor : (Color32)startColorValue.color
                });
            }
        }
        void Age()
        {
            float dt = Time.time - agedAt; agedAt = Time.time;
            if (dt <= 0f) return;
            for (int i = particles.Count - 1; i >= 0; i--)
            {
                Particle q = particles[i]; q.remainingLifetime -= dt; q.position += q.velocity * dt;
                if (q.remainingLifetime <= 0f) particles.RemoveAt(i); else particles[i] = q;
            }
        }
    }
}
