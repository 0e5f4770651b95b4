/*
 * Holds an upgrade ingredient group and the icon and amount label that display it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships
{
public class UpgradeIngredientItem : MonoBehaviour
{
    public ItemGroup ingredient;
    public GameObject icon;
    public Text amountText;
}
}
