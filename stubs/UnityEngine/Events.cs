// Stand-in for UnityEngine.Events (the real engine can't be had here).
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> m_listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => m_listeners.Add(call);
        public void Invoke() { foreach (var l in m_listeners.ToArray()) l(); }
    }
}
