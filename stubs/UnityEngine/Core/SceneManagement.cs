// A stand-in for the Unity engine's API: the UnityEngine.SceneManagement namespace. The game imports it and uses
// nothing from it (there are no scenes here), so it holds only the scene manager's name.
namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}
