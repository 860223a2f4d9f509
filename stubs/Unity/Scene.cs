// Stand-in for UnityEngine.SceneManagement: one active scene by name; loading destroys the previous scene's objects.
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal string n;
        public string name => n ?? "";
    }

    public static class SceneManager
    {
        internal static string active = "";
        public static Scene GetActiveScene() => new Scene { n = active };

        public static void LoadScene(string sceneName)
        {
            foreach (var g in Object.Snapshot().OfType<GameObject>().Where(g => g.transform.parent == null && !g.keepOnLoad)) Object.Destroy(g);
            active = sceneName;
        }
    }
}
