// Stand-in for Unity's scene management (UnityEngine.SceneManagement): LoadScene (host API) and sceneLoaded.
using System;

namespace UnityEngine.SceneManagement;

public struct Scene
{
    public string name { get; internal set; }
}

public enum LoadSceneMode { Single }

public static class SceneManager
{
    public static event Action<Scene, LoadSceneMode> sceneLoaded;

    // Destroys every root object that is neither DontDestroyOnLoad nor DontSave, then raises sceneLoaded.
    public static void LoadScene(string sceneName)
    {
        foreach (var go in GameObject.All.ToArray())
        {
            if (go && go.transform.parent is null && !go.kept && (go.hideFlags & HideFlags.DontSave) == 0)
            {
                Object.DestroyImmediate(go);
            }
        }
        sceneLoaded?.Invoke(new Scene { name = sceneName }, LoadSceneMode.Single);
    }
}
