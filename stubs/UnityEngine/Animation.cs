// Stand-in for UnityEngine's Animator, particle systems and LOD groups (the real engine can't be had here; animation and effects are no-ops).
using System;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public AnimatorControllerParameterType type { get; set; }
    }

    public class Avatar : Object
    {
        public bool isHuman { get; set; }
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    public class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }
        public bool applyRootMotion { get; set; }
        public bool fireEvents { get; set; } = true;
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];
        /// <summary>
        /// A 5381-seeded times-33 hash over the characters; Unity computes its own hash, so values
        /// here need not match the engine's for the same name.
        /// </summary>
        public static int StringToHash(string name) { unchecked { int h = 5381; foreach (char c in name) h = h * 33 + c; return h; } }
        /// <summary>
        /// This call and the ones below it, up to Rebind, do nothing, and HasState always gives
        /// false; Unity's Animator changes its parameters and states through them.
        /// </summary>
        public void SetTrigger(string name) { }
        public void ResetTrigger(string name) { }
        public void SetBool(string name, bool value) { }
        public void SetFloat(string name, float value) { }
        public void SetFloat(string name, float value, float dampTime, float deltaTime) { }
        public void SetInteger(string name, int value) { }
        public bool HasState(int layerIndex, int stateID) => false;
        public void Play(int stateNameHash) { }
        public void Play(int stateNameHash, int layer, float normalizedTime) { }
        public void Update(float deltaTime) { }
        public void Rebind() { }
    }

    public struct ParticleSystemMinMaxGradient
    {
        public Color color;
        public static implicit operator ParticleSystemMinMaxGradient(Color color) => new ParticleSystemMinMaxGradient { color = color };
    }

    public class ParticleSystem : Component
    {
        Color m_startColor = Color.white;
        bool m_playOnAwake = true;
        float m_startSizeMultiplier = 1f, m_rateMultiplier = 1f;

        public struct MainModule
        {
            internal ParticleSystem m_ps;
            public ParticleSystemMinMaxGradient startColor { get => m_ps.m_startColor; set => m_ps.m_startColor = value.color; }
            public bool playOnAwake { get => m_ps.m_playOnAwake; set => m_ps.m_playOnAwake = value; }
            public float startSizeMultiplier { get => m_ps.m_startSizeMultiplier; set => m_ps.m_startSizeMultiplier = value; }
        }

        public struct EmissionModule
        {
            internal ParticleSystem m_ps;
            public float rateOverTimeMultiplier { get => m_ps.m_rateMultiplier; set => m_ps.m_rateMultiplier = value; }
        }

        public MainModule main => new MainModule { m_ps = this };
        public EmissionModule emission => new EmissionModule { m_ps = this };
        /// <summary>
        /// Does nothing, unlike Unity, which advances the particles by t.
        /// </summary>
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep) { }
    }

    public class ParticleSystemRenderer : Renderer { }

    public enum LODFadeMode { None, CrossFade, SpeedTree }

    public struct LOD
    {
        public Renderer[] renderers;
    }

    public class LODGroup : Component
    {
        LOD[] m_lods = new LOD[0];
        public bool enabled { get; set; } = true;
        public LODFadeMode fadeMode { get; set; }
        public bool animateCrossFading { get; set; }
        public Vector3 localReferencePoint { get; set; }
        public float size { get; set; } = 1f;
        public LOD[] GetLODs() => (LOD[])m_lods.Clone();
        public void SetLODs(LOD[] lods) => m_lods = (LOD[])lods.Clone();
        public void ForceLOD(int index) { }
    }
}
