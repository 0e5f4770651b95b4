/*
 * Shows a dialog listing the crew that alliance members have donated, and lets the player borrow
 * one onto their own ship. Opening the menu either shows an applicant's waiting message or
 * requests the alliance's donated characters. When they arrive, their sprites and sounds are
 * downloaded, and only then is a button built for each character. A sort button cycles the
 * ordering, and selecting a button fills the preview and stat panels. Borrowing sends a request,
 * and the result callback adds the crew to the ship or shows an error before closing. A static
 * field lets only one instance of the dialog run at a time.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using System;

namespace PixelStarships
{
    public class AllianceRequestMenuPanel : DialogPanel
    {
        /// <summary>
        /// Shared by all instances: it holds the first panel to run Awake, and every later instance
        /// is destroyed when OpenMenu runs.
        /// </summary>
        private static GameObject singletonObject;
        public GameObject mainPanel;
        public GameObject waitPanel;
        public GameObject characterDisplayPanel;
        public GameObject characterStatsPanel;
        public GameObject optionsPanel;
        public GameObject waitCloseButton;
        public GameObject borrowButton;
        public Text waitText;
        public Text characterStatsHPText;
        public Text characterStatsATKText;
        public Text characterStatsRPRText;
        public Text characterStatsABLText;
        public Text characterStatsSTAText;
        public Text characterStatsPLTText;
        public Text characterStatsSHLText;
        public Text characterStatsENGText;
        public Text characterStatsWPNText;
        public Text sortButtonText;
        public GameObject charactersList;
        public GameObject characterButtonPrefab;
        public RoomEntity allianceRoomEntity;
        /// <summary>
        /// Backing field for CurrentSort; read it through the property, whose setter keeps it
        /// within the enum range.
        /// </summary>
        private SortType _currentSort;
        /// <summary>
        /// Set only when a non-empty download arrives; UpdateCharactersList reads it, so that
        /// method must not run before then.
        /// </summary>
        private List<Character> allianceCharacters;
        /// <summary>
        /// Holds the button the player picked last; BorrowCharacter and the borrow result both read
        /// its character, and UpdateCharactersList resets it to null.
        /// </summary>
        private AllianceRequestMenuCharacterButton selectedButton;

        public SortType CurrentSort
        {
            get
            {
                return _currentSort;
            }
            // Values above the limit wrap back to zero, and Mathf.Max turns negative values into
            // zero. For example, ChangeSortType moving on from WPN gives 9 + 1 = 10, which is over
            // the limit, so 0 is stored and the cycle restarts.
            set
            {
                var maxSortLimit = 9; //Enum counts from 0 so WPN = 9
                _currentSort = (SortType)Mathf.Max(0, (int)value <= maxSortLimit ? (int)value : 0);
            }
        }

        protected override void Awake()
        {
            // Only the first instance claims the singleton and runs the base setup; a duplicate
            // skips both and is removed later in OpenMenu.
            if (singletonObject == null)
            {
                singletonObject = gameObject;
                base.Awake();

                // Labels the sort button with the starting sort, in the same "Sort: <name>" form
                // that ChangeSortType writes.
                sortButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Sort") + ": " + SingletonManager<LocalizationManager>.Instance.GetLocalizedText(CurrentSort.ToString());
            }
        }

        public override void OpenMenu()
        {
            // The base call runs first for every instance, including duplicates, which the else
            // branch then destroys.
            base.OpenMenu();
            if (singletonObject == gameObject)
            {
                Debug.LogWarning(SingletonManager<UserManager>.Instance.user.AllianceMembership);

                mainPanel.SetActive(false);
                optionsPanel.GetComponent<CanvasGroup>().alpha = 1;

                // An applicant cannot see donated crew yet, so only the waiting message and a
                // close button are shown.
                if (SingletonManager<UserManager>.Instance.user.AllianceMembership == AllianceMembership.Applicant)
                {
                    waitText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Waiting approval!");
                    waitCloseButton.SetActive(true);
                }
                else
                {
                    //Grab crew data
                    waitText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Retrieving Data...");
                    waitCloseButton.SetActive(false);
                    // The grey backdrop's button is disabled while data loads, so tapping outside
                    // cannot close the menu mid-download; it is enabled again on an empty result
                    // or once the asset download finishes.
                    uiManager.uiGreyScreen.GetComponent<Button>().interactable = false;

                    AllianceManager.DownloadAllianceCharactersDelegate callback = new AllianceManager.DownloadAllianceCharactersDelegate(AllianceCharactersDownloaded);
                    // The reply comes back later through AllianceCharactersDownloaded, which
                    // carries on the flow from here.
                    SingletonManager<AllianceManager>.Instance.DownloadAllianceDonatedCharacters(callback, SingletonManager<AllianceManager>.Instance.playerAlliance.AllianceId, 0, 25);
                }
            }
            else
            {
                //Close duplicate requests
                Destroy(gameObject);
            }
        }

        public void AllianceCharactersDownloaded(List<Character> characters)
        {
            // A null or empty reply ends the flow: the backdrop works again, and confirming the
            // popup closes the menu.
            if (characters == null || characters.Count == 0)
            {
                uiManager.uiGreyScreen.GetComponent<Button>().interactable = true;
                uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Alliance"), SingletonManager<LocalizationManager>.Instance.GetLocalizedText("There are no donated crews currently available in this alliance."), true, () =>
                    {
                        CloseMenu();
                    });
                return;
            }
            allianceCharacters = characters;

            //Download sprites for allianceCharacters and load
            if (allianceCharacters.Count > 0)
            {
                // Both stacks gather file ids as they are found, with no filtering, so repeated
                // ids can appear; despite its name, soundStack becomes the single list of
                // everything to download.
                Stack spriteStack = new Stack();
                Stack soundStack = new Stack();

                foreach (var character in allianceCharacters.ToArray())
                {
                    spriteStack.Push(character.CharacterDesign.ProfileSpriteId);
                    soundStack.Push(character.CharacterDesign.TapSoundFileId);
                    soundStack.Push(character.CharacterDesign.ActionSoundFileId);

                    // Each body part adds four sprites, its action and standard images plus a
                    // border for each.
                    foreach (var characterPart in character.parts)
                    {
                        spriteStack.Push(characterPart.ActionBorderSpriteId);
                        spriteStack.Push(characterPart.ActionSpriteId);
                        spriteStack.Push(characterPart.StandardBorderSpriteId);
                        spriteStack.Push(characterPart.StandardSpriteId);
                    }
                }

                var uniqueImageFiles = spriteStack.ToArray();
                // Sprite ids are turned into the ids of the image files behind them, and those
                // files are added to the same download stack as the sounds.
                foreach (int id in uniqueImageFiles)
                {
                    soundStack.Push(SingletonManager<SpriteManager>.Instance.GetSpriteById(id).ImageFileId);
                }

                uiManager.StartDownloadAssets(soundStack, () =>
                    {
                        uiManager.uiGreyScreen.GetComponent<Button>().interactable = true;
                        // The list is built only if a singleton panel still exists when the
                        // download ends.
                        if (singletonObject != null)
                        {
                            AssetDownloadComplete();
                        }
                    }, true);
            }
            else //Just in case there are no characters
            {
                AssetDownloadComplete();
            }
        }

        public void AssetDownloadComplete()
        {
            // Swaps the wait panel for the main panel before the list is filled in.
            waitPanel.SetActive(false);
            mainPanel.SetActive(true);
            UpdateCharactersList();
        }

        public void UpdateCharactersList()
        {
            // The preview and stat panels are hidden by setting alpha to zero, which keeps them in
            // the layout, until a character is selected again.
            characterDisplayPanel.GetComponent<CanvasGroup>().alpha = 0;
            characterStatsPanel.GetComponent<CanvasGroup>().alpha = 0;
            Singleton<SharedManager>.Instance.DestroyAllChildObjects(charactersList.transform);
            Singleton<SharedManager>.Instance.DestroyAllChildObjects(characterDisplayPanel.transform);
            selectedButton = null;
            // Borrowing stays disabled until SelectCharacter decides it is allowed for the picked
            // character.
            borrowButton.GetComponent<Button>().interactable = false;

            if (allianceCharacters.Count > 0)
            {
                foreach (var character in allianceCharacters.ToArray())
                {
                    //Characters
                    GameObject characterButton = Instantiate(characterButtonPrefab, charactersList.transform);
                    characterButton.transform.localScale = Vector3.one;
                    characterButton.transform.localPosition = Vector3.zero;
                    // The crew entity is created as a child of the new button, so clearing the
                    // list also removes it.
                    CharacterEntity characterEntity = SingletonManager<CharacterManager>.Instance.CreateNonStandardCrew(null, characterButton, character, null, true);
                    // The entity stops blocking raycasts, so taps on the character reach the
                    // button underneath.
                    characterEntity.GetComponent<CanvasGroup>().blocksRaycasts = false;
                    AllianceRequestMenuCharacterButton thisButton = characterButton.GetComponent<AllianceRequestMenuCharacterButton>();
                    // thisButton is declared inside the loop, so each lambda captures its own
                    // button rather than the last one.
                    thisButton.selectAction = () => SelectCharacter(thisButton);
                    thisButton.characterEntity = characterEntity;
                    thisButton.nameText.text = character.OwnerUsername;
                    thisButton.characterEntity.transform.localScale = new Vector3(1.5f, 1.5f, 1.0f);
                    // Moving the entity to the first sibling draws it behind the button's other
                    // children, such as the name text.
                    thisButton.characterEntity.transform.SetAsFirstSibling();
                    thisButton.characterEntity.StartDonationTimer();
                }
                SortCharactersList();
            }
        }

        public void SortCharactersList()
        {
            // Re-orders the existing buttons in place by taking them out of the list, sorting them
            // and putting them back, so no button is rebuilt.
            List<AllianceRequestMenuCharacterButton> characterButtonArray = new List<AllianceRequestMenuCharacterButton>();
            CharacterEntity characterEntity;

            // The children are copied into a list first, because reparenting them while looping
            // over the transform directly would change the collection being looped over.
            List<Transform> children = new List<Transform>();
            foreach (Transform child in charactersList.transform)
            {
                children.Add(child);
            }

            foreach (Transform child in children)
            {
                AllianceRequestMenuCharacterButton thisButton = child.gameObject.GetComponent<AllianceRequestMenuCharacterButton>();
                characterEntity = thisButton.characterEntity;

                // Only buttons that have an entity are moved out and sorted; any others stay under
                // the list and end up ahead of the re-added ones.
                if (characterEntity != null)
                {
                    characterButtonArray.Add(thisButton);
                    // Passing false keeps local position and scale, so moving the buttons between
                    // parents does not shift or resize them.
                    child.SetParent(SingletonManager<CharacterManager>.Instance.transform, false);
                }
            }
                        
            if (characterButtonArray.Count > 1)
            {
                // Every case sorts in ascending order, so the lowest value comes first; List.Sort
                // is not stable, so buttons with equal values may swap places.
                switch (CurrentSort)
                {
                    case SortType.LVL:
                        characterButtonArray.Sort((x, y) => x.characterEntity.Character.Level.CompareTo(y.characterEntity.Character.Level));
                        break;
                    case SortType.HP:
                        characterButtonArray.Sort((x, y) => x.characterEntity.Character.currentStats.HP.CompareTo(y.characterEntity.Character.currentStats.HP));
                        break;
                    case SortType.ATK:
                        characterButtonArray.Sort((x, y) => x.characterEntity.Character.currentStats.ATK.CompareTo(y.characterEntity.Character.currentStats.ATK));
                        break;
                    case SortType.RPR:
                        characterButtonArray.Sort((x, y) => x.characterEntity.Character.currentStats.RPR.CompareTo(y.characterEntity.Character.currentStats.RPR));
                        break;
                    case SortType.ABL:
                        characterButtonArray.Sort((x, y) => x.characterEntity.Character.currentStats.ABL.CompareTo(y.characterEntity.Character.currentStats.ABL));
                        break;
                    case SortType.STA:
                        characterButtonArray.Sort((x, y) => x.characterEntity.Character.currentStats.STA.CompareTo(y.characterEntity.Character.currentStats.STA));
                        break;
                    case SortType.PLT:
                        characterButtonArray.Sort((x, y) => x.characterEntity.Character.currentStats.PLT.CompareTo(y.characterEntity.Character.currentStats.PLT));
                        break;
                    case SortType.SHL:
                        characterButtonArray.Sort((x, y) => x.characterEntity.Character.currentStats.SHL.CompareTo(y.characterEntity.Character.currentStats.SHL));
                        break;
                    case SortType.ENG:
                        characterButtonArray.Sort((x, y) => x.characterEntity.Character.currentStats.ENG.CompareTo(y.characterEntity.Character.currentStats.ENG));
                        break;
                    case SortType.WPN:
                        characterButtonArray.Sort((x, y) => x.characterEntity.Character.currentStats.WPN.CompareTo(y.characterEntity.Character.currentStats.WPN));
                        break;
                }
            }

            foreach (var thisButton in characterButtonArray)
            {
                // SetParent adds each button as the last child, so the order in which they are
                // re-added becomes the displayed order.
                thisButton.transform.SetParent(charactersList.transform, false);
                characterEntity = thisButton.characterEntity;
                // Each entity is given the current sort, so its UpdateUI can reflect the stat the
                // list is sorted by.
                characterEntity.sortType = CurrentSort;
                characterEntity.UpdateUI();
            }
        }

        public void ChangeSortType()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
            // Goes through the property setter, which wraps from the last sort type back to the
            // first.
            CurrentSort = CurrentSort + 1;
            sortButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Sort") + ": " + SingletonManager<LocalizationManager>.Instance.GetLocalizedText(CurrentSort.ToString());
            // The current selection is kept, because re-sorting moves the buttons without
            // rebuilding them.
            SortCharactersList();
        }

        public void BorrowCharacter()
        {
            // Does nothing unless a button with a live entity is selected.
            if (selectedButton != null && selectedButton.characterEntity != null)
            {
                SimpleManager.DownloadDelegate callback = new SimpleManager.DownloadDelegate(CharacterBorrowComplete);
                SingletonManager<AllianceManager>.Instance.BorrowCharacter(selectedButton.characterEntity.Character.CharacterId, callback);
                waitText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Sending request...");
                // The main panel is hidden behind the wait panel until CharacterBorrowComplete
                // handles the reply.
                mainPanel.SetActive(false);
                waitPanel.SetActive(true);
            }
        }

        public void CharacterBorrowComplete(string url, string message, bool success, Action failAction = null)
        {
            if (success)
            {
                var callback = new CharacterManager.CrewButtonClickDelegate(uiManager.CrewInputEvent);
                // Relies on selectedButton still holding the character that was requested; the
                // crew is placed in allianceRoomEntity on the player's ship.
                SingletonManager<CharacterManager>.Instance.CreateCrew(gameManager.playerShipEntity, allianceRoomEntity, selectedButton.characterEntity.Character, callback, true);
                CloseMenu();
            }
            else
            {
                // On failure the popup opens and the menu closes straight away, without waiting
                // for the player to confirm.
                uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Unable to borrow this alliance crew. Please try again."), true);
                CloseMenu();
            }
        }

        public void SelectCharacter(AllianceRequestMenuCharacterButton thisButton)
        {
            if (selectedButton != null)
            {
                // The previous button becomes clickable again, and the new one is disabled, which
                // both marks it and stops a repeated tap.
                selectedButton.GetComponent<Button>().interactable = true;
            }
            selectedButton = thisButton;
            selectedButton.GetComponent<Button>().interactable = false;
            // Borrowing is offered only when the character's ShipId differs from the player's ship
            // id.
            borrowButton.GetComponent<Button>().interactable = thisButton.characterEntity.Character.ShipId != SingletonManager<ShipManager>.Instance.playerShip.ShipId;

            UpdateDisplayedCharacter();
        }

        public void UpdateDisplayedCharacter()
        {
            // A separate, larger copy of the character is created for the preview, so the list
            // button's own entity is never moved.
            Singleton<SharedManager>.Instance.DestroyAllChildObjects(characterDisplayPanel.transform);

            CharacterEntity characterEntity = SingletonManager<CharacterManager>.Instance.CreateNonStandardCrew(null, characterDisplayPanel, selectedButton.characterEntity.Character, null, true);
            characterEntity.sortType = CurrentSort;
            characterEntity.transform.localScale = new Vector3(1.5f, 1.5f, 1.0f);

            characterDisplayPanel.GetComponent<CanvasGroup>().alpha = 1;
            characterStatsPanel.GetComponent<CanvasGroup>().alpha = 1;

            // The preview copy runs its own donation timer, just as the list entries do.
            characterEntity.StartDonationTimer();

            // Each stat line is built as a localized label, then ": ", then the value, giving for
            // example "HP: 12" when the HP stat is 12.
            characterStatsHPText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("HP") + ": " + characterEntity.Character.currentStats.HP;
            characterStatsATKText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("ATK") + ": " + characterEntity.Character.currentStats.ATK;
            characterStatsRPRText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("RPR") + ": " + characterEntity.Character.currentStats.RPR;
            characterStatsABLText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("ABL") + ": " + characterEntity.Character.currentStats.ABL;
            characterStatsSTAText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("STA") + ": " + characterEntity.Character.currentStats.STA;
            characterStatsPLTText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("PLT") + ": " + characterEntity.Character.currentStats.PLT;
            characterStatsSHLText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("SHL") + ": " + characterEntity.Character.currentStats.SHL;
            characterStatsENGText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("ENG") + ": " + characterEntity.Character.currentStats.ENG;
            characterStatsWPNText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("WPN") + ": " + characterEntity.Character.currentStats.WPN;
        }
    }
}
