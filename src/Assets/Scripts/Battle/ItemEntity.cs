/*
 * Holds the count of one item type for a ship, capped at maximum, and shows its GameObject only
 * while at least one is held; CollectResources passes collection on to the source room when one is
 * set.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PixelStarships
{
    /**
 * ItemEntity is a instance of a real item entity belongs to a ship.
 */
    public class ItemEntity : MonoBehaviour
    {
        private int _quantity;
        public int maximum;

        public ItemType type;

        public RoomEntity sourceRoom;

        public int Quantity
        {
            get { return _quantity; }
            set
            {
                // Example: with maximum 5, a value of 8 stores 5; zero or negative values are
                // stored unchanged and hide the object.
                if (value > maximum) {
                    _quantity = maximum;
                } else {
                    _quantity = value;
                }

                if (_quantity < 1)
                {
                    gameObject.SetActive(false);
                }
                else
                {
                    gameObject.SetActive(true);
                }
            }
        }

        public void CollectResources()
        {
            if (sourceRoom != null)
            {
                sourceRoom.CollectResources(true, true);
            }
        }

    }
}
