namespace PixelStarships
{
    /// <summary>
    /// A sticker on the ship: an item design put at a position of the hull.
    /// </summary>
    public class Sticker
    {
        public int itemDesignId;
        public float xPos;
        public float yPos;

        public ItemDesign ItemDesign
        {
            get
            {
                return SingletonManager<ItemManager>.Instance.GetItemDesignByID(itemDesignId);
            }
            set
            {
                itemDesignId = value.ItemDesignId;
            }
        }
    }
}
