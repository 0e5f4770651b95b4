using UnityEngine;

namespace PixelStarships
{
	/// <summary>
	/// A manager that lives for the whole game: as a Singleton, Instance finds the live one or makes a GameObject
	/// that holds it, and it outlives scene loads.
	/// </summary>
	public class SingletonManager<T> : Singleton<T> where T : MonoBehaviour
	{
		public virtual void OnDestroy()
		{
		}
	}
}
