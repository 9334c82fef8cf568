// Stand-in for UnityEngine's Animator, Animation, StateMachineBehaviour and ParticleSystem: they keep the
// parameters, states and play flags set on them; nothing is animated or simulated.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Parameter setters store values in dictionaries keyed by StringToHash, so the string and hash
    /// overloads reach the same entry, and each ParticleSystem call with withChildren acts on every
    /// system GetComponentsInChildren returns.
    /// </summary>
    public class RuntimeAnimatorController : Object { }

    public struct AnimatorStateInfo
    {
        internal float m_NormalizedTime;
        public float normalizedTime => m_NormalizedTime;
        /// <summary>
        /// These are fixed values here, whereas Unity reports the playing state's real length,
        /// speed, looping and path hash.
        /// </summary>
        public float length => 0f;
        public float speed => 1f;
        public bool loop => false;
        public int fullPathHash => 0;
    }

    /// <summary>Keeps bool/float/int parameters (a trigger is a bool that SetTrigger sets and ResetTrigger clears) and the last state played.</summary>
    public class Animator : Behaviour
    {
        readonly Dictionary<int, bool> m_Bools = new Dictionary<int, bool>();
        readonly Dictionary<int, float> m_Floats = new Dictionary<int, float>();
        readonly Dictionary<int, int> m_Ints = new Dictionary<int, int>();
        int m_State;
        float m_StateTime;

        public float speed { get; set; } = 1f;

        /// <summary>A stable hash of the name (FNV-1a), the same in every run.</summary>
        public static int StringToHash(string name)
        {
            unchecked
            {
                uint h = 2166136261;
                foreach (char c in name ?? "") { h ^= c; h *= 16777619; }
                return (int)h;
            }
        }

        public void SetBool(string name, bool value) => m_Bools[StringToHash(name)] = value;
        public void SetBool(int id, bool value) => m_Bools[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => m_Bools.TryGetValue(id, out var v) && v;
        public void SetTrigger(string name) => SetBool(name, true);
        public void SetTrigger(int id) => SetBool(id, true);
        public void SetFloat(string name, float value) => m_Floats[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => m_Floats[id] = value;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => m_Floats.TryGetValue(id, out var v) ? v : 0f;
        public void SetInteger(string name, int value) => m_Ints[StringToHash(name)] = value;
        public void SetInteger(int id, int value) => m_Ints[id] = value;
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => m_Ints.TryGetValue(id, out var v) ? v : 0;

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(StringToHash(stateName), layer, normalizedTime);
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            m_State = stateNameHash;
            m_StateTime = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime;
        }
    }

    /// <summary>Play marks it playing (the clip name is kept) until Stop.</summary>
    public sealed class Animation : Behaviour
    {
        string m_Playing;
        public bool isPlaying => m_Playing != null;
        /// <summary>
        /// This returns true even when no clip is set, where Unity returns false when no animation
        /// can be played.
        /// </summary>
        public bool Play() { m_Playing = m_Playing ?? ""; return true; }
        public bool Play(string animation) { m_Playing = animation ?? ""; return true; }
        public void Stop() => m_Playing = null;
        public void Stop(string name) { if (m_Playing == name) m_Playing = null; }
    }

    public abstract class StateMachineBehaviour : ScriptableObject
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateMachineExit(Animator animator, int stateMachinePathHash) { }
    }

    /// <summary>Play marks it (and, by default, the systems under it) playing until Stop; Emit counts particles until Clear.</summary>
    public sealed class ParticleSystem : Component
    {
        bool m_Playing;
        int m_Count;
        public bool isPlaying => m_Playing;

        IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>() : new[] { this };
        public void Play() => Play(true);
        public void Play(bool withChildren) { foreach (var p in Systems(withChildren)) p.m_Playing = true; }
        public void Stop() => Stop(true);
        public void Stop(bool withChildren) { foreach (var p in Systems(withChildren)) p.m_Playing = false; }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { foreach (var p in Systems(withChildren)) p.m_Count = 0; }
        public bool IsAlive() => IsAlive(true);
        public bool IsAlive(bool withChildren) { foreach (var p in Systems(withChildren)) if (p.m_Playing || p.m_Count > 0) return true; return false; }
    }
}
