/*
 * Manages crew characters on the client. It builds character objects from a prefab and places them
 * on a ship's layers, and it calls the server's character service through coroutines. Those calls
 * cover design lists, owned characters, per-character action lists, purchases, merges, upgrades
 * and item changes. Each public request method builds a URL and starts a private coroutine that
 * waits on WWW and reports transport errors to the caller's callback; on success it saves the
 * reply with SaveXml and parses it. The heavier parsing runs inside SharedManager.RunActionAsync
 * and hands results back through SendTaskToMainThread. Parsed designs, design actions and
 * characters go into the three public lists that the lookup methods read.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Xml;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;

namespace PixelStarships
{
    /// <summary>
    /// Holds crew state reached through SingletonManager. The design, design-action and character
    /// lists below are filled by the download and load paths and read by the lookup and creation
    /// methods. Every request is started with StartCoroutine on this MonoBehaviour, so the object
    /// must be active for a request to run.
    /// </summary>
    public class CharacterManager : SingletonManager<CharacterManager>
    {
        /// <summary>
        /// Display names for special abilities. Index 0 is "None" and the array has 13 entries, so
        /// indexes 0 to 12 are valid. Being static readonly, the array reference cannot be
        /// replaced, but its elements can still be assigned.
        /// </summary>
        public static readonly string[] specialAbilityNames =
{ 
            "None", 
            "First Aid", 
            "Healing Rain", 
            "Rush Command", 
            "System Hack", 
            "Urgent Repair", 
            "Ultra Dismantle", 
            "Poison Gas", 
            "Critical Attack",
            "Incinerate",
            "Teleport",
            "Cyro Blast",
            "Blaze Walk"
};

       
        /// <summary>
        /// Public, static and not readonly, so any code can change it at runtime. GetXPRequired
        /// does not consult it.
        /// </summary>
        public static int MAX_CHARACTER_LEVEL = 40;
        /// <summary>
        /// XP values looked up by level minus one, rising with level. Entry 0 is level 1 (0 XP),
        /// entry 1 is level 2 (90 XP) and entry 39 is level 40 (209340 XP). The table has 50
        /// entries, so levels 1 through 50 can be looked up.
        /// </summary>
        static int[] LEVEL_XPS = new int[]
        {
            0,
90,
360,
810,
1440,
2250,
3270,
4500,
5940,
7590,
9450,
11580,
13980,
16650,
19590,
22800,
26340,
30210,
34410,
38940,
43800,
49020,
54600,
60540,
66840,
73500,
80550,
87990,
95820,
104040,
112650,
121680,
131130,
141000,
151290,
162000,
173160,
184770,
196830,
209340,
222300,
235740,
249660,
264060,
278940,
294300,
310170,
326550,
343440,
360840
        };

        public static readonly int LEVELS_PER_SHIP = 4;

        public delegate Character ParseCharacterDelegate (string xml);

        /// <summary>
        /// Result callback for purchase and merge. On success it receives the parsed Character, the
        /// request URL, "Success" and true. On a transport or server failure it receives null, the
        /// URL, the error text and false.
        /// </summary>
        public delegate void NewCharacterDelegate (Character character , string url , string message , bool success);

        /// <summary>
        /// Receives every crew entity built by InitializeAdventureCrew in one call; the list can be
        /// empty.
        /// </summary>
        public delegate void AdventureCrewsDelegate (List<CharacterEntity> characterEntity);

        /// <summary>
        /// Callback that CreateCharacter wires into each crew container. It receives the
        /// character's root GameObject, which of the eight pointer events fired, and the event data
        /// cast to PointerEventData.
        /// </summary>
        public delegate void CrewButtonClickDelegate (GameObject crew , EventTriggerType type , PointerEventData data);



        /// <summary>
        /// Set to true once DownloadCharacterActions gets a reply without a transport error. It is
        /// set before the reply is parsed, so it does not mean the actions were merged, and nothing
        /// in this class sets it back to false.
        /// </summary>
        public bool downloaded;
        /// <summary>
        /// Template cloned by every creation method. Awake fills it from Resources, so it is null
        /// when no resource by that name loads as a GameObject.
        /// </summary>
        public GameObject characterPrefab;

        /// <summary>
        /// Design actions, appended by ParseCharacterDesignActions and filtered by
        /// GetCharacterDesignActionsByCharacterDesignId. The download and load paths clear it
        /// first, so a reload does not duplicate entries.
        /// </summary>
        public List<CharacterDesignAction> characterDesignActionList = new List<CharacterDesignAction> ();
        /// <summary>
        /// Designs, appended by ParseCharacterDesigns and searched by GetCharacterDesignByID. Like
        /// the action list, it is cleared before each successful download or local load.
        /// </summary>
        public List<CharacterDesign> characterDesignList = new List<CharacterDesign> ();
        /// <summary>
        /// Every character the client holds. ReadCharacters keeps one entry per CharacterId by
        /// replacing the old entry with the new one, while purchase and merge append without that
        /// check. It is changed inside RunActionAsync bodies.
        /// </summary>
        public List<Character> allCharacters = new List<Character> ();

        /// <summary>
        /// Protected, so code outside this class and its subclasses cannot create an instance with
        /// new.
        /// </summary>
        protected  CharacterManager ()
        {

        }

        /// <summary>
        /// Runs when the component is created. Outside the scene named LoadingScene it rebuilds the
        /// design and design-action lists from saved text, with no callback. In the loading scene
        /// that work is left to whoever calls the download or load methods. The prefab is loaded in
        /// every scene.
        /// </summary>
        void Awake ()
        {
            if (SceneManager.GetActiveScene ().name != "LoadingScene")
            {
                // Designs load before design actions. Each call clears its own list first, so a
                // repeated Awake in a later scene does not stack duplicates.
                LoadCharacterDesigns (null);
                LoadCharacterDesignActions (null);
            }

            characterPrefab = Resources.Load ("CharacterPrefab") as GameObject;

        }


        /// <summary>
        /// Puts an existing crew entity back on the ship's character layer at its stored Position,
        /// without choosing a new spot. Position is the value that MoveCrewToRoom, CreateCharacter
        /// or CreateCrew recorded.
        /// </summary>
        public void ResetCrewPosition (CharacterEntity characterEntity , ShipEntity shipEntity)
        {
            // worldPositionStays is false, so the local position, rotation and scale carry over
            // unchanged under the new parent. The position is overwritten a few lines down anyway.
            characterEntity.transform.SetParent (shipEntity.characterLayer.transform , false);


            // Centring the pivot and both anchors makes localPosition measure from the middle of
            // the parent layer, the same frame in which Position was recorded.
            characterEntity.GetComponent<RectTransform> ().pivot = new Vector2 (0.5f , 0.5f);
            characterEntity.GetComponent<RectTransform> ().anchorMin = new Vector2 (0.5f , 0.5f);
            characterEntity.GetComponent<RectTransform> ().anchorMax = new Vector2 (0.5f , 0.5f);

            // Position holds doubles, which are cast to float for the transform. z is forced to 0,
            // so any depth the entity had is dropped.
            characterEntity.transform.localPosition = new Vector3 ((float) characterEntity.Position.x , 
				(float) characterEntity.Position.y , 0f);

            // Re-enables pointer handling on the container, as MoveCrewToRoom also does.
            characterEntity.container.GetComponent<EventTrigger> ().enabled = true;

            characterEntity.sortType = SortType.LVL;
            // Uses the stored flipped flag so the entity keeps its previous facing, whereas
            // MoveCrewToRoom picks a random side.
            characterEntity.SwitchFacing (characterEntity.flipped);
        }

        /// <summary>
        /// Takes a crew member out of its room. RoomId 0 is the value InitializeAdventureCrew
        /// treats as not placed. The entity is dropped from the room's friendly list and both room
        /// references are cleared. CurrentRoom must be non-null because it is dereferenced before
        /// being cleared. The transform is not moved.
        /// </summary>
        public void StoreCharacter (CharacterEntity characterEntity , Ship ship)
        {
            characterEntity.Character.RoomId = 0;
            characterEntity.CurrentRoom.friendlyCharactersInRoom.Remove (characterEntity);
            characterEntity.CurrentRoom = null;
            characterEntity.TargetRoom = null;

        }

        /// <summary>
        /// Places a crew entity at a random spot along the bottom of a room. The placement is
        /// recorded in the entity (Position, Scale, current and target room) and in the character's
        /// RoomId. The old room's list is cleaned first, so when this finishes the entity is listed
        /// in at most one room.
        /// </summary>
        public void MoveCrewToRoom (CharacterEntity characterEntity , RoomEntity roomEntity , ShipEntity shipEntity)
        {
            Character character = characterEntity.Character;
            if (characterEntity.CurrentRoom != null)
            {
                characterEntity.CurrentRoom.friendlyCharactersInRoom.Remove (characterEntity);
            }
            Rect roomRect = roomEntity.GetComponent<RectTransform> ().rect;

            // Random.Range with int bounds excludes the upper bound, so this yields 0 or 1 and
            // each side has an even chance. The same flag picks the offset range and the facing.
            bool characterOnRightSide = UnityEngine.Random.Range (0 , 2) == 0;
            // The entity is first parented to the room layer so its localPosition shares a space
            // with the room's localPosition, which the arithmetic below relies on.
            characterEntity.transform.SetParent (shipEntity.roomLayer.transform);
            characterEntity.transform.localScale = Vector3.one;
            // x is the room's x plus the value GetRectPositionX returns for a random offset and
            // the room rect, minus the entity rect's centre x. y is the room's y plus half the
            // entity height minus the full room height. For example, room y 100, room height 80
            // and entity height 40 give 100 + 20 - 80 = 40.
            characterEntity.transform.localPosition = new Vector3 (roomEntity.transform.localPosition.x +
            Singleton<SharedManager>.Instance.GetRectPositionX ((!characterOnRightSide) ? UnityEngine.Random.Range (50f , 20f) : UnityEngine.Random.Range (20f , 50f) , roomRect) - characterEntity.GetComponent<RectTransform> ().rect.center.x ,
            roomEntity.transform.localPosition.y + characterEntity.GetComponent<RectTransform> ().rect.height / 2 - roomRect.height , 0f);
            // Moves the entity to the character layer for drawing. SetParent without a second
            // argument keeps the world position, so the spot worked out in room-layer space
            // survives the move while the local values are recomputed.
            characterEntity.transform.SetParent (shipEntity.characterLayer.transform);
            // Scale is reset after each reparent, because keeping the world position can alter
            // localScale when the two layers are scaled differently.
            characterEntity.transform.localScale = Vector3.one;
            characterEntity.SwitchFacing (characterOnRightSide);


            characterEntity.sortType = SortType.LVL;

            // Shows or hides the level-up marker from the character's current CanLevelUp value.
            characterEntity.SetLevelUpIconState (character.CanLevelUp);

            // Copies the room's id into the character, so checks such as RoomId != 0 see it as
            // placed.
            character.RoomId = roomEntity.room.RoomId;

            characterEntity.container.GetComponent<EventTrigger> ().enabled = true;

            // The Contains guard keeps the room list free of duplicates even when CurrentRoom was
            // null and the entity was already listed.
            if (!roomEntity.friendlyCharactersInRoom.Contains (characterEntity))
            {
                roomEntity.friendlyCharactersInRoom.Add (characterEntity);
            }

            // Current and target room are both set to the new room, so the entity counts as having
            // arrived rather than walking there.
            characterEntity.CurrentRoom = roomEntity;
            characterEntity.TargetRoom = roomEntity;
            // Position is read after the move to the character layer, so it is in character-layer
            // coordinates, which is what ResetCrewPosition writes back.
            characterEntity.Position = new Vector2Double (characterEntity.transform.localPosition);
            characterEntity.Scale = characterEntity.transform.localScale;
        }

        /// <summary>
        /// Looks up the XP value for a level and rarity. level must be 1 to 50, or the array index
        /// throws. Legendary characters need three times the table value: level 2 is 90 normally
        /// and 270 for Legendary, and level 40 is 209340 or 628020. Every other rarity uses the
        /// table value as it stands.
        /// </summary>
        public int GetXPRequired (int level , Rarity rarity)
        {
            return (rarity == Rarity.Legendary) ? LEVEL_XPS [level - 1] * 3 : LEVEL_XPS [level - 1];
        }

        /// <summary>
        /// Copies the fields of a freshly parsed Character into the Character an entity already
        /// holds, so code that refers to the existing object sees the new values, then refreshes
        /// the display. Reference fields such as parts and CharacterActions are assigned, not
        /// copied, so both Character objects share those objects afterwards. Fields not listed
        /// here, such as RoomId and ship, keep their old values.
        /// </summary>
        public void UpdateCharacter (CharacterEntity oldCharacter , Character newCharacter)
        {
            oldCharacter.Character.CharacterName = newCharacter.CharacterName;
            oldCharacter.Character.OwnerShipId = newCharacter.OwnerShipId;
            oldCharacter.Character.CharacterDesignId = newCharacter.CharacterDesignId;
            oldCharacter.Character.CharacterId = newCharacter.CharacterId;
            oldCharacter.Character.TrainingDesignId = newCharacter.TrainingDesignId;
            oldCharacter.Character.Fatigue = newCharacter.Fatigue;
            oldCharacter.Character.Level = newCharacter.Level;
            oldCharacter.Character.ProfileSprite = newCharacter.ProfileSprite;
            oldCharacter.Character.parts = newCharacter.parts;
            oldCharacter.Character.SkillPoints = newCharacter.SkillPoints;
            oldCharacter.Character.Xp = newCharacter.Xp;
            oldCharacter.Character.AvailableDate = newCharacter.AvailableDate;
            oldCharacter.Character.DeploymentDate = newCharacter.DeploymentDate;
            oldCharacter.Character.TrainingEndDate = newCharacter.TrainingEndDate;
            oldCharacter.Character.HpImprovement = newCharacter.HpImprovement;
            oldCharacter.Character.AttackImprovement = newCharacter.AttackImprovement;
            oldCharacter.Character.RepairImprovement = newCharacter.RepairImprovement;
            oldCharacter.Character.AbilityImprovement = newCharacter.AbilityImprovement;
            oldCharacter.Character.StaminaImprovement = newCharacter.StaminaImprovement;
            oldCharacter.Character.PilotImprovement = newCharacter.PilotImprovement;
            oldCharacter.Character.ShieldImprovement = newCharacter.ShieldImprovement;
            oldCharacter.Character.EngineImprovement = newCharacter.EngineImprovement;
            oldCharacter.Character.WeaponImprovement = newCharacter.WeaponImprovement;
            oldCharacter.Character.CharacterActions = newCharacter.CharacterActions;
            // UpdateUI runs last so the display reads the fully updated Character.
            oldCharacter.UpdateUI ();
        }

        /// <summary>
        /// Gathers the file ids a design needs. The tap and action sound file ids are taken
        /// directly. Every sprite of the design is then resolved through SpriteManager to its image
        /// file id. Sprite ids are collected in one stack first and converted in a second pass.
        /// </summary>
        public Stack GetRequiredFileIDStackForCharacterDesign (CharacterDesign thisCharacterDesign)
        {
            // Holds sprite ids that still need converting to image file ids.
            Stack fileIdStack = new Stack ();
            // Holds the file ids that are returned, starting with the two sound file ids.
            Stack fileIdFileIdStack = new Stack ();

            fileIdStack.Push (thisCharacterDesign.ProfileSpriteId);
            fileIdFileIdStack.Push (thisCharacterDesign.TapSoundFileId);
            fileIdFileIdStack.Push (thisCharacterDesign.ActionSoundFileId);
            		
            // Each part adds four sprite ids, so a design with 3 parts yields 1 + 12 = 13 sprite
            // ids and the result holds 2 + 13 = 15 entries. Repeated ids are pushed again, not
            // merged.
            foreach (CharacterPart cp in thisCharacterDesign.CharacterParts) {
                fileIdStack.Push (cp.ActionBorderSpriteId);
                fileIdStack.Push (cp.ActionSpriteId);
                fileIdStack.Push (cp.StandardBorderSpriteId);
                fileIdStack.Push (cp.StandardSpriteId);
            }
            
            // ToArray lists the stack top first, so the last part's StandardSpriteId is resolved
            // first and the profile sprite last. That leaves the profile image's file id on top of
            // the returned stack. GetSpriteById is called once per collected sprite id.
            foreach (int spriteId in fileIdStack.ToArray()) {
                fileIdFileIdStack.Push (SingletonManager<SpriteManager>.Instance.GetSpriteById (spriteId).ImageFileId);
            }
            return fileIdFileIdStack;
        }


        /// <summary>
        /// Instantiates the prefab and binds it to a Character, ship and room. With a ship, it is
        /// parented to the character layer, sets character.ship and joins
        /// shipEntity.characterEntities. With a null ship, it is created at the scene root and
        /// joins no list. roomEntity may be null and is stored as both current and target room. It
        /// is neither added to the room's friendly list nor given a position; CreateCrew and
        /// MoveCrewToRoom do that.
        /// </summary>
        public CharacterEntity CreateCharacter (ShipEntity shipEntity , RoomEntity roomEntity , Character character , CrewButtonClickDelegate del)
        {
            GameObject newCharacter = null;
            if (shipEntity != null)
            {
                character.ship = shipEntity.ship;
                newCharacter = Instantiate (characterPrefab , shipEntity.characterLayer.transform);
            }
            else
            {
                newCharacter = Instantiate (characterPrefab);
            }

            // The object name is CharacterName, a dash and CharacterId, for example "Ann-42".
            newCharacter.name = character.CharacterName + "-" + character.CharacterId;
            newCharacter.transform.localScale = Vector3.one;

            // The prefab must carry a CharacterEntity, and also a ButtonData when a callback is
            // given, or the lines below throw on null.
            CharacterEntity characterEntity = newCharacter.GetComponent<CharacterEntity> ();
            characterEntity.Character = character;
            characterEntity.shipEntity = shipEntity;
            characterEntity.currentShip = shipEntity;
            GameObject thisContainer = characterEntity.container;

            // With no callback the container gets no pointer handlers from this method.
            if (del != null)
            {
                newCharacter.GetComponent<ButtonData> ().buttonType = ButtonType.Character;
                // All eight handlers wrap the same callback. Each passes the root GameObject, not
                // the container that received the event, along with the event type and the data
                // cast to PointerEventData.
                Singleton<SharedManager>.Instance.SetEventTrigger (thisContainer , EventTriggerType.PointerEnter , (data) => { del (newCharacter , EventTriggerType.PointerEnter , (PointerEventData) data); });
                Singleton<SharedManager>.Instance.SetEventTrigger (thisContainer , EventTriggerType.PointerExit , (data) => { del (newCharacter , EventTriggerType.PointerExit , (PointerEventData) data); });
                Singleton<SharedManager>.Instance.SetEventTrigger (thisContainer , EventTriggerType.PointerClick , (data) => { del (newCharacter , EventTriggerType.PointerClick , (PointerEventData) data); });
                Singleton<SharedManager>.Instance.SetEventTrigger (thisContainer , EventTriggerType.BeginDrag , (data) => { del (newCharacter , EventTriggerType.BeginDrag , (PointerEventData) data); });
                Singleton<SharedManager>.Instance.SetEventTrigger (thisContainer , EventTriggerType.Drag , (data) => { del (newCharacter , EventTriggerType.Drag , (PointerEventData) data); });
                Singleton<SharedManager>.Instance.SetEventTrigger (thisContainer , EventTriggerType.EndDrag , (data) => { del (newCharacter , EventTriggerType.EndDrag , (PointerEventData) data); });
                Singleton<SharedManager>.Instance.SetEventTrigger (thisContainer , EventTriggerType.PointerDown , (data) => { del (newCharacter , EventTriggerType.PointerDown , (PointerEventData) data); });
                Singleton<SharedManager>.Instance.SetEventTrigger (thisContainer , EventTriggerType.PointerUp , (data) => { del (newCharacter , EventTriggerType.PointerUp , (PointerEventData) data); });
            }
            // Position is taken from the transform right after Instantiate, where the prefab
            // landed under its parent. CreateCrew and CreateNonStandardCrew overwrite it
            // afterwards.
            characterEntity.CurrentRoom = roomEntity;
            characterEntity.TargetRoom = roomEntity;
            characterEntity.Position = new Vector2Double (newCharacter.transform.localPosition);
            characterEntity.Scale = newCharacter.transform.localScale;
            characterEntity.UpdateUI ();
            // Donated characters get the donated border colour; all others get blue.
            characterEntity.SetCharacterPartBorderColor ((characterEntity.Character.IsDonated) ? CharacterPartBorderColor.Donated : CharacterPartBorderColor.Blue);
            characterEntity.ApplyGroupColor ();

            // The entity is added to the ship's list only after the setup above has run.
            if (shipEntity != null)
            {
                shipEntity.characterEntities.Add (characterEntity);
            }
            // ShowGears is called only for characters whose IsAvailable is true.
            if (character.IsAvailable)
            {
                characterEntity.ShowGears ();
            }
            return characterEntity;
        }

        /// <summary>
        /// Builds a bare display copy under container: no ship, room, pointer handlers, chosen
        /// position or list membership, only the Character binding and its UI. It returns the
        /// GameObject rather than the entity.
        /// </summary>
        public GameObject CreateCrewPrefab (GameObject container , Character character)
        {
            GameObject newCharacter = Instantiate (characterPrefab , container.transform);

            // No separator between name and id here, for example "Ann42".
            newCharacter.name = character.CharacterName + character.CharacterId;
            newCharacter.transform.localScale = Vector3.one;
            CharacterEntity characterEntity = newCharacter.GetComponent<CharacterEntity> ();
            characterEntity.Character = character;

            characterEntity.UpdateUI ();
            // showsStats is set after UpdateUI, so that first refresh sees the prefab's own
            // showsStats value.
            characterEntity.showsStats = false;

            return newCharacter;
        }

        /// <summary>
        /// Creates a crew entity inside a room. CreateCharacter builds it, then this method lists
        /// it in the room and picks a random spot and facing. Unlike CreateCharacter, roomEntity
        /// must be non-null because it is dereferenced straight away. Returns the root GameObject.
        /// </summary>
        public GameObject CreateCrew (ShipEntity shipEntity , RoomEntity roomEntity , Character character , CrewButtonClickDelegate del , bool showsStats = false)
        {
            CharacterEntity characterEntity = CreateCharacter (shipEntity , roomEntity , character , del);

            if (!roomEntity.friendlyCharactersInRoom.Contains (characterEntity))
            {
                roomEntity.friendlyCharactersInRoom.Add (characterEntity);
            }

            bool characterOnRightSide = UnityEngine.Random.Range (0 , 2) == 0;
            Rect roomRect = roomEntity.GetComponent<RectTransform> ().rect;

            // Uses the same placement rule as MoveCrewToRoom, but built from roomEntity.Position
            // instead of the room transform and without reparenting. Position is computed first
            // and then copied to the transform.
            characterEntity.Position = new Vector2Double (roomEntity.Position.x + (Singleton<SharedManager>.Instance.GetRectPositionX ((!characterOnRightSide) ? UnityEngine.Random.Range (50f , 20f) : UnityEngine.Random.Range (20f , 50f) , roomRect) - characterEntity.GetComponent<RectTransform> ().rect.center.x) ,
            roomEntity.Position.y + (characterEntity.GetComponent<RectTransform> ().rect.height / 2 - roomRect.height));

            characterEntity.transform.localPosition = new Vector3 ((float) characterEntity.Position.x , (float) characterEntity.Position.y , 0f);

            characterEntity.SwitchFacing (characterOnRightSide);

            // Switches the first part to its action sprite. The entity needs at least one part, or
            // the index throws.
            characterEntity.parts [0].ShowActionSprite ();
            characterEntity.showsStats = showsStats;

            return characterEntity.gameObject;
        }

        /// <summary>
        /// Creates a crew entity under any parent, such as an inventory panel, with no room. It is
        /// placed at the parent's origin with unit scale, then ResetToDefault runs. A ship entity
        /// may still be passed, in which case CreateCharacter also adds the entity to that ship's
        /// list.
        /// </summary>
        public CharacterEntity CreateNonStandardCrew (ShipEntity shipEntity , GameObject parent , Character character , CrewButtonClickDelegate del = null , bool showsStats = false)
        {
            CharacterEntity characterEntity = CreateCharacter (shipEntity , null , character , del);

            // SetParent keeps the world position, so local scale and position are forced right
            // afterwards to put the entity at the parent's origin.
            characterEntity.transform.SetParent (parent.transform);
            characterEntity.transform.localScale = Vector3.one;
            characterEntity.transform.localPosition = Vector3.zero;
            characterEntity.Scale = characterEntity.transform.localScale;
            characterEntity.Position = new Vector2Double (characterEntity.transform.localPosition);

            characterEntity.ResetToDefault ();
            characterEntity.showsStats = showsStats;
            return characterEntity;
        }

        /// <summary>
        /// Builds display entities for the crew of a ship that can take part. A character must
        /// belong to this ship, sit in a room (RoomId not 0) and be available. Entities are created
        /// without a ship entity, so they join no ship list, and they appear under inventory with
        /// stats shown. endDel receives the list once, after the loop, even when it is empty.
        /// </summary>
        public void InitializeAdventureCrew (CrewButtonClickDelegate del , Ship ship , GameObject inventory , AdventureCrewsDelegate endDel)
        {
            List<CharacterEntity> advCharacters = new List<CharacterEntity> ();
            // Iterates a copy of the ship's list, so a change to that list during the loop does
            // not break enumeration.
            foreach (Character character in ship.Characters.ToArray())
            {
                //first make sure this is the correct ship id

                if (character.OwnerShipId == ship.ShipId && character.RoomId != 0 && character.IsAvailable)
                {   //initialize character
                    CharacterEntity characterEntity = CreateNonStandardCrew (null , inventory , character , del , true);
                    advCharacters.Add (characterEntity);
                }
            }

            if (endDel != null)
            {
                endDel (advCharacters);
            }
        }

        /// <summary>
        /// Starts the download of every character design for the server language in use. Results
        /// reach del through ReadXML, or del receives success false on a transport error.
        /// </summary>
        public void DownloadCharacterDesigns (SimpleManager.DownloadDelegate del, Action failAction = null)
        {
            StartCoroutine (DownloadCharacterDesigns (string.Concat (SingletonManager<Configuration>.Instance.ServerUrl , "/CharacterService/ListAllCharacterDesigns2?languageKey=" , SingletonManager<LocalizationManager>.Instance.CurrentServerLanguage) , del , failAction));
        }

        /// <summary>
        /// Download pattern used throughout: yield until WWW finishes, then branch on error. On
        /// error del gets the final URL, the error text and false, and nothing is saved or cleared,
        /// so the list keeps what it held.
        /// </summary>
        IEnumerator DownloadCharacterDesigns (string url , SimpleManager.DownloadDelegate del , Action failAction = null)
        {
            WWW www = new WWW (url);

            yield return www;
            if (!string.IsNullOrEmpty (www.error))
            {
                Debug.Log ("Error .. " + www.error + "12345");
                if (del != null)
                {
                    del (www.url , www.error , false , failAction);
                }
            }
            else
            {
                // The raw reply is saved before parsing, under the file name that
                // LoadCharacterDesigns later passes to LoadXML.
                SaveXml ("CharacterDesigns.txt" , www.text);
                // The list is cleared only after a successful reply, so a failed download leaves
                // the previous designs in place.
                characterDesignList.Clear ();
                ReadXML (url , del , www.text , "CharacterDesigns" , ParseCharacterDesigns , failAction);
            }
        }

        /// <summary>
        /// Deserialises one design element and appends it, without checking for an entry with the
        /// same id.
        /// </summary>
        void ParseCharacterDesign (string xml)
        {
            CharacterDesign thisCharacterDesign = PSObject.Deserialize<CharacterDesign> (xml);
            characterDesignList.Add (thisCharacterDesign);
        }

        /// <summary>
        /// Parser callback handed to ReadXML. It loads the whole container, appends each design in
        /// order, then records the design version from the SystemManager settings in PlayerPrefs.
        /// </summary>
        void ParseCharacterDesigns (string xml)
        {
            CharacterDesignContainer characterDesigns = CharacterDesignContainer.LoadFromText (xml);
            foreach (CharacterDesign characterDesign in characterDesigns.characterDesigns)
            {
                characterDesignList.Add (characterDesign);
            }

            // PlayerPrefs is a Unity API that must be used on the main thread, so the write is
            // queued through SendTaskToMainThread.
            Singleton<SharedManager>.Instance.SendTaskToMainThread (() =>
            {
                PlayerPrefs.SetFloat ("CharacterDesignVersion" , (float) SingletonManager<SystemManager>.Instance.settings.CharacterDesignVersion);
            } , false);
        }

        /// <summary>
        /// Rebuilds the design list from saved text instead of the network. The URL is still built
        /// and handed to ReadXML along with del, but this method issues no request.
        /// </summary>
        public void LoadCharacterDesigns (SimpleManager.DownloadDelegate del)
        {
            characterDesignList.Clear ();
            ReadXML (SingletonManager<Configuration>.Instance.ServerUrl + "/CharacterService/ListAllCharacterDesigns2?languageKey=" + SingletonManager<LocalizationManager>.Instance.CurrentServerLanguage , del , LoadXML ("CharacterDesigns.txt") , "CharacterDesigns" , ParseCharacterDesigns , null);
        }

        /// <summary>
        /// Requests every character owned by the logged-in user, identified by the access token in
        /// the query string.
        /// </summary>
        public void DownloadCharacters (SimpleManager.DownloadStackDelegate del, Action failAction = null)
        {
            StartCoroutine (DownloadCharacters (SingletonManager<Configuration>.Instance.ServerUrl + "/CharacterService/ListAllCharactersOfUser?accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken , del , failAction));
        }

        /// <summary>
        /// The whole reply is logged as a warning before the error check runs.
        /// </summary>
        IEnumerator DownloadCharacters (string url , SimpleManager.DownloadStackDelegate del , Action failAction = null)
        {
            WWW www = new WWW (url);
            yield return www;
            Debug.LogWarning (www.text);
            if (!string.IsNullOrEmpty (www.error))
            {
                Debug.Log ("Error .. " + www.error + "12345");
                if (del != null)
                {
                    del (null , www.url , www.error , false , failAction);
                }
            }
            else
            {
                // Saved as Characters.txt, which LoadCharacters reads back and feeds through the
                // same ReadCharacters path.
                SaveXml ("Characters.txt" , www.text);
                ReadCharacters (url , del , www.text , "Characters" , failAction);
            }
        }

        /// <summary>
        /// Deserialises one Character and runs InitializeCharacter on it before returning it, so
        /// callers get an initialised object.
        /// </summary>
        public Character ParseCharacter (string xml)
        {
            Character character = PSObject.Deserialize<Character> (xml);
            character.InitializeCharacter ();
            return character;
        }

        /// <summary>
        /// Loads a collection element and runs InitializeCharacter on each character. The returned
        /// list is the collection's own list.
        /// </summary>
        public List<Character> ParseCharacters (string xml)
        {
            CharacterCollection characterCollection = CharacterCollection.LoadFromText (xml);
            foreach (Character character in characterCollection.characters)
            {
                character.InitializeCharacter ();
            }

            return characterCollection.characters;
        }

        /// <summary>
        /// Parses a characters reply inside RunActionAsync. A server error yields del(null, url,
        /// message, false). Otherwise each parsed character replaces any entry with the same
        /// CharacterId in allCharacters, all are gathered into a stack ordered by
        /// SortCharactersByID, and del gets that stack, the URL, "Success" and true on the main
        /// thread. With a null del nothing is reported, but allCharacters is still updated.
        /// </summary>
        public void ReadCharacters (string url , SimpleManager.DownloadStackDelegate del , string text , string name , Action failAction = null)
        {
            SharedManager sharedManager = Singleton<SharedManager>.Instance;
            sharedManager.RunActionAsync ("Character" , () =>
                {

                    // Server errors are detected by text, not XML. If the text contains
                    // errorMessage, the value between errorMessage=" and the next quote is trimmed
                    // and wrapped. For <r errorMessage=" No crew "/> the message is "No crew". A
                    // null result means no error.
                    ServerMessage errorMessage = text.Contains ("errorMessage") ? new ServerMessage (text.Split (new string[1] { "errorMessage=\"" } , StringSplitOptions.None) [1].Split (new string[1] { "\"" } , StringSplitOptions.None) [0].Trim ()) : null;
                    if (errorMessage == null)
                    {
                        XmlTextReader reader = new XmlTextReader (new StringReader (text));

                        Stack characterStack = new Stack ();
                        // ReadOuterXml consumes the matched element and moves the reader past it,
                        // so only the else branch needs Read. Each pass consumes an element or
                        // advances one node, so the loop reaches EOF.
                        while (!reader.EOF)
                        {
                            if (reader.Name == name)
                            {
                                // name is the wrapper element, so every character inside it is
                                // parsed in one call.
                                List<Character> characters = ParseCharacters (reader.ReadOuterXml ());
                                foreach (Character item in characters)
                                {
                                    characterStack.Push (item);
                                    // Scans a copy of allCharacters and removes only the first
                                    // entry with the same id before adding the new one, so a list
                                    // that held one entry per id still does.
                                    foreach (Character oldCharacter in allCharacters.ToArray())
                                    {
                                        if (oldCharacter.CharacterId == item.CharacterId)
                                        {
                                            allCharacters.Remove (oldCharacter);
                                            break;
                                        }
                                    }
                                    allCharacters.Add (item);

                                }
                            }
                            else
                            {
                                reader.Read ();
                            }
                        }
                        // Sorting makes the stack pop in ascending id order.
                        characterStack = SortCharactersByID (characterStack);
                        if (del != null)
                        {
                            sharedManager.SendTaskToMainThread (() =>
                                {
                                    del (characterStack , url , "Success" , true , failAction);
                                } , false);
                        }
                    }
                    else
                    {
                        if (del != null)
                        {
                            Singleton<SharedManager>.Instance.SendTaskToMainThread (() =>
                                {
                                    del (null , url , errorMessage.Message , false , failAction);
                                } , false);
                        }
                    }
                } , false);
        }

        /// <summary>
        /// Returns a new stack that pops characters in ascending CharacterId. Each pass pops one
        /// character as the candidate and walks the rest; when a larger id turns up, the two swap,
        /// so the larger becomes the candidate and the smaller goes back into the stack. After a
        /// pass the candidate holds the largest id left, so characterList fills in descending
        /// order. For pushes 5, 2, 9 the list becomes 9, 5, 2 and pops give 2, 5, 9.
        /// </summary>
        public Stack SortCharactersByID (Stack characterStack)
        {
            Stack sortedStack = new Stack ();
            List<Character> characterList = new List<Character> ();
            while (characterStack.Count > 0)
            {
                Character targetCharacter = (Character) characterStack.Pop ();
                foreach (Character character in characterStack.ToArray())
                {
                    // Only a strictly larger id triggers a swap.
                    if (character.CharacterId > targetCharacter.CharacterId)
                    {
                        // The swap works on an array copy of the current stack: the larger
                        // character's slot receives the old candidate.
                        object[] remaining = characterStack.ToArray ();
                        remaining [Array.IndexOf (remaining , character)] = targetCharacter;
                        // ToArray lists the top first and new Stack(collection) pushes in order,
                        // so reversing first keeps the original top on top of the rebuilt stack.
                        Array.Reverse (remaining);
                        characterStack = new Stack (remaining);
                        // The larger character becomes the candidate, and later elements are
                        // compared with it.
                        targetCharacter = character;
                    }
                }
                // After the inner pass, targetCharacter holds the largest id still in the stack.
                characterList.Add (targetCharacter);
            }
            // Pushing in descending order leaves the smallest id on top.
            foreach (Character character in characterList.ToArray())
            {
                sortedStack.Push (character);
            }

            return sortedStack;
        }

        /// <summary>
        /// Parses every element named name as a single Character, not as a collection, and reports
        /// the sorted stack to del. Unlike ReadCharacters, it does not check for errorMessage or
        /// touch allCharacters, and it always passes a null fail action.
        /// </summary>
        public void ReadCharacterXML (string url , SimpleManager.DownloadStackDelegate del , string text , string name)
        {
            SharedManager sharedManager = Singleton<SharedManager>.Instance;
            sharedManager.RunActionAsync ("Character" , () =>
                {

                    XmlTextReader reader = new XmlTextReader (new StringReader (text));

                    Stack characterStack = new Stack ();
                    while (!reader.EOF)
                    {
                        if (reader.Name == name)
                        {
                            characterStack.Push (ParseCharacter (reader.ReadOuterXml ()));
                        }
                        else
                        {
                            reader.Read ();
                        }

                    }
                    characterStack = SortCharactersByID (characterStack);
                    if (del != null)
                    {
                        sharedManager.SendTaskToMainThread (() =>
                            {
                                del (characterStack , url , "Success" , true , null);
                            } , false);

                    }
                } , false);
        }

        /// <summary>
        /// Replays the saved Characters.txt through ReadCharacters, so allCharacters is updated and
        /// del is called as for a fresh download.
        /// </summary>
        public void LoadCharacters (SimpleManager.DownloadStackDelegate del)
        {
            ReadCharacters (SingletonManager<Configuration>.Instance.ServerUrl + "/CharacterService/ListAllCharactersOfUser?accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken , del , LoadXML ("Characters.txt") , "Characters");
        }

        /// <summary>
        /// Downloads the action lists of the characters on one ship and merges them into the player
        /// ship's characters.
        /// </summary>
        public void DownloadCharacterActions (SimpleManager.DownloadDelegate del, int shipId, Action failAction = null)
        {
            StartCoroutine (DownloadCharacterActions (
                string.Concat (
                    SingletonManager<Configuration>.Instance.ServerUrl ,
                    "/CharacterService/ListCharacterActionsByShipId?shipId=" ,
                    shipId.ToString() ,
                    "&accessToken=" ,
                    SingletonManager<UserManager>.Instance.userLogin.accessToken) ,
                del ,
                failAction));
        }

        IEnumerator DownloadCharacterActions (string url , SimpleManager.DownloadDelegate del, Action failAction = null)
        {
            WWW www = new WWW (url);

            yield return www;
            if (!string.IsNullOrEmpty (www.error))
            {
                Debug.Log ("Error .. " + www.error + "12345");
                if (del != null)
                {
                    del (www.url , www.error , false , failAction);

                }
            }
            else
            {
                string xmlText = www.text;
                SaveXml ("CharacterActions.txt" , xmlText);
                // downloaded is set before parsing starts, whether or not the reply carries a
                // server error.
                downloaded = true;
                ShipManager shipManager = SingletonManager<ShipManager>.Instance;
                SharedManager sharedManager = Singleton<SharedManager>.Instance;

                sharedManager.RunActionAsync ("DownloadCharacterActions" , () =>{
                    // Same errorMessage extraction as in ReadCharacters; on a server error no
                    // action is merged.
                    ServerMessage errorMessage = xmlText.Contains("errorMessage") ? new ServerMessage(xmlText.Split(new string[1]{"errorMessage=\""}, StringSplitOptions.None)[1].Split(new string[1]{"\""}, StringSplitOptions.None)[0].Trim()): null;
                    if (errorMessage == null){
                        XmlTextReader reader = new XmlTextReader(new StringReader(xmlText));
                        
                        while (!reader.EOF){
                            // Each CharacterAction element is matched by CharacterId to a
                            // character on playerShip. Actions for characters not on playerShip
                            // are dropped, whatever shipId was requested.
                            if (reader.Name == "CharacterAction"){
                                CharacterAction thisCharacterAction = ParseCharacterAction(reader.ReadOuterXml());
                                
                                foreach(Character character in shipManager.playerShip.Characters.ToArray()){
                                    if (thisCharacterAction.CharacterId == character.CharacterId){
                                        // An action already present, judged by CharacterActionId,
                                        // is skipped, so repeating the download adds nothing
                                        // twice. New actions go on the end in reply order, and the
                                        // loop stops at the first character that takes the action.
                                        int index = character.CharacterActions.FindIndex(item => item.CharacterActionId == thisCharacterAction.CharacterActionId);
                                        if (index < 0){
                                            character.CharacterActions.Add(thisCharacterAction);
                                            break;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                reader.Read();
                            }
                            
                        }
                        // del runs on the main thread only after every action has been merged.
                        if (del != null)
                        {
                            
                            sharedManager.SendTaskToMainThread(()=>{
                                del(url, "Success", true, failAction);
                            } , false);
                        }
                    }
                    else
                    {
                        if (del != null)
                        {
                            
                            sharedManager.SendTaskToMainThread(()=>{
                                del(url, errorMessage.Message, false, failAction);
                            } , false);
                        }
                    }
                } , false);
            }
        }

        /// <summary>
        /// Buys a random standard character; the shared PurchaseCharacter coroutine handles the
        /// reply.
        /// </summary>
        public void PurchaseStandardCharacter (NewCharacterDelegate del)
        {
            StartCoroutine (PurchaseCharacter (SingletonManager<Configuration>.Instance.ServerUrl + "/CharacterService/BuyRandomStandardCharacter?accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken , del));
        }

        /// <summary>
        /// Buys random advanced characters for cash, through the same coroutine and callback as the
        /// standard purchase.
        /// </summary>
        public void PurchaseAdvancedCharacter (NewCharacterDelegate del)
        {
            StartCoroutine (PurchaseCharacter (SingletonManager<Configuration>.Instance.ServerUrl + "/CharacterService/BuyRandomAdvancedCharactersWithCash?accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken , del));
        }

        /// <summary>
        /// POSTs the purchase. On success it parses the reply, adds the new character to both the
        /// player ship and allCharacters, then tells del on the main thread.
        /// </summary>
        IEnumerator PurchaseCharacter (string url , NewCharacterDelegate del)
        {
            WWWForm form = new WWWForm ();


            // The access token goes in the form as well as in the query string.
            form.AddField ("accessToken" , SingletonManager<UserManager>.Instance.userLogin.accessToken);
            WWW www = new WWW (url , form);

            yield return www;
            Debug.LogWarning (www.text);
            if (!string.IsNullOrEmpty (www.error))
            {
                Debug.Log ("Error .. " + www.error + "12345");
                if (del != null)
                {
                    del (null , www.url , www.error , false);
                }
            }
            else
            {
                string xmlText = www.text;
                SaveXml ("newCharacter.txt" , xmlText);
                ShipManager shipManager = SingletonManager<ShipManager>.Instance;
                SharedManager sharedManager = Singleton<SharedManager>.Instance;
                sharedManager.RunActionAsync ("PurchaseCharacter" , () =>
                    {

                        ServerMessage errorMessage = xmlText.Contains ("errorMessage") ? new ServerMessage (xmlText.Split (new string[1] { "errorMessage=\"" } , StringSplitOptions.None) [1].Split (new string[1] { "\"" } , StringSplitOptions.None) [0].Trim ()) : null;
                        if (errorMessage == null)
                        {
                            // Starts as an empty Character. If several Character elements come
                            // back, the last one parsed replaces it. If none come back, the empty
                            // object is what gets added and reported.
                            Character newCharacter = new Character ();
                            XmlTextReader reader = new XmlTextReader (new StringReader (xmlText));
                            while (!reader.EOF)
                            {
                                if (reader.Name == "Character")
                                {
                                    newCharacter = ParseCharacter (reader.ReadOuterXml ());
                                }
                                else
                                {
                                    reader.Read ();
                                }

                            }
                            // Both lists receive the same Character object, appended without an id
                            // check.
                            shipManager.playerShip.Characters.Add (newCharacter);
                            allCharacters.Add (newCharacter);

                            if (del != null)
                            {
                                sharedManager.SendTaskToMainThread (() =>
                                {
                                    del (newCharacter , url , "Success" , true);
                                } , false);
                            }
                        }
                        else
                        {
                            if (del != null)
                            {
                                sharedManager.SendTaskToMainThread (() =>
                                {
                                    del (null , url , errorMessage.Message , false);
                                } , false);
                            }
                        }
                    } , false);
            }
        }


        /// <summary>
        /// Linear search over a copy of the list. Returns the first design with the id, or null
        /// when none matches or the list is empty.
        /// </summary>
        public CharacterDesign GetCharacterDesignByID (int designID)
        {
            foreach (CharacterDesign cd in characterDesignList.ToArray())
            {
                if (cd.CharacterDesignId == designID)
                {
                    return cd;

                }
            }
            return null;
        }

        /// <summary>
        /// Asks the server to upgrade a character and, on success, copies the returned character
        /// into the entity through UpdateCharacter.
        /// </summary>
        public void UpgradeCharacter (CharacterEntity characterEntity , Action<ServerMessage> endAction = null)
        {
            StartCoroutine (UpgradeCharacter (string.Concat (SingletonManager<Configuration>.Instance.ServerUrl , "/CharacterService/UpgradeCharacter?characterId=" , characterEntity.Character.CharacterId , "&accessToken=" , SingletonManager<UserManager>.Instance.userLogin.accessToken) , characterEntity , endAction));
        }

        /// <summary>
        /// endAction receives null on success, the server's message on a server error, or a
        /// localised connection-failure message on a transport error. In both failure cases the
        /// entity is left as it was.
        /// </summary>
        IEnumerator UpgradeCharacter (string url , CharacterEntity characterEntity , Action<ServerMessage> endAction = null)
        {
            WWWForm form = new WWWForm ();

            form.AddField ("characterId" , characterEntity.Character.CharacterId);
            form.AddField ("accessToken" , SingletonManager<UserManager>.Instance.userLogin.accessToken);
            WWW www = new WWW (url , form);

            yield return www;
            Debug.LogWarning (www.text);
            if (!string.IsNullOrEmpty (www.error))
            {
                Debug.Log ("Error .. " + www.text + "12345");
                ServerMessage newServerMessage = new ServerMessage (SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("Connection Failure."));

                if (endAction != null)
                {
                    endAction.Invoke (newServerMessage);
                }

            }
            else
            {
                string xmlText = www.text;
                SaveXml ("UpgradedCharacter.txt" , xmlText);
                Singleton<SharedManager>.Instance.RunActionAsync ("UpgradeCharacter" , () =>
                    {
                        // The reply is parsed even when it carries an error; the parsed character
                        // is used only when errorMessage is null.
                        Character newCharacter = new Character ();
                        ServerMessage errorMessage = xmlText.Contains ("errorMessage") ? new ServerMessage (xmlText.Split (new string[1] { "errorMessage=\"" } , StringSplitOptions.None) [1].Split (new string[1] { "\"" } , StringSplitOptions.None) [0].Trim ()) : null;

                        XmlTextReader reader = new XmlTextReader (new StringReader (xmlText));
                        while (!reader.EOF)
                        {
                            if (reader.Name == "Character")
                            {
                                newCharacter = ParseCharacter (reader.ReadOuterXml ());
                            }
                            else
                            {
                                reader.Read ();
                            }

                        }
                        // UpdateCharacter refreshes the entity's UI, so it and endAction are both
                        // queued to the main thread, the update first.
                        Singleton<SharedManager>.Instance.SendTaskToMainThread (() =>
                        {
                            if (errorMessage == null)
                            {
                                UpdateCharacter (characterEntity , newCharacter);
                            }
                            if (endAction != null)
                            {
                                endAction.Invoke (errorMessage);
                            }
                        } , false);

                    } , false);
            }
        }

        /// <summary>
        /// Tells the server a character moved to a room. The local entity and RoomId are not
        /// changed here; MoveCrewToRoom does that.
        /// </summary>
        public void MoveCharacterToRoom (int characterId , int roomId , Action<ServerMessage> endAction = null)
        {
            StartCoroutine (MoveCharacterToRoom (string.Concat (SingletonManager<Configuration>.Instance.ServerUrl , "/CharacterService/MoveCharacterToRoom?characterId=" , characterId , "&roomId=" , roomId , "&accessToken=" , SingletonManager<UserManager>.Instance.userLogin.accessToken) , characterId , roomId , endAction));
        }

        /// <summary>
        /// Pattern shared by the simple requests below: POST the ids and the token, then call
        /// endAction with a localised connection-failure message on a transport error, the
        /// extracted server message on a server error, or null on success. The reply is not saved,
        /// and nothing is parsed beyond the errorMessage check.
        /// </summary>
        IEnumerator MoveCharacterToRoom (string url , int characterId , int roomId , Action<ServerMessage> endAction = null)
        {
            WWWForm form = new WWWForm ();

            form.AddField ("characterId" , characterId);
            form.AddField ("roomId" , roomId);
            form.AddField ("accessToken" , SingletonManager<UserManager>.Instance.userLogin.accessToken);
            WWW www = new WWW (url , form);

            yield return www;
            if (!string.IsNullOrEmpty (www.error))
            {
                Debug.Log ("Error .. " + www.text + "12345");
                ServerMessage newServerMessage = new ServerMessage (SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("Connection Failure."));

                if (endAction != null)
                {
                    endAction.Invoke (newServerMessage);
                }
            }
            else
            {
                string responseText = www.text;
                // null here means the server accepted the move.
                ServerMessage errorMessage = responseText.Contains ("errorMessage") ? new ServerMessage (responseText.Split (new string[1] { "errorMessage=\"" } , StringSplitOptions.None) [1].Split (new string[1] { "\"" } , StringSplitOptions.None) [0].Trim ()) : null;
                if (endAction != null)
                {
                    endAction.Invoke (errorMessage);
                }
            }
        }

        /// <summary>
        /// Deletes one action on the server. The character's local CharacterActions list is not
        /// changed here; that is left to the caller.
        /// </summary>
        public void DeleteCharacterAction (int characterActionId , Action<ServerMessage> endAction = null)
        {
            StartCoroutine (DeleteCharacterAction (string.Concat (SingletonManager<Configuration>.Instance.ServerUrl , "/CharacterService/DeleteCharacterAction?characterActionId=" , characterActionId , "&accessToken=" , SingletonManager<UserManager>.Instance.userLogin.accessToken) , characterActionId , endAction));
        }

        IEnumerator DeleteCharacterAction (string url , int characterActionId , Action<ServerMessage> endAction = null)
        {
            WWWForm form = new WWWForm ();

            form.AddField ("characterActionId" , characterActionId);

            form.AddField ("accessToken" , SingletonManager<UserManager>.Instance.userLogin.accessToken);
            WWW www = new WWW (url , form);

            yield return www;
            if (!string.IsNullOrEmpty (www.error))
            {
                Debug.Log ("Error .. " + www.text + "12345");
                ServerMessage newServerMessage = new ServerMessage (SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("Connection Failure."));

                if (endAction != null)
                {
                    endAction.Invoke (newServerMessage);
                }
            }
            else
            {
                string responseText = www.text;
                ServerMessage errorMessage = responseText.Contains ("errorMessage") ? new ServerMessage (responseText.Split (new string[1] { "errorMessage=\"" } , StringSplitOptions.None) [1].Split (new string[1] { "\"" } , StringSplitOptions.None) [0].Trim ()) : null;
                if (endAction != null)
                {
                    endAction.Invoke (errorMessage);
                }
            }
        }

        /// <summary>
        /// Copies the action list of characterId onto toCharacterId on the server and hands the
        /// created actions to endAction. Local lists are not changed.
        /// </summary>
        public void PasteCharacterActions (int characterId , int toCharacterId , Action<ServerMessage , List<CharacterAction>> endAction)
        {
            StartCoroutine (PasteCharacterActions (string.Concat (SingletonManager<Configuration>.Instance.ServerUrl , "/CharacterService/CopyCharacterActions?characterId=" , characterId , "&toCharacterId=" , toCharacterId , "&accessToken=" , SingletonManager<UserManager>.Instance.userLogin.accessToken) , characterId , toCharacterId , endAction));
        }

        IEnumerator PasteCharacterActions (string url , int characterId , int toCharacterId , Action<ServerMessage , List<CharacterAction>> endAction)
        {
            WWWForm form = new WWWForm ();

            form.AddField ("characterId" , characterId);
            form.AddField ("toCharacterId" , toCharacterId);
            form.AddField ("accessToken" , SingletonManager<UserManager>.Instance.userLogin.accessToken);
            WWW www = new WWW (url , form);

            yield return www;
            if (!string.IsNullOrEmpty (www.error))
            {
                Debug.Log ("Error .. " + www.text + "12345");
                ServerMessage newServerMessage = new ServerMessage (SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("Connection Failure."));

                if (endAction != null)
                {
                    endAction.Invoke (newServerMessage , null);
                }
            }
            else
            {
                string xmlText = www.text;
                SaveXml ("PasteCharacterActions.txt" , xmlText);
                SharedManager sharedManager = Singleton<SharedManager>.Instance;
                // Created outside the async body and filled inside it. endAction receives it only
                // after the loop ends, so the list is complete when delivered.
                List<CharacterAction> newCharacterActions = new List<CharacterAction> ();
                sharedManager.RunActionAsync ("PasteCharacterActions" , () =>
                    {
                        ServerMessage errorMessage = xmlText.Contains ("errorMessage") ? new ServerMessage (xmlText.Split (new string[1] {
                    "errorMessage=\""
                } , StringSplitOptions.None) [1].Split (new string[1] {
                    "\""
                } , StringSplitOptions.None) [0].Trim ()) : null;
                        if (errorMessage == null)
                        {
                            XmlTextReader reader = new XmlTextReader (new StringReader (xmlText));

                            while (!reader.EOF)
                            {
                                if (reader.Name == "CharacterAction")
                                {
                                    // Actions are appended in reply order.
                                    newCharacterActions.Add (ParseCharacterAction (reader.ReadOuterXml ()));
                                }
                                else
                                {
                                    reader.Read ();
                                }
                            }

                            if (endAction != null)
                            {

                                sharedManager.SendTaskToMainThread (() =>
                                {
                                    endAction (errorMessage , newCharacterActions);
                                } , false);
                            }
                        }
                        else
                        {
                            if (endAction != null)
                            {

                                endAction (errorMessage , null);
                            }
                        }
                    } , false);
            }
        }

        /// <summary>
        /// Moves an action to newIndex on the server; the local order is unchanged.
        /// </summary>
        public void MoveCharacterAction (int characterActionId , int newIndex , Action<ServerMessage> endAction = null)
        {
            StartCoroutine (MoveCharacterAction (string.Concat (SingletonManager<Configuration>.Instance.ServerUrl , "/CharacterService/MoveCharacterAction?characterActionId=" , characterActionId , "&newIndex=" , newIndex , "&accessToken=" , SingletonManager<UserManager>.Instance.userLogin.accessToken) , characterActionId , newIndex , endAction));
        }

        IEnumerator MoveCharacterAction (string url , int characterActionId , int newIndex , Action<ServerMessage> endAction = null)
        {
            WWWForm form = new WWWForm ();

            form.AddField ("characterActionId" , characterActionId);
            form.AddField ("newIndex" , newIndex);
            form.AddField ("accessToken" , SingletonManager<UserManager>.Instance.userLogin.accessToken);
            WWW www = new WWW (url , form);

            yield return www;
            Debug.LogWarning (www.text);
            if (!string.IsNullOrEmpty (www.error))
            {
                Debug.Log ("Error .. " + www.text + "12345");
                ServerMessage newServerMessage = new ServerMessage (SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("Connection Failure."));

                if (endAction != null)
                {
                    endAction.Invoke (newServerMessage);
                }
            }
            else
            {
                string responseText = www.text;
                ServerMessage errorMessage = responseText.Contains ("errorMessage") ? new ServerMessage (responseText.Split (new string[1] { "errorMessage=\"" } , StringSplitOptions.None) [1].Split (new string[1] { "\"" } , StringSplitOptions.None) [0].Trim ()) : null;
                if (endAction != null)
                {
                    endAction.Invoke (errorMessage);
                }
            }
        }

        /// <summary>
        /// Creates an action at characterActionIndex with the given action and condition types.
        /// endAction gets the server message (null on success) and the parsed action, which is null
        /// when the reply holds no CharacterAction element.
        /// </summary>
        public void CreateCharacterAction (int characterId , int characterActionIndex , int actionTypeId , int conditionTypeId , Action<ServerMessage , CharacterAction> endAction = null)
        {
            StartCoroutine (CreateCharacterAction (string.Concat (SingletonManager<Configuration>.Instance.ServerUrl , "/CharacterService/CreateCharacterAction?characterId=" , characterId , "&characterActionIndex=" , characterActionIndex , "&actionTypeId=" , actionTypeId , "&conditionTypeId=" , conditionTypeId , "&accessToken=" , SingletonManager<UserManager>.Instance.userLogin.accessToken) , characterId , characterActionIndex , actionTypeId , conditionTypeId , endAction));
        }

        IEnumerator CreateCharacterAction (string url , int characterId , int characterActionIndex , int actionTypeId , int conditionTypeId , Action<ServerMessage , CharacterAction> endAction = null)
        {
            WWWForm form = new WWWForm ();

            form.AddField ("characterId" , characterId);
            form.AddField ("characterActionIndex" , characterActionIndex);
            form.AddField ("actionTypeId" , actionTypeId);
            form.AddField ("conditionTypeId" , conditionTypeId);
            form.AddField ("accessToken" , SingletonManager<UserManager>.Instance.userLogin.accessToken);
            WWW www = new WWW (url , form);

            yield return www;
            Debug.LogWarning (www.text);
            if (!string.IsNullOrEmpty (www.error))
            {
                Debug.Log ("Error .. " + www.text + "12345");
                ServerMessage newServerMessage = new ServerMessage (SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("Connection Failure."));

                if (endAction != null)
                {
                    endAction.Invoke (newServerMessage , null);
                }
            }
            else
            {
                string xmlText = www.text;
                SaveXml ("newCharacterAction.txt" , xmlText);
                // Declared outside the async body so the callback closure reads the value set
                // inside it.
                CharacterAction characterAction = null;
                Singleton<SharedManager>.Instance.RunActionAsync ("CreateCharacterAction" , () =>
                    {
                        ServerMessage errorMessage = xmlText.Contains ("errorMessage") ? new ServerMessage (xmlText.Split (new string[1] { "errorMessage=\"" } , StringSplitOptions.None) [1].Split (new string[1] { "\"" } , StringSplitOptions.None) [0].Trim ()) : null;

                        XmlTextReader reader = new XmlTextReader (new StringReader (xmlText));

                        while (!reader.EOF)
                        {
                            if (reader.Name == "CharacterAction")
                            {
                                // If several elements come back, the last one is kept.
                                characterAction = ParseCharacterAction (reader.ReadOuterXml ());
                            }
                            else
                            {
                                reader.Read ();
                            }
                        }
                        if (endAction != null)
                        {
                            Singleton<SharedManager>.Instance.SendTaskToMainThread (() =>
                            {
                                endAction (errorMessage , characterAction);
                            } , false);
                        }
                    } , false);
            }
        }



        /// <summary>
        /// Deserialises one action element. Unlike ParseCharacter, it runs no initialisation step.
        /// </summary>
        CharacterAction ParseCharacterAction (string xml)
        {
            CharacterAction thisCharacterAction = PSObject.Deserialize<CharacterAction> (xml);


            return thisCharacterAction;
        }

        /// <summary>
        /// Changes the action and condition types of an existing action, on the server only.
        /// </summary>
        public void EditCharacterAction (int characterActionId , int actionTypeId , int conditionTypeId , Action<ServerMessage> endAction = null)
        {
            StartCoroutine (EditCharacterAction (string.Concat (SingletonManager<Configuration>.Instance.ServerUrl , "/CharacterService/EditCharacterAction?characterActionId=" , characterActionId , "&actionTypeId=" , actionTypeId , "&conditionTypeId=" , conditionTypeId , "&accessToken=" , SingletonManager<UserManager>.Instance.userLogin.accessToken) , characterActionId , actionTypeId , conditionTypeId , endAction));
        }

        IEnumerator EditCharacterAction (string url , int characterActionId , int actionTypeId , int conditionTypeId , Action<ServerMessage> endAction = null)
        {
            WWWForm form = new WWWForm ();

            form.AddField ("characterActionId" , characterActionId);
            form.AddField ("actionTypeId" , actionTypeId);
            form.AddField ("conditionTypeId" , conditionTypeId);
            form.AddField ("accessToken" , SingletonManager<UserManager>.Instance.userLogin.accessToken);
            WWW www = new WWW (url , form);

            yield return www;
            if (!string.IsNullOrEmpty (www.error))
            {
                Debug.Log ("Error .. " + www.text + "12345");
                ServerMessage newServerMessage = new ServerMessage (SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("Connection Failure."));

                if (endAction != null)
                {
                    endAction.Invoke (newServerMessage);
                }
            }
            else
            {
                string responseText = www.text;
                ServerMessage errorMessage = responseText.Contains ("errorMessage") ? new ServerMessage (responseText.Split (new string[1] { "errorMessage=\"" } , StringSplitOptions.None) [1].Split (new string[1] { "\"" } , StringSplitOptions.None) [0].Trim ()) : null;
                if (endAction != null)
                {
                    endAction.Invoke (errorMessage);
                }
            }
        }

        /// <summary>
        /// Deletes a character on the server; neither allCharacters nor the ship's list is changed
        /// here.
        /// </summary>
        public void DeleteCharacter (int characterId , Action<ServerMessage> endAction = null)
        {
            StartCoroutine (DeleteCharacter (string.Concat (SingletonManager<Configuration>.Instance.ServerUrl , "/CharacterService/DeleteCharacter?characterId=" , characterId , "&accessToken=" , SingletonManager<UserManager>.Instance.userLogin.accessToken) , characterId , endAction));
        }

        IEnumerator DeleteCharacter (string url , int characterId , Action<ServerMessage> endAction = null)
        {
            WWWForm form = new WWWForm ();

            form.AddField ("characterId" , characterId);
            form.AddField ("accessToken" , SingletonManager<UserManager>.Instance.userLogin.accessToken);
            WWW www = new WWW (url , form);

            yield return www;
            Debug.LogWarning (www.text);
            if (!string.IsNullOrEmpty (www.error))
            {
                Debug.Log ("Error .. " + www.text + "12345");
                ServerMessage newServerMessage = new ServerMessage (SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("Connection Failure."));

                if (endAction != null)
                {
                    endAction.Invoke (newServerMessage);
                }
            }
            else
            {
                string responseText = www.text;
                ServerMessage errorMessage = responseText.Contains ("errorMessage") ? new ServerMessage (responseText.Split (new string[1] { "errorMessage=\"" } , StringSplitOptions.None) [1].Split (new string[1] { "\"" } , StringSplitOptions.None) [0].Trim ()) : null;
                if (endAction != null)
                {
                    endAction.Invoke (errorMessage);
                }
            }
        }


        /// <summary>
        /// Merges two characters on the server and receives the resulting character, which is added
        /// to the player ship and allCharacters. The two source characters are not removed from
        /// those lists here.
        /// </summary>
        public void MergeCharacters (int characterId1 , int characterId2 , NewCharacterDelegate del)
        {
            StartCoroutine (MergeCharacters (string.Concat (SingletonManager<Configuration>.Instance.ServerUrl , "/CharacterService/MergeCharacters?characterId1=" , characterId1 , "&characterId2=" , characterId2 , "&accessToken=" , SingletonManager<UserManager>.Instance.userLogin.accessToken) , characterId1 , characterId2 , del));
        }

        IEnumerator MergeCharacters (string url , int characterId1 , int characterId2 , NewCharacterDelegate del)
        {
            WWWForm form = new WWWForm ();
            form.AddField ("characterId1" , characterId1);
            form.AddField ("characterId2" , characterId2);
            form.AddField ("accessToken" , SingletonManager<UserManager>.Instance.userLogin.accessToken);
            WWW www = new WWW (url , form);

            yield return www;
            Debug.LogWarning (www.text);
            if (!string.IsNullOrEmpty (www.error))
            {
                Debug.Log ("Error .. " + www.text + "12345");
                if (del != null)
                {
                    del (null , url , www.error , false);
                }
            }
            else
            {
                string xmlText = www.text;
                SaveXml ("MergedCharacter.txt" , xmlText);
                SharedManager sharedManager = Singleton<SharedManager>.Instance;
                ShipManager shipManager = SingletonManager<ShipManager>.Instance;
                sharedManager.RunActionAsync ("MergeCharacters" , () =>
                    {
                        Character newCharacter = new Character ();
                        ServerMessage errorMessage = xmlText.Contains ("errorMessage") ? new ServerMessage (xmlText.Split (new string[1] { "errorMessage=\"" } , StringSplitOptions.None) [1].Split (new string[1] { "\"" } , StringSplitOptions.None) [0].Trim ()) : null;
                        // On a server error the body returns before parsing, so nothing is added
                        // to any list.
                        if (errorMessage != null)
                        {
                            if (del != null)
                            {
                                sharedManager.SendTaskToMainThread (() =>
                                {
                                    del (null , url , errorMessage.Message , false);
                                } , false);
                            }
                            return;
                        }

                        XmlTextReader reader = new XmlTextReader (new StringReader (xmlText));
                        while (!reader.EOF)
                        {
                            if (reader.Name == "Character")
                            {
                                newCharacter = ParseCharacter (reader.ReadOuterXml ());
                            }
                            else
                            {
                                reader.Read ();
                            }

                        }

                        // Appended without checking for an existing id.
                        shipManager.playerShip.Characters.Add (newCharacter);
                        allCharacters.Add (newCharacter);

                        if (del != null)
                        {
                            sharedManager.SendTaskToMainThread (() =>
                            {
                                del (newCharacter , url , "Success" , true);
                            } , false);
                        }
                    } , false);
            }
        }
        /// <summary>
        /// Equips an item on a character on the server; no local item or character state changes
        /// here.
        /// </summary>
        public void WearItem (int characterId , int itemId , Action<ServerMessage> endAction = null)
        {
            StartCoroutine (WearItem (string.Concat (SingletonManager<Configuration>.Instance.ServerUrl , "/CharacterService/WearItem?characterId=" , characterId , "&itemId=" , itemId , "&accessToken=" , SingletonManager<UserManager>.Instance.userLogin.accessToken) , characterId , itemId , endAction));
        }

        IEnumerator WearItem (string url , int characterId , int itemId , Action<ServerMessage> endAction = null)
        {
            WWWForm form = new WWWForm ();

            form.AddField ("characterId" , characterId);
            form.AddField ("itemId" , itemId);
            form.AddField ("accessToken" , SingletonManager<UserManager>.Instance.userLogin.accessToken);
            WWW www = new WWW (url , form);

            yield return www;
            Debug.LogWarning (www.text);
            if (!string.IsNullOrEmpty (www.error))
            {
                Debug.Log ("Error .. " + www.text + "12345");
                ServerMessage newServerMessage = new ServerMessage (SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("Connection Failure."));

                if (endAction != null)
                {
                    endAction.Invoke (newServerMessage);
                }
            }
            else
            {
                string responseText = www.text;
                ServerMessage errorMessage = responseText.Contains ("errorMessage") ? new ServerMessage (responseText.Split (new string[1] { "errorMessage=\"" } , StringSplitOptions.None) [1].Split (new string[1] { "\"" } , StringSplitOptions.None) [0].Trim ()) : null;
                if (endAction != null)
                {
                    endAction.Invoke (errorMessage);
                }
            }
        }
        /// <summary>
        /// Unequips an item on the server, following the same pattern as WearItem.
        /// </summary>
        public void RemoveItem (int characterId , int itemId , Action<ServerMessage> endAction = null)
        {
            StartCoroutine (RemoveItem (string.Concat (SingletonManager<Configuration>.Instance.ServerUrl , "/CharacterService/RemoveItem?characterId=" , characterId , "&itemId=" , itemId , "&accessToken=" , SingletonManager<UserManager>.Instance.userLogin.accessToken) , characterId , itemId , endAction));
        }

        IEnumerator RemoveItem (string url , int characterId , int itemId , Action<ServerMessage> endAction = null)
        {
            WWWForm form = new WWWForm ();

            form.AddField ("characterId" , characterId);
            form.AddField ("itemId" , itemId);
            form.AddField ("accessToken" , SingletonManager<UserManager>.Instance.userLogin.accessToken);
            WWW www = new WWW (url , form);

            yield return www;
            Debug.LogWarning (www.text);
            if (!string.IsNullOrEmpty (www.error))
            {
                Debug.Log ("Error .. " + www.text + "12345");
                ServerMessage newServerMessage = new ServerMessage (SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("Connection Failure."));

                if (endAction != null)
                {
                    endAction.Invoke (newServerMessage);
                }
            }
            else
            {
                string responseText = www.text;
                ServerMessage errorMessage = responseText.Contains ("errorMessage") ? new ServerMessage (responseText.Split (new string[1] { "errorMessage=\"" } , StringSplitOptions.None) [1].Split (new string[1] { "\"" } , StringSplitOptions.None) [0].Trim ()) : null;
                if (endAction != null)
                {
                    endAction.Invoke (errorMessage);
                }
            }
        }

        /// <summary>
        /// Maps an ability to a localised description. Eight abilities are covered through separate
        /// if checks; since the values are distinct, at most one matches. Any other value returns
        /// an empty string.
        /// </summary>
        public string AbilityDescriptionFromEnum (SpecialAbilityType ability)
        {
            string stat = string.Empty;

            if (ability == SpecialAbilityType.DamageToSameRoomCharacters)
            {
                stat = SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("Damage all characters in the same room");
            }
            if (ability == SpecialAbilityType.DamageToRoom)
            {
                stat = SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("Damages the current room!");
            }
            if (ability == SpecialAbilityType.DeductReload)
            {
                stat = SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("Delays the rooms reload progress");
            }
            if (ability == SpecialAbilityType.DamageToCurrentEnemy)
            {
                stat = SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("Causes heavy damage to the enemy crew being attacked");
            }
            if (ability == SpecialAbilityType.HealSelfHp)
            {
                stat = SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("Heal yourself");
            }
            if (ability == SpecialAbilityType.HealSameRoomCharacters)
            {
                stat = SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("Heal all friendly characters in the same room");
            }
            if (ability == SpecialAbilityType.HealRoomHp)
            {
                stat = SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("Repairs current room");
            }
            if (ability == SpecialAbilityType.AddReload)
            {
                stat = SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("Speeds up loading progress of the current room");
            }

            return stat;
        }

        /// <summary>
        /// Maps an ability to the sprite key of its icon. It covers the same eight abilities as
        /// AbilityDescriptionFromEnum, and any other value gives an empty string.
        /// </summary>
        public string AbilitySpriteKeyFromEnum (SpecialAbilityType ability)
        {
            string stat = string.Empty;


            if (ability == SpecialAbilityType.DamageToSameRoomCharacters)
            {
                stat = "Skill_Icon_PoisonGas";
            }
            if (ability == SpecialAbilityType.DamageToRoom)
            {
                stat = "Skill_Icon_Disassemble";
            }
            if (ability == SpecialAbilityType.DeductReload)
            {
                stat = "Skill_Icon_CriticalHack";
            }
            if (ability == SpecialAbilityType.DamageToCurrentEnemy)
            {
                stat = "Skill_Icon_AimmingWeakness";
            }
            if (ability == SpecialAbilityType.HealSelfHp)
            {
                stat = "Skill_Icon_FirstAid";
            }
            if (ability == SpecialAbilityType.HealSameRoomCharacters)
            {
                stat = "Skill_Icon_HealingRain";
            }
            if (ability == SpecialAbilityType.HealRoomHp)
            {
                stat = "Skill_Icon_UrgentRepair";
            }
            if (ability == SpecialAbilityType.AddReload)
            {
                stat = "Skill_Icon_CaptainCommand";
            }

            return stat;
        }

        /// <summary>
        /// Asks the server to finish a merge early, sending the client's current time.
        /// </summary>
        public void SpeedUpMerge (int characterId , Action<ServerMessage> endAction = null)
        {
            // The "s" format is the sortable yyyy-MM-ddTHH:mm:ss pattern with no time zone. The
            // same string goes into both the query and the form.
            string clientTime = Singleton<SharedManager>.Instance.CurrentTime ().ToString ("s");
            StartCoroutine (SpeedUpMerge (string.Concat (SingletonManager<Configuration>.Instance.ServerUrl , "/CharacterService/SpeedUpEgg?characterId=" , characterId , "&clientTime=" , clientTime , "&accessToken=" , SingletonManager<UserManager>.Instance.userLogin.accessToken) , characterId , clientTime , endAction));
        }

        IEnumerator SpeedUpMerge (string url , int characterId , string clientTime , Action<ServerMessage> endAction = null)
        {
            WWWForm form = new WWWForm ();

            form.AddField ("characterId" , characterId);
            form.AddField ("clientTime" , clientTime);
            form.AddField ("accessToken" , SingletonManager<UserManager>.Instance.userLogin.accessToken);
            WWW www = new WWW (url , form);

            yield return www;
            Debug.LogWarning (www.text);
            if (!string.IsNullOrEmpty (www.error))
            {
                Debug.Log ("Error .. " + www.text + "12345");
                ServerMessage newServerMessage = new ServerMessage (SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("Connection Failure."));

                if (endAction != null)
                {
                    endAction.Invoke (newServerMessage);
                }
            }
            else
            {
                string responseText = www.text;
                ServerMessage errorMessage = responseText.Contains ("errorMessage") ? new ServerMessage (responseText.Split (new string[1] { "errorMessage=\"" } , StringSplitOptions.None) [1].Split (new string[1] { "\"" } , StringSplitOptions.None) [0].Trim ()) : null;
                if (endAction != null)
                {
                    endAction.Invoke (errorMessage);
                }
            }
        }

        /// <summary>
        /// Downloads every design action. Unlike the design list, the URL carries no language key.
        /// </summary>
        public void DownloadCharacterDesignActions (SimpleManager.DownloadDelegate del, Action failAction = null)
        {
            StartCoroutine (DownloadCharacterDesignActions (SingletonManager<Configuration>.Instance.ServerUrl + "/CharacterService/ListAllCharacterDesignActions" , del , failAction));
        }

        /// <summary>
        /// On error the list keeps its old contents. On success the reply is saved, then the list
        /// is cleared and refilled through ReadXML.
        /// </summary>
        IEnumerator DownloadCharacterDesignActions (string url , SimpleManager.DownloadDelegate del, Action failAction = null)
        {
            WWW www = new WWW (url);

            yield return www;
            if (!string.IsNullOrEmpty (www.error))
            {
                Debug.Log ("Error .. " + www.error + "12345");
                if (del != null)
                {
                    del (www.url , www.error , false , failAction);
                }
            }
            else
            {
                SaveXml ("CharacterDesignActions.txt" , www.text);
                characterDesignActionList.Clear ();
                ReadXML (url , del , www.text , "CharacterDesignActions" , ParseCharacterDesignActions , failAction);
            }
        }

        /// <summary>
        /// Deserialises one design action and appends it without a duplicate check.
        /// </summary>
        void ParseCharacterDesignAction (string xml)
        {
            CharacterDesignAction thisCharacterDesignAction = PSObject.Deserialize<CharacterDesignAction> (xml);
            characterDesignActionList.Add (thisCharacterDesignAction);
        }

        /// <summary>
        /// Parser callback for ReadXML, built like ParseCharacterDesigns: it appends every entry,
        /// then stores the design-action version from SystemManager in PlayerPrefs on the main
        /// thread.
        /// </summary>
        void ParseCharacterDesignActions (string xml)
        {
            CharacterDesignActionContainer characterDesignActions = CharacterDesignActionContainer.LoadFromText (xml);
            foreach (CharacterDesignAction characterDesignAction in characterDesignActions.characterDesignActions)
            {
                characterDesignActionList.Add (characterDesignAction);
            }

            Singleton<SharedManager>.Instance.SendTaskToMainThread (() =>
            {
                PlayerPrefs.SetFloat ("CharacterDesignActionVersion" , (float) SingletonManager<SystemManager>.Instance.settings.CharacterDesignActionVersion);
            } , false);
        }

        /// <summary>
        /// Rebuilds the design-action list from the saved CharacterDesignActions.txt, passing a
        /// null fail action.
        /// </summary>
        public void LoadCharacterDesignActions (SimpleManager.DownloadDelegate del)
        {
            characterDesignActionList.Clear ();
            ReadXML (SingletonManager<Configuration>.Instance.ServerUrl + "/CharacterService/ListAllCharacterDesignActions" , del , LoadXML ("CharacterDesignActions.txt") , "CharacterDesignActions" , ParseCharacterDesignActions , null);
        }

        /// <summary>
        /// Returns a new list of the design actions for one design, ordered by
        /// CharacterDesignActionIndex. An unknown id gives an empty list.
        /// </summary>
        public List<CharacterDesignAction> GetCharacterDesignActionsByCharacterDesignId (int characterDesignId)
        {
            List<CharacterDesignAction> designActions = new List<CharacterDesignAction> ();
            foreach (CharacterDesignAction characterDesignAction in characterDesignActionList.ToArray())
            {
                if (characterDesignAction.CharacterDesignId == characterDesignId)
                {
                    designActions.Add (characterDesignAction);
                }
            }
            // List.Sort is not stable, so entries with the same index can come back in any order.
            designActions.Sort ((a1 , a2) =>
                {
                    return a1.CharacterDesignActionIndex.CompareTo (a2.CharacterDesignActionIndex);
                });
            return designActions;
        }

    }
}
