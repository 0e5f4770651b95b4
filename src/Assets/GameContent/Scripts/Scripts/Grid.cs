/*
 * Holds a grid cell's row, column and ID, and derives a position half a cell inside its local
 * position.
 */
#define JSONDEBUG
using UnityEngine;
using UnityEngine.UI.Extensions;

namespace PixelStarships
{
	public class Grid : MonoBehaviour
	{
		public static double GRID_WIDTH = 25;
		public ShipEntity shipEntity;
		public int row = -1;
		public int column = -1;
		public int ID;
		public UILineRenderer lineRenderer;
	    public GameObject room;
		public Vector2Double Position
		{
			get
			{
				var halfGrid = SharedManager.Instance.RoundDoubleToDigits(GRID_WIDTH / 2, 2);
				// With width 25, a cell at (0, 0) yields (12.5, -12.5).
				return new Vector2Double(transform.localPosition.x + halfGrid, transform.localPosition.y - halfGrid);
			}
		}

		
	}
}
