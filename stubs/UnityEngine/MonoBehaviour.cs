// Stand-in for UnityEngine's MonoBehaviour, coroutines and yield instructions, plus the hooks the host program drives them with (the real engine can't be had here).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> s_live = new List<MonoBehaviour>();
        internal bool m_awoken, m_started, m_onEnabled;
        internal List<Coroutine> m_routines = new List<Coroutine>();
        List<(string method, float at, float repeat)> m_invokes = new List<(string, float, float)>();

        internal static void Register(MonoBehaviour mb) { lock (s_live) s_live.Add(mb); }

        internal override void AfterClone()
        {
            m_awoken = m_started = m_onEnabled = false;
            m_routines = new List<Coroutine>();
            m_invokes = new List<(string, float, float)>();
        }

        internal override void RefreshActivation()
        {
            if (m_destroyed || m_go == null) return;
            bool active = m_go.activeInHierarchy;
            if (active && !m_awoken) { m_awoken = true; EngineHost.Send(this, "Awake"); if (m_destroyed) return; }
            if (active && enabled && !m_onEnabled) { m_onEnabled = true; EngineHost.Send(this, "OnEnable"); }
            else if ((!active || !enabled) && m_onEnabled) { m_onEnabled = false; EngineHost.Send(this, "OnDisable"); }
            if (!active) StopAllCoroutines();
        }

        internal override void OnRemoved()
        {
            if (m_onEnabled) { m_onEnabled = false; EngineHost.Send(this, "OnDisable"); }
            StopAllCoroutines();
            CancelInvoke();
            if (m_awoken) EngineHost.Send(this, "OnDestroy");
            lock (s_live) s_live.Remove(this);
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The coroutine starts even when the GameObject is inactive, whereas Unity logs an
            // error and does not start a coroutine on an inactive GameObject.
            if (routine == null) throw new NullReferenceException("routine is null");
            var co = new Coroutine(this, routine);
            m_routines.Add(co);
            co.Step();
            return co;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null && m_routines.Remove(routine)) routine.Stop(); }
        public void StopCoroutine(IEnumerator routine)
        {
            foreach (var co in m_routines.ToArray()) if (co.m_root == routine) StopCoroutine(co);
        }
        public void StopAllCoroutines() { foreach (var co in m_routines.ToArray()) StopCoroutine(co); }

        public void Invoke(string methodName, float time) => m_invokes.Add((methodName, Time.time + time, -1f));
        public void InvokeRepeating(string methodName, float time, float repeatRate) => m_invokes.Add((methodName, Time.time + time, repeatRate));
        public void CancelInvoke() => m_invokes.Clear();
        public void CancelInvoke(string methodName) => m_invokes.RemoveAll(i => i.method == methodName);

        internal void RunInvokes()
        {
            for (int i = 0; i < m_invokes.Count; i++)
            {
                var inv = m_invokes[i];
                if (inv.at > Time.time) continue;
                if (inv.repeat > 0f) m_invokes[i] = (inv.method, inv.at + inv.repeat, inv.repeat); else m_invokes.RemoveAt(i--);
                EngineHost.Send(this, inv.method);
                if (m_destroyed) return;
            }
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour m_owner;
        internal readonly IEnumerator m_root;
        readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        object m_wait;
        double m_until;
        int m_waitFrame = int.MinValue;
        internal bool m_done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { m_owner = owner; m_root = routine; m_stack.Push(routine); }

        bool Waiting()
        {
            switch (m_wait)
            {
                case null: return Time.frameCount <= m_waitFrame;
                case WaitForSeconds _: return Time.timeAsDouble < m_until;
                case Coroutine c: return !c.m_done;
                case CustomYieldInstruction y: return y.keepWaiting;
                case AsyncOperation op: return !op.isDone;
                default: return Time.frameCount <= m_waitFrame;
            }
        }

        internal void Step()
        {
            if (m_done) return;
            if (Waiting()) return;
            m_wait = null;
            while (!m_done)
            {
                var top = m_stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(); return; }
                if (m_done) return;
                if (!moved)
                {
                    m_stack.Pop();
                    if (m_stack.Count == 0) { Finish(); return; }
                    continue;
                }
                object cur = top.Current;
                if (cur is IEnumerator nested && !(cur is CustomYieldInstruction)) { m_stack.Push(nested); continue; }
                m_wait = cur;
                m_waitFrame = Time.frameCount;
                if (cur is WaitForSeconds w) m_until = Time.timeAsDouble + w.m_seconds;
                return;
            }
        }

        void Finish() { m_done = true; m_owner.m_routines.Remove(this); }

        internal void Stop()
        {
            if (m_done) return;
            m_done = true;
            while (m_stack.Count > 0)
                if (m_stack.Pop() is IDisposable d)
                    try { d.Dispose(); } catch (Exception e) { Debug.LogException(e); }
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double m_until = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_until < 0) m_until = Time.realtimeSinceStartupAsDouble + waitTime;
                if (Time.realtimeSinceStartupAsDouble < m_until) return true;
                m_until = -1;
                return false;
            }
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        internal volatile bool m_isDone;
        public bool isDone => m_isDone;
        /// <summary>
        /// Progress only ever reads 0 or 1 here, with no intermediate values such as Unity reports
        /// while an operation is loading.
        /// </summary>
        public float progress => m_isDone ? 1f : 0f;
        public event Action<AsyncOperation> completed;
        internal void Complete() { m_isDone = true; completed?.Invoke(this); }
    }

    /*
     * Host hooks (for stubs/GameHost and tests). One frame, in the order the engine uses:
     *   Input.Press(KeyCode.F8);              // optional: key down during the next frame
     *   EngineHost.Frame(1f / 60f);           // Time advances, Input frame begins, Start (once), FixedUpdate + Update on every live active
     *                                         // behaviour, Invoke timers, coroutines, LateUpdate, delayed Destroy(obj, t)
     *   EngineHost.Send("OnGUI");             // (after the IMGUI recorder's BeginFrame) any message, to every live active and enabled behaviour
     * EngineHost.Behaviours() lists the live MonoBehaviours ([DefaultExecutionOrder], then creation order); EngineHost.Send(behaviour, "Name", args) calls one message
     * (public or private instance method, found by reflection; an IEnumerator result runs as a coroutine; exceptions are logged).
     * AddComponent calls Awake and OnEnable right away (when the GameObject is active); Destroy calls OnDisable and OnDestroy.
     * Other settable state: Input.SetHeld/SetAxis/mouseScrollDelta, Time.* (or Time.Advance), Screen.width/height,
     * Application.isFocused; GameObject.All() lists live GameObjects.
     */
    public static class EngineHost
    {
        static readonly Dictionary<(Type, string, int), MethodInfo> s_methods = new Dictionary<(Type, string, int), MethodInfo>();

        static readonly Dictionary<Type, int> s_order = new Dictionary<Type, int>();

        public static List<MonoBehaviour> Behaviours()
        {
            List<MonoBehaviour> list;
            lock (MonoBehaviour.s_live) list = new List<MonoBehaviour>(MonoBehaviour.s_live);
            return list.Select((b, i) => (b, i)).OrderBy(x => Order(x.b.GetType())).ThenBy(x => x.i).Select(x => x.b).ToList();
        }

        static int Order(Type t)
        {
            lock (s_order)
            {
                if (!s_order.TryGetValue(t, out int o))
                    s_order[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
                return o;
            }
        }

        public static void Frame(float deltaTime)
        {
            Time.Advance(deltaTime);
            Input.BeginFrame();
            foreach (var b in Behaviours())
                if (b && b.isActiveAndEnabled && !b.m_started) { b.m_started = true; Send(b, "Start"); }
            // FixedUpdate runs exactly once per frame here, whatever deltaTime is, whereas Unity
            // runs it zero or more times per frame to keep pace with its fixed timestep.
            Send("FixedUpdate");
            Send("Update");
            foreach (var b in Behaviours()) if (b && b.isActiveAndEnabled) b.RunInvokes();
            foreach (var b in Behaviours())
                foreach (var co in b.m_routines.ToArray()) if (b && b.gameObject.activeInHierarchy) co.Step();
            Send("LateUpdate");
            Object.RunDelayedDestroys();
        }

        public static void Send(string message)
        {
            foreach (var b in Behaviours())
                if (b && b.isActiveAndEnabled) Send(b, message);
        }

        public static bool Send(MonoBehaviour behaviour, string message, params object[] args)
        {
            var m = Find(behaviour.GetType(), message, args?.Length ?? 0);
            if (m == null) return false;
            try
            {
                object r = m.Invoke(behaviour, m.GetParameters().Length == 0 ? null : args);
                if (r is IEnumerator e && behaviour) behaviour.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            return true;
        }

        static MethodInfo Find(Type type, string name, int argCount)
        {
            lock (s_methods)
            {
                if (s_methods.TryGetValue((type, name, argCount), out var found)) return found;
                MethodInfo m = null;
                for (var t = type; t != null && m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    foreach (var mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (mi.Name == name && mi.GetParameters().Length == argCount && !mi.IsGenericMethodDefinition) { m = mi; break; }
                s_methods[(type, name, argCount)] = m;
                return m;
            }
        }
    }
}
