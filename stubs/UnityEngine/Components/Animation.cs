// Stand-in for UnityEngine.Animator, Animation and ParticleSystem (Unity animation and effects): they draw nothing; an Animator takes its parameters and states, an Animation plays for its length, a ParticleSystem keeps its module values, is playing and alive for its duration and lifetime and sends OnParticleSystemStopped when it ends.
using System.Collections.Generic;
using UnityEngine.LowLevel;
using LowLevelLoop = UnityEngine.LowLevel.PlayerLoop;

namespace UnityEngine
{
    public sealed class Animator : Behaviour
    {
        public bool keepAnimatorStateOnDisable { get; set; }

        public static int StringToHash(string name)
        {
            unchecked
            {
                int hash = (int)2166136261;
                foreach (char ch in name) hash = (hash ^ ch) * 16777619;
                return hash;
            }
        }

        // Parameters and states drive no pose here.
        public void SetTrigger(int id) { }
        public void SetTrigger(string name) { }
        public void SetBool(int id, bool value) { }
        public void SetBool(string name, bool value) { }
        public void SetFloat(int id, float value) { }
        public void Play(int stateNameHash, int layer, float normalizedTime) { }
        public void Update(float deltaTime) { }
        public void Rebind() { }
    }

    public sealed class Animation : Behaviour
    {
        // Host-set (Host.SetField): the length in seconds of the default clip; 0 means no clip.
        float m_Length = 0f;
        float m_End = float.NegativeInfinity;

        public bool isPlaying => Time.time < m_End;

        public bool Play()
        {
            if (m_Length <= 0f) return false;
            m_End = Time.time + m_Length;
            return true;
        }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public sealed class ParticleSystem : Component
    {
        // Host-set values of the prefab's modules (Host.SetField), with Unity's defaults.
        bool m_Loop = true;
        float m_Duration = 5f, m_StartLifetime = 5f, m_SimulationSpeed = 1f;
        bool m_EmissionEnabled = true;
        MinMaxGradient m_StartColor = Color.white;

        bool m_Playing;
        float m_PlayTime, m_AliveUntil = float.NegativeInfinity;

        static readonly HashSet<ParticleSystem> s_Live = new();
        struct Ticker { }

        public struct MinMaxGradient
        {
            internal Color m_Color;
            public static implicit operator MinMaxGradient(Color color) => new() { m_Color = color };
        }

        public struct MainModule
        {
            internal ParticleSystem m_System;
            public bool loop => m_System.m_Loop;
            public float simulationSpeed { get => m_System.m_SimulationSpeed; set => m_System.m_SimulationSpeed = value; }
            public MinMaxGradient startColor { get => m_System.m_StartColor; set => m_System.m_StartColor = value; }
        }

        public struct EmissionModule
        {
            internal ParticleSystem m_System;
            public bool enabled { get => m_System.m_EmissionEnabled; set => m_System.m_EmissionEnabled = value; }
        }

        public MainModule main => new() { m_System = this };
        public EmissionModule emission => new() { m_System = this };

        float EmitEnd => m_Loop ? float.PositiveInfinity : m_PlayTime + m_Duration;
        public bool isPlaying => m_Playing && Time.time < EmitEnd + m_StartLifetime;
        public bool isEmitting => m_Playing && Time.time < EmitEnd;
        public float time => !m_Playing ? 0f : m_Loop && m_Duration > 0f ? (Time.time - m_PlayTime) % m_Duration : Mathf.Min(Time.time - m_PlayTime, m_Duration);

        public bool IsAlive(bool withChildren = true)
        {
            foreach (var ps in Systems(withChildren)) if (ps.isPlaying || Time.time < ps.m_AliveUntil) return true;
            return false;
        }

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            foreach (var ps in Systems(withChildren))
            {
                if (ps.isPlaying) continue;
                ps.m_Playing = true;
                ps.m_PlayTime = Time.time;
                s_Live.Add(ps);
            }
            EnsureTicker();
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var ps in Systems(withChildren))
            {
                if (ps.m_Playing) ps.m_AliveUntil = Mathf.Min(Time.time, ps.EmitEnd) + ps.m_StartLifetime;
                ps.m_Playing = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.m_AliveUntil = float.NegativeInfinity;
            }
        }

        public void Clear(bool withChildren = true)
        {
            // A playing system is left as it is, unlike Unity, whose Clear removes the current
            // particles even while the system keeps playing.
            foreach (var ps in Systems(withChildren)) if (!ps.m_Playing) ps.m_AliveUntil = float.NegativeInfinity;
        }

        IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>() : new[] { this };

        // Each frame: a system whose particles are all gone sends OnParticleSystemStopped; one on an inactive object is cleared.
        static void Tick()
        {
            foreach (var ps in new List<ParticleSystem>(s_Live))
            {
                if (!ps || !ps.gameObject.activeInHierarchy)
                {
                    s_Live.Remove(ps);
                    if (ps) { ps.m_Playing = false; ps.m_AliveUntil = float.NegativeInfinity; }
                    continue;
                }
                if (ps.IsAlive(false)) continue;
                s_Live.Remove(ps);
                ps.m_Playing = false;
                // The message goes to every finished system here, while Unity sends
                // OnParticleSystemStopped only when the main module's stopAction is Callback.
                ps.gameObject.SendMessage("OnParticleSystemStopped", null, SendMessageOptions.DontRequireReceiver);
            }
        }

        static void EnsureTicker()
        {
            var loop = LowLevelLoop.GetCurrentPlayerLoop();
            if (loop.subSystemList == null) return;
            for (int i = 0; i < loop.subSystemList.Length; i++)
            {
                if (loop.subSystemList[i].type != typeof(global::UnityEngine.PlayerLoop.PreLateUpdate)) continue;
                var systems = new List<PlayerLoopSystem>(loop.subSystemList[i].subSystemList ?? new PlayerLoopSystem[0]);
                if (systems.Exists(s => s.type == typeof(Ticker))) return;
                systems.Add(new PlayerLoopSystem { type = typeof(Ticker), updateDelegate = Tick });
                loop.subSystemList[i].subSystemList = systems.ToArray();
                LowLevelLoop.SetPlayerLoop(loop);
                return;
            }
        }
    }
}
