// Stand-in for Unity's UnityEngine.SceneManagement namespace (the host engine); not part of the plugin.
// The plugin only imports the namespace, so it holds just the scene manager's name.
namespace UnityEngine.SceneManagement;

public static class SceneManager { }
