// Stand-in for UnityEngine.SceneManagement (the real engine can't be had here).
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal string m_name;
        public bool IsValid() => m_name != null;
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene { m_name = "main" };
    }
}
