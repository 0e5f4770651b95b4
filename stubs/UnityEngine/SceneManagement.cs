// Stand-in for Unity (UnityEngine.SceneManagement): scenes are built from the table that the start fills (Engine.RegisterScene).
namespace UnityEngine.SceneManagement
{
	public struct Scene
	{
		internal readonly Engine.SceneData data;
		internal Scene(Engine.SceneData data) { this.data = data; }
		public string name { get { return data?.name; } }
		public bool isLoaded { get { return data != null && System.Array.IndexOf(Engine.LoadedScenes, data) >= 0; } }
	}

	public enum LoadSceneMode
	{
		Single,
		Additive
	}

	public static class SceneManager
	{
		public static Scene GetActiveScene() { return new Scene(Engine.ActiveSceneData); }
		public static Scene GetSceneByName(string name) { return new Scene(Engine.FindLoaded(name)); }
		public static bool SetActiveScene(Scene scene) { Engine.SetActiveScene(scene.data); return scene.isLoaded; }

		public static AsyncOperation UnloadSceneAsync(Scene scene)
		{
			Engine.Unload(scene.data);
			// The operation is reported done at once, unlike Unity, whose unload finishes over
			// later frames.
			return new AsyncOperation { finished = true };
		}

		public static AsyncOperation UnloadSceneAsync(string sceneName) { return UnloadSceneAsync(GetSceneByName(sceneName)); }

		/// <summary>As in Unity, the scene is built at the start of the next frame.</summary>
		public static void LoadScene(string sceneName) { LoadScene(sceneName, LoadSceneMode.Single); }
		public static void LoadScene(string sceneName, LoadSceneMode mode) { Engine.RequestLoad(sceneName, mode == LoadSceneMode.Additive); }

		public static AsyncOperation LoadSceneAsync(string sceneName) { return LoadSceneAsync(sceneName, LoadSceneMode.Single); }
		public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) { return Engine.RequestLoad(sceneName, mode == LoadSceneMode.Additive); }
	}
}
