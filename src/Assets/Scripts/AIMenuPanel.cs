/*
 * Shows and edits the ordered list of AI commands, each a condition paired with an action, for one
 * crew member or one room. ShowMenu reads selectedObject and characterAI, builds a preview clone
 * and works out which action categories apply. InitializeAIMenu then builds one AIMenuSelection
 * row per stored action, and UpdateAIMenu lays those rows out in a four-row scrolling window.
 * Delete, move, paste, edit and create each send a request through CharacterManager or RoomManager
 * behind a wait panel, and change the local action list and rows only in the matching callback
 * when no error comes back. The setup sub-panel steps from a condition tab to an action tab to a
 * ready tab, keeping the current choices, page numbers and command index in fields that its
 * methods share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships
{

    public class AIMenuPanel : MenuPanel
    {
		/// <summary>
		/// Shared by every instance. The first panel to run Awake claims it, and any other instance
		/// destroys itself when ShowMenu is called on it.
		/// </summary>
		private static GameObject singletonObject;
		
        public GameObject aiMenuMainPanel;
        public GameObject aiMenuSetupPanel;

        public GameObject aiMenuInfoPanelContainer;
        public Text aiMenuInfoPanelNameText;
        public GameObject aiMenuCopyButton;
        public GameObject aiMenuPasteButton;
        public GameObject aiMenuNewCommandButton;
        public GameObject aiMenuSelectionsHolder;
        public GameObject aiMenuSelectionScrollUpButton;
        public GameObject aiMenuSelectionScrollDownButton;
        public GameObject aiMenuSelectionMoveTarget;
        /// <summary>
        /// Anchors for row slots. Slot 0 sits above the visible window, slots 1 to 4 hold the four
        /// visible rows, and later slots lie below. AIMenuScrollUp moves a row as far as slot 5, so
        /// the array needs at least six entries.
        /// </summary>
        public GameObject[] aiMenuSelectionPosition;
        
        public GameObject aiMenuSetupSelectionsPanel;
        public GameObject aiMenuSetupSelectionsPageLeftButton;
        public GameObject aiMenuSetupSelectionsPageRightButton;

        public GameObject aiMenuSetupConditionTabButton;
        public GameObject aiMenuSetupConditionTabButtonBorder;
        public Text aiMenuSetupConditionTabButtonText;
        public GameObject aiMenuSetupActionTabButton;
        public GameObject aiMenuSetupActionTabButtonBorder;
        public Text aiMenuSetupActionTabButtonText;
        
        public GameObject aiMenuSetupReadyTabButton;
        public GameObject aiMenuSetupReadyTabButtonBorder;
        public GameObject aiMenuSetupReadyTabIcon;

        public GameObject aiMenuSetupConditionTabLine;
        public GameObject[] aiMenuSetupConditionTabLineArrows;
        public GameObject aiMenuSetupActionTabLine;
        public GameObject[] aiMenuSetupActionTabLineArrows;

        /// <summary>
        /// One page of the setup grid. Its Length is the page size that ShowAISetupMenu and the
        /// button loops in UpdateAISetupMenu count with.
        /// </summary>
        public GameObject[] aiMenuSetupSelectionsButton;
        public Text[] aiMenuSetupSelectionsText;

        public GameObject aiMenuSetupConfirmationPanel;
        public GameObject aiMenuSetupConfirmButton;
        public GameObject aiMenuSetupConfirmConditionFrame;
        public Text aiMenuSetupConfirmConditionText;
        public GameObject aiMenuSetupConfirmActionFrame;
        public Text aiMenuSetupConfirmActionText;

        /// <summary>
        /// Must be assigned before ShowMenu runs. characterAI decides whether this object is read
        /// as a CharacterEntity or as a RoomEntity.
        /// </summary>
        public GameObject selectedObject;
        public bool characterAI = false;

        Sprite tickSprite;
        Sprite crossSprite;

        CharacterEntity selectedCharacter = null;
        RoomEntity selectedRoom = null;

        /// <summary>
        /// 0 until ShowMenu runs, then 1 for crew and 2 for a room. Every switch in the class
        /// branches on it, and 0 matches no case, so those switches do nothing before ShowMenu.
        /// </summary>
        int aiMenuSelectionType = 0;

        /// <summary>
        /// The condition and action chosen in the setup panel. The ready tab is enabled only when
        /// both are non-null, and ConfirmAICommand reads both.
        /// </summary>
        ConditionType aiMenuSetupCurrentConditionSelection = null;
        ActionType aiMenuSetupCurrentActionSelection = null;

        /// <summary>
        /// Each tab keeps its own page number, so moving between the condition and action tabs
        /// returns each grid to the page it was left on.
        /// </summary>
        int aiMenuSetupCurrentConditionPage = 0;
        int aiMenuSetupCurrentActionPage = 0;
        /// <summary>
        /// Absolute position within the list the current tab shows, computed as page times nine
        /// plus the button slot. It starts at -1 before anything is chosen.
        /// </summary>
        int aiMenuSetupCurrentSelection = -1;
        /// <summary>
        /// Positions of the chosen condition and action within their lists. UpdateAISetupMenu uses
        /// them to disable the chosen button while a new command is being built.
        /// </summary>
        int aiMenuSetupCurrentConditionSelectionInt = -1;
        int aiMenuSetupCurrentActionSelectionInt = -1;

        /// <summary>
        /// false makes the grid list condition types; true makes it list validActionTypes.
        /// </summary>
        bool aiMenuSetupShowAction = false;

        /// <summary>
        /// -1 means a new command is being built. Any other value is the row position, which is
        /// also the action list position, of the command being edited.
        /// </summary>
        int aiMenuSetupCommandIndex = -1;

        /// <summary>
        /// Position of the first row in the four-row visible window.
        /// </summary>
        int topSelection = 0;

        /// <summary>
        /// The first three flags are set in ShowMenu from the selected crew member or room type.
        /// usePowerAvaliable and targetConditionAvaliable are recomputed on each action-tab visit
        /// in ShowAISetupMenu. Together they filter which action types are offered.
        /// </summary>
        bool targetActionAvaliable = false;
        bool powerActionAvaliable = false;
        bool usePowerAvaliable = false;
        bool itemActionAvaliable = false;
        bool targetConditionAvaliable = false;

        /// <summary>
        /// Rebuilt each time ShowAISetupMenu opens the action tab. Indices into this list, not into
        /// AIManager.actionTypeList, are what the action grid and
        /// aiMenuSetupCurrentActionSelectionInt use.
        /// </summary>
        List<ActionType> validActionTypes = new List<ActionType>();

		protected override void Awake()
		{
			// Only the instance that claims the singleton loads sprites, the row prefab and
			// materials and runs base.Awake. Later instances skip all setup and are destroyed in
			// ShowMenu.
			if (singletonObject == null)
			{
				singletonObject = gameObject;
				base.Awake();

                tickSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("AISettingButtonTick");
                crossSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("AISettingButtonCross");

                // Row prefab that CreateNewActionSelection instantiates for each command.
                selectionPrefab = Resources.Load("AIMenuSelectionContainer") as GameObject;
                
                // Setting up the AI setup menu tab highlight animation material
                Material hsbMaterial = Instantiate(Resources.Load("HSBMaterial")) as Material;
                // hsbMaterial is first set to the values used for the highlighted condition tab,
                // and the copy made from it goes to the condition tab border.
                hsbMaterial.SetFloat("_Hue", 1);
                hsbMaterial.SetFloat("_Saturation", 1);
                hsbMaterial.SetFloat("_Brightness", 0);
                hsbMaterial.SetFloat("_Contrast", 0);

                // Each Image gets its own Instantiate copy so that later SetFloat calls on one
                // tab's material do not change the look of the others.
                Material tempMaterial = Instantiate(hsbMaterial);
                aiMenuSetupConditionTabButtonBorder.GetComponent<Image>().material = tempMaterial;
                aiMenuSetupConditionTabButtonText.color = Color.cyan;

                // Every remaining element starts from this second setting. Saturation keeps the
                // value 1 set above.
                hsbMaterial.SetFloat("_Hue", 0.5f);
                hsbMaterial.SetFloat("_Brightness", -1);
                hsbMaterial.SetFloat("_Contrast", 1);

                tempMaterial = Instantiate(hsbMaterial);
                aiMenuSetupActionTabButtonBorder.GetComponent<Image>().material = tempMaterial;
                aiMenuSetupActionTabButtonText.color = Color.red;

                // The ready tab border and the ready icon share this one material instance. Hue,
                // brightness and contrast changes made to the border in ShowAISetupMenu and
                // ShowAIMenuSetupReadyPanel therefore tint the icon as well.
                tempMaterial = Instantiate(hsbMaterial);
                aiMenuSetupReadyTabButtonBorder.GetComponent<Image>().material = tempMaterial;
                aiMenuSetupReadyTabIcon.GetComponent<Image>().material = tempMaterial;

                // The condition and action arrow images each get a separate copy.
                for(int i = 0; i < aiMenuSetupConditionTabLineArrows.Length; i++)
                {
                    tempMaterial = Instantiate(hsbMaterial);
                    aiMenuSetupConditionTabLineArrows[i].GetComponent<Image>().material = tempMaterial;
                }

                for(int i = 0; i < aiMenuSetupActionTabLineArrows.Length; i++)
                {
                    tempMaterial = Instantiate(hsbMaterial);
                    aiMenuSetupActionTabLineArrows[i].GetComponent<Image>().material = tempMaterial;
                }
            }
        }

        public override void ShowMenu()
        {
			// An instance that is not the singleton destroys itself instead of showing a second
			// menu.
			if (singletonObject == this.gameObject)
			{
				subBackground.SetActive(false);
				titleText.text = (characterAI ? SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Crew") : SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Room")) + " " + SingletonManager<LocalizationManager>.Instance.GetLocalizedText("AI");

				aiMenuMainPanel.SetActive(true);
				aiMenuSetupPanel.SetActive(false);
				// Clears the previous preview before a new clone is parented under the info panel.
				Singleton<SharedManager>.Instance.DestroyAllChildObjects(aiMenuInfoPanelContainer.transform);
				selectedCharacter = null;
				selectedRoom = null;
				// Resets the three room-derived capability flags. The crew branch and the room
				// checks below set them again.
				targetActionAvaliable = false;
				powerActionAvaliable = false;
				itemActionAvaliable = false;
				if (characterAI)
				{
					aiMenuSelectionType = 1;
					GameObject tempObj = selectedObject;
					selectedCharacter = selectedObject.GetComponent<CharacterEntity>();

					// Clones the live character object into the info panel at unit scale and the
					// panel origin. The clone's facing, part animations, level-up and power icons,
					// bars, borders and bar text are then switched off, so only the figure
					// remains.
					GameObject charObj = Instantiate(tempObj, aiMenuInfoPanelContainer.transform);
					charObj.transform.localScale = Vector3.one;
					charObj.transform.localPosition = Vector3.zero;

					CharacterEntity clonedObject = charObj.GetComponent<CharacterEntity>();
					CharacterEntity entity = tempObj.GetComponent<CharacterEntity>();
					clonedObject.SwitchFacing(false);
					clonedObject.StopAllPartAnimations();
					clonedObject.SetLevelUpIconState(false);
					clonedObject.superPowerIcon.SetActive(false);
					clonedObject.SetBarState(false);
					clonedObject.SetBorderState(false);
					clonedObject.barText.gameObject.SetActive(false);
					// Copies each part's sprite from the source entity. Part 0 takes its
					// ActionSprite and the others their StandardSprite, so a three-part figure
					// shows the action sprite on part 0 and standard sprites on parts 1 and 2.
					for (int i = 0; i < clonedObject.parts.Length; i++)
					{
						CharacterPartObject characterPart = clonedObject.parts[i];
						Sprite replacingSprite = (i == 0 ? entity.parts[i].characterPart.ActionSprite : entity.parts[i].characterPart.StandardSprite);
						Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterPart.GetComponent<Image>(), replacingSprite);
					}

					aiMenuInfoPanelNameText.text = selectedCharacter.Character.CharacterName;

                    // Crew members can always use target actions. Power and item actions stay off
                    // for them.
                    targetActionAvaliable = true;
                }
				else
				{
					aiMenuSelectionType = 2;
					selectedRoom = selectedObject.GetComponent<RoomEntity>();
					Singleton<SharedManager>.Instance.DestroyAllChildObjects(aiMenuInfoPanelContainer.transform);
					// The room preview is built fresh from the room's design through RoomManager
					// rather than cloned from the live room object.
					RoomPrefab roomPrefab = SingletonManager<RoomManager>.Instance.CreateRoomPrefab(selectedRoom.room.RoomDesign, SingletonManager<ShipManager>.Instance.playerShip);
					GameObject cloned = UnityEngine.Object.Instantiate(roomPrefab.container, aiMenuInfoPanelContainer.transform);
					cloned.transform.localScale = Vector3.one;
					cloned.transform.localPosition = Vector3.zero;

					aiMenuInfoPanelNameText.text = selectedRoom.room.RoomDesign.RoomName;
				}

				// Only the room branch sets selectedRoom, so this block runs only for rooms. Laser
				// rooms get target actions; Missile, Carrier and Cannon rooms get target and item
				// actions; Android rooms get item actions. Any room whose design has
				// MaxSystemPower above zero also gets power actions, so a Cannon with power 4 gets
				// all three.
				if (selectedRoom != null)
				{
					if (selectedRoom.room.RoomDesign.RoomType == RoomType.Laser)
					{
						targetActionAvaliable = true;
					}
					else if(selectedRoom.room.RoomDesign.RoomType == RoomType.Missile || selectedRoom.room.RoomDesign.RoomType == RoomType.Carrier || selectedRoom.room.RoomDesign.RoomType == RoomType.Cannon)
					{
						targetActionAvaliable = true;
						itemActionAvaliable = true;
					}
					else if(selectedRoom.room.RoomDesign.RoomType == RoomType.Android)
					{
						itemActionAvaliable = true;
					}
                    if(selectedRoom.room.RoomDesign.MaxSystemPower > 0)
                    {
                        powerActionAvaliable = true;
                    }
                }

                // Both scroll buttons start hidden. UpdateAIMenu, reached through
                // InitializeAIMenu, shows them again when there are rows above or below the
                // window.
                aiMenuSelectionScrollUpButton.SetActive(false);
                aiMenuSelectionScrollDownButton.SetActive(false);

                InitializeAIMenu();

                base.ShowMenu();

            }
            else
            {
				Destroy(gameObject);
            }
        }

        GameObject selectionPrefab;

        public List<AIMenuSelection> aiMenuSelections = new List<AIMenuSelection>();

        /// <summary>
        /// Adds one row for an action at list position index. It starts on the slot 0 anchor, off
        /// the window, until UpdateAIMenu places it. The label is numbered index + 1, so index 0
        /// reads "1. " and then the condition name. Callers pass a characterAction in crew mode and
        /// a roomAction in room mode.
        /// </summary>
        public void CreateNewActionSelection(int index, string conditionTypeName, string actionTypeName, CharacterAction characterAction = null, RoomAction roomAction = null)
        {
            GameObject selectionObj = Instantiate(selectionPrefab, aiMenuSelectionsHolder.transform);
            selectionObj.transform.localScale = Vector3.one;
            selectionObj.transform.position = aiMenuSelectionPosition[0].transform.position;

            AIMenuSelection selection = selectionObj.GetComponent<AIMenuSelection>();
            selection.aiMenu = this;

            selection.index = index;

            selection.conditionText.text = (index + 1) + ". " + conditionTypeName;
            selection.actionText.text = actionTypeName;

            selection.characterAction = characterAction;
            selection.roomAction = roomAction;

            if(selection != null)
            {
                aiMenuSelections.Add(selection);
            }
		}

        public void InitializeAIMenu()
        {
            // Iterates a ToArray copy while destroying each row's GameObject, then clears the
            // list.
            foreach(AIMenuSelection selection in aiMenuSelections.ToArray())
            {
				Destroy(selection.gameObject);
            }

            aiMenuSelections.Clear();

            // Rebuilds the rows in the model list's order, so row i always matches action i. The
            // delete, move and edit handlers depend on this when they index both lists with the
            // same position.
            switch (aiMenuSelectionType)
            {
                case 1:
                    {
                        foreach (CharacterAction action in selectedCharacter.Character.CharacterActions.ToArray())
                        {
                            CreateNewActionSelection(action.CharacterActionIndex, action.ConditionType.ConditionTypeName, action.ActionType.ActionTypeName, action, null);
                        }
                        break;
                    }
                case 2:
                    {
                        foreach (RoomAction action in selectedRoom.room.RoomActions.ToArray())
                        {
                            CreateNewActionSelection(action.RoomActionIndex, action.ConditionType.ConditionTypeName, action.ActionType.ActionTypeName, null, action);
                        }
                        break;
                    }
            }

            UpdateAIMenu();
        }

        /// <summary>
        /// Snaps every row to its slot anchor and sets which rows are visible, scroll buttons and
        /// the paste button. It ends the scroll animations as their iTween completion callback, and
        /// it refreshes the menu after every change.
        /// </summary>
        public void UpdateAIMenu()
        {
            for(int i = 0; i < aiMenuSelections.Count; i++)
            {
                // The slot is i - topSelection + 1, clamped to the anchor range. With topSelection
                // 2, row 0 gives -1 and goes to slot 0, row 2 goes to slot 1, row 5 to slot 4, and
                // later rows stop at the last anchor.
                aiMenuSelections[i].transform.position = aiMenuSelectionPosition[Mathf.Min(Mathf.Max(0, i- topSelection + 1), aiMenuSelectionPosition.Length - 1)].transform.position;
                
                // Rows inside the four-row window are shown with alpha reset to 1, which undoes
                // any fade left by a scroll. All other rows are deactivated.
                if(i >= topSelection && i < topSelection + 4)
                {
                    aiMenuSelections[i].gameObject.SetActive(true);
                    aiMenuSelections[i].GetComponent<CanvasGroup>().alpha = 1;
                }
                else
                {
                    aiMenuSelections[i].gameObject.SetActive(false);
                }
            }

            // Turns the scroll buttons interactive again after AIMenuScrollUp, AIMenuScrollDown or
            // MoveAICommand disabled them for the duration of a tween or request.
            aiMenuSelectionScrollUpButton.GetComponent<Button>().interactable = true;
            aiMenuSelectionScrollDownButton.GetComponent<Button>().interactable = true;

            aiMenuSelectionScrollUpButton.SetActive(topSelection > 0);

            switch (aiMenuSelectionType)
            {
                case 1:
                    {
                        // The down button shows only when more actions exist past the window. With
                        // 6 actions and topSelection 2, 2 + 4 < 6 is false, so it is hidden.
                        aiMenuSelectionScrollDownButton.SetActive(topSelection + 4 < selectedCharacter.Character.CharacterActions.Count);
                        
                        // The paste button appears only when AIManager holds a copied crew member,
                        // which is the case that PasteAICommands dereferences.
                        if (SingletonManager<AIManager>.Instance.copiedCharacter != null)
                        {
                            aiMenuPasteButton.SetActive(true);
                        }
                        else
                        {
                            aiMenuPasteButton.SetActive(false);
                        }
                        break;
                    }
                case 2:
                    {
                        aiMenuSelectionScrollDownButton.SetActive(topSelection + 4 < selectedRoom.room.RoomActions.Count);

                        if (SingletonManager<AIManager>.Instance.copiedRoom != null)
                        {
                            aiMenuPasteButton.SetActive(true);
                        }
                        else
                        {
                            aiMenuPasteButton.SetActive(false);
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Needs topSelection above 0; the up button is hidden otherwise. The row just above the
        /// window moves into slot 1 and fades in, and its tween's completion calls UpdateAIMenu on
        /// this object.
        /// </summary>
        public void AIMenuScrollUp()
        {
            aiMenuSelectionScrollUpButton.GetComponent<Button>().interactable = false;
            aiMenuSelectionScrollDownButton.GetComponent<Button>().interactable = false;

            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");

            int targetIndex = 1;

            iTween.MoveTo(aiMenuSelections[topSelection - 1].gameObject, iTween.Hash("position", aiMenuSelectionPosition[targetIndex].transform.position, "time", 0.5f, "oncomplete", "UpdateAIMenu", "oncompletetarget", gameObject));
            Singleton<SharedManager>.Instance.FadePanel(aiMenuSelections[topSelection - 1].gameObject, 1, 0.5f, true, 0f, true);

            // Each visible row moves down one slot, to slots 2 through 5. The row that reaches
            // slot 5, the fourth one, fades out. With fewer than four visible rows, none reaches
            // slot 5.
            for (int i = topSelection; i < Mathf.Min(topSelection + 4, aiMenuSelections.Count); i++)
            {
                targetIndex++;
                iTween.MoveTo(aiMenuSelections[i].gameObject, iTween.Hash("position", aiMenuSelectionPosition[targetIndex].transform.position, "time", 0.5f));

                if (targetIndex == 5)
                {
                    Singleton<SharedManager>.Instance.FadePanel(aiMenuSelections[i].gameObject, 0, 0.5f, false, 0f, true);
                }
            }

            // The decrement happens at once, so the UpdateAIMenu call at the end of the tween
            // already lays out the new window.
            topSelection--;
        }

        /// <summary>
        /// Moves the window down one row. Disabling both scroll buttons until UpdateAIMenu runs
        /// stops a second scroll from starting mid-tween.
        /// </summary>
        public void AIMenuScrollDown()
        {
            aiMenuSelectionScrollUpButton.GetComponent<Button>().interactable = false;
            aiMenuSelectionScrollDownButton.GetComponent<Button>().interactable = false;

            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");

            int targetIndex = 0;

            // Visible rows move up one slot. The row leaving slot 1 goes to slot 0 and fades out,
            // and the next three take slots 1 to 3.
            for (int i = topSelection; i < Mathf.Min(topSelection + 4, aiMenuSelections.Count); i++)
            {
                iTween.MoveTo(aiMenuSelections[i].gameObject, iTween.Hash("position", aiMenuSelectionPosition[targetIndex].transform.position, "time", 0.5f));

                if(targetIndex == 0)
                {
                    Singleton<SharedManager>.Instance.FadePanel(aiMenuSelections[i].gameObject, 0, 0.5f, false, 0f, true);
                }

                targetIndex++;
            }
            // Needs a row at topSelection + 4, which is what the down button's visibility test in
            // UpdateAIMenu checks. That row enters at slot 4 and fades in, and its tween's
            // completion calls UpdateAIMenu.
            iTween.MoveTo(aiMenuSelections[topSelection + 4].gameObject, iTween.Hash("position", aiMenuSelectionPosition[targetIndex].transform.position, "time", 0.5f, "oncomplete", "UpdateAIMenu", "oncompletetarget", gameObject));
            Singleton<SharedManager>.Instance.FadePanel(aiMenuSelections[topSelection + 4].gameObject, 1, 0.5f, true, 0f, true);

            topSelection++;
        }

        /// <summary>
        /// index is the row position and therefore the action list position. The lambda captures it
        /// so the completion callback can remove the same entry. The wait panel opened here is
        /// closed by that callback.
        /// </summary>
        public void DeleteAICommand(int index)
        {
            MenuPanel.uiManager.ShowWaitPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Please wait..."));
            switch (aiMenuSelectionType)
            {
                case 1:
                    {
                        Action<ServerMessage> serverCallback = (ServerMessage error) => { DeleteCharacterActionComplete(error, index); };
                        SingletonManager<CharacterManager>.Instance.DeleteCharacterAction(selectedCharacter.Character.CharacterActions[index].CharacterActionId, serverCallback);
                        break;
                    }
                case 2:
                    {
                        Action<ServerMessage> serverCallback = (ServerMessage error) => { DeleteRoomActionComplete(error, index); };
                        SingletonManager<RoomManager>.Instance.DeleteRoomAction(selectedRoom.room.RoomActions[index].RoomActionId, serverCallback);
                        break;
                    }
            }
        }

        /// <summary>
        /// Runs after the server reply. Any error is shown in a popup and leaves the list and rows
        /// unchanged.
        /// </summary>
        public void DeleteCharacterActionComplete(ServerMessage error, int index)
        {
            MenuPanel.uiManager.CloseWaitPanel();
            if (error == null)
            {
                // Removes the action and renumbers the rest as 0 to n-1. Deleting position 1 from
                // indices 0,1,2,3 leaves three actions renumbered 0,1,2, so the indices stay
                // contiguous for later moves and for appending at Count.
                selectedCharacter.Character.CharacterActions.RemoveAt(index);
                for (int i = 0; i < selectedCharacter.Character.CharacterActions.Count; i++)
                {
                    selectedCharacter.Character.CharacterActions[i].CharacterActionIndex = i;
                }
                selectedCharacter.Character.ArrangeActions();

                // If AIManager's copied crew member is the one just edited, the copy is dropped,
                // and the next UpdateAIMenu hides the paste button.
                if (SingletonManager<AIManager>.Instance.copiedCharacter != null && SingletonManager<AIManager>.Instance.copiedCharacter.CharacterId == selectedCharacter.Character.CharacterId)
                {
                    SingletonManager<AIManager>.Instance.copiedCharacter = null;
                }

                // Removes the row at the same position, then relabels every remaining row from the
                // model by position so the numbers match the renumbered indices.
                AIMenuSelection selectionObj = aiMenuSelections[index];
                aiMenuSelections.RemoveAt(index);
                Destroy(selectionObj.gameObject);

                for (int i = 0; i < aiMenuSelections.Count; i++)
                {
                    aiMenuSelections[i].index = selectedCharacter.Character.CharacterActions[i].CharacterActionIndex;
                    aiMenuSelections[i].conditionText.text = (aiMenuSelections[i].index + 1) + ". " + selectedCharacter.Character.CharacterActions[i].ConditionType.ConditionTypeName;
                    aiMenuSelections[i].actionText.text = selectedCharacter.Character.CharacterActions[i].ActionType.ActionTypeName;
                }

                UpdateAIMenu();
            }
            else
            {
                MenuPanel.uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), error.Message);
            }
        }

        /// <summary>
        /// Room counterpart of DeleteCharacterActionComplete. It renumbers RoomActions
        /// contiguously, clears a copied room with the same RoomId, and removes and relabels rows
        /// in the same order.
        /// </summary>
        public void DeleteRoomActionComplete(ServerMessage error, int index)
        {
            MenuPanel.uiManager.CloseWaitPanel();
            if (error == null)
            {
                selectedRoom.room.RoomActions.RemoveAt(index);
                for (int i = 0; i < selectedRoom.room.RoomActions.Count; i++)
                {
                    selectedRoom.room.RoomActions[i].RoomActionIndex = i;
                }
                selectedRoom.room.ArrangeActions();

                if (SingletonManager<AIManager>.Instance.copiedRoom != null && SingletonManager<AIManager>.Instance.copiedRoom.RoomId == selectedRoom.room.RoomId)
                {
                    SingletonManager<AIManager>.Instance.copiedRoom = null;
                }

                AIMenuSelection selectionObj = aiMenuSelections[index];
                aiMenuSelections.RemoveAt(index);
                Destroy(selectionObj.gameObject);

                for (int i = 0; i < aiMenuSelections.Count; i++)
                {
                    aiMenuSelections[i].index = selectedRoom.room.RoomActions[i].RoomActionIndex;
                    aiMenuSelections[i].conditionText.text = (aiMenuSelections[i].index + 1) + ". " + selectedRoom.room.RoomActions[i].ConditionType.ConditionTypeName;
                    aiMenuSelections[i].actionText.text = selectedRoom.room.RoomActions[i].ActionType.ActionTypeName;
                }

                UpdateAIMenu();
            }
            else
            {
                MenuPanel.uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), error.Message);
            }
        }

        /// <summary>
        /// Called on each drag step for the row at index, which follows the pointer. The x offset
        /// between the row and its moveButton is kept so the row does not jump sideways under the
        /// pointer; y follows the pointer exactly.
        /// </summary>
        public void DragMoveAICommand(int index)
        {
            Vector3 worldMousePosition = Singleton<SharedManager>.Instance.ConvertScreenToCanvasPosition(Input.mousePosition, gameManager.canvas[0]);

            aiMenuSelections[index].transform.position = new Vector3(worldMousePosition.x - (aiMenuSelections[index].moveButton.transform.position.x - aiMenuSelections[index].transform.position.x), worldMousePosition.y, aiMenuSelections[index].transform.position.z);
        
            // Finds the visible row whose slot (i - topSelection + 1) is nearest the dragged row
            // vertically, starting with the top row of the window. Inactive rows are skipped.
            int index2 = topSelection;
            for(int i = topSelection + 1; i < Mathf.Min(topSelection + 4, aiMenuSelections.Count); i++)
            {
                if(aiMenuSelections[i].gameObject.activeInHierarchy)
                {
                    if(Mathf.Abs(aiMenuSelectionPosition[i - topSelection + 1].transform.position.y - aiMenuSelections[index].transform.position.y) < Mathf.Abs(aiMenuSelectionPosition[index2 - topSelection + 1].transform.position.y - aiMenuSelections[index].transform.position.y))
                    {
                        index2 = i;
                    }
                }
            }

            // Lays out the other visible rows in slots from 1 upward, leaving the target slot
            // empty. For topSelection 0, dragging row 0 toward slot 3 puts row 1 in slot 1, row 2
            // in slot 2 and row 3 in slot 4. Dragging row 3 to slot 1 puts rows 0, 1 and 2 in
            // slots 2, 3 and 4.
            int arrangeIndex = 1;
            int offsetTopIndex = index2 - topSelection + 1;
            for(int i = topSelection; i < Mathf.Min(topSelection + 4, aiMenuSelections.Count); i++)
            {
                if (arrangeIndex != offsetTopIndex)
                {
                    if (i != index)
                    {
                        aiMenuSelections[i].transform.position = aiMenuSelectionPosition[(Mathf.Min(Mathf.Max(0, arrangeIndex), aiMenuSelectionPosition.Length - 1))].transform.position;
                        arrangeIndex++;
                    }
                }
                else
                {
                    if(i < index)
                    {
                        arrangeIndex++;
                        aiMenuSelections[i].transform.position = aiMenuSelectionPosition[(Mathf.Min(Mathf.Max(0, arrangeIndex), aiMenuSelectionPosition.Length - 1))].transform.position;
                        arrangeIndex++;
                    }
                    else
                    {
                        if (i != index)
                        {
                            aiMenuSelections[i].transform.position = aiMenuSelectionPosition[i - topSelection + 1].transform.position;
                        }
                    }
                }
            }

            // Moves the marker to the target slot's height and shows it as half-transparent white.
            // MoveAICommand hides it again.
            aiMenuSelectionMoveTarget.transform.position = new Vector3(aiMenuSelectionMoveTarget.transform.position.x, aiMenuSelectionPosition[offsetTopIndex].transform.position.y, aiMenuSelectionMoveTarget.transform.position.z);
            Color moveTargetColor = Color.white;
            moveTargetColor.a = 0.5f;
            aiMenuSelectionMoveTarget.GetComponent<Image>().color = moveTargetColor;
            aiMenuSelectionMoveTarget.SetActive(true);
        }

        /// <summary>
        /// Repeats the nearest-slot search from DragMoveAICommand to turn the drop point into a
        /// list position. A drop can therefore land only on one of the four visible rows.
        /// </summary>
        public void EndDragMoveAICommand(int index)
        {
			SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");

			int newIndex = topSelection;
			for (int i = newIndex + 1; i < Mathf.Min(newIndex + 4, aiMenuSelections.Count); i++)
			{
				if (aiMenuSelections[i].gameObject.activeInHierarchy)
				{
					if (Mathf.Abs(aiMenuSelectionPosition[i - topSelection + 1].transform.position.y - aiMenuSelections[index].transform.position.y) < Mathf.Abs(aiMenuSelectionPosition[newIndex - topSelection + 1].transform.position.y - aiMenuSelections[index].transform.position.y))
					{
						newIndex = i;
					}
				}
			}

			MoveAICommand(index, newIndex);
		}

        /// <summary>
        /// Hides the drop marker and disables scrolling until UpdateAIMenu runs again. Dropping a
        /// row on its own position only relayouts the rows; any other drop sends a move request
        /// with the action's id and target position.
        /// </summary>
        public void MoveAICommand(int origin, int target)
        {
            aiMenuSelectionMoveTarget.SetActive(false);
            aiMenuSelectionScrollUpButton.GetComponent<Button>().interactable = false;
            aiMenuSelectionScrollDownButton.GetComponent<Button>().interactable = false;
            
            if (origin != target)
            {
                MenuPanel.uiManager.ShowWaitPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Please wait..."));
                switch (aiMenuSelectionType)
                {
                    case 1:
                        {
                            Action<ServerMessage> serverCallback = (ServerMessage error) => { MoveCharacterActionComplete(error, origin, target); };
                            SingletonManager<CharacterManager>.Instance.MoveCharacterAction(selectedCharacter.Character.CharacterActions[origin].CharacterActionId, target, serverCallback);
                            break;
                        }
                    case 2:
                        {
                            Action<ServerMessage> serverCallback = (ServerMessage error) => { MoveRoomActionComplete(error, origin, target); };
                            SingletonManager<RoomManager>.Instance.MoveRoomAction(selectedRoom.room.RoomActions[origin].RoomActionId, target, serverCallback);
                            break;
                        }
                }
            }
            else
            {
                UpdateAIMenu();
            }
        }

        /// <summary>
        /// Runs after the server reply. Both lists are still in the old order here, so the same
        /// position i names the same action in each.
        /// </summary>
        public void MoveCharacterActionComplete(ServerMessage error, int origin, int targetIndex)
        {
            MenuPanel.uiManager.CloseWaitPanel();
            if (error == null)
            {
                // Moving down shifts the actions between the two positions up by one. For origin 1
                // and target 3, the actions at positions 2 and 3 become indices 1 and 2. Moving up
                // shifts them down by one instead.
                if (origin < targetIndex)
                {
                    for (int i = (origin + 1); i <= targetIndex; i++)
                    {
                        selectedCharacter.Character.CharacterActions[i].CharacterActionIndex -= 1;

                        aiMenuSelections[i].index = selectedCharacter.Character.CharacterActions[i].CharacterActionIndex;
                        aiMenuSelections[i].conditionText.text = (aiMenuSelections[i].index + 1) + ". " + selectedCharacter.Character.CharacterActions[i].ConditionType.ConditionTypeName;
                        aiMenuSelections[i].actionText.text = selectedCharacter.Character.CharacterActions[i].ActionType.ActionTypeName;
                    }
                }
                else if (origin > targetIndex)
                {
                    for (int i = (origin - 1); i >= targetIndex; i--)
                    {
                        selectedCharacter.Character.CharacterActions[i].CharacterActionIndex += 1;

                        aiMenuSelections[i].index = selectedCharacter.Character.CharacterActions[i].CharacterActionIndex;
                        aiMenuSelections[i].conditionText.text = (aiMenuSelections[i].index + 1) + ". " + selectedCharacter.Character.CharacterActions[i].ConditionType.ConditionTypeName;
                        aiMenuSelections[i].actionText.text = selectedCharacter.Character.CharacterActions[i].ActionType.ActionTypeName;
                    }
                }

                // Moves the row object to the target position in the row list. The model list
                // stays in its old order until ArrangeActions, so CharacterActions[origin] below
                // still refers to the moved action.
                AIMenuSelection actionSelection = aiMenuSelections[origin];
                aiMenuSelections.Remove(actionSelection);
                aiMenuSelections.Insert(targetIndex, actionSelection);

                selectedCharacter.Character.CharacterActions[origin].CharacterActionIndex = targetIndex;

                actionSelection.index = targetIndex;
                actionSelection.conditionText.text = (targetIndex + 1) + ". " + selectedCharacter.Character.CharacterActions[origin].ConditionType.ConditionTypeName;
                actionSelection.actionText.text = selectedCharacter.Character.CharacterActions[origin].ActionType.ActionTypeName;

                // Runs after every index is rewritten, including the moved action's new index.
                // Dropping a copied crew member that matches this one then hides the paste button.
                selectedCharacter.Character.ArrangeActions();

                if (SingletonManager<AIManager>.Instance.copiedCharacter != null && SingletonManager<AIManager>.Instance.copiedCharacter.CharacterId == selectedCharacter.Character.CharacterId)
                {
                    SingletonManager<AIManager>.Instance.copiedCharacter = null;
                }

                UpdateAIMenu();
            }
            else
            {
                MenuPanel.uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), error.Message);
            }
        }

        /// <summary>
        /// Room counterpart of MoveCharacterActionComplete. The moved row is relabelled before the
        /// Remove and Insert rather than after, with the same result, and RoomActions is then
        /// handed to ArrangeActions.
        /// </summary>
        public void MoveRoomActionComplete(ServerMessage error, int origin, int targetIndex)
        {
            MenuPanel.uiManager.CloseWaitPanel();
            if (error == null)
            {
                if (origin < targetIndex)
                {
                    for (int i = (origin + 1); i <= targetIndex; i++)
                    {
                        selectedRoom.room.RoomActions[i].RoomActionIndex -= 1;
                        
                        aiMenuSelections[i].index = selectedRoom.room.RoomActions[i].RoomActionIndex;
                        aiMenuSelections[i].conditionText.text = (aiMenuSelections[i].index + 1) + ". " + selectedRoom.room.RoomActions[i].ConditionType.ConditionTypeName;
                        aiMenuSelections[i].actionText.text = selectedRoom.room.RoomActions[i].ActionType.ActionTypeName;
                    }
                }
                else if (origin > targetIndex)
                {
                    for (int i = (origin - 1); i >= targetIndex; i--)
                    {
                        selectedRoom.room.RoomActions[i].RoomActionIndex += 1;
                        
                        aiMenuSelections[i].index = selectedRoom.room.RoomActions[i].RoomActionIndex;
                        aiMenuSelections[i].conditionText.text = (aiMenuSelections[i].index + 1) + ". " + selectedRoom.room.RoomActions[i].ConditionType.ConditionTypeName;
                        aiMenuSelections[i].actionText.text = selectedRoom.room.RoomActions[i].ActionType.ActionTypeName;
                    }
                }

                AIMenuSelection actionSelection = aiMenuSelections[origin];
                actionSelection.index = targetIndex;
                actionSelection.conditionText.text = (targetIndex + 1) + ". " + selectedRoom.room.RoomActions[origin].ConditionType.ConditionTypeName;
                actionSelection.actionText.text = selectedRoom.room.RoomActions[origin].ActionType.ActionTypeName;

                selectedRoom.room.RoomActions[origin].RoomActionIndex = targetIndex;

                aiMenuSelections.Remove(actionSelection);
                aiMenuSelections.Insert(targetIndex, actionSelection);

                selectedRoom.room.ArrangeActions();

                if (SingletonManager<AIManager>.Instance.copiedRoom != null && SingletonManager<AIManager>.Instance.copiedRoom.RoomId == selectedRoom.room.RoomId)
                {
                    SingletonManager<AIManager>.Instance.copiedRoom = null;
                }

                UpdateAIMenu();
            }
            else
            {
                MenuPanel.uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), error.Message);
            }
        }

        /// <summary>
        /// Stores the current crew member or room in AIManager as the copy source. UpdateAIMenu
        /// then shows the paste button.
        /// </summary>
        public void CopyAICommands()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
            switch (aiMenuSelectionType)
            {
                case 1:
                    {
                        SingletonManager<AIManager>.Instance.CopyCharacterActions(selectedCharacter.Character);
                        break;
                    }
                case 2:
                    {
                        SingletonManager<AIManager>.Instance.CopyRoomActions(selectedRoom.room);
                        break;
                    }
            }
            UpdateAIMenu();
        }

        /// <summary>
        /// The paste button is visible only while a copy of the matching kind exists, so the copied
        /// crew member or room read here is non-null. The server copies from that source onto the
        /// selected target.
        /// </summary>
        public void PasteAICommands()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
            switch (aiMenuSelectionType)
            {
                case 1:
                    {
                        MenuPanel.uiManager.ShowWaitPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Please wait..."));
                        Action<ServerMessage, List<CharacterAction>> serverCallback = (ServerMessage error, List<CharacterAction> newCharacterActions) => { PasteCharacterActionsComplete(error, newCharacterActions); };
                        SingletonManager<CharacterManager>.Instance.PasteCharacterActions(SingletonManager<AIManager>.Instance.copiedCharacter.CharacterId, selectedCharacter.Character.CharacterId, serverCallback);
                        break;
                    }
                case 2:
                    {
                        MenuPanel.uiManager.ShowWaitPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Please wait..."));
                        Action<ServerMessage, List<RoomAction>> serverCallback = (ServerMessage error, List<RoomAction> newRoomActions) => { PasteRoomActionsComplete(error, newRoomActions); };
                        SingletonManager<RoomManager>.Instance.PasteRoomActions(SingletonManager<AIManager>.Instance.copiedRoom.RoomId, selectedRoom.room.RoomId, serverCallback);
                        break;
                    }
            }
        }

        /// <summary>
        /// Replaces the crew member's whole action list with the list the server returned, then
        /// rebuilds every row from it.
        /// </summary>
        public void PasteCharacterActionsComplete(ServerMessage error, List<CharacterAction> newCharacterActions)
        {
            MenuPanel.uiManager.CloseWaitPanel();
            if (error == null)
            {
                selectedCharacter.Character.CharacterActions = newCharacterActions;

                InitializeAIMenu();
            }
            else
            {
                MenuPanel.uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), error.Message);
            }
        }

        /// <summary>
        /// Room counterpart of PasteCharacterActionsComplete; the returned list replaces
        /// RoomActions and InitializeAIMenu rebuilds the rows.
        /// </summary>
        public void PasteRoomActionsComplete(ServerMessage error, List<RoomAction> newRoomActions)
        {
            MenuPanel.uiManager.CloseWaitPanel();
            if (error == null)
            {
                selectedRoom.room.RoomActions = newRoomActions;
                InitializeAIMenu();
            }
            else
            {
                MenuPanel.uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), error.Message);
            }
        }

        public void NewAICommandClicked()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
            // A new command is allowed only while the count is below the player ship's
            // MaximumAICommands. With a limit of 5 and 5 commands stored, the limit popup is shown
            // instead.
            if ((aiMenuSelectionType == 1 && selectedCharacter.Character.CharacterActions.Count < SingletonManager<ShipManager>.Instance.playerShip.MaximumAICommands) || (aiMenuSelectionType == 2 && selectedRoom.room.RoomActions.Count < SingletonManager<ShipManager>.Instance.playerShip.MaximumAICommands))
            {
                // Clears both choices so the setup starts blank. The -1 index tells
                // ConfirmAICommand to create rather than edit.
                aiMenuSetupCurrentConditionSelection = null;
                aiMenuSetupCurrentActionSelection = null;
                
                ShowAISetupMenu(-1);
            }
            else
            {
                MenuPanel.uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Maximum Reached"), SingletonManager<LocalizationManager>.Instance.GetLocalizedText("You have reached the maximum amount of AI commands allowed. You may upgrade your Command room to increase this limit."));
            }
        }

        /// <summary>
        /// Clicking a row's condition loads that row's stored pair and opens the condition tab. The
        /// row index becomes aiMenuSetupCommandIndex, so confirming edits this command.
        /// </summary>
        public void AIConditionSelectionClicked(int index)
        {
            switch (aiMenuSelectionType)
            {
                case 1:
                    {
                        aiMenuSetupCurrentConditionSelection = SingletonManager<AIManager>.Instance.GetConditionTypeByID(selectedCharacter.Character.CharacterActions[index].ConditionTypeId);
                        aiMenuSetupCurrentActionSelection = SingletonManager<AIManager>.Instance.GetActionTypeByID(selectedCharacter.Character.CharacterActions[index].ActionTypeId);
                        break;
                    }
                case 2:
                    {
                        aiMenuSetupCurrentConditionSelection = SingletonManager<AIManager>.Instance.GetConditionTypeByID(selectedRoom.room.RoomActions[index].ConditionTypeId);
                        aiMenuSetupCurrentActionSelection = SingletonManager<AIManager>.Instance.GetActionTypeByID(selectedRoom.room.RoomActions[index].ActionTypeId);
                        break;
                    }
            }

            ShowAISetupMenu(index);
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
        }

        /// <summary>
        /// Clicking a row's action loads the same stored pair and opens the action tab directly.
        /// </summary>
        public void AIActionSelectionClicked(int index)
        {
            switch (aiMenuSelectionType)
            {
                case 1:
                    {
                        aiMenuSetupCurrentConditionSelection = SingletonManager<AIManager>.Instance.GetConditionTypeByID(selectedCharacter.Character.CharacterActions[index].ConditionTypeId);
                        aiMenuSetupCurrentActionSelection = SingletonManager<AIManager>.Instance.GetActionTypeByID(selectedCharacter.Character.CharacterActions[index].ActionTypeId);
                        break;
                    }
                case 2:
                    {
                        aiMenuSetupCurrentConditionSelection = SingletonManager<AIManager>.Instance.GetConditionTypeByID(selectedRoom.room.RoomActions[index].ConditionTypeId);
                        aiMenuSetupCurrentActionSelection = SingletonManager<AIManager>.Instance.GetActionTypeByID(selectedRoom.room.RoomActions[index].ActionTypeId);
                        break;
                    }
            }

            aiMenuSetupCurrentConditionSelectionInt = index;

            ShowAISetupMenu(index, true);
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
        }

        /// <summary>
        /// Switches to the setup panel, styles the three tabs, fills validActionTypes when the
        /// action tab is shown, and picks which page to display. index is -1 for a new command or
        /// the row being edited. When switching is true, the stored page and selection are left as
        /// they are.
        /// </summary>
        public void ShowAISetupMenu(int index, bool showAction = false, bool switching = false)
        {
            aiMenuMainPanel.SetActive(false);
            subBackground.SetActive(true);
            titleText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Edit") + " " +  (aiMenuSelectionType == 1 ? SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Crew") : SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Room")) + " " + SingletonManager<LocalizationManager>.Instance.GetLocalizedText("AI");
            aiMenuSetupPanel.SetActive(true);
            aiMenuSetupConfirmationPanel.SetActive(false);
            aiMenuSetupSelectionsPanel.SetActive(true);

            aiMenuSetupCommandIndex = index;
            aiMenuSetupShowAction = showAction;

            // The action tab can be clicked once an action has been chosen, or when the condition
            // tab was reached by switching, so the user can return to it.
            aiMenuSetupActionTabButton.GetComponent<Button>().interactable = (aiMenuSetupCurrentActionSelection != null || (switching && !showAction));

            aiMenuSetupSelectionsPageRightButton.SetActive(true);

            int validSelectionsOffset = 0;

            Material conditionTabBorderMat = aiMenuSetupConditionTabButtonBorder.GetComponent<Image>().material;
            Material actionTabBorderMat = aiMenuSetupActionTabButtonBorder.GetComponent<Image>().material;
            Material readyTabMaterial = aiMenuSetupReadyTabButtonBorder.GetComponent<Image>().material;
            readyTabMaterial.SetFloat("_Brightness", -1);
            readyTabMaterial.SetFloat("_Contrast", 1);

            // With both a condition and an action chosen, the ready tab gets the tick, a new hue
            // and becomes clickable. Otherwise it shows the cross and stays disabled.
            if(aiMenuSetupCurrentConditionSelection != null && aiMenuSetupCurrentActionSelection != null)
            {
                readyTabMaterial.SetFloat("_Hue", 0.9f);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(aiMenuSetupReadyTabIcon.GetComponent<Image>(), tickSprite, true, Image.Type.Simple, false);
                aiMenuSetupReadyTabButton.GetComponent<Button>().interactable = true;
            }
            else
            {
                readyTabMaterial.SetFloat("_Hue", 0.5f);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(aiMenuSetupReadyTabIcon.GetComponent<Image>(), crossSprite, true, Image.Type.Simple, false);
                aiMenuSetupReadyTabButton.GetComponent<Button>().interactable = false;
            }

            int validSelections = 0;
            int validSelectionsPages = 0;
            int validSelectionsCeiling = 0;
            int validSelectionsPosition = 0;
            bool selectionReached = false;

            // Condition tab: an already chosen action gives the action tab the finished green
            // style. Otherwise it gets a red style, or, when switching, the same style as the
            // condition tab.
            if (!showAction)
            {
                if(aiMenuSetupCurrentActionSelection != null)
                {
                    aiMenuSetupConditionTabButtonText.color = Color.cyan;
                    conditionTabBorderMat.SetFloat("_Hue", 1);
                    conditionTabBorderMat.SetFloat("_Saturation", 1);
                    conditionTabBorderMat.SetFloat("_Brightness", 0);
                    conditionTabBorderMat.SetFloat("_Contrast", 0);
                    aiMenuSetupConditionTabLine.GetComponent<TabLineAnimator>().startColor = new Vector4(1f, 1f, 0f, 0f);
                    aiMenuSetupConditionTabLine.GetComponent<TabLineAnimator>().midColor = new Vector4(0.9f, 1f, 0f, 0f);
                    aiMenuSetupConditionTabLine.GetComponent<TabLineAnimator>().targetColor = new Vector4(0.9f, 1f, 0f, 0f);

                    aiMenuSetupActionTabButtonText.color = Color.green;
                    actionTabBorderMat.SetFloat("_Hue", 0.9f);
                    actionTabBorderMat.SetFloat("_Saturation", 1);
                    actionTabBorderMat.SetFloat("_Brightness", 0);
                    actionTabBorderMat.SetFloat("_Contrast", 0);
                    aiMenuSetupActionTabLine.GetComponent<TabLineAnimator>().startColor = new Vector4(0.9f, 1f, 0f, 0f);
                    aiMenuSetupActionTabLine.GetComponent<TabLineAnimator>().midColor = new Vector4(0.9f, 1f, 0f, 0f);
                    aiMenuSetupActionTabLine.GetComponent<TabLineAnimator>().targetColor = new Vector4(0.9f, 1f, 0f, 0f);
                }
                else
                {
                    aiMenuSetupConditionTabButtonText.color = Color.cyan;
                    conditionTabBorderMat.SetFloat("_Hue", 0);
                    conditionTabBorderMat.SetFloat("_Saturation", 1);
                    conditionTabBorderMat.SetFloat("_Brightness", 1);
                    conditionTabBorderMat.SetFloat("_Contrast", 1);
                    aiMenuSetupConditionTabLine.GetComponent<TabLineAnimator>().startColor = new Vector4(1f, 1f, 1f, 1f);

                    if(switching && !showAction)
                    {
                        aiMenuSetupConditionTabLine.GetComponent<TabLineAnimator>().midColor = new Vector4(1f, 1f, 1f, 1f);
                        aiMenuSetupConditionTabLine.GetComponent<TabLineAnimator>().targetColor = new Vector4(1f, 1f, 1f, 1f);

                        aiMenuSetupActionTabButtonText.color = Color.cyan;
                        actionTabBorderMat.SetFloat("_Hue", 0);
                        actionTabBorderMat.SetFloat("_Saturation", 1);
                        actionTabBorderMat.SetFloat("_Brightness", 1);
                        actionTabBorderMat.SetFloat("_Contrast", 1);
                        aiMenuSetupActionTabLine.GetComponent<TabLineAnimator>().startColor = new Vector4(1f, 1f, 1f, 1f);
                        aiMenuSetupActionTabLine.GetComponent<TabLineAnimator>().midColor = new Vector4(1f, -1f, 1f, 4f);
                        aiMenuSetupActionTabLine.GetComponent<TabLineAnimator>().targetColor = new Vector4(0.5f, 1f, -1f, 0f);
                    }
                    else
                    {
                        aiMenuSetupConditionTabLine.GetComponent<TabLineAnimator>().midColor = new Vector4(1f, -1f, 1f, 4f);
                        aiMenuSetupConditionTabLine.GetComponent<TabLineAnimator>().targetColor = new Vector4(0.5f, 1f, -1f, 0f);

                        aiMenuSetupActionTabButtonText.color = Color.red;
                        actionTabBorderMat.SetFloat("_Hue", 0.5f);
                        actionTabBorderMat.SetFloat("_Saturation", 1);
                        actionTabBorderMat.SetFloat("_Brightness", -0.5f);
                        actionTabBorderMat.SetFloat("_Contrast", 0);
                        aiMenuSetupActionTabLine.GetComponent<TabLineAnimator>().startColor = new Vector4(0.5f, 1f, -0.5f, 0f);
                        aiMenuSetupActionTabLine.GetComponent<TabLineAnimator>().midColor = new Vector4(0.5f, 1f, -0.5f, 0f);
                        aiMenuSetupActionTabLine.GetComponent<TabLineAnimator>().targetColor = new Vector4(0.5f, 1f, -0.5f, 0f);
                    }
                }

                aiMenuSetupConditionTabLine.GetComponent<TabLineAnimator>().BeginAnimation();
                // The action tab line animates only once an action exists; otherwise its animation
                // is stopped.
                if (aiMenuSetupCurrentActionSelection != null)
                {
                    aiMenuSetupActionTabLine.GetComponent<TabLineAnimator>().BeginAnimation();
                }
                else
                {
                    aiMenuSetupActionTabLine.GetComponent<TabLineAnimator>().StopAnimation();
                }

                // An edited command's condition maps to list position ConditionTypeId - 1, so ID 1
                // sits at position 0. This relies on the list order following the IDs. A new
                // command starts at position 0.
                validSelectionsPosition = index != -1 ? (aiMenuSetupCurrentConditionSelection.ConditionTypeId - 1) : 0;
                validSelectionsCeiling = SingletonManager<AIManager>.Instance.conditionTypeList.Count;
            }
            else
            {
                aiMenuSetupConditionTabButtonText.color = Color.green;
                conditionTabBorderMat.SetFloat("_Hue", 0.9f);
                conditionTabBorderMat.SetFloat("_Saturation", 1);
                conditionTabBorderMat.SetFloat("_Brightness", 0);
                conditionTabBorderMat.SetFloat("_Contrast", 0);
                aiMenuSetupConditionTabLine.GetComponent<TabLineAnimator>().startColor = new Vector4(0.9f, 1f, 0f, 0f);
                aiMenuSetupConditionTabLine.GetComponent<TabLineAnimator>().midColor = new Vector4(1f, 1f, 0f, 0f);
                aiMenuSetupConditionTabLine.GetComponent<TabLineAnimator>().targetColor = new Vector4(1f, 1f, 0f, 0f);
                
                aiMenuSetupActionTabButtonText.color = Color.cyan;
                actionTabBorderMat.SetFloat("_Hue", 1);
                actionTabBorderMat.SetFloat("_Saturation", 1);
                actionTabBorderMat.SetFloat("_Brightness", 0);
                actionTabBorderMat.SetFloat("_Contrast", 0);
                if (aiMenuSetupCurrentActionSelection != null)
                {
                    aiMenuSetupActionTabLine.GetComponent<TabLineAnimator>().startColor = new Vector4(1f, 1f, 0f, 0f);
                    aiMenuSetupActionTabLine.GetComponent<TabLineAnimator>().midColor = new Vector4(0.9f, 1f, 0f, 0f);
                    aiMenuSetupActionTabLine.GetComponent<TabLineAnimator>().targetColor = new Vector4(0.9f, 1f, 0f, 0f);
                }
                else
                {
                    aiMenuSetupActionTabLine.GetComponent<TabLineAnimator>().startColor = new Vector4(1f, 1f, 1f, 1f);
                    aiMenuSetupActionTabLine.GetComponent<TabLineAnimator>().midColor = new Vector4(1f, -1f, 1f, 4f);
                    aiMenuSetupActionTabLine.GetComponent<TabLineAnimator>().targetColor = new Vector4(0.5f, 1f, -1f, 0f);
                }

                aiMenuSetupConditionTabLine.GetComponent<TabLineAnimator>().BeginAnimation();
                aiMenuSetupActionTabLine.GetComponent<TabLineAnimator>().BeginAnimation();

                // Conditions about an enemy room allow the target-condition-room action unless the
                // selected room is AntiCraft. Conditions about your own room allow it only for
                // crew. Needs a chosen condition, because its category is read here.
                targetConditionAvaliable = ((selectedRoom == null || selectedRoom.room.RoomDesign.RoomType != RoomType.AntiCraft) && aiMenuSetupCurrentConditionSelection.ConditionTypeCategory == ConditionTypeCategory.EnemyRoom) || (aiMenuSetupCurrentConditionSelection.ConditionTypeCategory == ConditionTypeCategory.YourRoom && selectedCharacter != null);
                
                // Special-power actions need a crew member whose design has a special ability and
                // who is level 10 or higher.
                usePowerAvaliable = selectedCharacter != null && selectedCharacter.Character.CharacterDesign.SpecialAbilityType != SpecialAbilityType.None && selectedCharacter.Character.Level >= 10;
                
                validActionTypes.Clear();
                List<ActionType> availableActionTypes = SingletonManager<AIManager>.Instance.actionTypeList;
                foreach (ActionType type in availableActionTypes)
                {
                    // Target actions need IsAvailable and a target-capable selection.
                    // Self-category targets are offered only to crew. The TargetConditionRoom key
                    // is left out here and added below, depending only on
                    // targetConditionAvaliable.
                    if (targetActionAvaliable && type.ActionTypeCategory == ActionTypeCategory.Target)
                    {
                        if (!type.IsAvailable)
                        {
                            continue;
                        }
                        if(type.ActionTypeKey != "TargetConditionRoom")
                        {
                            if(type.ConditionTypeCategory != ConditionTypeCategory.Self || selectedRoom == null)
                            {
                                validActionTypes.Add(type);
                            }
                        }
                        
                    }
                    if(powerActionAvaliable && type.ActionTypeCategory == ActionTypeCategory.UsePower)
                    {
                        validActionTypes.Add(type);
                    }
                    if(itemActionAvaliable && type.ActionTypeCategory == ActionTypeCategory.SetItem)
                    {
                        validActionTypes.Add(type);
                    }
                    if (targetConditionAvaliable && type.ActionTypeKey == "TargetConditionRoom")
                    {
                        validActionTypes.Add(type);
                    }
                    if(usePowerAvaliable && type.ActionTypeCategory == ActionTypeCategory.UseSpecialPower)
                    {
                        validActionTypes.Add(type);
                    }
                }
                // For an edited command, the current action's position in the filtered list is
                // found by ActionTypeId. If it is not present, the position stays 0.
                if (index != -1)
                {
                    for (int i = 0; i < validActionTypes.Count; i++)
                    {
                        if (validActionTypes[i].ActionTypeId == aiMenuSetupCurrentActionSelection.ActionTypeId)
                        {
                            validSelectionsPosition = i;
                            break;
                        }
                    }
                }

                validSelectionsCeiling = validActionTypes.Count;
            }

            if (!switching)
            {
                int selectionToShow = (showAction ? aiMenuSetupCurrentActionPage : aiMenuSetupCurrentConditionPage);
                if (validSelectionsCeiling > 0)
                {
                    // Counts items a page at a time, one button per slot, until the whole list is
                    // counted and the position has been seen; the page holding the position is
                    // recorded. With 9 buttons, 20 items and position 12, the second pass finds 12
                    // and page 1 is used. The position must lie below the ceiling for the loop to
                    // end.
                    while (validSelections < validSelectionsCeiling || !selectionReached)
                    {
                        validSelectionsOffset += aiMenuSetupSelectionsButton.Length;
                        for (int i = validSelections; i < validSelectionsOffset; i++)
                        {
                            if (i < validSelectionsCeiling)
                            {
                                if (validSelectionsPosition == i)
                                {
                                    selectionReached = true;
                                    selectionToShow = validSelectionsPages;
                                }
                                validSelections += 1;
                            }
                        }
                        validSelectionsPages += 1;
                    }
                }
                else
                {
                    selectionToShow = 0;
                }
                if(showAction)
                {
                    aiMenuSetupCurrentActionPage = selectionToShow;
                }
                else
                {
                    aiMenuSetupCurrentConditionPage = selectionToShow;
                }
                // Stores the chosen page for the tab being shown and the absolute selection used
                // to disable its button.
                aiMenuSetupCurrentSelection = validSelectionsPosition;
            }

            UpdateAISetupMenu();
            SingletonManager<SoundManager>.Instance.PlaySound("menuOpen.wav");
        }

        /// <summary>
        /// Returns from the setup panel to the command list. The edit and create callbacks call it,
        /// and UpdateAIMenu places any newly added row.
        /// </summary>
        public void ShowAIMainMenu()
        {
            aiMenuMainPanel.SetActive(true);
            subBackground.SetActive(false);
            titleText.text = (aiMenuSelectionType == 1 ? "Crew" : "Room") + " AI";
            aiMenuSetupPanel.SetActive(false);

            UpdateAIMenu();
        }

        public void UpdateAISetupMenu()
        {
            int currentSelectionPage = (aiMenuSetupShowAction ? aiMenuSetupCurrentActionPage : aiMenuSetupCurrentConditionPage);

            // Pages hold nine entries, so page 2 covers positions 18 to 26.
            int startIndex = currentSelectionPage * 9;
            int endIndex = (currentSelectionPage + 1) * 9;

            aiMenuSetupSelectionsPageLeftButton.SetActive(currentSelectionPage > 0);

            for(int i = 0; i < aiMenuSetupSelectionsButton.Length; i++)
            {
                aiMenuSetupSelectionsButton[i].GetComponent<Button>().interactable = true;
            }
            // If the current selection falls on this page, its button is disabled: the edited
            // command's selection, or the chosen item of the current tab when building a new
            // command. Selection 11 on page 1 disables button 2.
            if(aiMenuSetupCurrentSelection >= startIndex && aiMenuSetupCurrentSelection < endIndex)
            {
                if (aiMenuSetupCommandIndex != -1)
                {
                    aiMenuSetupSelectionsButton[aiMenuSetupCurrentSelection - startIndex].GetComponent<Button>().interactable = false;
                }
                else if (!aiMenuSetupShowAction && aiMenuSetupCurrentConditionSelection != null)
                {
                    aiMenuSetupSelectionsButton[aiMenuSetupCurrentConditionSelectionInt - startIndex].GetComponent<Button>().interactable = false;
                }
                else if (aiMenuSetupShowAction && aiMenuSetupCurrentActionSelection != null)
                {
                    aiMenuSetupSelectionsButton[aiMenuSetupCurrentActionSelectionInt - startIndex].GetComponent<Button>().interactable = false;
                }
            }

            if (!aiMenuSetupShowAction)
            {
                // The right button shows while the page is below floor(count / buttons). With 20
                // conditions and 9 buttons that is 2, so pages 0 and 1 show it and page 2 does
                // not.
                aiMenuSetupSelectionsPageRightButton.SetActive(currentSelectionPage < Mathf.FloorToInt((float)SingletonManager<AIManager>.Instance.conditionTypeList.Count / (float)aiMenuSetupSelectionsButton.Length));
                for (int i = 0; i < aiMenuSetupSelectionsButton.Length; i++)
                {
                    // Buttons past the end of the list are hidden, so the last page can be partly
                    // filled.
                    int itemIndex = (i + currentSelectionPage * aiMenuSetupSelectionsButton.Length);
                    if (itemIndex < SingletonManager<AIManager>.Instance.conditionTypeList.Count)
                    {
                        aiMenuSetupSelectionsButton[i].SetActive(true);
                        aiMenuSetupSelectionsText[i].text = SingletonManager<AIManager>.Instance.conditionTypeList[itemIndex].ConditionTypeName;
                    }
                    else
                    {
                        aiMenuSetupSelectionsButton[i].SetActive(false);
                    }
                }
            }
            else
            {
                aiMenuSetupSelectionsPageRightButton.SetActive(currentSelectionPage < Mathf.FloorToInt((float)validActionTypes.Count / (float)aiMenuSetupSelectionsButton.Length));
                for (int i = 0; i < aiMenuSetupSelectionsButton.Length; i++)
                {
                    int itemIndex = (i + currentSelectionPage * aiMenuSetupSelectionsButton.Length);
                    if (itemIndex < validActionTypes.Count)
                    {
                        aiMenuSetupSelectionsButton[i].SetActive(true);
                        aiMenuSetupSelectionsText[i].text = validActionTypes[itemIndex].ActionTypeName;
                    }
                    else
                    {
                        aiMenuSetupSelectionsButton[i].SetActive(false);
                    }
                }
            }
        }

        /// <summary>
        /// pageMod is added without clamping. Only the page buttons, hidden at either end by
        /// UpdateAISetupMenu, keep the page in range.
        /// </summary>
        public void AIMenuSetupChangeSelectionPage(int pageMod)
        {
            if (aiMenuSetupShowAction)
            {
                aiMenuSetupCurrentActionPage += pageMod;
            }
            else
            {
                aiMenuSetupCurrentConditionPage += pageMod;
            }
            UpdateAISetupMenu();
        }

        public void AIMenuSetupSelectionClicked(int index)
        {
            // Turns a button slot into a list position using nine entries per page: page 1, button
            // 2 gives 11. Picking a condition moves on to the action tab, and picking an action
            // opens the ready panel.
            aiMenuSetupCurrentSelection = index + (aiMenuSetupShowAction ? aiMenuSetupCurrentActionPage : aiMenuSetupCurrentConditionPage) * 9;
            if (!aiMenuSetupShowAction)
            {
                aiMenuSetupCurrentConditionSelection = SingletonManager<AIManager>.Instance.conditionTypeList[aiMenuSetupCurrentSelection];
                aiMenuSetupCurrentConditionSelectionInt = aiMenuSetupCurrentSelection;
                ShowAISetupMenu(aiMenuSetupCommandIndex, true);
            }
            else
            {
                aiMenuSetupCurrentActionSelection = validActionTypes[aiMenuSetupCurrentSelection];
                aiMenuSetupCurrentActionSelectionInt = aiMenuSetupCurrentSelection;
                ShowAIMenuSetupReadyPanel();
            }
        }

        public void AIMenuSetupConditionTabClicked()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("RoomSelection.wav");
            // Restores the condition's position and passes switching as true, so the page the
            // condition grid was left on is kept.
            aiMenuSetupCurrentSelection = aiMenuSetupCurrentConditionSelectionInt;
            ShowAISetupMenu(aiMenuSetupCommandIndex, false, true);
        }

        public void AIMenuSetupActionTabClicked()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("RoomSelection.wav");
            // Restores the action's position. Without switching, ShowAISetupMenu recomputes the
            // page so the current action is in view.
            aiMenuSetupCurrentSelection = aiMenuSetupCurrentActionSelectionInt;
            ShowAISetupMenu(aiMenuSetupCommandIndex, true);
        }

        public void AIMenuSetupReadyTabClicked()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("RoomSelection.wav");
            ShowAIMenuSetupReadyPanel();
        }

        /// <summary>
        /// Replaces the selection grid with the confirmation panel, gives both tabs the finished
        /// style and enables the ready tab. Both choices must be non-null, because their names are
        /// shown.
        /// </summary>
        public void ShowAIMenuSetupReadyPanel()
        {
            aiMenuSetupSelectionsPanel.SetActive(false);
            aiMenuSetupConfirmationPanel.SetActive(true);

            Material conditionTabBorderMat = aiMenuSetupConditionTabButtonBorder.GetComponent<Image>().material;
            Material actionTabBorderMat = aiMenuSetupActionTabButtonBorder.GetComponent<Image>().material;
            Material readyTabBorderMat = aiMenuSetupReadyTabButtonBorder.GetComponent<Image>().material;

            aiMenuSetupConditionTabButtonText.color = Color.green;
            conditionTabBorderMat.SetFloat("_Hue", 0.9f);
            conditionTabBorderMat.SetFloat("_Saturation", 1);
            conditionTabBorderMat.SetFloat("_Brightness", 0);
            conditionTabBorderMat.SetFloat("_Contrast", 0);
            aiMenuSetupConditionTabLine.GetComponent<TabLineAnimator>().startColor = new Vector4(0.9f, 1f, 0f, 0f);
            aiMenuSetupConditionTabLine.GetComponent<TabLineAnimator>().midColor = new Vector4(0.9f, 1f, 0f, 0f);
            aiMenuSetupConditionTabLine.GetComponent<TabLineAnimator>().targetColor = new Vector4(0.9f, 1f, 0f, 0f);

            aiMenuSetupActionTabButtonText.color = Color.green;
            actionTabBorderMat.SetFloat("_Hue", 0.9f);
            actionTabBorderMat.SetFloat("_Saturation", 1);
            actionTabBorderMat.SetFloat("_Brightness", 0);
            actionTabBorderMat.SetFloat("_Contrast", 0);
            aiMenuSetupActionTabLine.GetComponent<TabLineAnimator>().startColor = new Vector4(0.9f, 1f, 0f, 0f);
            aiMenuSetupActionTabLine.GetComponent<TabLineAnimator>().midColor = new Vector4(1f, 1f, 0f, 0f);
            aiMenuSetupActionTabLine.GetComponent<TabLineAnimator>().targetColor = new Vector4(1f, 1f, 0f, 0f);

            readyTabBorderMat.SetFloat("_Hue", 1);
            readyTabBorderMat.SetFloat("_Brightness", 0);
            readyTabBorderMat.SetFloat("_Contrast", 0);
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(aiMenuSetupReadyTabIcon.GetComponent<Image>(), tickSprite, true, Image.Type.Simple, false);
            aiMenuSetupReadyTabButton.GetComponent<Button>().interactable = true;

            aiMenuSetupConditionTabLine.GetComponent<TabLineAnimator>().BeginAnimation();
            aiMenuSetupActionTabLine.GetComponent<TabLineAnimator>().BeginAnimation();

            aiMenuSetupConfirmConditionText.text = aiMenuSetupCurrentConditionSelection.ConditionTypeName;
            aiMenuSetupConfirmActionText.text = aiMenuSetupCurrentActionSelection.ActionTypeName;
        }

        public void ConfirmAICommand()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");

            MenuPanel.uiManager.ShowWaitPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Please wait..."));

			// A command index other than -1 edits the stored action by its id; -1 creates a new
			// one. Both paths send the chosen ActionTypeId and ConditionTypeId.
			if (aiMenuSetupCommandIndex != -1)
			{
				switch (aiMenuSelectionType)
				{
					case 1:
						{
                            Action<ServerMessage> serverCallback = (ServerMessage error) => { EditCharacterActionComplete(error); };
                            SingletonManager<CharacterManager>.Instance.EditCharacterAction(selectedCharacter.Character.CharacterActions[aiMenuSetupCommandIndex].CharacterActionId, aiMenuSetupCurrentActionSelection.ActionTypeId, aiMenuSetupCurrentConditionSelection.ConditionTypeId, serverCallback);
                            break;
                        }
					case 2:
						{
                            Action<ServerMessage> serverCallback = (ServerMessage error) => { EditRoomActionComplete(error); };
                            SingletonManager<RoomManager>.Instance.EditRoomAction(selectedRoom.room.RoomActions[aiMenuSetupCommandIndex].RoomActionId, aiMenuSetupCurrentActionSelection.ActionTypeId, aiMenuSetupCurrentConditionSelection.ConditionTypeId, serverCallback);
                            break;
                        }
				}
			}
			else
			{
				switch (aiMenuSelectionType)
				{
					case 1:
						{
							CharacterAction characterAction = new CharacterAction();

							characterAction.CharacterId = selectedCharacter.Character.CharacterId;

							characterAction.ConditionTypeId = aiMenuSetupCurrentConditionSelection.ConditionTypeId;

							characterAction.ActionTypeId = aiMenuSetupCurrentActionSelection.ActionTypeId;

							// New commands are appended: with 3 existing actions the index is 3,
							// and the row will read "4. ".
							characterAction.CharacterActionIndex = selectedCharacter.Character.CharacterActions.Count;

                            Action<ServerMessage, CharacterAction> serverCallback = (ServerMessage error, CharacterAction returnedAction) => { CreateCharacterActionComplete(error, returnedAction); };
                            SingletonManager<CharacterManager>.Instance.CreateCharacterAction(characterAction.CharacterId, characterAction.CharacterActionIndex, characterAction.ActionTypeId, characterAction.ConditionTypeId, serverCallback);
                            break;
						}
					case 2:
						{
							RoomAction roomAction = new RoomAction();

							roomAction.RoomId = selectedRoom.room.RoomId;
                            
							// The room branch also fills the type objects, but only the ids and
							// the index are passed to CreateRoomAction.
							roomAction.ConditionType = aiMenuSetupCurrentConditionSelection;
							roomAction.ConditionTypeId = aiMenuSetupCurrentConditionSelection.ConditionTypeId;

							roomAction.ActionType = aiMenuSetupCurrentActionSelection;
							roomAction.ActionTypeId = aiMenuSetupCurrentActionSelection.ActionTypeId;

							roomAction.RoomActionIndex = selectedRoom.room.RoomActions.Count;

                            Action<ServerMessage, RoomAction> serverCallback = (ServerMessage error, RoomAction returnedAction) => { CreateRoomActionComplete(error, returnedAction); };
                            SingletonManager<RoomManager>.Instance.CreateRoomAction(roomAction.RoomId, roomAction.RoomActionIndex, roomAction.ActionTypeId, roomAction.ConditionTypeId, serverCallback);
                            break;
						}
				}
			}
		}

        /// <summary>
        /// On success, the edited action's type objects and ids are updated in place. The row is
        /// relabelled with its existing number, and the order does not change.
        /// </summary>
        public void EditCharacterActionComplete(ServerMessage error)
        {
            MenuPanel.uiManager.CloseWaitPanel();
            if (error == null)
            {
                selectedCharacter.Character.CharacterActions[aiMenuSetupCommandIndex].ConditionType = aiMenuSetupCurrentConditionSelection;
                selectedCharacter.Character.CharacterActions[aiMenuSetupCommandIndex].ConditionTypeId = aiMenuSetupCurrentConditionSelection.ConditionTypeId;
                selectedCharacter.Character.CharacterActions[aiMenuSetupCommandIndex].ActionType = aiMenuSetupCurrentActionSelection;
                selectedCharacter.Character.CharacterActions[aiMenuSetupCommandIndex].ActionTypeId = aiMenuSetupCurrentActionSelection.ActionTypeId;
                aiMenuSelections[aiMenuSetupCommandIndex].conditionText.text = (aiMenuSelections[aiMenuSetupCommandIndex].index + 1) + ". " + aiMenuSetupCurrentConditionSelection.ConditionTypeName;
                aiMenuSelections[aiMenuSetupCommandIndex].actionText.text = aiMenuSetupCurrentActionSelection.ActionTypeName;

                ShowAIMainMenu();
            }
            else
            {
                MenuPanel.uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), error.Message);
            }
        }

        /// <summary>
        /// Room counterpart of EditCharacterActionComplete. It writes the chosen types and ids into
        /// RoomActions at aiMenuSetupCommandIndex and relabels that row.
        /// </summary>
        public void EditRoomActionComplete(ServerMessage error)
        {
            MenuPanel.uiManager.CloseWaitPanel();
            if (error == null)
            {
                selectedRoom.room.RoomActions[aiMenuSetupCommandIndex].ConditionType = aiMenuSetupCurrentConditionSelection;
                selectedRoom.room.RoomActions[aiMenuSetupCommandIndex].ConditionTypeId = aiMenuSetupCurrentConditionSelection.ConditionTypeId;
                selectedRoom.room.RoomActions[aiMenuSetupCommandIndex].ActionType = aiMenuSetupCurrentActionSelection;
                selectedRoom.room.RoomActions[aiMenuSetupCommandIndex].ActionTypeId = aiMenuSetupCurrentActionSelection.ActionTypeId;
                aiMenuSelections[aiMenuSetupCommandIndex].conditionText.text = (aiMenuSelections[aiMenuSetupCommandIndex].index + 1) + ". " + aiMenuSetupCurrentConditionSelection.ConditionTypeName;
                aiMenuSelections[aiMenuSetupCommandIndex].actionText.text = aiMenuSetupCurrentActionSelection.ActionTypeName;

                ShowAIMainMenu();
            }
            else
            {
                MenuPanel.uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), error.Message);
            }
        }

        /// <summary>
        /// The action returned by the server is appended and given a row. Its ConditionType and
        /// ActionType objects must be filled, because the labels are read from them.
        /// </summary>
        public void CreateCharacterActionComplete(ServerMessage error, CharacterAction newCharacterAction)
        {
            MenuPanel.uiManager.CloseWaitPanel();
            if (error == null)
            {
                selectedCharacter.Character.CharacterActions.Add(newCharacterAction);
                CreateNewActionSelection(newCharacterAction.CharacterActionIndex, newCharacterAction.ConditionType.ConditionTypeName, newCharacterAction.ActionType.ActionTypeName, newCharacterAction);

                ShowAIMainMenu();
            }
            else
            {
                MenuPanel.uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), error.Message);
            }
        }

        /// <summary>
        /// The RoomAction returned by the server is appended to RoomActions and gets a row labelled
        /// from its type objects. ShowAIMainMenu then lays it out with the others.
        /// </summary>
        public void CreateRoomActionComplete(ServerMessage error, RoomAction newRoomAction)
        {
            MenuPanel.uiManager.CloseWaitPanel();
            if (error == null)
            {
                selectedRoom.room.RoomActions.Add(newRoomAction);
                CreateNewActionSelection(newRoomAction.RoomActionIndex, newRoomAction.ConditionType.ConditionTypeName, newRoomAction.ActionType.ActionTypeName, null, newRoomAction);

                ShowAIMainMenu();
            }
            else
            {
                MenuPanel.uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), error.Message);
            }
        }
    }
}
