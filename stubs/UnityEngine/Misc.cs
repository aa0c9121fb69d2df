// Stand-in for assorted small UnityEngine types: attributes, animation clips, UnityException, TextMesh (the real engine can't be had here).
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    public class AnimationEvent { }

    public class AnimationClip : Object
    {
        public float length { get; set; }
        public AnimationEvent[] events { get; set; } = new AnimationEvent[0];
        /// <summary>
        /// SampleAnimation does nothing here, while Unity poses the GameObject's animated
        /// properties as they are at the given time.
        /// </summary>
        public void SampleAnimation(GameObject go, float time) { }
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public enum TextAlignment { Left, Center, Right }

    public class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;
        public Font font { get; set; }
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public bool richText { get; set; } = true;
    }
}

namespace UnityEngine.AI { internal static class NamespacePlaceholder { } }
namespace UnityEngine.Assertions { internal static class NamespacePlaceholder { } }
namespace UnityEngine.TextCore.LowLevel { internal static class NamespacePlaceholder { } }
