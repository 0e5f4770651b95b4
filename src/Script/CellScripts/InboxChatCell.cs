/*
 * Renders system inbox messages and lets the player collect their rewards. ActivityArgument holds
 * "type:argument", with item arguments written as "id" or "idxquantity". CheckMessageActivity
 * turns that into the cell's label and hides the button for rewards already collected.
 * ClaimButtonPressed disables the button, then per type downloads required assets or checks ship
 * storage, asking for confirmation when part of the reward would overflow, before calling
 * ProcessClaim. ProcessClaim asks MessageManager to collect the reward and applies the returned
 * item, room or character to the player's ship and inventory UI.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;
using System;
using System.Linq;


namespace PixelStarships {
    public class InboxChatCell : ChatCell {
        [Header("<|| Inbox Cell UI ||>")]
        public Button inboxCollectButton;
        public Text inboxCollectButtonText;

        public override void UpdateUI() {
            base.UpdateUI();
            // Runs after base.UpdateUI, so the label and button changes it makes are applied last.
            CheckMessageActivity();
            string activityArgument = this.messageModel.ActivityArgument;
            // A string without ':' yields one element, so First and Last then both return the
            // whole string.
            string[] stringComponents = activityArgument.Split(new char[]
            {
                    ':'
            });
            string resourceType = stringComponents.First<string>();
            string resourceArgument = stringComponents.Last<string>();
            // preserveAspect keeps the badge icon from stretching to the Image's rect.
            badgeUserIcon.GetComponent<Image>().preserveAspect = true;
        }


        /// <summary>
        /// Acts only on System messages with the Reward, RewardCollected or MarketSold activity
        /// type; other messages are left unchanged.
        /// </summary>
        private void CheckMessageActivity() {
            if (this.messageModel.MessageType == MessageType.System) {
                if (this.messageModel.ActivityType == ActivityType.Reward || this.messageModel.ActivityType == ActivityType.RewardCollected || this.messageModel.ActivityType == ActivityType.MarketSold) {
                    string[] stringComponents = this.messageModel.ActivityArgument.Split(new char[] { ':' });
                    // The part after the last ':' is split on 'x' to separate an item id from its
                    // quantity.
                    string[] resourceArgumentWithQuantity = stringComponents.Last<string>().Split(new char[] { 'x' });
                    string resourceType = stringComponents.First<string>();

                    //Distinguish item quantity
                    int itemQuantity = 0;
                    // Without an 'x' the quantity stays 0, which the item branch shows the same as
                    // a single item.
                    if (resourceArgumentWithQuantity.Count<string>() > 1) {
                        itemQuantity = int.Parse(resourceArgumentWithQuantity.Last<string>());
                    }

                    string resourceArgument = stringComponents.First<string>();
                    // Requires at least one ':' in ActivityArgument; with none, index 1 is out of
                    // range and this throws.
                    string resourceQuantity = stringComponents[1];

                    // For character and room the second part is a design id, replaced here by the
                    // design's name; int.Parse throws on a non-numeric id.
                    if (resourceArgument == "character") {
                        resourceQuantity = SingletonManager<CharacterManager>.Instance.GetCharacterDesignByID(int.Parse(resourceQuantity)).CharacterDesignName;
                    } else if (resourceArgument == "room") {
                        resourceQuantity = SingletonManager<RoomManager>.Instance.GetRoomDesignByID(int.Parse(resourceQuantity)).RoomName;
                    } else if (resourceArgument == "item") {
                        if (itemQuantity > 1) {
                            // Example: "item:12x3" splits into id "12" and quantity 3, so the
                            // label is item 12's name followed by " x3"; "item:12" shows the name
                            // alone.
                            resourceQuantity = SingletonManager<ItemManager>.Instance.GetItemDesignByID(int.Parse(resourceArgumentWithQuantity.First<string>())).ItemDesignName + string.Format(" x{0}", itemQuantity);
                        } else {
                            resourceQuantity = SingletonManager<ItemManager>.Instance.GetItemDesignByID(int.Parse(resourceArgumentWithQuantity.First<string>())).ItemDesignName;
                        }

                    } else {
                        // Any other type is treated as a plain number, e.g. "mineral:500" shows
                        // 500 formatted by ConvertNumToString.
                        resourceQuantity = Singleton<SharedManager>.Instance.ConvertNumToString(int.Parse(resourceQuantity));
                    }

                    this.usernameText.text = resourceQuantity;

                    if (this.messageModel.ActivityType == ActivityType.RewardCollected) {
                        // Disabling both the Button and its Image blocks clicks and hides the
                        // button, leaving only the Collected! text.
                        inboxCollectButton.enabled = false;
                        inboxCollectButton.GetComponent<Image>().enabled = false;
                        inboxCollectButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Collected!"); 
                    }
                }
            }
        }

        // Call this back when the user tries to claim an inbox reward
        public void ClaimButtonPressed() {
            // Captured so restoreButton can put the label back when the claim is cancelled or
            // blocked by full storage.
            string originalButtonText = inboxCollectButtonText.text;
            Action restoreButton = delegate () {
                inboxCollectButton.enabled = true;
                inboxCollectButton.GetComponent<Image>().enabled = true;
                inboxCollectButtonText.text = originalButtonText;
            };
            // The button is disabled before any check so it cannot be pressed again while a
            // dialog, download or server request is pending.
            inboxCollectButton.enabled = false;
            inboxCollectButton.GetComponent<Image>().enabled = false;
            inboxCollectButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Collecting") + "...";
            string activityArgument = messageModel.ActivityArgument;
            var stringComponents = activityArgument.Split(new[] { ":" }, StringSplitOptions.None);
            // resourceType is the text before the first ':' and resourceArgument the text after
            // the last; a type matching none of the branches below sends no claim and leaves the
            // button disabled showing Collecting....
            string resourceType = stringComponents.First();
            string resourceArgument = stringComponents.Last();

            // Characters and rooms need their asset files downloaded first; ProcessClaim is passed
            // as the callback to StartDownloadAssets.
            if (resourceType == "character") {
                CharacterDesign saleCharacterDesign = SingletonManager<CharacterManager>.Instance.GetCharacterDesignByID(int.Parse(resourceArgument));

                Stack requriedIDStack = SingletonManager<CharacterManager>.Instance.GetRequiredFileIDStackForCharacterDesign(saleCharacterDesign);
                MainSceneUIManager.Instance.StartDownloadAssets(requriedIDStack, delegate () {
                    ProcessClaim();
                }, false);
            } else if (resourceType == "room") {
                RoomDesign saleRoomDesign = SingletonManager<RoomManager>.Instance.GetRoomDesignByID(int.Parse(resourceArgument));
                Stack requriedIDStack = SingletonManager<RoomManager>.Instance.GetRequiredFileIDStackForRoomDesign(saleRoomDesign);

                MainSceneUIManager.Instance.StartDownloadAssets(requriedIDStack, delegate () {
                    ProcessClaim();
                }, false);
            } else if (resourceType == "mineral") {
                // Storage already at or above capacity blocks the claim with a popup and restores
                // the button.
                if (ShipManager.Instance.playerShip.TotalMinerals < ShipManager.Instance.playerShip.MineralCapacity) {
                    // If the reward would overflow, the player must confirm: e.g. 900 of 1000
                    // minerals plus a reward of 250 gives remaining 150, the amount reported as
                    // lost.
                    if (ShipManager.Instance.playerShip.TotalMinerals + int.Parse(resourceArgument) > ShipManager.Instance.playerShip.MineralCapacity) {
                        int remaining = ShipManager.Instance.playerShip.TotalMinerals + int.Parse(resourceArgument) - ShipManager.Instance.playerShip.MineralCapacity;
                        string message = string.Format(LocalizationManager.Instance.GetLocalizedText("Your {0} storage is almost full. You will lose {1} {2} if you continue."), resourceType, remaining, resourceType);
                        // Continue (true) claims anyway; Cancel restores the button.
                        MainSceneUIManager.Instance.ShowOptionsPanel2(LocalizationManager.Instance.GetLocalizedText("Not enough storage"), message, delegate (bool obj) {
                            if (obj) {
                                ProcessClaim();
                            } else {
                                restoreButton();
                            }
                        }, LocalizationManager.Instance.GetLocalizedText("Continue"), LocalizationManager.Instance.GetLocalizedText("Cancel"));
                    } else {
                        ProcessClaim();
                    }
                } else {
                    restoreButton();
                    MainSceneUIManager.Instance.ShowPopupPanel(LocalizationManager.Instance.GetLocalizedText("Oops"), string.Format("Your {0} storage is full", resourceType));
                }
            } else if (resourceType == "gas") {
                // Gas follows the same rules as minerals, using TotalGas and GasCapacity.
                if (ShipManager.Instance.playerShip.TotalGas < ShipManager.Instance.playerShip.GasCapacity) {
                    if (ShipManager.Instance.playerShip.TotalGas + int.Parse(resourceArgument) > ShipManager.Instance.playerShip.GasCapacity) {
                        int remaining = ShipManager.Instance.playerShip.TotalGas + int.Parse(resourceArgument) - ShipManager.Instance.playerShip.GasCapacity;
                        string message = string.Format(LocalizationManager.Instance.GetLocalizedText("Your {0} storage is almost full. You will lose {1} {2} if you continue."), resourceType, remaining, resourceType);
                        MainSceneUIManager.Instance.ShowOptionsPanel2(LocalizationManager.Instance.GetLocalizedText("Not enough storage"), message, delegate (bool obj) {
                            if (obj) {
                                ProcessClaim();
                            } else {
                                restoreButton();
                            }
                        }, LocalizationManager.Instance.GetLocalizedText("Continue"), LocalizationManager.Instance.GetLocalizedText("Cancel"));
                    } else {
                        ProcessClaim();
                    }
                } else {
                    restoreButton();
                    MainSceneUIManager.Instance.ShowPopupPanel(LocalizationManager.Instance.GetLocalizedText("Oops"), string.Format("Your {0} storage is full", resourceType));
                }
            } else if (resourceType == "starbux") {
                // Starbux has no capacity check and is claimed directly.
                ProcessClaim();
            } else if (resourceType == "item") {
                // "12x3" becomes ["12", "3"]; a bare "12" becomes ["12"] and gets "1" appended
                // below, so the quantity read from Last() defaults to 1.
                var itemComponents = resourceArgument.Split(new[] { 'x' }).ToList();
                ItemDesign saleItemDesign = SingletonManager<ItemManager>.Instance.GetItemDesignByID(int.Parse(itemComponents.First()));

                if (itemComponents.Count() == 1) {
                    itemComponents.Add("1");
                }

                // Item storage is counted in units, so the quantity, not a single item, is
                // compared against ItemCapacity.
                if (ShipManager.Instance.playerShip.TotalItems < ShipManager.Instance.playerShip.ItemCapacity) {
                    if (ShipManager.Instance.playerShip.TotalItems + int.Parse(itemComponents.Last()) > ShipManager.Instance.playerShip.ItemCapacity) {
                        int remaining = ShipManager.Instance.playerShip.TotalItems + int.Parse(itemComponents.Last()) - ShipManager.Instance.playerShip.ItemCapacity;
                        // Unlike the mineral and gas messages, the last placeholder here is filled
                        // with the item design's name.
                        string message = string.Format(LocalizationManager.Instance.GetLocalizedText("Your {0} storage is almost full. You will lose {1} {2} if you continue."), resourceType, remaining, saleItemDesign.ItemDesignName);
                        MainSceneUIManager.Instance.ShowOptionsPanel2(LocalizationManager.Instance.GetLocalizedText("Not enough storage"), message, delegate (bool obj) {
                            if (obj) {
                                ProcessClaim();
                            } else {
                                restoreButton();
                            }
                        }, LocalizationManager.Instance.GetLocalizedText("Continue"), LocalizationManager.Instance.GetLocalizedText("Cancel"));
                    } else {
                        ProcessClaim();
                    }
                } else {
                    restoreButton();
                    MainSceneUIManager.Instance.ShowPopupPanel(LocalizationManager.Instance.GetLocalizedText("Oops"), string.Format(LocalizationManager.Instance.GetLocalizedText("Your {0} storage is full"), resourceType));
                }
            }
        }

        // Claims the pressed inbox
        void ProcessClaim() {
            // Sends the message id to the server; the callback checks for an error first, then
            // applies the first non-null of item, room and character.
            SingletonManager<MessageManager>.Instance.collectRewardFromMessage(messageModel.MessageId,
                delegate (ServerMessage error, Item item, Room room, Character character) {
                    // Item claiming failed
                    if (error != null && !string.IsNullOrEmpty(error.Message)) {
                        inboxCollectButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Unavailable");
                        MainSceneUIManager.Instance.ShowPopupPanel(LocalizationManager.Instance.GetLocalizedText("Oops"), error.Message, true);
                    } else {
                        // Item claiming succeeded
                        if (item != null) {
                            var SharedShip = SingletonManager<ShipManager>.Instance.playerShip;
                            switch (item.ItemDesign.ItemType) {
                                case ItemType.Mineral:
                                    // Mineral and gas quantities replace the ship's totals rather
                                    // than add to them, so item.Quantity is taken as the new
                                    // total.
                                    SharedShip.TotalMinerals = item.Quantity;
                                    break;
                                case ItemType.Gas:
                                    SharedShip.TotalGas = item.Quantity;
                                    break;
                                case ItemType.Equipment:
                                    // Equipment not yet on the ship is linked to it, added to its
                                    // item list and given a scene object; a known item only takes
                                    // the new quantity and refreshes its inventory entry.
                                    var existingItem = SharedShip.GetItemById(item.ItemId);
                                    if (existingItem == null) {
                                        item.ship = SharedShip;
                                        SharedShip.itemList.Add(item);
                                        TempSingleton<MainSceneController>.Instance.CreateEquipment(item);
                                    } else {
                                        existingItem.Quantity = item.Quantity;
                                        MainSceneUIManager.Instance.RefreshEquipmentInInventory(existingItem);
                                    }
                                    break;
                            }
                        } else if (room != null) {
                            var thisShipEntity = TempSingleton<MainSceneController>.Instance.playerShipEntity;
                            // The room is added to the ship model, and an inventory entry is
                            // created that routes clicks to RoomInputEvent.
                            thisShipEntity.ship.Rooms.Add(room);
                            RoomManager.RoomButtonClickDelegate roomClickDelegate = MainSceneUIManager.Instance.RoomInputEvent;
                            SingletonManager<RoomManager>.Instance.CreateRoomInInventory(thisShipEntity, room, room.RoomDesign, roomClickDelegate, MainSceneUIManager.Instance.inventoryRoomList);
                        } else if (character != null) {
                            CharacterManager.CrewButtonClickDelegate crewClickDelegate = MainSceneUIManager.Instance.CrewInputEvent;
                            // The crew member is created in the inventory character list with
                            // CrewInputEvent as its click handler.
                            SingletonManager<CharacterManager>.Instance.CreateNonStandardCrew(TempSingleton<MainSceneController>.Instance.playerShipEntity, MainSceneUIManager.Instance.inventoryCharacterList, character, crewClickDelegate, false);
                        }
                        // Every success, including item types the switch ignores, shows
                        // Collected!, plays the sound and marks the message RewardCollected, the
                        // state CheckMessageActivity displays as collected.
                        inboxCollectButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Collected!");
                        SingletonManager<SoundManager>.Instance.PlaySound("starbux.wav", new Vector3());
                        messageModel.ActivityType = ActivityType.RewardCollected;
                        MainSceneUIManager.Instance.UpdateAllResourcePanels();
                    }
                });
        }
    }
}
