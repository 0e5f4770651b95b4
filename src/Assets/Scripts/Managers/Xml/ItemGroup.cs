namespace PixelStarships
{
    /// <summary>
    /// A reward or a cost: quantity of one kind of thing (an item design, or minerals, gas, starbux...).
    /// </summary>
    public class ItemGroup
    {
        public ItemType itemType;
        public int itemDesignId;
        public int quantity;

        public ItemDesign ItemDesign
        {
            get
            {
                return SingletonManager<ItemManager>.Instance.GetItemDesignByID(itemDesignId);
            }
        }
    }
}
