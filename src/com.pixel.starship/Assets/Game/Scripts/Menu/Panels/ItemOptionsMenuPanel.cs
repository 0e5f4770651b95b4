/*
 * Drives the options dialog for one inventory item, held in the static selectedEquipmentItem,
 * which is set before OpenMenu runs. OpenMenu fills in the title, icons and description, and picks
 * which of the equip, use, upgrade, sell, donate and cancel buttons appear. The public handlers
 * then switch the dialog into the equip, upgrade or activate sub-panel, or hand the item to
 * another menu. The equip and upgrade sub-panels browse validCharacters and validUpgrades through
 * wrapped index properties, and their Update methods redraw the panel for the current index.
 * Activating, combining and wearing send requests through the item and character managers, and
 * ItemsReceived, ScratchItemsReceived and ItemsCombined report the server replies in popups.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships
{
    /// <summary>
    /// Only the first instance to wake runs base initialization, and the item it works on is
    /// static, so the item context does not belong to any one instance.
    /// </summary>
    public class ItemOptionsMenuPanel : DialogPanel
    {
        /// <summary>
        /// Index into validCharacters of the crew member shown in the equip panel; it is written
        /// only through CurrentCharacterIndex.
        /// </summary>
        private int _currentCharacterIndex;

        /// <summary>
        /// Index into validUpgrades of the design shown in the upgrade panel; it is written only
        /// through CurrentUpgradeIndex.
        /// </summary>
        private int _currentUpgradeIndex;

        /// <summary>
        /// Game object of the first instance whose Awake ran; it is never cleared in this class.
        /// </summary>
        private static GameObject singletonObject;

        /// <summary>
        /// Main view, shown together with buttonsPanel; it is hidden while the activate or upgrade
        /// sub-panel is open but stays visible with the equip panel.
        /// </summary>
        public GameObject selectionPanel;

        public GameObject buttonsPanel;

        public GameObject equipPanel;

        public GameObject upgradePanel;

        public GameObject activatePanel;

        public GameObject itemIcon;

        public Text itemDescriptionText;

        public GameObject equipButton;

        public GameObject useButton;

        public GameObject upgradeButton;

        public GameObject sellButton;

        public GameObject cancelButton;

        public GameObject donateButton;

        public GameObject previousCharacterButton;

        public GameObject nextCharacterButton;

        public GameObject characterContainer;

        /// <summary>
        /// Preview crew entity built by UpdateEquipPanel for the current character;
        /// WearRemoveEquipment acts on its Character.
        /// </summary>
        private CharacterEntity selectedCharacterEntity;

        public GameObject wearButton;

        public Text characterNameText;

        public Text wearButtonText;

        public GameObject previousUpgradeItemButton;

        public GameObject nextUpgradeItemButton;

        public GameObject upgradeItemIcon;

        public Text upgradeItemDescriptionText;

        public GameObject upgradeMaterialsPanel;

        public GameObject upgradeCombineButton;

        public GameObject activateItemIcon;

        public Text activateText;

        /// <summary>
        /// Crew members able to wear the selected item, rebuilt from scratch on each ShowEquipPanel
        /// call.
        /// </summary>
        private List<Character> validCharacters = new List<Character>();

        /// <summary>
        /// Item designs that list the selected item among their ingredients, rebuilt from scratch
        /// on each ShowUpgradePanel call.
        /// </summary>
        private List<ItemDesign> validUpgrades = new List<ItemDesign>();

        /// <summary>
        /// Item the dialog acts on; OpenMenu does nothing while it is null, and the other handlers
        /// read it without a null check.
        /// </summary>
        public static EquipmentInventoryItem selectedEquipmentItem;

        /// <summary>
        /// Negative values wrap back from the end: with three characters, -1 becomes 2. When the
        /// list is empty the assignment is ignored and the old index stays.
        /// </summary>
        private int CurrentCharacterIndex
        {
            get
            {
                return this._currentCharacterIndex;
            }
            set
            {
                // An empty list leaves the stored index untouched, so callers must check Count
                // before indexing.
                if (this.validCharacters.Count > 0)
                {
                    if (value < 0)
                    {
                        this._currentCharacterIndex = this.validCharacters.Count + value;
                    }
                    else if (value >= this.validCharacters.Count)
                    {
                        this._currentCharacterIndex = value - (this.validCharacters.Count + 1);
                    }
                    else
                    {
                        this._currentCharacterIndex = value;
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same wrapping rules as CurrentCharacterIndex, applied to validUpgrades.
        /// </summary>
        private int CurrentUpgradeIndex
        {
            get
            {
                return this._currentUpgradeIndex;
            }
            set
            {
                if (this.validUpgrades.Count > 0)
                {
                    if (value < 0)
                    {
                        this._currentUpgradeIndex = this.validUpgrades.Count + value;
                    }
                    else if (value >= this.validUpgrades.Count)
                    {
                        this._currentUpgradeIndex = value - (this.validUpgrades.Count + 1);
                    }
                    else
                    {
                        this._currentUpgradeIndex = value;
                    }
                }
            }
        }

        public ItemOptionsMenuPanel()
        {
        }

        /// <summary>
        /// The first instance to wake records its game object and runs base Awake; any later
        /// instance skips base Awake entirely.
        /// </summary>
        protected override void Awake()
        {
            if (ItemOptionsMenuPanel.singletonObject == null)
            {
                // Recorded before base Awake, so the check above already sees this object if base
                // Awake leads back into this method.
                ItemOptionsMenuPanel.singletonObject = base.gameObject;
                base.Awake();
            }
        }

        /// <summary>
        /// Consumes one unit of the selected item and applies its effect by subtype. An Immunity
        /// pack is refused while the remaining immunity time is at least its EnhancementValue: with
        /// a 3600 pack, 3600 remaining is refused and 3599 is accepted.
        /// </summary>
        public void ActivateItem()
        {
            if (selectedEquipmentItem.item.ItemDesign.ItemSubType == ItemSubType.Immunity && SingletonManager<ShipManager>.Instance.playerShip.ImmunityTimeRemaining >= selectedEquipmentItem.item.ItemDesign.EnhancementValue)
            {
                uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Immunity"), SingletonManager<LocalizationManager>.Instance.GetLocalizedText("You can't use this item as you still have available immunity time more than the amount provided by the item!"), true, null, null);
            }
            else
            {
                // Quantity is lowered locally before any server request, so the inventory label
                // set below shows the new count at once.
                selectedEquipmentItem.item.Quantity -= 1;
                switch (selectedEquipmentItem.item.ItemDesign.ItemSubType)
                {
                    case ItemSubType.GasPack:
                        {
                            // Adds gas capped at capacity, with EnhancementValue truncated to int:
                            // 900 gas, capacity 1000 and a 300 pack give min(1000, 1200) = 1000.
                            SingletonManager<ShipManager>.Instance.playerShip.TotalGas = Mathf.Min(SingletonManager<ShipManager>.Instance.playerShip.GasCapacity, SingletonManager<ShipManager>.Instance.playerShip.TotalGas + (int)selectedEquipmentItem.item.ItemDesign.EnhancementValue);
                            SingletonManager<ItemManager>.Instance.UseItem(selectedEquipmentItem.item.ItemId, null);
                            break;
                        }
                    case ItemSubType.MineralPack:
                        {
                            // Adds minerals capped at MineralCapacity, in the same way as the gas
                            // pack above.
                            SingletonManager<ShipManager>.Instance.playerShip.TotalMinerals = Mathf.Min(SingletonManager<ShipManager>.Instance.playerShip.MineralCapacity, SingletonManager<ShipManager>.Instance.playerShip.TotalMinerals + (int)selectedEquipmentItem.item.ItemDesign.EnhancementValue);
                            SingletonManager<ItemManager>.Instance.UseItem(selectedEquipmentItem.item.ItemId, null);
                            break;
                        }
                    case ItemSubType.Immunity:
                        {
                            // Immunity now ends EnhancementValue seconds after the shared current
                            // time, replacing any earlier end date, and the UI timer is restarted
                            // to match.
                            SingletonManager<ShipManager>.Instance.playerShip.ImmunityDate = Singleton<SharedManager>.Instance.CurrentTime().AddSeconds((double)selectedEquipmentItem.item.ItemDesign.EnhancementValue);
                            SingletonManager<ItemManager>.Instance.UseItem(selectedEquipmentItem.item.ItemId, null);
                            uiManager.StartImmunityTimer();
                            break;
                        }
                    case ItemSubType.Revive:
                        {
                            // Sets the ship's UpdateDate to the configured OriginDate, then
                            // reports the use with no reply handler.
                            SingletonManager<ShipManager>.Instance.playerShip.UpdateDate = SingletonManager<Configuration>.Instance.OriginDate;
                            SingletonManager<ItemManager>.Instance.UseItem(selectedEquipmentItem.item.ItemId, null);
                            break;
                        }
                    case ItemSubType.Scratchy:
                        {
                            // A Scratchy use waits for the server reply in ScratchItemsReceived,
                            // which leads to the lottery scene.
                            SingletonManager<ItemManager>.Instance.UseItem(selectedEquipmentItem.item.ItemId, (List<ItemGroup> returnedItems, ServerMessage error) => ScratchItemsReceived(returnedItems, error));
                            break;
                        }
                    default:
                        {
                            // Any other subtype reports the returned rewards through
                            // ItemsReceived.
                            SingletonManager<ItemManager>.Instance.UseItem(selectedEquipmentItem.item.ItemId, (List<ItemGroup> returnedItems, ServerMessage error) => ItemsReceived(returnedItems, error));
                            break;
                        }
                }
                // These steps run right after the request is sent, not after its reply, so the
                // menu is closed before any callback arrives.
                selectedEquipmentItem.equipmentText.text = selectedEquipmentItem.item.Quantity.ToString();
                uiManager.UpdateResourcePanel();
                CloseMenu();
            }
        }

        /// <summary>
        /// Returns from the activate sub-panel to the main view; it is also the dismiss action of
        /// the module popup in ShowActivatePanel.
        /// </summary>
        public void CancelActivate()
        {
            selectionPanel.SetActive(true);
            buttonsPanel.SetActive(true);
            activatePanel.SetActive(false);
        }

        /// <summary>
        /// Shows a wait panel, then asks the item manager to combine into the design at
        /// CurrentUpgradeIndex. ItemsCombined closes the wait panel when the reply comes.
        /// </summary>
        public void CombineItems()
        {
            uiManager.ShowWaitPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Combining..."));
            Action<ServerMessage> action = (ServerMessage error) => ItemsCombined(error);
            SingletonManager<ItemManager>.Instance.CombineItem(0, validUpgrades[CurrentUpgradeIndex].ItemDesignId, action);
        }

        /// <summary>
        /// Passes the item to DonationMenuPanel's own static field, then opens that panel 0.1 s
        /// later, after the CloseMenu call below has already run.
        /// </summary>
        public void DonateButtonClicked()
        {
            DonationMenuPanel.selectedEquipmentItem = ItemOptionsMenuPanel.selectedEquipmentItem;
            Action action = delegate ()
            {
                this.uiManager.OpenMenuPanel("DonationMenuPanel");
            };
            Singleton<SharedManager>.Instance.DelayAction(action, 0.1f);
            CloseMenu();
        }

        /// <summary>
        /// The wait panel is closed on both outcomes. On success the created design is named by the
        /// current upgrade index, and the upgrade panel is redrawn from the ship's current items.
        /// </summary>
        public void ItemsCombined(ServerMessage error)
        {
            uiManager.CloseWaitPanel();
            if (error == null)
            {
                uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Upgrade"), string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("{0} has been successfully created!"), validUpgrades[CurrentUpgradeIndex].ItemDesignName), false, null, null);
                UpdateUpgradeItemPanel();
            }
            else
            {
                uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), error.Message, true, null, null);
            }
        }

        /// <summary>
        /// Joins every reward into one popup line: two of an equipment design X and 500 gas give "2
        /// X, 500 Gas", with labels localized. An error shows a popup and stops, and a null or
        /// empty list shows nothing at all.
        /// </summary>
        public void ItemsReceived(List<ItemGroup> returnedItems, ServerMessage error)
        {
            if (error != null)
            {
                uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), error.Message, true, null, null);
                return;
            }
            if (returnedItems == null || returnedItems.Count == 0)
            {
                return;
            }
            // Accumulates the comma-separated text across the loop; the first group starts the
            // string.
            string receivedText = string.Empty;
            for (int i = 0; i < returnedItems.Count; i++)
            {
                ItemGroup itemGroup = returnedItems[i];
                string itemText = null;
                switch (itemGroup.itemType)
                {
                    // An equipment reward refreshes the count on each inventory entry with the
                    // same design id, or creates a new entry when none matches.
                    case ItemType.Equipment:
                        {
                            itemText = string.Concat(itemGroup.quantity, " ", itemGroup.ItemDesign.ItemDesignName);
                            bool found = false;
                            foreach (Transform child in uiManager.inventoryEquipmentList.transform)
                            {
                                EquipmentInventoryItem inventoryItem = child.gameObject.GetComponent<EquipmentInventoryItem>();
                                if (inventoryItem.item.ItemDesignId == itemGroup.itemDesignId)
                                {
                                    found = true;
                                    // Wearable items show available(total), for example 3(5) when
                                    // two of five are worn; other items show only the total.
                                    if (inventoryItem.item.CanBeWorn)
                                    {
                                        inventoryItem.equipmentText.text = string.Format("{0}({1})", inventoryItem.item.QuantityAvailable, inventoryItem.item.Quantity);
                                    }
                                    else
                                    {
                                        inventoryItem.equipmentText.text = inventoryItem.item.Quantity.ToString();
                                    }
                                }
                            }
                            if (!found)
                            {
                                // The new entry is built from the ship's item with this design id.
                                gameManager.CreateEquipment(SingletonManager<ShipManager>.Instance.playerShip.GetItemByItemDesignId(itemGroup.itemDesignId));
                            }
                            break;
                        }
                    // ItemType.None rewards are labeled as Starbux.
                    case ItemType.None:
                        {
                            itemText = string.Format("{0} {1}", itemGroup.quantity, SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Starbux"));
                            break;
                        }
                    case ItemType.Mineral:
                        {
                            itemText = string.Format("{0} {1}", itemGroup.quantity, SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Mineral"));
                            break;
                        }
                    case ItemType.Gas:
                        {
                            itemText = string.Format("{0} {1}", itemGroup.quantity, SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Gas"));
                            break;
                        }
                }
                // A type not handled above leaves itemText null, and that group is left out of the
                // text.
                if (itemText != null)
                {
                    receivedText = (i == 0 ? itemText : string.Format("{0}, {1}", receivedText, itemText));
                }
            }
            uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Items Received"), receivedText, false, null, null);
            uiManager.UpdateResourcePanel();
        }

        /// <summary>
        /// Does nothing unless selectedEquipmentItem is set. Both item icons are filled here, so
        /// the activate panel is ready later without another lookup.
        /// </summary>
        public override void OpenMenu()
        {
            if (selectedEquipmentItem != null)
            {
                base.OpenMenu();
                titleText.text = selectedEquipmentItem.item.ItemDesign.ItemDesignName;
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(itemIcon.GetComponent<Image>(), selectedEquipmentItem.item.ItemDesign.ImageSprite, true, Image.Type.Simple, false);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(activateItemIcon.GetComponent<Image>(), selectedEquipmentItem.item.ItemDesign.ImageSprite, true, Image.Type.Simple, false);
                itemDescriptionText.text = selectedEquipmentItem.item.ItemDesign.ItemDesignDescription;
                // The donate button is offered only inside the editor, for designs with bit 256 of
                // Flags set, while the player's alliance has a nonzero AllianceShipUserId;
                // otherwise the cancel button is shown.
                if (Application.isEditor && ((int)selectedEquipmentItem.item.ItemDesign.Flags & 256) > 0 && SingletonManager<AllianceManager>.Instance.playerAlliance.AllianceShipUserId != 0)
                {
                    donateButton.SetActive(true);
                }
                else
                {
                    cancelButton.SetActive(true);
                }
                // Gear can be equipped when wearable but never used; non-gear is never equipped.
                if (selectedEquipmentItem.item.ItemDesign.IsGear)
                {
                    equipButton.SetActive(selectedEquipmentItem.item.CanBeWorn);
                    useButton.SetActive(false);
                }
                else
                {
                    equipButton.SetActive(false);
                    if (selectedEquipmentItem.item.ItemDesign.ItemSubType == ItemSubType.Artifact)
                    {
                        useButton.SetActive(false);
                    }
                    else if ((selectedEquipmentItem.item.ItemDesign.ItemSubType == ItemSubType.Skin || selectedEquipmentItem.item.ItemDesign.ItemSubType == ItemSubType.Sticker))
                    {
                        // Skins and stickers become usable only once research 47 exists and its
                        // state is Completed.
                        Research field = SingletonManager<ResearchManager>.Instance.GetResearch(47);
                        useButton.SetActive(field != null && field.ResearchState == ResearchState.Completed);
                    }
                    else
                    {
                        useButton.SetActive(true);
                    }
                }
                upgradeButton.SetActive(selectedEquipmentItem.item.ItemDesign.CanUpgrade);
                // Selling is hidden on station login, when configuration hides chat, when the
                // user's sale capacity is zero, or when bit 1 of the design's Flags is clear.
                if (UserManager.stationLogin || SingletonManager<Configuration>.Instance.ShouldHideChat || SingletonManager<UserManager>.Instance.user.SaleCapacity == 0 || ((int)selectedEquipmentItem.item.ItemDesign.Flags & 1) <= 0)
                {
                    sellButton.SetActive(false);
                }
                else
                {
                    // Otherwise, a skin or sticker can be sold only when more than one is held or
                    // the ship is not using it; other subtypes can always be sold here.
                    sellButton.SetActive(selectedEquipmentItem.item.ItemDesign.ItemSubType != ItemSubType.Skin && selectedEquipmentItem.item.ItemDesign.ItemSubType != ItemSubType.Sticker || selectedEquipmentItem.item.Quantity > 1 || !gameManager.playerShipEntity.ship.CheckCosmeticItemIsUsed(selectedEquipmentItem.item.ItemDesign.ItemDesignId));
                }
                UpdateFontColor(selectedEquipmentItem.item.ItemDesign.Rarity, titleText);
                selectionPanel.SetActive(true);
                buttonsPanel.SetActive(true);
            }
        }

        /// <summary>
        /// On success, stores the first returned group (or null if none) for the lottery scene,
        /// downloads the scratchy scene assets and switches scene once the download completes.
        /// Errors show a popup instead.
        /// </summary>
        public void ScratchItemsReceived(List<ItemGroup> returnedItems, ServerMessage error)
        {
            if (error == null)
            {
                // Only the first group is passed on; any further returned groups are not shown
                // here.
                LotterySceneController.lotteryItem = (returnedItems.Count == 0 ? null : returnedItems[0]);
                uiManager.StartDownloadAssets(null, delegate ()
                {
                    uiManager.GoToScene("LotteryScene");
                }, true, FileDownloadCategory.ScratchyScene);
                return;
            }
            uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), error.Message, true, null, null);
        }

        /// <summary>
        /// Acts only for non-gear items with at least one available unit; any other item produces
        /// no visible change.
        /// </summary>
        public void ShowActivatePanel()
        {
            if (!selectedEquipmentItem.item.ItemDesign.IsGear && selectedEquipmentItem.item.QuantityAvailable > 0)
            {
                // Skins and stickers skip the confirm panel: this menu closes and the ship color
                // picker opens 0.5 s later.
                if (selectedEquipmentItem.item.ItemDesign.ItemSubType == ItemSubType.Sticker || selectedEquipmentItem.item.ItemDesign.ItemSubType == ItemSubType.Skin)
                {
                    Action action = delegate ()
                    {
                        this.uiManager.OpenShipColorPickerMenu();
                    };
                    Singleton<SharedManager>.Instance.DelayAction(action, 0.5f);
                    CloseMenu();
                }
                else
                {
                    switch (selectedEquipmentItem.item.ItemDesign.ItemSubType)
                    {
                        case ItemSubType.GasPack:
                            {
                                // A full gas store shows a popup and keeps the main view.
                                // Otherwise the confirm text shows the pack amount and the
                                // activate panel replaces the main view.
                                if (SingletonManager<ShipManager>.Instance.playerShip.TotalGas >= SingletonManager<ShipManager>.Instance.playerShip.GasCapacity)
                                {
                                    uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Storage Full"), string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Your {0} has reached maximum capacity!"), SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Gas Storage")), true, null, null);
                                    break;
                                }
                                else
                                {
                                    activateText.text = string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Unlock this pack and receive {0} Gas?"), selectedEquipmentItem.item.ItemDesign.EnhancementValue);
                                    selectionPanel.SetActive(false);
                                    buttonsPanel.SetActive(false);
                                    activatePanel.SetActive(true);
                                    break;
                                }
                            }
                        case ItemSubType.MineralPack:
                            {
                                // Uses the same full-store check and confirm step as the gas pack,
                                // but against mineral storage.
                                if (SingletonManager<ShipManager>.Instance.playerShip.TotalMinerals >= SingletonManager<ShipManager>.Instance.playerShip.MineralCapacity)
                                {
                                    uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Storage Full"), string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Your {0} has reached maximum capacity!"), SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Mineral Storage")), true, null, null);
                                    break;
                                }
                                else
                                {
                                    activateText.text = string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Unlock this pack and receive {0} Minerals?"), selectedEquipmentItem.item.ItemDesign.EnhancementValue);
                                    selectionPanel.SetActive(false);
                                    buttonsPanel.SetActive(false);
                                    activatePanel.SetActive(true);
                                    break;
                                }
                            }
                        case ItemSubType.Immunity:
                            {
                                activateText.text = string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Activate this pack for {0} Immunity?"), selectedEquipmentItem.item.ItemDesign.EnhancementValue);
                                selectionPanel.SetActive(false);
                                buttonsPanel.SetActive(false);
                                activatePanel.SetActive(true);
                                break;
                            }
                        case ItemSubType.Revive:
                            {
                                activateText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Activate to repair ship to full Hp?");
                                selectionPanel.SetActive(false);
                                buttonsPanel.SetActive(false);
                                activatePanel.SetActive(true);
                                break;
                            }
                        // Modules are not activated from here. Both views are hidden behind the
                        // popup, and its dismiss action calls CancelActivate to bring them back.
                        case ItemSubType.Module:
                            {
                                uiManager.ShowPopupPanel(selectedEquipmentItem.item.ItemDesign.ItemDesignName, SingletonManager<LocalizationManager>.Instance.GetLocalizedText("This is a subsystem upgrade Module. You can use it by dragging it onto a Room."), false, delegate ()
                                {
                                    CancelActivate();
                                }, null);
                                selectionPanel.SetActive(false);
                                buttonsPanel.SetActive(false);
                                break;
                            }
                        // Any other subtype gets a generic confirm text before activation.
                        default:
                            {
                                activateText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Activate Item?");
                                selectionPanel.SetActive(false);
                                buttonsPanel.SetActive(false);
                                activatePanel.SetActive(true);
                                break;
                            }
                    }
                }
            }
        }

        /// <summary>
        /// Lists every crew member who is not donated and whose design's EquipmentMask shares a bit
        /// with the item's subtype value, so subtype values act as mask bits. For example, mask 6
        /// and subtype 2 give 6 &amp; 2 = 2 &gt; 0, which is a match.
        /// </summary>
        public void ShowEquipPanel()
        {
            selectionPanel.SetActive(true);
            buttonsPanel.SetActive(false);
            equipPanel.SetActive(true);
            // The previous arrow starts hidden because browsing opens at index 0.
            previousCharacterButton.GetComponent<CanvasGroup>().alpha = 0f;
            previousCharacterButton.GetComponent<CanvasGroup>().interactable = false;
            validCharacters.Clear();
            Character[] array = SingletonManager<CharacterManager>.Instance.allCharacters.ToArray();
            for (int i = 0; i < array.Length; i++)
            {
                Character character = array[i];
                if (!character.IsDonated && (character.CharacterDesign.EquipmentMask & (int)selectedEquipmentItem.item.ItemDesign.ItemSubType) > 0)
                {
                    validCharacters.Add(character);
                }
            }
            // This assignment is ignored when no character qualifies. UpdateEquipPanel then shows
            // the empty state without indexing the list.
            CurrentCharacterIndex = 0;
            UpdateEquipPanel();
        }

        /// <summary>
        /// Hands the item to SellItemMenuPanel and opens it 0.1 s later, after this menu has been
        /// closed below.
        /// </summary>
        public void ShowSellMenu()
        {
            SellItemMenuPanel.itemForSale = selectedEquipmentItem;
            Action action = delegate ()
            {
                this.uiManager.OpenMenuPanel("SellItemMenuPanel");
            };
            Singleton<SharedManager>.Instance.DelayAction(action, 0.1f);
            CloseMenu();
        }

        /// <summary>
        /// Collects every design that lists the selected item among its ingredients. The inner
        /// break adds each design at most once, even if it lists the item twice.
        /// </summary>
        public void ShowUpgradePanel()
        {
            selectionPanel.SetActive(false);
            buttonsPanel.SetActive(false);
            upgradePanel.SetActive(true);
            validUpgrades.Clear();
            ItemDesign[] array = SingletonManager<ItemManager>.Instance.itemDesignList.ToArray();
            for (int i = 0; i < array.Length; i++)
            {
                ItemDesign itemDesign = array[i];
                ItemGroup[] itemGroupArray = itemDesign.Ingredients.ToArray();
                for (int j = 0; j < itemGroupArray.Length; j++)
                {
                    if (selectedEquipmentItem.item.ItemDesign.ItemDesignId == itemGroupArray[j].itemDesignId)
                    {
                        validUpgrades.Add(itemDesign);
                        break;
                    }
                }
            }
            // UpdateUpgradeItemPanel indexes validUpgrades directly, so this path expects at least
            // one matching design.
            CurrentUpgradeIndex = 0;
            UpdateUpgradeItemPanel();
        }

        /// <summary>
        /// mod is the step, such as -1 or 1; zero changes nothing and skips the redraw.
        /// </summary>
        public void SwitchCharacter(int mod)
        {
            if (mod != 0)
            {
                CurrentCharacterIndex += mod;
                UpdateEquipPanel();
            }
        }

        public void SwitchUpgadeItem(int mod)
        {
            if (mod != 0)
            {
                CurrentUpgradeIndex += mod;
                UpdateUpgradeItemPanel();
            }
        }

        /// <summary>
        /// Destroys the previous preview first, so the container holds at most one crew model.
        /// </summary>
        public void UpdateEquipPanel()
        {
            Singleton<SharedManager>.Instance.DestroyAllChildObjects(characterContainer.transform);
            if (validCharacters.Count == 0)
            {
                characterNameText.text = string.Empty;
                wearButton.GetComponent<Button>().interactable = false;
                nextCharacterButton.GetComponent<CanvasGroup>().alpha = 0f;
                nextCharacterButton.GetComponent<CanvasGroup>().interactable = false;
                return;
            }
            // Builds a standing preview of the current character with its bar frame hidden, and
            // keeps it for WearRemoveEquipment.
            selectedCharacterEntity = SingletonManager<CharacterManager>.Instance.CreateNonStandardCrew(null, characterContainer, validCharacters[CurrentCharacterIndex], null, true);
            selectedCharacterEntity.Status = CharacterStatus.Stand;
            selectedCharacterEntity.barFrame.SetActive(false);
            characterNameText.text = validCharacters[CurrentCharacterIndex].CharacterName;
            // Equip is enabled only while an unworn unit remains; Remove is always enabled.
            if (!validCharacters[CurrentCharacterIndex].IsWearingItem(selectedEquipmentItem.item.ItemId))
            {
                wearButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Equip");
                wearButton.GetComponent<Button>().interactable = selectedEquipmentItem.item.QuantityAvailable > 0;
            }
            else
            {
                wearButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Remove");
                wearButton.GetComponent<Button>().interactable = true;
            }
            // Arrows are hidden and disabled at each end of the list, so browsing with them stays
            // in range.
            if (CurrentCharacterIndex <= 0)
            {
                previousCharacterButton.GetComponent<CanvasGroup>().alpha = 0f;
                previousCharacterButton.GetComponent<CanvasGroup>().interactable = false;
            }
            else
            {
                previousCharacterButton.GetComponent<CanvasGroup>().alpha = 1f;
                previousCharacterButton.GetComponent<CanvasGroup>().interactable = true;
            }
            if (CurrentCharacterIndex >= validCharacters.Count - 1)
            {
                nextCharacterButton.GetComponent<CanvasGroup>().alpha = 0f;
                nextCharacterButton.GetComponent<CanvasGroup>().interactable = false;
            }
            else
            {
                nextCharacterButton.GetComponent<CanvasGroup>().alpha = 1f;
                nextCharacterButton.GetComponent<CanvasGroup>().interactable = true;
            }
        }

        /// <summary>
        /// Colors the text by rarity from the shared color presets; a rarity not listed keeps its
        /// current color.
        /// </summary>
        public void UpdateFontColor(Rarity rarity, Text text)
        {
            switch (rarity)
            {
                case Rarity.Common:
                    {
                        text.color = Singleton<SharedManager>.Instance.colorPresets["common"];
                        break;
                    }
                case Rarity.Elite:
                    {
                        text.color = Singleton<SharedManager>.Instance.colorPresets["elite"];
                        break;
                    }
                case Rarity.Unique:
                    {
                        text.color = Singleton<SharedManager>.Instance.colorPresets["unique"];
                        break;
                    }
                case Rarity.Epic:
                    {
                        text.color = Singleton<SharedManager>.Instance.colorPresets["epic"];
                        break;
                    }
                case Rarity.Hero:
                    {
                        text.color = Singleton<SharedManager>.Instance.colorPresets["hero"];
                        break;
                    }
                case Rarity.Special:
                    {
                        text.color = Singleton<SharedManager>.Instance.colorPresets["special"];
                        break;
                    }
                case Rarity.Legendary:
                    {
                        text.color = Singleton<SharedManager>.Instance.colorPresets["legendary"];
                        break;
                    }
            }
        }

        /// <summary>
        /// Shows the current upgrade target, its arrows and one row per ingredient, then enables
        /// Combine only when every ingredient is held in enough quantity.
        /// </summary>
        public void UpdateUpgradeItemPanel()
        {
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(upgradeItemIcon.GetComponent<Image>(), validUpgrades[CurrentUpgradeIndex].ImageSprite, true, Image.Type.Simple, false);
            titleText.text = validUpgrades[CurrentUpgradeIndex].ItemDesignName;
            UpdateFontColor(validUpgrades[CurrentUpgradeIndex].Rarity, titleText);
            upgradeItemDescriptionText.text = validUpgrades[CurrentUpgradeIndex].ItemDesignDescription;
            if (CurrentUpgradeIndex <= 0)
            {
                previousUpgradeItemButton.GetComponent<CanvasGroup>().alpha = 0f;
                previousUpgradeItemButton.GetComponent<CanvasGroup>().interactable = false;
            }
            else
            {
                previousUpgradeItemButton.GetComponent<CanvasGroup>().alpha = 1f;
                previousUpgradeItemButton.GetComponent<CanvasGroup>().interactable = true;
            }
            if (CurrentUpgradeIndex >= validUpgrades.Count - 1)
            {
                nextUpgradeItemButton.GetComponent<CanvasGroup>().alpha = 0f;
                nextUpgradeItemButton.GetComponent<CanvasGroup>().interactable = false;
            }
            else
            {
                nextUpgradeItemButton.GetComponent<CanvasGroup>().alpha = 1f;
                nextUpgradeItemButton.GetComponent<CanvasGroup>().interactable = true;
            }
            // Stays true only while each ingredient checked so far is covered; once it turns false
            // it is never set back.
            bool flag = true;
            // Old ingredient rows are destroyed so that switching designs does not stack rows.
            Singleton<SharedManager>.Instance.DestroyAllChildObjects(upgradeMaterialsPanel.transform);
            ItemGroup[] array = validUpgrades[CurrentUpgradeIndex].Ingredients.ToArray();
            for (int i = 0; i < array.Length; i++)
            {
                ItemGroup itemGroup = array[i];
                GameObject gameObject = UnityEngine.Object.Instantiate(Resources.Load("UpgradeIngredientItemPrefab"), upgradeMaterialsPanel.transform) as GameObject;
                gameObject.transform.localScale = Vector3.one;
                gameObject.transform.localPosition = Vector3.zero;
                UpgradeIngredientItem component = gameObject.GetComponent<UpgradeIngredientItem>();
                component.ingredient = itemGroup;
                Item itemByItemDesignId = SingletonManager<ShipManager>.Instance.playerShip.GetItemByItemDesignId(itemGroup.itemDesignId);
                // Shows owned/needed, with 0 owned when the ship has no item of that design;
                // needing 2 while holding 3 shows 3/2.
                component.amountText.text = string.Format("{0}/{1}", (itemByItemDesignId == null ? 0 : itemByItemDesignId.Quantity), itemGroup.quantity);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(component.icon.GetComponent<Image>(), itemGroup.ItemDesign.ImageSprite, true, Image.Type.Simple, false);
                if (flag)
                {
                    // Example: needing 2 A and 1 B while holding 3 A and no B gives true after A
                    // and false after B, so Combine is disabled.
                    flag = itemByItemDesignId != null && itemByItemDesignId.Quantity >= itemGroup.quantity;
                }
            }
            upgradeCombineButton.GetComponent<Button>().interactable = flag;
        }

        /// <summary>
        /// Toggles the selected item on the previewed character. The request is sent without a
        /// callback, and the local EquippedItems list changes at once.
        /// </summary>
        public void WearRemoveEquipment()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Arm.wav", default(Vector3));
            if (selectedCharacterEntity.Character.IsWearingItem(selectedEquipmentItem.item.ItemId))
            {
                SingletonManager<CharacterManager>.Instance.RemoveItem(selectedCharacterEntity.Character.CharacterId, selectedEquipmentItem.item.ItemId, null);
                selectedCharacterEntity.Character.EquippedItems.Remove(selectedEquipmentItem.item);
                selectedCharacterEntity.ShowGears();
                wearButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Equip");
            }
            else
            {
                SingletonManager<CharacterManager>.Instance.WearItem(selectedCharacterEntity.Character.CharacterId, selectedEquipmentItem.item.ItemId, null);
                selectedCharacterEntity.Character.EquippedItems.Add(selectedEquipmentItem.item);
                selectedCharacterEntity.ShowGears();
                wearButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Remove");
            }
            // Copies the change to the ship's entity for the same character by sharing its
            // EquippedItems list, redraws its gear and sets the inventory label to free(total).
            // For example, 5 held with 2 equipped shows 3(5).
            CharacterEntity[] characterEntities = gameManager.playerShipEntity.characterEntities.ToArray();
            for (int i = 0; i < characterEntities.Length; i++)
            {
                CharacterEntity characterEntity = characterEntities[i];
                if (characterEntity.Character.CharacterId == selectedCharacterEntity.Character.CharacterId)
                {
                    characterEntity.Character.EquippedItems = selectedCharacterEntity.Character.EquippedItems;
                    characterEntity.ShowGears();
                    int totalQuantity = selectedEquipmentItem.item.Quantity;
                    int equippedQuantity = SingletonManager<ShipManager>.Instance.playerShip.GetTotalNumberOfItemsOfTypeEquippedOnCharacters(selectedEquipmentItem.item);
                    selectedEquipmentItem.equipmentText.text = string.Format("{0}({1})", totalQuantity - equippedQuantity, totalQuantity);
                    break;
                }
            }
            // The inventories are refreshed after the label update, whether or not a matching ship
            // entity was found.
            uiManager.UpdateInventories();
        }
    }
}
