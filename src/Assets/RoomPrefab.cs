/*
 * Bundles one room's design data, grid size, scene objects and sprites, and DestroyAll resets part
 * of that state and removes the container from the scene.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PixelStarships
{
    public class RoomPrefab
    {
        public RoomDesign roomDesign;
        public Animation anim;
        public int minimumLevel;
        public int rows;
        public int columns;
        public int raceId;

        /// <summary>
        /// Fixed at two slots, and each entry stays null until it is assigned.
        /// </summary>
        public GameObject[] door = new GameObject[2];
        public GameObject container;
        public GameObject room;
        public GameObject frame;
        public GameObject logo;
        public GameObject text;

        public List<GameObject> hpBars = new List<GameObject>();
        public CategoryType category;
        public Sprite exteriorSprite;
        public Sprite exteriorDestroyedSprite;
        public Sprite interiorDestroyedSprite;
        public double constructionTime;

        public void DestroyAll()
        {
            roomDesign = null;
            anim = null;
            rows = 0;
            columns = 0;
            constructionTime = 0;
            category = CategoryType.None;
            exteriorSprite = null;

            // Unity's Destroy takes effect at the end of the current frame and also removes the
            // container's child objects.
            GameObject.Destroy(container);
            hpBars.Clear();
        }
    }
}
