using System.Collections.Generic;
using UnityEngine;

namespace PixelStarships
{
    /// <summary>
    /// Sorts a ship's grid layer once it is active: its cells are put in drawing order, top row first and
    /// left to right, so the rooms may be laid over them; sorted says it is done.
    /// </summary>
    public class GridLayerCheckActive : MonoBehaviour
    {
        public bool sorted;

        private void LateUpdate()
        {
            if (sorted)
            {
                return;
            }

            List<Transform> cells = new List<Transform>();
            foreach (Transform cell in transform)
            {
                cells.Add(cell);
            }
            cells.Sort((a, b) =>
            {
                int byRow = b.localPosition.y.CompareTo(a.localPosition.y);
                return byRow != 0 ? byRow : a.localPosition.x.CompareTo(b.localPosition.x);
            });
            for (int i = 0; i < cells.Count; i++)
            {
                cells[i].SetSiblingIndex(i);
            }

            sorted = true;
        }
    }
}
