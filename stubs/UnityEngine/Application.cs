// Stand-in for UnityEngine's Application, Screen, Cursor, SystemInfo and similar engine-wide settings (the real engine can't be had here).
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum RuntimePlatform { WindowsEditor = 7, WindowsPlayer = 2, LinuxPlayer = 13, WindowsServer = 47, LinuxServer = 48 }

    public static class Application
    {
        /// <summary>
        /// These can be set and start with fixed defaults here; in Unity they are read-only and
        /// report the running player.
        /// </summary>
        public static bool isFocused { get; set; } = true;
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 unless set; Unity's Screen size is read-only and follows the real
        /// window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Null;
        public static int maxTextureSize { get; set; } = 16384;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var r = new List<T>();
            lock (Object.s_all) foreach (var o in Object.s_all.Values) if (o is T t) r.Add(t);
            return r.ToArray();
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { OpenGLCore = 17, Direct3D11 = 2, Null = 4, Vulkan = 21 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume, CustomProvided }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum CullMode { Off, Front, Back }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
}
