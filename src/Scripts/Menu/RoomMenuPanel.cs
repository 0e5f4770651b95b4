/*
 * Fills a details panel for one selected ship room. On the first Awake the panel records itself as
 * the one live instance, runs base setup and assigns sprites to the frame, current bar, upgrade
 * bar and upgrade icon of nine attribute rows, to the upgrade button and clock icon, and to the
 * charges bar. ShowMenu reads the RoomEntity on selectedRoom, draws a preview of the room, and for
 * each stat shows or hides a row whose bars are ratios against the highest-level design sharing
 * the room's root. It then sets the upgrade button's state, cost and colour from the construction
 * limit, the next design, the ship level and the player's resources, and shows the charges.
 * UpgradeRoom hands the upgrade to uiManager with a callback that closes the panel.
 */
using UnityEngine;
using UnityEngine.UI;
using PixelStarships;

namespace PixelStarships
{
/// <summary>
/// Any copy of this panel other than the first to wake is destroyed the first time ShowMenu runs on
/// it, because singletonObject keeps only the first instance.
/// </summary>
public class RoomMenuPanel : MenuPanel {

	/// <summary>
	/// The new modifier hides an inherited member of the same name, so this panel keeps its own
	/// first-instance record apart from MenuPanel's.
	/// </summary>
	new private static GameObject singletonObject;
	/// <summary>
	/// ShowMenu turns the Button on this object off on every call and on again only when an upgrade
	/// is allowed.
	/// </summary>
	public GameObject roomMenuUpgradeRoomButton;
	/// <summary>
	/// Holds the cost icon: supply, fuel, mineral or cash. It is hidden at the start of each
	/// ShowMenu.
	/// </summary>
	public GameObject roomMenuUpgradeRoomIcon;
	public Text roomMenuUpgradeRoomText;
	/// <summary>
	/// The charges section is shown or hidden as a whole through this frame. The bar and text
	/// inside it are only updated.
	/// </summary>
	public GameObject roomMenuChargesBarFrame;
	public GameObject roomMenuChargesBar;
	public Text roomMenuChargesText;
	public GameObject roomMenuUpgradeRoomBuildTimeIcon;
	public Text roomMenuUpgradeRoomBuildTimeText;
	public GameObject roomMenuSelectedRoomContainer;
	public Text roomMenuSelectedRoomNameText;
	public Text roomMenuSelectedRoomBonusText;
	public Text roomMenuSelectedRoomDescriptionText;
	/// <summary>
	/// Each attribute row object must carry an AttributeMenuItem, whose barFrame, currentBar,
	/// upgradeBar, upgradeIcon, barText and upgradeText are read by Awake and ShowMenu.
	/// </summary>
	public GameObject roomMenuMinLevel;
	public GameObject roomMenuDefence;
	public GameObject roomMenuUnitPrice;
	public GameObject roomMenuCapacity;
	public GameObject roomMenuManCapacity;
	public GameObject roomMenuManRate;
	/// <summary>
	/// This row only uses barText, so Awake gives it no bar or icon sprites.
	/// </summary>
	public GameObject roomMenuManType;
	public GameObject roomMenuPowerOutput;
	public GameObject roomMenuMaxPower;
	public GameObject roomMenuReloadRate;

	/// <summary>
	/// Must point at an object with a RoomEntity before ShowMenu runs, since its room drives every
	/// value in the panel.
	/// </summary>
	public GameObject selectedRoom;

	/// <summary>
	/// Applied to the parent of the preview container on each ShowMenu, so the room preview is
	/// drawn at 70% size in x and y.
	/// </summary>
	private Vector3 buttonScale = new Vector3 (0.7f, 0.7f, 1f);

	/// <summary>
	/// Only the first instance to wake runs this setup, including base.Awake. Later instances skip
	/// it completely and are removed when ShowMenu runs.
	/// </summary>
	protected override void Awake ()
	{
		const string progressBarBGSprite = "statusBarBG";
		const string progressBarCurrentSprite = "statusBarShield";
		const string progressBarUpgradeSprite = "upgradeBar";
		const string upgradeIconSprite = "characterLevelUpSign";

		if (singletonObject == null) {
			singletonObject = gameObject;
			
			// base.Awake runs only inside the first-instance branch, before any sprite is set.
			base.Awake ();

			// Frames of the nine bar rows all get the same background sprite. The manufacture-type
			// row is left out because it shows text only.
			Singleton<SharedManager>.Instance.SetSpriteKey (roomMenuMinLevel.GetComponent<AttributeMenuItem> ().barFrame, progressBarBGSprite, false, Image.Type.Sliced, false);
			Singleton<SharedManager>.Instance.SetSpriteKey (roomMenuDefence.GetComponent<AttributeMenuItem> ().barFrame, progressBarBGSprite, false, Image.Type.Sliced, false);
			Singleton<SharedManager>.Instance.SetSpriteKey (roomMenuUnitPrice.GetComponent<AttributeMenuItem> ().barFrame, progressBarBGSprite, false, Image.Type.Sliced, false);
			Singleton<SharedManager>.Instance.SetSpriteKey (roomMenuCapacity.GetComponent<AttributeMenuItem> ().barFrame, progressBarBGSprite, false, Image.Type.Sliced, false);
			Singleton<SharedManager>.Instance.SetSpriteKey (roomMenuManCapacity.GetComponent<AttributeMenuItem> ().barFrame, progressBarBGSprite, false, Image.Type.Sliced, false);
			Singleton<SharedManager>.Instance.SetSpriteKey (roomMenuManRate.GetComponent<AttributeMenuItem> ().barFrame, progressBarBGSprite, false, Image.Type.Sliced, false);
			Singleton<SharedManager>.Instance.SetSpriteKey (roomMenuPowerOutput.GetComponent<AttributeMenuItem> ().barFrame, progressBarBGSprite, false, Image.Type.Sliced, false);
			Singleton<SharedManager>.Instance.SetSpriteKey (roomMenuMaxPower.GetComponent<AttributeMenuItem> ().barFrame, progressBarBGSprite, false, Image.Type.Sliced, false);
			Singleton<SharedManager>.Instance.SetSpriteKey (roomMenuReloadRate.GetComponent<AttributeMenuItem> ().barFrame, progressBarBGSprite, false, Image.Type.Sliced, false);

			// Current-value fill bars. ShowMenu later sets their fillAmount from the room's own
			// design.
			Singleton<SharedManager>.Instance.SetSpriteKey (roomMenuMinLevel.GetComponent<AttributeMenuItem> ().currentBar, progressBarCurrentSprite, false, Image.Type.Sliced, true);
			Singleton<SharedManager>.Instance.SetSpriteKey (roomMenuDefence.GetComponent<AttributeMenuItem> ().currentBar, progressBarCurrentSprite, false, Image.Type.Sliced, true);
			Singleton<SharedManager>.Instance.SetSpriteKey (roomMenuUnitPrice.GetComponent<AttributeMenuItem> ().currentBar, progressBarCurrentSprite, false, Image.Type.Sliced, true);
			Singleton<SharedManager>.Instance.SetSpriteKey (roomMenuCapacity.GetComponent<AttributeMenuItem> ().currentBar, progressBarCurrentSprite, false, Image.Type.Sliced, true);
			Singleton<SharedManager>.Instance.SetSpriteKey (roomMenuManCapacity.GetComponent<AttributeMenuItem> ().currentBar, progressBarCurrentSprite, false, Image.Type.Sliced, true);
			Singleton<SharedManager>.Instance.SetSpriteKey (roomMenuManRate.GetComponent<AttributeMenuItem> ().currentBar, progressBarCurrentSprite, false, Image.Type.Sliced, true);
			Singleton<SharedManager>.Instance.SetSpriteKey (roomMenuPowerOutput.GetComponent<AttributeMenuItem> ().currentBar, progressBarCurrentSprite, false, Image.Type.Sliced, true);
			Singleton<SharedManager>.Instance.SetSpriteKey (roomMenuMaxPower.GetComponent<AttributeMenuItem> ().currentBar, progressBarCurrentSprite, false, Image.Type.Sliced, true);
			Singleton<SharedManager>.Instance.SetSpriteKey (roomMenuReloadRate.GetComponent<AttributeMenuItem> ().currentBar, progressBarCurrentSprite, false, Image.Type.Sliced, true);

			// Upgrade fill bars. ShowMenu sets their fillAmount to the next level's ratio, or to
			// the current ratio when there is no gain.
			Singleton<SharedManager>.Instance.SetSpriteKey (roomMenuMinLevel.GetComponent<AttributeMenuItem> ().upgradeBar, progressBarUpgradeSprite, false, Image.Type.Sliced, true);
			Singleton<SharedManager>.Instance.SetSpriteKey (roomMenuDefence.GetComponent<AttributeMenuItem> ().upgradeBar, progressBarUpgradeSprite, false, Image.Type.Sliced, true);
			Singleton<SharedManager>.Instance.SetSpriteKey (roomMenuUnitPrice.GetComponent<AttributeMenuItem> ().upgradeBar, progressBarUpgradeSprite, false, Image.Type.Sliced, true);
			Singleton<SharedManager>.Instance.SetSpriteKey (roomMenuCapacity.GetComponent<AttributeMenuItem> ().upgradeBar, progressBarUpgradeSprite, false, Image.Type.Sliced, true);
			Singleton<SharedManager>.Instance.SetSpriteKey (roomMenuManCapacity.GetComponent<AttributeMenuItem> ().upgradeBar, progressBarUpgradeSprite, false, Image.Type.Sliced, true);
			Singleton<SharedManager>.Instance.SetSpriteKey (roomMenuManRate.GetComponent<AttributeMenuItem> ().upgradeBar, progressBarUpgradeSprite, false, Image.Type.Sliced, true);
			Singleton<SharedManager>.Instance.SetSpriteKey (roomMenuPowerOutput.GetComponent<AttributeMenuItem> ().upgradeBar, progressBarUpgradeSprite, false, Image.Type.Sliced, true);
			Singleton<SharedManager>.Instance.SetSpriteKey (roomMenuMaxPower.GetComponent<AttributeMenuItem> ().upgradeBar, progressBarUpgradeSprite, false, Image.Type.Sliced, true);
			Singleton<SharedManager>.Instance.SetSpriteKey (roomMenuReloadRate.GetComponent<AttributeMenuItem> ().upgradeBar, progressBarUpgradeSprite, false, Image.Type.Sliced, true);

			// Bottom
			Singleton<SharedManager>.Instance.SetSpriteKey (roomMenuUpgradeRoomButton, "buttonGreen", false, Image.Type.Sliced, false);
			// One disabled sprite is fetched and passed for both sprite-state arguments, so those
			// two button states look the same.
			Sprite upgradeRoomDisabledButton = SingletonManager<SpriteManager>.Instance.GetSpriteByKey ("buttonGreenDisabled");
			Singleton<SharedManager>.Instance.SetImageSpriteStates (roomMenuUpgradeRoomButton.GetComponent<Button> (), upgradeRoomDisabledButton, upgradeRoomDisabledButton);

			Singleton<SharedManager>.Instance.SetSpriteKey (roomMenuUpgradeRoomBuildTimeIcon, "clock", true, Image.Type.Simple, false);
			Singleton<SharedManager>.Instance.SetSpriteKey (roomMenuChargesBarFrame, "shipUpgradingBarFrame", false, Image.Type.Sliced, false);
			Singleton<SharedManager>.Instance.SetSpriteKey (roomMenuChargesBar, "shipUpgradingBar", false, Image.Type.Sliced, true);

			// Attribute icons
			Singleton<SharedManager>.Instance.SetSpriteKey (roomMenuMinLevel.GetComponent<AttributeMenuItem> ().upgradeIcon, upgradeIconSprite, false, Image.Type.Simple, false);
			Singleton<SharedManager>.Instance.SetSpriteKey (roomMenuDefence.GetComponent<AttributeMenuItem> ().upgradeIcon, upgradeIconSprite, false, Image.Type.Simple, false);
			Singleton<SharedManager>.Instance.SetSpriteKey (roomMenuUnitPrice.GetComponent<AttributeMenuItem> ().upgradeIcon, upgradeIconSprite, false, Image.Type.Simple, false);
			Singleton<SharedManager>.Instance.SetSpriteKey (roomMenuCapacity.GetComponent<AttributeMenuItem> ().upgradeIcon, upgradeIconSprite, false, Image.Type.Simple, false);
			Singleton<SharedManager>.Instance.SetSpriteKey (roomMenuManCapacity.GetComponent<AttributeMenuItem> ().upgradeIcon, upgradeIconSprite, false, Image.Type.Simple, false);
			Singleton<SharedManager>.Instance.SetSpriteKey (roomMenuManRate.GetComponent<AttributeMenuItem> ().upgradeIcon, upgradeIconSprite, false, Image.Type.Simple, false);
			Singleton<SharedManager>.Instance.SetSpriteKey (roomMenuPowerOutput.GetComponent<AttributeMenuItem> ().upgradeIcon, upgradeIconSprite, false, Image.Type.Simple, false);
			Singleton<SharedManager>.Instance.SetSpriteKey (roomMenuMaxPower.GetComponent<AttributeMenuItem> ().upgradeIcon, upgradeIconSprite, false, Image.Type.Simple, false);
			Singleton<SharedManager>.Instance.SetSpriteKey (roomMenuReloadRate.GetComponent<AttributeMenuItem> ().upgradeIcon, upgradeIconSprite, false, Image.Type.Simple, false);

			// The title is set once here from the localized "Profile" key and is not changed in
			// ShowMenu.
			titleText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("Profile");
		}
	}

	/// <summary>
	/// Only the instance recorded in Awake fills and shows itself. Any other instance destroys its
	/// own GameObject instead.
	/// </summary>
	public override void ShowMenu ()
	{
		if (singletonObject == gameObject) {

			RoomEntity roomEntity = selectedRoom.GetComponent<RoomEntity> ();
			Room room = roomEntity.room;
			// Holds the armor buff total for multi-cell rooms.
			int weaponUpgrade;

			// Update header text
			roomMenuSelectedRoomNameText.text = room.RoomDesign.RoomName;
			roomMenuSelectedRoomDescriptionText.text = room.RoomDesign.RoomDescription;
			// The bonus text is cleared first so a previously shown room's bonus does not stay
			// when this room has none.
			roomMenuSelectedRoomBonusText.text = string.Empty;
			// Only rooms covering more than one grid cell can show the armor line. A 1x1 room
			// never does, and a 2x1 room does when its buff is not zero.
			if ((room.RoomDesign.Rows * room.RoomDesign.Columns) > 1) {
				weaponUpgrade = roomEntity.GetTotalArmorBuff;
				if (weaponUpgrade != 0) {
					roomMenuSelectedRoomBonusText.text = string.Format (SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("Enhanced {0} % by armor"), weaponUpgrade);
				}
			}
			// The container's parent is rescaled every call, so the preview always sits at
			// buttonScale whatever scale it had before.
			roomMenuSelectedRoomContainer.transform.parent.localScale = buttonScale;
			// Children are cleared before the new preview is added, so previews from earlier calls
			// do not pile up in the container.
			Singleton<SharedManager>.Instance.DestroyAllChildObjects (roomMenuSelectedRoomContainer.transform);
			
			// A prefab is built from the room's design against the player's ship. Only its
			// container object is cloned into the panel.
			RoomPrefab prefab = SingletonManager<RoomManager>.Instance.CreateRoomPrefab (room.RoomDesign, SingletonManager<ShipManager>.Instance.playerShip);
			GameObject instantiated = Instantiate (prefab.container, roomMenuSelectedRoomContainer.transform);
			// The clone is reset to unit scale at the container's origin, so only the parent's 0.7
			// scale affects its size.
			instantiated.transform.localScale = Vector3.one;
			instantiated.transform.localPosition = Vector3.zero;

			// Additional room stats
			RoomDesign upgradedRoomDesign = room.RoomDesign.UpgradedRoomDesign;
			// The top-level design of the same root supplies the denominator for every bar, so a
			// max-level room fills its bars to 1.
			RoomDesign maxLevelRoomDesign = SingletonManager<RoomManager>.Instance.GetMaxLevelRoomDesign (room.RoomDesign.RootRoomDesignId);
			// Every numeric row follows one pattern. It shows when the current or next level has a
			// positive value. The current bar is current/max. If the next level is higher, the
			// upgrade bar is next/max and upgradeText shows the gain; otherwise the upgrade bar
			// equals the current bar. Example: current 10, next 15, max 30 gives 0.33, 0.5 and
			// "5".
			if (room.RoomDesign.MinShipLevel > 0 || (upgradedRoomDesign != null && upgradedRoomDesign.MinShipLevel > 0)) {
				roomMenuMinLevel.SetActive (true);
				AttributeMenuItem item = roomMenuMinLevel.GetComponent<AttributeMenuItem> ();
				item.barText.text = room.RoomDesign.MinShipLevel.ToString ();
				// The float cast makes the division fractional even for integer fields, so 3 of 10
				// gives 0.3 rather than 0.
				item.currentBar.GetComponent<Image> ().fillAmount = (float)room.RoomDesign.MinShipLevel / maxLevelRoomDesign.MinShipLevel;
				if (upgradedRoomDesign != null && upgradedRoomDesign.MinShipLevel > room.RoomDesign.MinShipLevel) {
					item.upgradeIcon.SetActive (true);
					item.upgradeBar.GetComponent<Image> ().fillAmount = (float)upgradedRoomDesign.MinShipLevel / maxLevelRoomDesign.MinShipLevel;
					item.upgradeText.text = (upgradedRoomDesign.MinShipLevel - room.RoomDesign.MinShipLevel).ToString ();
				} else {
					item.upgradeIcon.SetActive (false);
					item.upgradeBar.GetComponent<Image> ().fillAmount = (float)room.RoomDesign.MinShipLevel / maxLevelRoomDesign.MinShipLevel;
				}
			} else {
				roomMenuMinLevel.SetActive (false);
			}
			// Same pattern for the defence bonus. Only a strictly higher next value shows the
			// upgrade icon.
			if (room.RoomDesign.DefaultDefenceBonus > 0 || (upgradedRoomDesign != null && upgradedRoomDesign.DefaultDefenceBonus > 0)) {
				roomMenuDefence.SetActive (true);
				AttributeMenuItem item = roomMenuDefence.GetComponent<AttributeMenuItem> ();
				item.barText.text = room.RoomDesign.DefaultDefenceBonus.ToString ();
				item.currentBar.GetComponent<Image> ().fillAmount = (float)room.RoomDesign.DefaultDefenceBonus / maxLevelRoomDesign.DefaultDefenceBonus;
				if (upgradedRoomDesign != null && upgradedRoomDesign.DefaultDefenceBonus > room.RoomDesign.DefaultDefenceBonus) {
					item.upgradeIcon.SetActive (true);
					item.upgradeBar.GetComponent<Image> ().fillAmount = (float)upgradedRoomDesign.DefaultDefenceBonus / maxLevelRoomDesign.DefaultDefenceBonus;
					item.upgradeText.text = (upgradedRoomDesign.DefaultDefenceBonus - room.RoomDesign.DefaultDefenceBonus).ToString ();
				} else {
					item.upgradeIcon.SetActive (false);
					item.upgradeBar.GetComponent<Image> ().fillAmount = (float)room.RoomDesign.DefaultDefenceBonus / maxLevelRoomDesign.DefaultDefenceBonus;
				}
			} else {
				roomMenuDefence.SetActive (false);
			}
			// Same pattern for the refill cost per unit. A positive value here also turns on the
			// charges section further down.
			if (room.RoomDesign.RefillUnitCost > 0 || (upgradedRoomDesign != null && upgradedRoomDesign.RefillUnitCost > 0)) {
				roomMenuUnitPrice.SetActive (true);
				AttributeMenuItem item = roomMenuUnitPrice.GetComponent<AttributeMenuItem> ();
				item.barText.text = room.RoomDesign.RefillUnitCost.ToString ();
				item.currentBar.GetComponent<Image> ().fillAmount = (float)room.RoomDesign.RefillUnitCost / maxLevelRoomDesign.RefillUnitCost;
				if (upgradedRoomDesign != null && upgradedRoomDesign.RefillUnitCost > room.RoomDesign.RefillUnitCost) {
					item.upgradeIcon.SetActive (true);
					item.upgradeBar.GetComponent<Image> ().fillAmount = (float)upgradedRoomDesign.RefillUnitCost / maxLevelRoomDesign.RefillUnitCost;
					item.upgradeText.text = (upgradedRoomDesign.RefillUnitCost - room.RoomDesign.RefillUnitCost).ToString ();
				} else {
					item.upgradeIcon.SetActive (false);
					item.upgradeBar.GetComponent<Image> ().fillAmount = (float)room.RoomDesign.RefillUnitCost / maxLevelRoomDesign.RefillUnitCost;
				}
			} else {
				roomMenuUnitPrice.SetActive (false);
			}
			// Same pattern for capacity. This value is also the denominator of the charges bar.
			if (room.RoomDesign.Capacity > 0 || (upgradedRoomDesign != null && upgradedRoomDesign.Capacity > 0)) {
				roomMenuCapacity.SetActive (true);
				AttributeMenuItem item = roomMenuCapacity.GetComponent<AttributeMenuItem> ();
				item.barText.text = room.RoomDesign.Capacity.ToString ();
				item.currentBar.GetComponent<Image> ().fillAmount = (float)room.RoomDesign.Capacity / maxLevelRoomDesign.Capacity;
				if (upgradedRoomDesign != null && upgradedRoomDesign.Capacity > room.RoomDesign.Capacity) {
					item.upgradeIcon.SetActive (true);
					item.upgradeText.text = (upgradedRoomDesign.Capacity - room.RoomDesign.Capacity).ToString ();
					item.upgradeBar.GetComponent<Image> ().fillAmount = (float)upgradedRoomDesign.Capacity / maxLevelRoomDesign.Capacity;
				} else {
					item.upgradeIcon.SetActive (false);
					item.upgradeBar.GetComponent<Image> ().fillAmount = (float)room.RoomDesign.Capacity / maxLevelRoomDesign.Capacity;
				}
			} else {
				roomMenuCapacity.SetActive (false);
			}
			// Same pattern for manufacture capacity.
			if (room.RoomDesign.ManufactureCapacity > 0 || (upgradedRoomDesign != null && upgradedRoomDesign.ManufactureCapacity > 0)) {
				roomMenuManCapacity.SetActive (true);
				AttributeMenuItem item = roomMenuManCapacity.GetComponent<AttributeMenuItem> ();
				item.barText.text = room.RoomDesign.ManufactureCapacity.ToString ();
				item.currentBar.GetComponent<Image> ().fillAmount = (float)room.RoomDesign.ManufactureCapacity / maxLevelRoomDesign.ManufactureCapacity;
				if (upgradedRoomDesign != null && upgradedRoomDesign.ManufactureCapacity > room.RoomDesign.ManufactureCapacity) {
					item.upgradeIcon.SetActive (true);
					item.upgradeText.text = (upgradedRoomDesign.ManufactureCapacity - room.RoomDesign.ManufactureCapacity).ToString ();
					item.upgradeBar.GetComponent<Image> ().fillAmount = (float)upgradedRoomDesign.ManufactureCapacity / maxLevelRoomDesign.ManufactureCapacity;
				} else {
					item.upgradeIcon.SetActive (false);
					item.upgradeBar.GetComponent<Image> ().fillAmount = (float)room.RoomDesign.ManufactureCapacity / maxLevelRoomDesign.ManufactureCapacity;
				}
			} else {
				roomMenuManCapacity.SetActive (false);
			}
			if (room.RoomDesign.ManufactureRate > 0 || (upgradedRoomDesign != null && upgradedRoomDesign.ManufactureRate > 0)) {
				roomMenuManRate.SetActive (true);
				AttributeMenuItem item = roomMenuManRate.GetComponent<AttributeMenuItem> ();
				// The stored rate is multiplied by 3600 and rounded up before the localized hour
				// label, so 0.0003 shows as 2 (1.08 rounded up).
				item.barText.text = string.Format ("{0}/{1}", Mathf.CeilToInt (room.RoomDesign.ManufactureRate * 3600f), SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("hr"));
				item.currentBar.GetComponent<Image> ().fillAmount = (float)room.RoomDesign.ManufactureRate / maxLevelRoomDesign.ManufactureRate;
				if (upgradedRoomDesign != null && upgradedRoomDesign.ManufactureRate > room.RoomDesign.ManufactureRate) {
					item.upgradeIcon.SetActive (true);
					// The gain is shown per hour with at most one decimal and is not rounded up,
					// so it can differ in style from the main value.
					item.upgradeText.text = string.Format("{0:0.#}", ((upgradedRoomDesign.ManufactureRate - room.RoomDesign.ManufactureRate) * 3600f));
					item.upgradeBar.GetComponent<Image> ().fillAmount = (float)upgradedRoomDesign.ManufactureRate / maxLevelRoomDesign.ManufactureRate;
				} else {
					item.upgradeIcon.SetActive (false);
					item.upgradeBar.GetComponent<Image> ().fillAmount = (float)room.RoomDesign.ManufactureRate / maxLevelRoomDesign.ManufactureRate;
				}
			} else {
				roomMenuManRate.SetActive (false);
			}
			// The type row ignores the upgrade. It shows whenever the type is not None and
			// displays the enum name through localization.
			if (room.RoomDesign.ManufactureType != ManufactureType.None) {
				roomMenuManType.SetActive (true);
				roomMenuManType.GetComponent<AttributeMenuItem> ().barText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText (room.RoomDesign.ManufactureType.ToString ());
			} else {
				roomMenuManType.SetActive (false);
			}
			if (room.RoomDesign.MaxPowerGenerated > 0 || (upgradedRoomDesign != null && upgradedRoomDesign.MaxPowerGenerated > 0)) {
				roomMenuPowerOutput.SetActive (true);
				AttributeMenuItem item = roomMenuPowerOutput.GetComponent<AttributeMenuItem> ();
				// Power values are divided by 100 for display. For an integer value of 250 this
				// shows 2, dropping the remainder. The bars still use the undivided values.
				item.barText.text = (room.RoomDesign.MaxPowerGenerated / 100).ToString ();
				item.currentBar.GetComponent<Image> ().fillAmount = (float)room.RoomDesign.MaxPowerGenerated / maxLevelRoomDesign.MaxPowerGenerated;
				if (upgradedRoomDesign != null && upgradedRoomDesign.MaxPowerGenerated > room.RoomDesign.MaxPowerGenerated) {
					item.upgradeIcon.SetActive (true);
					item.upgradeText.text = ((upgradedRoomDesign.MaxPowerGenerated - room.RoomDesign.MaxPowerGenerated) / 100).ToString ();
					item.upgradeBar.GetComponent<Image> ().fillAmount = (float)upgradedRoomDesign.MaxPowerGenerated / maxLevelRoomDesign.MaxPowerGenerated;
				} else {
					item.upgradeIcon.SetActive (false);
					item.upgradeBar.GetComponent<Image> ().fillAmount = (float)room.RoomDesign.MaxPowerGenerated / maxLevelRoomDesign.MaxPowerGenerated;
				}
			} else {
				roomMenuPowerOutput.SetActive (false);
			}
			// Same pattern and same division by 100 as power output, for the system power maximum.
			if (room.RoomDesign.MaxSystemPower > 0 || (upgradedRoomDesign != null && upgradedRoomDesign.MaxSystemPower > 0)) {
				roomMenuMaxPower.SetActive (true);
				AttributeMenuItem item = roomMenuMaxPower.GetComponent<AttributeMenuItem> ();
				item.barText.text = (room.RoomDesign.MaxSystemPower / 100).ToString ();
				item.currentBar.GetComponent<Image> ().fillAmount = (float)room.RoomDesign.MaxSystemPower / maxLevelRoomDesign.MaxSystemPower;
				if (upgradedRoomDesign != null && upgradedRoomDesign.MaxSystemPower > room.RoomDesign.MaxSystemPower) {
					item.upgradeIcon.SetActive (true);
					item.upgradeText.text = ((upgradedRoomDesign.MaxSystemPower - room.RoomDesign.MaxSystemPower) / 100).ToString ();
					item.upgradeBar.GetComponent<Image> ().fillAmount = (float)upgradedRoomDesign.MaxSystemPower / maxLevelRoomDesign.MaxSystemPower;
				} else {
					item.upgradeIcon.SetActive (false);
					item.upgradeBar.GetComponent<Image> ().fillAmount = (float)room.RoomDesign.MaxSystemPower / maxLevelRoomDesign.MaxSystemPower;
				}
			} else {
				roomMenuMaxPower.SetActive (false);
			}
			// Reload time is the one stat where a lower value is better, so the ratios and the
			// upgrade test below are reversed.
			if (room.RoomDesign.ReloadTime > 0 || (upgradedRoomDesign != null && upgradedRoomDesign.ReloadTime > 0)) {
				roomMenuReloadRate.SetActive (true);
				AttributeMenuItem item = roomMenuReloadRate.GetComponent<AttributeMenuItem> ();
				// Converts reload time to shots per minute. ReloadTime 200 gives 200/40 = 5
				// seconds, then 60/5 = 12 per minute.
				float displayValue = 60f / (room.RoomDesign.ReloadTime / 40f);
				item.barText.text = string.Format ("{0:0.#}/" + SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("minutesSymbol"), displayValue);
				// The bar is max-level reload divided by current reload, so a faster room fills
				// more. Max 100 and current 200 gives 0.5.
				item.currentBar.GetComponent<Image> ().fillAmount = (float)maxLevelRoomDesign.ReloadTime / room.RoomDesign.ReloadTime;
				// An upgrade counts here only when the next design reloads in less time.
				if (upgradedRoomDesign != null && upgradedRoomDesign.ReloadTime < room.RoomDesign.ReloadTime) {
					item.upgradeIcon.SetActive (true);
					// The gain is shown in shots per minute. Going from 200 to 160 gives 60/4 =
					// 15, minus 12, which shows "3/" plus the minutes symbol.
					item.upgradeText.text = string.Format ("{0:0.#}/" + SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("minutesSymbol"), ((60f / (upgradedRoomDesign.ReloadTime / 40f)) - displayValue));
					item.upgradeBar.GetComponent<Image> ().fillAmount = (float)maxLevelRoomDesign.ReloadTime / upgradedRoomDesign.ReloadTime;
				} else {
					item.upgradeIcon.SetActive (false);
					item.upgradeBar.GetComponent<Image> ().fillAmount = (float)maxLevelRoomDesign.ReloadTime / room.RoomDesign.ReloadTime;
				}
			} else {
				roomMenuReloadRate.SetActive (false);
			}
			
			// Upgrade room
			roomMenuUpgradeRoomButton.GetComponent<Button> ().interactable = false;
			roomMenuUpgradeRoomBuildTimeIcon.SetActive (false);
			roomMenuUpgradeRoomIcon.SetActive (false);
			
			// The checks run in order: construction limit, then max level, then ship level, then
			// cost. A room at max level still shows the limit message while the ship is at its
			// construction limit.
			if (gameManager.playerShipEntity.ship.TotalRoomsUnderConstruction < SingletonManager<ResearchManager>.Instance.GetMaxConstructionLimit ()) {
				if (upgradedRoomDesign == null) {
					roomMenuUpgradeRoomText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("MAX LEVEL");
				} else if (upgradedRoomDesign.MinShipLevel > gameManager.playerShipEntity.ship.ShipDesign.ShipLevel) {
					roomMenuUpgradeRoomText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("UPGRADE SHIP");
				} else {
					
					// The button is enabled once the level checks pass, even if the player cannot
					// pay. Affordability only changes the text colour and whether the clock icon
					// shows.
					roomMenuUpgradeRoomButton.GetComponent<Button> ().interactable = true;
					// The build time text is always filled in this branch, but its clock icon
					// appears only when the cost can be paid.
					roomMenuUpgradeRoomBuildTimeText.text = Singleton<SharedManager>.Instance.ConvertTimeToString (upgradedRoomDesign.ConstructionTime, TimeFormat.Suffix, true);
					int mineral = upgradedRoomDesign.MineralCost;
					int gas = upgradedRoomDesign.GasCost;
					int cash = upgradedRoomDesign.StarbuxCost;
					// In this mode a single supply amount is shown. It is converted from starbux
					// when any are due, otherwise from the mineral cost when positive, otherwise
					// from the gas cost, and it is checked against the user's Credits.
					if (UserManager.stationLogin) {
						int supply = cash > 0 ? Singleton<SharedManager>.Instance.ConvertStarbuxToSupplyCost (cash) : Singleton<SharedManager>.Instance.ConvertResourceToSupplyCost (mineral > 0 ? mineral : gas);
						// The supply icon and amount are set only for a positive supply cost.
						if (supply > 0) {
							roomMenuUpgradeRoomIcon.GetComponent<Image> ().sprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey ("Supply_Icon").unitySprite;
							roomMenuUpgradeRoomIcon.SetActive (true);
							roomMenuUpgradeRoomText.text = Singleton<SharedManager>.Instance.ConvertNumToString (supply);
						}
						if (supply > SingletonManager<UserManager>.Instance.user.Credits) {
							roomMenuUpgradeRoomText.color = Color.red;
						} else {
							roomMenuUpgradeRoomBuildTimeIcon.SetActive (true);
							roomMenuUpgradeRoomText.color = Color.white;
						}
					} else {
						if (mineral > 0 || gas > 0 || cash > 0) {
							// Cash wins whenever it is positive. Otherwise the larger of mineral
							// and gas is shown, and ties go to fuel. Mineral 0 and gas 500 shows
							// fuel 500; mineral 300 and gas 300 shows fuel 300.
							Sprite costIcon = SingletonManager<SpriteManager>.Instance.GetSpriteByKey (cash <= 0 ? (mineral <= gas ? "iconFuel" : "iconMineral") : "iconCash");
							// The null check keeps a missing sprite key from throwing and leaves
							// the icon image empty instead.
							roomMenuUpgradeRoomIcon.GetComponent<Image> ().sprite = costIcon == null ? null : costIcon.unitySprite;
							roomMenuUpgradeRoomIcon.SetActive (true);
							roomMenuUpgradeRoomText.text = Singleton<SharedManager>.Instance.ConvertNumToString (cash <= 0 ? (mineral <= gas ? gas : mineral) : cash);
						} else {
							// All three costs are zero or less, so the text reads "FREE" and no
							// cost icon is shown.
							roomMenuUpgradeRoomText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("FREE");
						}
						// The text turns red when any single cost is more than what the player
						// holds: cash against Credits, gas against ship gas, or minerals against
						// ship minerals. Otherwise it is white and the clock shows.
						if (cash > SingletonManager<UserManager>.Instance.user.Credits || gas > gameManager.playerShipEntity.ship.TotalGas || mineral > gameManager.playerShipEntity.ship.TotalMinerals) {
							roomMenuUpgradeRoomText.color = Color.red;
						} else {
							roomMenuUpgradeRoomBuildTimeIcon.SetActive (true);
							roomMenuUpgradeRoomText.color = Color.white;
						}
					}
				}
			} else {
				roomMenuUpgradeRoomText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("MAX CONSTRUCTION LIMIT");
			}

			// Charges
			if (room.RoomDesign.RefillUnitCost > 0) {
				roomMenuChargesBarFrame.SetActive (true);
				roomMenuChargesBar.GetComponent<Image> ().fillAmount = (float)room.CapacityUsed / room.RoomDesign.Capacity;
				roomMenuChargesText.text = string.Format (room.CapacityUsed.ToString () + "/" + room.RoomDesign.Capacity.ToString ());
			} else {
				roomMenuChargesBarFrame.SetActive (false);
			}
			
			// The base menu is shown only after every row, the preview and the button have been
			// filled.
			base.ShowMenu ();
		} else {
			Destroy (gameObject);
		}
	}

	/// <summary>
	/// Passes a callback to uiManager that closes this panel. When the callback runs is up to
	/// uiManager.
	/// </summary>
	public void UpgradeRoom ()
	{
		uiManager.UpgradeRoom (() => CloseMenu ());
	}
}
}
