/*
 * Builds a walkability map of a ship's cell grid and finds routes across it. Initialize first
 * marks, for each non-wall room, the cells on one row as walkable and collects lift rooms. It then
 * links each walkable cell to its walkable neighbours along that row, and links cells above and
 * below only when both are lift cells. ImproveFromStart runs a best-first search over those links,
 * extending copies of partial paths one cell at a time until one reaches the target. The grid
 * array and mapData are both indexed column first, then row.
 */
#define JSONDEBUG
using System.Collections.Generic;
using UnityEngine;

namespace PixelStarships
{
	public class GridMap
	{
		/// <summary>
		/// Indexed [column, row]. It must cover every cell of mapData, because
		/// BuildNodeLinkDictionary reads grid[i, j] for each one.
		/// </summary>
		public Grid[,] grid;
		public List<List<int>> mapData = new List<List<int>>();
		public ShipEntity shipEntity;


		public GridMap(Grid[,] grids)
		{
			this.grid = grids;
		}

		private const int AVALIABLE_SYMBOL = 1;
		private const int UNAVALIABLE_SYMBOL = 0;
		public List<RoomEntity> liftsArray = new List<RoomEntity>();
		public List<TeleportRoomEntity> teleportRoomsArray = new List<TeleportRoomEntity>();
		/// <summary>
		/// Maps a grid ID to the IDs it links to and whether each link is open. Every cell gets an
		/// entry, which stays empty when the cell is not walkable.
		/// </summary>
		public Dictionary<int, Dictionary<int, bool>> nodeLinkDictionary = new Dictionary<int, Dictionary<int, bool>>();

		/// <summary>
		/// ArrangeMapData must run first, because it fills mapData and liftsArray, which the link
		/// build reads.
		/// </summary>
		public void Initialize(ShipEntity newShipEntity)
		{
			shipEntity = newShipEntity;
			ArrangeMapData();
			BuildNodeLinkDictionary();
		}
		public void ArrangeMapData()
		{
			var newMap = new List<List<int>>();
			// The outer list is columns and the inner list is rows, both sized in cells from the
			// exterior sprite, and every cell starts unwalkable.
			for (int columnIndex = 0; columnIndex < shipEntity.ship.ShipDesign.ExteriorSprite.Width / Grid.GRID_WIDTH; columnIndex++)
			{
				var newRow = new List<int>();
				for (int rowIndex = 0; rowIndex < shipEntity.ship.ShipDesign.ExteriorSprite.Height / Grid.GRID_WIDTH; rowIndex++)
				{
					newRow.Add(UNAVALIABLE_SYMBOL);
				}
				newMap.Add(newRow);
			}

			mapData = newMap;

			foreach (var roomPointer in shipEntity.roomEntities.ToArray())
			{
				if (roomPointer.room == null)
					continue;

				var roomDesign = roomPointer.room.RoomDesign;

				if (roomDesign.RoomType == RoomType.Wall)
					continue;

				var constructionSprite = roomPointer.room.RoomDesign.ConstructionSprite;
				var row = constructionSprite.Height / (int)Grid.GRID_WIDTH;
				var column = constructionSprite.Width / (int)Grid.GRID_WIDTH;

				// Only one row per room becomes walkable. A room at column 3, row 2 whose sprite
				// is 2 cells wide and 3 tall marks cells (3,4) and (4,4).
				var topNodeRow = roomPointer.room.Row + (row - 1);
				for (int i = roomPointer.room.Column; i < roomPointer.room.Column + column; i++)
				{
					this.SetX(i, topNodeRow, AVALIABLE_SYMBOL);
				}

				if (roomDesign.RoomType == RoomType.Lift)
				{
					this.liftsArray.Add(roomPointer);
				}
			}

		}

		public void SetX(int x, int y, int symbol)
		{
			this.mapData[x][y] = symbol;
		}

		public bool GetX(int x, int y)
		{
			// Out-of-range coordinates read as unwalkable, so neighbour checks at the edges need
			// no bounds tests of their own.
			if (x < 0 || x >= mapData.Count || y < 0 || y >= mapData[x].Count)
				return false;
			
			var data = this.mapData[x][y] == UNAVALIABLE_SYMBOL ? UNAVALIABLE_SYMBOL : AVALIABLE_SYMBOL;
			return data == AVALIABLE_SYMBOL;
		}

		public void BuildNodeLinkDictionary()
		{
			this.nodeLinkDictionary.Clear();

			for (int i = 0; i < this.mapData.Count; i++)
			{
				List<int> row = this.mapData[i];
				for (int j = 0; j < row.Count; j++)
				{
					Grid thisGrid = this.grid[i, j];
					Dictionary<int, bool> neighbors = new Dictionary<int, bool>();
					// Dictionary.Add throws on a repeated key, so each grid ID must be unique.
					this.nodeLinkDictionary.Add(thisGrid.ID, neighbors);

					//Only process the grid point that is available
					if (!this.GetX(i, j))
						continue;

					bool belongsToLift = PointBelongsToLift(thisGrid);

					//Use two loop to build up links for the grid nodes
					for (int k = -1; k <= 1; k++)
					{
						for (int l = -1; l <= 1; l++)
						{
							// Keeps only the four orthogonal offsets, because the centre and the
							// diagonals have equal absolute offsets.
							if (Mathf.Abs(k) != Mathf.Abs(l))
							{
								int row1 = i + k;
								int column1 = j + l;

								if (this.GetX(row1, column1))
								{
									Grid thatGrid = this.grid[row1, column1];
									if (belongsToLift && PointBelongsToLift(thatGrid))
									{
										neighbors.Add(thatGrid.ID, true);
									}
									//Add grid side by side to link
									else if (column1 == j)
									{
										neighbors.Add(thatGrid.ID, true);
									}
								}
							}
						}
					}
				}
			}
		}

		public bool PointBelongsToLift(Grid thisGrid)
		{
			foreach (var lift in this.liftsArray.ToArray())
			{
				// Only the cell at each lift's Column and Row counts as a lift cell.
				var liftGrid = this.grid[lift.room.Column, lift.room.Row];
				if (thisGrid.ID == liftGrid.ID)
				{
					return true;
				}
			}

			return false;
		}

		public void SetLinkFromGrid(Grid start, Grid des, bool status)
		{
			// Throws if start has no entry or the link already exists, so this needs
			// BuildNodeLinkDictionary first and each pair set only once.
			this.nodeLinkDictionary[start.ID].Add(des.ID, status);
		}


		/// <summary>
		/// Check if the link between two grids is available
		/// </summary>
		/// <returns><c>true</c>, if available from point was linked, <c>false</c> otherwise.</returns>
		/// <param name="start">Start.</param>
		/// <param name="des">Des.</param>
		public bool LinkAvailableFromPoint(Grid start, Grid des)
		{
			// Throws KeyNotFoundException for a grid that has no entry, while a missing link
			// simply reads as closed.
			var deynamicLink = this.nodeLinkDictionary[start.ID];
			if (deynamicLink.ContainsKey(des.ID))
			{
				return deynamicLink[des.ID];
			}

			return false;
		}
			

		public bool MoveAStarPath(AStarPath thisPath, Grid point, Grid des)
		{			
			// The last element of the path, or null if the path is empty.
			var endPoint = thisPath.path.FindLast(_ => true);

			if (this.LinkAvailableFromPoint(endPoint, point) && !thisPath.ContainsGridPoint(point))
			{
				thisPath.AddGridPoint(point);
				thisPath.g += 1;
				// h is measured from the cell the path ended on before this step. Stepping from
				// column 2 to column 3 toward column 6 on one row gives h = 4.
				thisPath.h = Mathf.Abs(endPoint.column - des.column) + Mathf.Abs(endPoint.row - des.row);
				return true;
			}

			return false;
		}

		public List<Grid> ImproveFromStart(Grid start, Grid des)
		{
			var openSet = new List<AStarPath>();
			AStarPath startNode = new AStarPath();
			startNode.path.Add(start);
			startNode.g = 1;
			startNode.h = Mathf.Abs(start.column - des.column) + Mathf.Abs(start.row - des.row);
			openSet.Add(startNode);
			var closedSet = new HashSet<int>();


			while (true)
			{
				// Picks the path with the lowest f, and the strict < keeps the earliest one on
				// ties.
				AStarPath currentNode = openSet[0];
				foreach (var node in openSet.ToArray())
				{
					if (node.f < currentNode.f)
					{
						currentNode = node;
					}
				}

				var endPoint = currentNode.path.FindLast(_ => true);

				// A cell that was already expanded drops this path, so each cell is expanded once.
				if (!closedSet.Add(endPoint.ID))
				{
					openSet.Remove(currentNode);
					if (openSet.Count == 0)
						break;
					continue;
				}

				// Each direction extends its own HardCopy of currentNode, so every successful move
				// adds a separate path to openSet.
				startNode = currentNode.HardCopy();

				if (endPoint.row + 1 < shipEntity.ship.rows)
				{
					var thisGrid = this.grid[endPoint.column, endPoint.row + 1];
					if (this.MoveAStarPath(startNode, thisGrid, des))
					{
						openSet.Add(startNode);
						// Stopping here leaves the path that reached des last in openSet, which is
						// the one returned below.
						if (thisGrid == des)
						{
							break;
						}
					}
				}

				var node1 = currentNode.HardCopy();
				if (endPoint.column + 1 < shipEntity.ship.columns)
				{
					var thisGrid2 = this.grid[endPoint.column + 1, endPoint.row];
					if (this.MoveAStarPath(node1, thisGrid2, des))
					{
						openSet.Add(node1);
						if (thisGrid2 == des)
						{
							break;
						}
					}
				}


				var node2 = currentNode.HardCopy();
				if (endPoint.row > 0)
				{
					var thisGrid3 = this.grid[endPoint.column, endPoint.row -  1];
					if (this.MoveAStarPath(node2, thisGrid3, des))
					{
						openSet.Add(node2);
						if (thisGrid3 == des)
						{
							break;
						}
					}
				}

				if (endPoint.column > 0)
				{
					var node3 = currentNode.HardCopy();
					var thisGrid4 = this.grid[endPoint.column - 1, endPoint.row];
					if (this.MoveAStarPath(node3, thisGrid4, des))
					{
						openSet.Add(node3);
						if (thisGrid4 == des)
						{
							break;
						}
					}
				}
				

				openSet.Remove(currentNode);
				if (openSet.Count == 0)
					break;
			}


			// openSet is non-empty after the loop only when a break came from reaching des.
			// Otherwise every reachable cell was exhausted.
			if (openSet.Count != 0)
			{
				AStarPath finalNode = openSet.FindLast(_ => true);
				return finalNode.path;
			}
			else
			{
				// A start equal to des is never matched inside the loop, so it is handled here as
				// a one-cell path. Other unreachable targets give an empty list.
				if (start == des)
				{
					var path = new List<Grid>();
					path.Add(start);
					return path;
				}
			}

			return new List<Grid> ();
		}

		public bool AddNextPointFromPath(Grid start, Grid nextPoint, List<Grid> thisPath)
		{
			if (this.LinkAvailableFromPoint(start, nextPoint) && !thisPath.Contains(nextPoint))
			{
				thisPath.Add(nextPoint);
				return true;
			}

			return false;
		}

		public List<Grid> FindPathFromStart(Grid start,  Grid des)
		{
			return ImproveFromStart(start, des);
		}
		

		public List<List<Grid>> CompareStep(int step, List<List<Grid>> paths, Grid des)
		{
			// Every path must have more than step elements.
			List<Grid> shortestPath = paths[0];
			int minDistance = this.DistanceBetweenGridPoints(shortestPath[step], des);
			for (int i = 0; i < paths.Count; i++)
			{
				List<Grid> path = paths[i];
				var gird = path[step];
				int distance = this.DistanceBetweenGridPoints(gird, des);
				if (distance < minDistance)
				{
					shortestPath = path;
					minDistance = distance;
				}
			}


			var closestPaths = new List<List<Grid>>();
			for (int i = 0; i < paths.Count; i++)
			{
				List<Grid> path = paths[i];
				var grid = path[step];
				int distance = this.DistanceBetweenGridPoints(grid, des);
				// Keeps all ties, so step distances of 3, 1 and 1 return the two paths at 1.
				if (minDistance == distance)
				{
					closestPaths.Add(path);
				}
			}

			return closestPaths;
		}

		public int DistanceBetweenGridPoints(Grid first, Grid second)
		{
			// Manhattan distance, so (1,2) to (4,0) gives 3 + 2 = 5.
			return Mathf.Abs(first.column - second.column) + Mathf.Abs(first.row - second.row);
		}


	}
}
