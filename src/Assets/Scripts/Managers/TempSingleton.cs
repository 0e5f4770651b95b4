using UnityEngine;

namespace PixelStarships
{
	/// <summary>
	/// A scene's controller or UI manager: Instance finds the live one or makes a GameObject that holds it,
	/// and it belongs to its scene, going with it when another scene loads.
	/// </summary>
	public class TempSingleton<T> : MonoBehaviour where T : MonoBehaviour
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
				}
				return instance;
			}
		}
	}
}
