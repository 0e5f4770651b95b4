using System.Collections.Generic;

namespace PixelStarships
{
	/// <summary>
	/// A node of GridMap's A* search: the grids walked so far, the steps taken (g) and the estimate left (h).
	/// </summary>
	public class AStarPath
	{
		public List<Grid> path = new List<Grid>();
		public int g;
		public int h;

		public int f
		{
			get { return g + h; }
		}

		public bool ContainsGridPoint(Grid point)
		{
			return path.Contains(point);
		}

		public void AddGridPoint(Grid point)
		{
			path.Add(point);
		}

		public AStarPath HardCopy()
		{
			AStarPath copy = new AStarPath();
			copy.path = new List<Grid>(path);
			copy.g = g;
			copy.h = h;
			return copy;
		}
	}
}
