using UnityEngine;

namespace PixelStarships
{
	/// <summary>Destroys its GameObject once it has lived lifetime seconds.</summary>
	public class TimedLife : MonoBehaviour
	{
		public float lifetime;

		private float age;

		private void Update()
		{
			age += Time.deltaTime;
			if (age >= lifetime)
			{
				Destroy(gameObject);
			}
		}
	}
}
