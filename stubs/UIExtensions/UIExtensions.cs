// Stand-in for Unity UI Extensions (UnityEngine.UI.Extensions): plain UI components that keep what the game sets on
// them; nothing is drawn.
namespace UnityEngine.UI.Extensions
{
	public class UILineRenderer : MaskableGraphic
	{
		public Vector2[] Points;

		public void SetVerticesDirty() { }
	}

	public class UIParticleSystem : MaskableGraphic
	{
		public Sprite particleSprite;
	}
}
