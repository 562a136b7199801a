// Stand-in for the Unity engine's scene manager: it only keeps the name of the loaded scene.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        private static Scene active = new Scene { name = "Game" };

        public static Scene GetActiveScene() => active;

        public static void LoadScene(string sceneName)
        {
            Debug.Log("Loading scene " + sceneName);
            active = new Scene { name = sceneName };
        }
    }
}
