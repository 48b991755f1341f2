// Stand-in for Unity's particle module: a ParticleSystem holds its main settings (Unity's defaults: looping,
// 5 s duration, no start delay, 5 s lifetime, 1000 particles at most) and the particles emitted or set on it;
// they do not move or age.
// MainModule, as in Unity, is a view that writes through to its system.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemCurveMode { Constant, Curve }
    public enum ParticleSystemStopBehavior { StopEmitting }

    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMax;
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMax = constant; }
            public static implicit operator MinMaxCurve(float constant) { return new MinMaxCurve(constant); }
        }

        public struct MainModule
        {
            readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }
            public bool loop { get { return system.loop; } set { system.loop = value; } }
            public int maxParticles { get { return system.maxParticles; } set { system.maxParticles = value; } }
            public MinMaxCurve startLifetime { get { return system.startLifetime; } set { system.startLifetime = value; } }
            public float duration { get { return system.duration; } set { system.duration = value; } }
            public MinMaxCurve startDelay { get { return system.startDelay; } set { system.startDelay = value; } }
        }

        public struct Particle
        {
            public Vector3 position;
            public float startSize;
            public Color32 startColor;
            public float GetCurrentSize(ParticleSystem system) { return startSize; }
            public Color32 GetCurrentColor(ParticleSystem system) { return startColor; }
        }

        bool loop = true;
        int maxParticles = 1000;
        MinMaxCurve startLifetime = 5f;
        float duration = 5f;
        MinMaxCurve startDelay = 0f;
        List<Particle> particles = new List<Particle>();
        [NonSerialized] bool emitting = true;

        public MainModule main { get { return new MainModule(this); } }
        public bool isEmitting { get { return emitting; } }
        public int particleCount { get { return particles.Count; } }

        public void Emit(int count)
        {
            for (int i = 0; i < count && particles.Count < maxParticles; i++)
                particles.Add(new Particle { position = transform.position, startSize = 1f, startColor = Color.white });
        }
        public int GetParticles(Particle[] particles)
        {
            int n = Math.Min(particles.Length, this.particles.Count);
            this.particles.CopyTo(0, particles, 0, n);
            return n;
        }
        public void SetParticles(Particle[] particles, int size)
        {
            this.particles = new List<Particle>(particles);
            this.particles.RemoveRange(size, this.particles.Count - size);
        }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem ps in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this })
                ps.emitting = false;
        }
    }
}
