/*
 * Unity component with no logic of its own: it only holds an integer index and public arrays of
 * GameObjects and UI Text for other code to read.
 */
using SmartLocalization;
using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships
{
	public class WeaponsAmmoSelectionPanel : MonoBehaviour {

		public int weaponIndex;
		public GameObject[] ammoSelectionButtons;
		public GameObject[] ammoSelectionIcons;
		public Text[] ammoSelectionText;
	}
}
