using UnityEngine;

namespace PixelStarships
{
	/// <summary>
	/// A game-wide component (SharedManager, the managers): Instance finds the live one or makes a GameObject
	/// that holds it, and it outlives scene loads.
	/// </summary>
	public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
	{
		private static T instance;

		public static T Instance
		{
			get
			{
				if (instance == null)
				{
					instance = (T)FindObjectOfType(typeof(T));
					if (instance == null)
						instance = new GameObject(typeof(T).Name).AddComponent<T>();
					DontDestroyOnLoad(instance.gameObject);
				}
				return instance;
			}
		}
	}
}
