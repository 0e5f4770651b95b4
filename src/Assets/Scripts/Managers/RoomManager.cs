/*
 * Keeps five design tables: rooms, room sprites, room purchases, missiles and crafts. Each table
 * is filled by a Parse method from server XML, either freshly downloaded or read from the saved
 * copy, and is then searched by id with a linear scan. The player's rooms and the rooms' AI
 * actions are parsed on a worker through SharedManager.RunActionAsync, and the caller's delegate
 * is queued back to the main thread. Room edits post to RoomService and report through endAction;
 * a few use Send, which only logs failures. Room objects are cloned from roomPrefab onto a ship's
 * room layer, and MoveRoomToGrid records each one in the grid cells that GridAreaIsOccupied and
 * StoreRoom read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PixelStarships
{
    /// <summary>
    /// Room, missile and craft designs; the player's rooms and their AI actions, with the server calls on them; and
    /// the building of room entities on a ship's grid.
    /// </summary>
    public class RoomManager : SingletonManager<RoomManager>
    {
        /// <summary>
        /// Receives every pointer event on a room: the room object, which trigger fired, and its
        /// pointer data. CreateRoomEntity wires one listener per trigger type to it.
        /// </summary>
        public delegate void RoomButtonClickDelegate(GameObject room, EventTriggerType type, PointerEventData data);

        /// <summary>
        /// Set when a room action download arrives without a network error, before its XML is
        /// parsed or checked for a server error message.
        /// </summary>
        public bool downloaded;

        /// <summary>
        /// The stacks are scanned through ToArray, which lists the last pushed item first. If ids
        /// repeat, the lookup returns the design parsed last.
        /// </summary>
        public Stack<RoomDesign> roomDesignStack = new Stack<RoomDesign>();
        public List<RoomDesignSprite> roomDesignSpriteList = new List<RoomDesignSprite>();
        public List<RoomDesignPurchase> roomDesignPurchaseList = new List<RoomDesignPurchase>();
        public Stack<MissileDesign> missileDesignStack = new Stack<MissileDesign>();
        public List<CraftDesign> craftDesignList = new List<CraftDesign>();

        /// <summary>
        /// Loaded from Resources in Awake and cloned by CreateRoomEntity. It needs a RectTransform,
        /// and it needs a ButtonData when a click delegate is given.
        /// </summary>
        public GameObject roomPrefab;

        // Where the two door frames of a room of more than one grid sit, from the room's bottom-left corner.
        public float doorBackOffsetX;
        public float doorBackOffsetY;
        public float doorFrontOffsetX;
        public float doorFrontOffsetY;

        /// <summary>
        /// Protected: code outside the class hierarchy can't create one with new.
        /// </summary>
        protected RoomManager()
        {
        }

        void Awake()
        {
            // Outside the loading scene, every table is refilled from its saved file at once, with
            // no callback to report the result.
            if (SceneManager.GetActiveScene().name != "LoadingScene")
            {
                LoadRoomDesigns(null);
                LoadRoomDesignSprites(null);
                LoadRoomDesignPurchases(null);
                LoadMissileDesigns(null);
                LoadCraftDesigns(null);
            }

            // Runs in every scene. The as-cast leaves roomPrefab null if the resource is missing
            // or is not a GameObject.
            roomPrefab = Resources.Load("RoomPrefab") as GameObject;
        }

        /// <summary>
        /// Each room call is ServerUrl + "/RoomService/" + method; e.g. ListCraftDesigns becomes
        /// &lt;server&gt;/RoomService/ListCraftDesigns.
        /// </summary>
        string ServiceUrl(string method)
        {
            return SingletonManager<Configuration>.Instance.ServerUrl + "/RoomService/" + method;
        }

        /// <summary>Posts to the server without waiting on the answer (a failure is logged).</summary>
        void Send(string method, params object[] fields)
        {
            // fields alternate name and value, as callers pass them ("roomId", roomId, ...). No
            // answer text is read, so the caller can't see a result.
            StartCoroutine(Post(ServiceUrl(method), (error) =>
            {
                if (error != null)
                    Debug.LogWarning(method + " failed: " + error.Message);
            }, null, fields));
        }

        #region Room Designs

        string RoomDesignsUrl
        {
            // The language key is part of the request, so the designs follow
            // CurrentServerLanguage. The same URL is passed to ReadXML when the saved copy is
            // loaded.
            get { return ServiceUrl("ListRoomDesigns2") + "?languageKey=" + SingletonManager<LocalizationManager>.Instance.CurrentServerLanguage; }
        }

        public void DownloadRoomDesigns(SimpleManager.DownloadDelegate del, Action failAction = null)
        {
            // DownloadXml receives the URL, the saved file's name, the list element's name, the
            // table's Clear, the parser and the callbacks. Every table below is downloaded the
            // same way.
            StartCoroutine(DownloadXml(RoomDesignsUrl, "RoomDesigns.txt", "RoomDesigns", roomDesignStack.Clear, ParseRoomDesigns, del, failAction));
        }

        void ParseRoomDesigns(string xml)
        {
            // Each RoomDesign element is deserialized on its own and pushed, so the last element
            // in the document ends on top. The version from SystemManager's settings is saved only
            // after every element is in.
            foreach (string designXml in ReadElements(xml, "RoomDesign"))
            {
                roomDesignStack.Push(PSObject.Deserialize<RoomDesign>(designXml));
            }
            SaveVersion("RoomDesignVersion", () => SingletonManager<SystemManager>.Instance.settings.RoomDesignVersion);
        }

        public void LoadRoomDesigns(SimpleManager.DownloadDelegate del)
        {
            // Clearing first matters because the parser only pushes; a second load without it
            // would double every design.
            roomDesignStack.Clear();
            ReadXML(RoomDesignsUrl, del, LoadXML("RoomDesigns.txt"), "RoomDesigns", ParseRoomDesigns);
        }

        public void DownloadRoomDesignSprites(SimpleManager.DownloadDelegate del, Action failAction = null)
        {
            StartCoroutine(DownloadXml(ServiceUrl("ListRoomDesignSprites"), "RoomDesignSprites.txt", "RoomDesignSprites", roomDesignSpriteList.Clear, ParseRoomDesignSprites, del, failAction));
        }

        void ParseRoomDesignSprites(string xml)
        {
            foreach (string spriteXml in ReadElements(xml, "RoomDesignSprite"))
            {
                roomDesignSpriteList.Add(PSObject.Deserialize<RoomDesignSprite>(spriteXml));
            }
            SaveVersion("RoomDesignSpriteVersion", () => SingletonManager<SystemManager>.Instance.settings.RoomDesignSpriteVersion);
        }

        public void LoadRoomDesignSprites(SimpleManager.DownloadDelegate del)
        {
            roomDesignSpriteList.Clear();
            ReadXML(ServiceUrl("ListRoomDesignSprites"), del, LoadXML("RoomDesignSprites.txt"), "RoomDesignSprites", ParseRoomDesignSprites);
        }

        public void DownloadRoomDesignPurchases(SimpleManager.DownloadDelegate del, Action failAction = null)
        {
            StartCoroutine(DownloadXml(ServiceUrl("ListRoomDesignPurchases"), "RoomDesignPurchases.txt", "RoomDesignPurchases", roomDesignPurchaseList.Clear, ParseRoomDesignPurchases, del, failAction));
        }

        void ParseRoomDesignPurchases(string xml)
        {
            foreach (string purchaseXml in ReadElements(xml, "RoomDesignPurchase"))
            {
                roomDesignPurchaseList.Add(PSObject.Deserialize<RoomDesignPurchase>(purchaseXml));
            }
            SaveVersion("RoomDesignPurchaseVersion", () => SingletonManager<SystemManager>.Instance.settings.RoomDesignPurchaseVersion);
        }

        public void LoadRoomDesignPurchases(SimpleManager.DownloadDelegate del)
        {
            roomDesignPurchaseList.Clear();
            ReadXML(ServiceUrl("ListRoomDesignPurchases"), del, LoadXML("RoomDesignPurchases.txt"), "RoomDesignPurchases", ParseRoomDesignPurchases);
        }

        public RoomDesign GetRoomDesignByID(int roomDesignId)
        {
            // Scans a snapshot of the stack and returns null for an unknown id.
            foreach (RoomDesign roomDesign in roomDesignStack.ToArray())
            {
                if (roomDesign.RoomDesignId == roomDesignId)
                    return roomDesign;
            }
            return null;
        }

        /// <summary>The last design of the upgrade line that starts at the root design.</summary>
        public RoomDesign GetMaxLevelRoomDesign(int rootRoomDesignId)
        {
            RoomDesign roomDesign = GetRoomDesignByID(rootRoomDesignId);
            // Follows the UpgradedRoomDesign links to the end; e.g. A → B → C returns C. An
            // unknown root id returns null.
            while (roomDesign != null && roomDesign.UpgradedRoomDesign != null)
            {
                roomDesign = roomDesign.UpgradedRoomDesign;
            }
            return roomDesign;
        }

        public bool RoomIsMaxLevel(RoomDesign roomDesign)
        {
            // A design with no upgrade is the top of its line.
            return roomDesign.UpgradedRoomDesign == null;
        }

        /// <summary>How many more rooms of the category the ship may buy: the sum of GetNumberOfRoomsAvailableToPurchase over its designs.</summary>
        public int GetNumberOfRoomsAvailableToPurchase(CategoryType category, Ship ship)
        {
            // Only designs of the category are counted. Non-root designs add 0 through the
            // overload below, so each line is counted once.
            int count = 0;
            foreach (RoomDesign roomDesign in roomDesignStack.ToArray())
            {
                if (roomDesign.CategoryType == category)
                    count += GetNumberOfRoomsAvailableToPurchase(roomDesign, ship);
            }
            return count;
        }

        /// <summary>
        /// How many more rooms of a room line (its root design) the ship may buy, if its ship level allows the line: the
        /// number its purchase table allows at that level less the rooms of that line the ship has.
        /// </summary>
        public int GetNumberOfRoomsAvailableToPurchase(RoomDesign roomDesign, Ship ship)
        {
            int shipLevel = ship.ShipDesign.ShipLevel;
            // Only a root design can be bought. A later design of the line, or a root whose
            // MinShipLevel is above the ship's level, gives 0.
            if (roomDesign.RoomDesignId != roomDesign.RootRoomDesignId || roomDesign.MinShipLevel > shipLevel)
                return 0;

            RoomDesignPurchase purchase = null;
            foreach (RoomDesignPurchase roomDesignPurchase in roomDesignPurchaseList.ToArray())
            {
                // Of the purchase rows for this root at or below the ship's level, the one with
                // the highest Level wins; on a tie the first found is kept. E.g. rows at level 1
                // (quantity 2) and level 4 (quantity 3) on a level 5 ship pick the level 4 row,
                // quantity 3.
                if (roomDesignPurchase.RoomDesignId == roomDesign.RoomDesignId && roomDesignPurchase.Level <= shipLevel && (purchase == null || roomDesignPurchase.Level > purchase.Level))
                    purchase = roomDesignPurchase;
            }
            if (purchase == null)
                return 0;

            // Counts every room of the ship whose design has this root, stored or placed, upgraded
            // or not. E.g. quantity 3 with 2 owned leaves 1; more owned than allowed gives 0
            // through Math.Max.
            int owned = ship.Rooms.Count(room => room.RoomDesign.RootRoomDesignId == roomDesign.RoomDesignId);
            return Math.Max(0, purchase.Quantity - owned);
        }

        /// <summary>The asset file ids of the sprites a room design shows.</summary>
        public Stack GetRequiredFileIDStackForRoomDesign(RoomDesign roomDesign)
        {
            Stack spriteIdStack = new Stack();
            // The image, logo and construction sprites come first, then every extra sprite listed
            // for this design in roomDesignSpriteList.
            spriteIdStack.Push(roomDesign.ImageSpriteId);
            spriteIdStack.Push(roomDesign.LogoSpriteId);
            spriteIdStack.Push(roomDesign.ConstructionSpriteId);
            foreach (RoomDesignSprite roomDesignSprite in roomDesignSpriteList.ToArray())
            {
                if (roomDesignSprite.RoomDesignId == roomDesign.RoomDesignId)
                    spriteIdStack.Push(roomDesignSprite.SpriteId);
            }

            Stack fileIdStack = new Stack();
            // ToArray lists the sprite stack top first, so pushing in that order reverses it and
            // the image sprite's file ends on top. Duplicate file ids are kept.
            foreach (int spriteId in spriteIdStack.ToArray())
            {
                fileIdStack.Push(SingletonManager<SpriteManager>.Instance.GetSpriteById(spriteId).ImageFileId);
            }
            return fileIdStack;
        }

        #endregion

        #region Missile & Craft Designs

        public void DownloadMissileDesigns(SimpleManager.DownloadDelegate del, Action failAction = null)
        {
            StartCoroutine(DownloadXml(ServiceUrl("ListMissileDesigns"), "MissileDesigns.txt", "MissileDesigns", missileDesignStack.Clear, ParseMissileDesigns, del, failAction));
        }

        void ParseMissileDesigns(string xml)
        {
            foreach (string designXml in ReadElements(xml, "MissileDesign"))
            {
                missileDesignStack.Push(PSObject.Deserialize<MissileDesign>(designXml));
            }
            SaveVersion("MissileDesignVersion", () => SingletonManager<SystemManager>.Instance.settings.MissileDesignVersion);
        }

        public void LoadMissileDesigns(SimpleManager.DownloadDelegate del)
        {
            // Same pattern as the room designs: clear, then parse the saved MissileDesigns.txt
            // into a stack.
            missileDesignStack.Clear();
            ReadXML(ServiceUrl("ListMissileDesigns"), del, LoadXML("MissileDesigns.txt"), "MissileDesigns", ParseMissileDesigns);
        }

        public MissileDesign GetMissileDesignById(int missileDesignId)
        {
            // Returns null for an unknown id; if ids repeat, the last one parsed is found first.
            foreach (MissileDesign missileDesign in missileDesignStack.ToArray())
            {
                if (missileDesign.MissileDesignId == missileDesignId)
                    return missileDesign;
            }
            return null;
        }

        public void DownloadCraftDesigns(SimpleManager.DownloadDelegate del, Action failAction = null)
        {
            StartCoroutine(DownloadXml(ServiceUrl("ListCraftDesigns"), "CraftDesigns.txt", "CraftDesigns", craftDesignList.Clear, ParseCraftDesigns, del, failAction));
        }

        void ParseCraftDesigns(string xml)
        {
            foreach (string designXml in ReadElements(xml, "CraftDesign"))
            {
                // Craft designs go into a list in document order, unlike the stacked room and
                // missile designs.
                craftDesignList.Add(PSObject.Deserialize<CraftDesign>(designXml));
            }
            SaveVersion("CraftDesignVersion", () => SingletonManager<SystemManager>.Instance.settings.CraftDesignVersion);
        }

        public void LoadCraftDesigns(SimpleManager.DownloadDelegate del)
        {
            craftDesignList.Clear();
            ReadXML(ServiceUrl("ListCraftDesigns"), del, LoadXML("CraftDesigns.txt"), "CraftDesigns", ParseCraftDesigns);
        }

        public CraftDesign GetCraftDesignById(int craftDesignId)
        {
            foreach (CraftDesign craftDesign in craftDesignList.ToArray())
            {
                if (craftDesign.CraftDesignId == craftDesignId)
                    return craftDesign;
            }
            return null;
        }

        #endregion

        #region Rooms

        public void DownloadRooms(SimpleManager.DownloadStackDelegate del, Action failAction = null)
        {
            // The access token travels in the query string. The rooms reach del as a Stack, not a
            // list.
            StartCoroutine(DownloadRooms(ServiceUrl("ListRoomsViaAccessToken") + "?accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken, del, failAction));
        }

        IEnumerator DownloadRooms(string url, SimpleManager.DownloadStackDelegate del, Action failAction)
        {
            WWW w = new WWW(url);
            yield return w;

            // On a network error, del gets no rooms, the error text and false, and the saved
            // Rooms.txt is left as it was.
            if (!string.IsNullOrEmpty(w.error))
            {
                Debug.Log("Error .. " + w.error + "12345");
                if (del != null)
                    del(null, w.url, w.error, false, failAction);
            }
            else
            {
                // The raw answer is saved before parsing, even if it holds a server error message;
                // ReadRooms checks for that message afterwards.
                SaveXml("Rooms.txt", w.text);
                // "Room" is passed as name, so each top-level Room element is found first and the
                // Room elements are then read from it.
                ReadRooms(url, del, w.text, "Room", failAction);
            }
        }

        public Room ParseRoom(string xml)
        {
            return PSObject.Deserialize<Room>(xml);
        }

        /// <summary>Reads the rooms in the elements called name (a Room, or a list of them such as Rooms), sorted by id.</summary>
        public void ReadRooms(string url, SimpleManager.DownloadStackDelegate del, string text, string name, Action failAction = null)
        {
            SharedManager sharedManager = Singleton<SharedManager>.Instance;
            // The parsing below runs through RunActionAsync; the result is handed to del only
            // through SendTaskToMainThread.
            sharedManager.RunActionAsync("ReadRooms", () =>
            {
                // A server error message in the text skips parsing, and del then gets a null
                // stack, the message and false.
                ServerMessage errorMessage = ReadErrorMessage(text);
                Stack roomStack = null;
                if (errorMessage == null)
                {
                    roomStack = new Stack();
                    // Two levels: the elements called name are found first, then the Room elements
                    // within each one.
                    foreach (string xml in ReadElements(text, name))
                    {
                        foreach (string roomXml in ReadElements(xml, "Room"))
                        {
                            roomStack.Push(ParseRoom(roomXml));
                        }
                    }
                    roomStack = SortRoomsByID(roomStack);
                }
                if (del != null)
                {
                    sharedManager.SendTaskToMainThread(() =>
                    {
                        // On success the message passed is the literal "Success".
                        del(roomStack, url, errorMessage == null ? "Success" : errorMessage.Message, errorMessage == null, failAction);
                    });
                }
            });
        }

        /// <summary>The rooms by id, the lowest on top.</summary>
        public Stack SortRoomsByID(Stack roomStack)
        {
            // Sorts ascending by RoomId, then pushes from the highest down so the lowest ends on
            // top. E.g. ids 7, 3, 5 sort to 3, 5, 7, are pushed as 7, 5, 3, and pop 3 first.
            List<Room> rooms = roomStack.ToArray().Cast<Room>().ToList();
            rooms.Sort((a, b) => a.RoomId.CompareTo(b.RoomId));
            Stack sortedStack = new Stack();
            for (int i = rooms.Count - 1; i >= 0; i--)
            {
                sortedStack.Push(rooms[i]);
            }
            return sortedStack;
        }

        public List<Room> SortRoomsByID(List<Room> rooms)
        {
            // Sorts a copy, so the caller's list keeps its order.
            List<Room> sortedRooms = new List<Room>(rooms);
            sortedRooms.Sort((a, b) => a.RoomId.CompareTo(b.RoomId));
            return sortedRooms;
        }

        /// <summary>
        /// Places a new room of the design on the ship's grid, under construction, and orders it from the server
        /// (which gives it its id). The caller has paid for it.
        /// </summary>
        public void BuildNewRoom(ShipEntity shipEntity, int roomDesignId, int row, int column, RoomButtonClickDelegate del, Action<ServerMessage> endAction)
        {
            // The room joins the ship and gets its entity before the server answers. Until the
            // answer is read, RoomId keeps its default, and the entity's name is built with that
            // default.
            Room room = new Room();
            room.RoomDesignId = roomDesignId;
            room.Row = row;
            room.Column = column;
            room.RoomStatus = RoomStatus.Building;
            room.ConstructionStartDate = Singleton<SharedManager>.Instance.CurrentTime();
            // Pointing upgradeToRoomDesign at the room's own design makes its construction build
            // the design it already has.
            room.upgradeToRoomDesign = room.RoomDesign;
            room.ship = shipEntity.ship;
            shipEntity.ship.Rooms.Add(room);
            CreateRoom(shipEntity, room, room.RoomDesign, del);

            // The answer's Room elements set RoomId, and with several the last one wins; endAction
            // receives the outcome.
            StartCoroutine(Post(ServiceUrl("AddRoom"), endAction, (xmlText) =>
            {
                foreach (string xml in ReadElements(xmlText, "Room"))
                {
                    room.RoomId = ParseRoom(xml).RoomId;
                }
            }, "roomDesignId", roomDesignId, "row", row, "column", column));
        }

        public void UpgradeRoom(int roomId, int upgradeRoomDesignId, Action<ServerMessage> endAction)
        {
            StartCoroutine(Post(ServiceUrl("UpgradeRoom"), endAction, null, "roomId", roomId, "upgradeRoomDesignId", upgradeRoomDesignId));
        }

        public void RushRoomConstruction(int roomId, Action<ServerMessage> endAction = null)
        {
            StartCoroutine(Post(ServiceUrl("SpeedUpRoomConstructionUsingCredits"), endAction, null, "roomId", roomId));
        }

        public void CancelRoomConstruction(int roomId, Action<ServerMessage> endAction)
        {
            StartCoroutine(Post(ServiceUrl("CancelRoomConstruction"), endAction, null, "roomId", roomId));
        }

        public void MoveRoom(Room room, int row, int column, Action<ServerMessage> endAction)
        {
            // Row and column change locally before the server answers, and a failure reported to
            // endAction does not undo them.
            room.Row = row;
            room.Column = column;
            StartCoroutine(Post(ServiceUrl("MoveRoom"), endAction, null, "roomId", room.RoomId, "row", row, "column", column));
        }

        public void RemoveRoom(int shipId, int roomId, Action<ServerMessage> endAction)
        {
            StartCoroutine(Post(ServiceUrl("RemoveRoom"), endAction, null, "shipId", shipId, "roomId", roomId));
        }

        public void RefillRoom(int roomId)
        {
            // Fire-and-forget through Send: any answer is dropped, and a failure is only logged.
            Send("RefillRoom", "roomId", roomId);
        }

        public void MoveItemToRoom(int fromRoomId, int toRoomId, int itemId)
        {
            Send("MoveItemToRoom", "fromRoomId", fromRoomId, "toRoomId", toRoomId, "itemId", itemId);
        }

        public void UpdateItemsForRoom(int roomId, string itemIds)
        {
            // itemIds is sent as the caller formatted it.
            Send("UpdateItemsForRoom", "roomId", roomId, "itemIds", itemIds);
        }

        /// <summary>Sends a room's manufacture queue (the item designs being built, and since when) to the server.</summary>
        public void BuyMissile(int roomId, string manufactureItemDesignIds, string manufactureStartDate, Action<ServerMessage> endAction)
        {
            // Both the id list and the start date are sent as strings, formatted by the caller.
            StartCoroutine(Post(ServiceUrl("BuyMissile"), endAction, null, "roomId", roomId, "manufactureItemDesignIds", manufactureItemDesignIds, "manufactureStartDate", manufactureStartDate));
        }

        public void RushMissileBuild(int roomId)
        {
            Send("SpeedUpMissileBuildUsingCredits", "roomId", roomId);
        }

        #endregion

        #region Room Actions

        public void DownloadRoomActions(SimpleManager.DownloadDelegate del, int shipId, Action failAction = null)
        {
            // Asks for the actions of the given ship, authorised by the logged-in user's access
            // token.
            StartCoroutine(DownloadRoomActions(ServiceUrl("ListRoomActionsOfShip") + "?shipId=" + shipId + "&accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken, del, failAction));
        }

        IEnumerator DownloadRoomActions(string url, SimpleManager.DownloadDelegate del, Action failAction)
        {
            WWW w = new WWW(url);
            yield return w;

            if (!string.IsNullOrEmpty(w.error))
            {
                Debug.Log("Error .. " + w.error + "12345");
                if (del != null)
                    del(w.url, w.error, false, failAction);
            }
            else
            {
                string xmlText = w.text;
                // The answer is saved and downloaded is set before ReadErrorMessage runs, so both
                // happen even when the server reports an error.
                SaveXml("RoomActions.txt", xmlText);
                downloaded = true;
                // The actions are attached to ShipManager's playerShip as it is when the answer
                // arrives.
                Ship ship = SingletonManager<ShipManager>.Instance.playerShip;
                SharedManager sharedManager = Singleton<SharedManager>.Instance;

                sharedManager.RunActionAsync("DownloadRoomActions", () =>
                {
                    ServerMessage errorMessage = ReadErrorMessage(xmlText);
                    if (errorMessage == null)
                    {
                        foreach (string xml in ReadElements(xmlText, "RoomAction"))
                        {
                            RoomAction roomAction = ParseRoomAction(xml);
                            foreach (Room room in ship.Rooms.ToArray())
                            {
                                // Each action goes to the room with its RoomId, unless that room
                                // already holds an action with the same RoomActionId, so a repeat
                                // download adds no copies. Actions whose room is not on the ship
                                // are dropped.
                                if (room.RoomId == roomAction.RoomId && !room.RoomActions.Exists(item => item.RoomActionId == roomAction.RoomActionId))
                                {
                                    room.RoomActions.Add(roomAction);
                                    break;
                                }
                            }
                        }
                    }
                    if (del != null)
                    {
                        sharedManager.SendTaskToMainThread(() =>
                        {
                            del(url, errorMessage == null ? "Success" : errorMessage.Message, errorMessage == null, failAction);
                        });
                    }
                });
            }
        }

        RoomAction ParseRoomAction(string xml)
        {
            return PSObject.Deserialize<RoomAction>(xml);
        }

        public void CreateRoomAction(int roomId, int roomActionIndex, int actionTypeId, int conditionTypeId, Action<ServerMessage, RoomAction> endAction = null)
        {
            // Shared by both callbacks: the text callback fills roomAction and the end callback
            // passes it on. If no RoomAction element was read, endAction gets null.
            RoomAction roomAction = null;
            StartCoroutine(Post(ServiceUrl("CreateRoomAction"), (error) =>
            {
                if (endAction != null)
                    endAction(error, roomAction);
            }, (xmlText) =>
            {
                foreach (string xml in ReadElements(xmlText, "RoomAction"))
                {
                    roomAction = ParseRoomAction(xml);
                }
            }, "roomId", roomId, "roomActionIndex", roomActionIndex, "actionTypeId", actionTypeId, "conditionTypeId", conditionTypeId));
        }

        public void EditRoomAction(int roomActionId, int actionTypeId, int conditionTypeId, Action<ServerMessage> endAction = null)
        {
            StartCoroutine(Post(ServiceUrl("EditRoomAction"), endAction, null, "roomActionId", roomActionId, "actionTypeId", actionTypeId, "conditionTypeId", conditionTypeId));
        }

        public void MoveRoomAction(int roomActionId, int newIndex, Action<ServerMessage> endAction = null)
        {
            StartCoroutine(Post(ServiceUrl("MoveRoomAction"), endAction, null, "roomActionId", roomActionId, "newIndex", newIndex));
        }

        public void DeleteRoomAction(int roomActionId, Action<ServerMessage> endAction = null)
        {
            StartCoroutine(Post(ServiceUrl("DeleteRoomAction"), endAction, null, "roomActionId", roomActionId));
        }

        /// <summary>Copies the AI actions of one room to another; endAction gets the other room's new actions.</summary>
        public void PasteRoomActions(int roomId, int toRoomId, Action<ServerMessage, List<RoomAction>> endAction)
        {
            // Stays null if the answer text is never handed to the parser, and becomes an empty
            // list if the answer holds no actions. endAction can therefore tell the two cases
            // apart.
            List<RoomAction> newRoomActions = null;
            StartCoroutine(Post(ServiceUrl("CopyRoomActions"), (error) =>
            {
                if (endAction != null)
                    endAction(error, newRoomActions);
            }, (xmlText) =>
            {
                newRoomActions = new List<RoomAction>();
                foreach (string xml in ReadElements(xmlText, "RoomAction"))
                {
                    newRoomActions.Add(ParseRoomAction(xml));
                }
            }, "roomId", roomId, "toRoomId", toRoomId));
        }

        #endregion

        #region Room Entities

        /// <summary>Builds the entities of the ship's rooms: placed ones on its grid, stored ones in the inventory list.</summary>
        public void CreateRooms(ShipEntity shipEntity, Ship.ShipDelegate shipDel, RoomButtonClickDelegate roomDel, GameObject feedbackDel)
        {
            // Walks a snapshot of the rooms. Stored rooms get an entity only when an inventory
            // object (feedbackDel) is given, and shipDel runs once, after all rooms.
            foreach (Room room in shipEntity.ship.Rooms.ToArray())
            {
                if (room.RoomStatus == RoomStatus.Inventory)
                {
                    if (feedbackDel != null)
                        CreateRoomInInventory(shipEntity, room, room.RoomDesign, roomDel, feedbackDel);
                }
                else
                {
                    CreateRoom(shipEntity, room, room.RoomDesign, roomDel);
                }
            }

            if (shipDel != null)
                shipDel(shipEntity);
        }

        /// <summary>The entity of a room on the ship's grid, of the kind its room type needs, at its row and column.</summary>
        public RoomEntity CreateRoom(ShipEntity shipEntity, Room room, RoomDesign roomDesign, RoomButtonClickDelegate del)
        {
            // The room's ship is set from the entity before the room is built, and the new entity
            // is registered in roomEntities before it is placed.
            room.ship = shipEntity.ship;
            RoomEntity roomEntity = CreateRoomEntity(RoomEntityType(roomDesign.RoomType), roomDesign, shipEntity.ship, shipEntity.roomLayer.transform, del);
            roomEntity.name = roomDesign.RoomName + "-" + room.RoomId;
            roomEntity.room = room;
            roomEntity.shipEntity = shipEntity;
            shipEntity.roomEntities.Add(roomEntity);

            // The grid is indexed [column, row]; the room goes on the cell of its top-left corner.
            MoveRoomToGrid(roomEntity.gameObject, shipEntity.gridMap.grid[room.Column, room.Row].gameObject, shipEntity);
            return roomEntity;
        }

        /// <summary>The entity of a stored room in the inventory list: it has no room yet, only the design.</summary>
        public RoomEntity CreateRoomInInventory(ShipEntity shipEntity, Room room, RoomDesign roomDesign, RoomButtonClickDelegate del, GameObject inventory)
        {
            // Only inventoryRoomDesign is set, not room, so MoveRoomToGrid takes this entity's
            // size from the design. The entity is not added to the ship's roomEntities.
            room.RoomStatus = RoomStatus.Inventory;
            RoomEntity roomEntity = CreateRoomEntity(typeof(RoomEntity), roomDesign, shipEntity.ship, inventory.transform, del);
            roomEntity.name = roomDesign.RoomName + "-" + room.RoomId;
            roomEntity.inventoryRoomDesign = roomDesign;
            roomEntity.shipEntity = shipEntity;
            roomEntity.transform.localPosition = Vector3.zero;
            return roomEntity;
        }

        /// <summary>
        /// Laser and Cannon share WeaponRoomEntity, and any room type not listed gets the plain
        /// RoomEntity.
        /// </summary>
        static Type RoomEntityType(RoomType roomType)
        {
            switch (roomType)
            {
                case RoomType.Reactor:
                    return typeof(ReactorRoomEntity);
                case RoomType.Shield:
                    return typeof(ShieldRoomEntity);
                case RoomType.Engine:
                    return typeof(EngineRoomEntity);
                case RoomType.Laser:
                case RoomType.Cannon:
                    return typeof(WeaponRoomEntity);
                case RoomType.Missile:
                    return typeof(MissileRoomEntity);
                case RoomType.Carrier:
                    return typeof(CarrierRoomEntity);
                case RoomType.AntiCraft:
                    return typeof(AntiCraftRoomEntity);
                case RoomType.Android:
                    return typeof(AndroidRoomEntity);
                case RoomType.Medical:
                    return typeof(MedicalRoomEntity);
                case RoomType.Radar:
                    return typeof(RadarRoomEntity);
                case RoomType.Trap:
                    return typeof(TrapRoomEntity);
                case RoomType.Teleport:
                    return typeof(TeleportRoomEntity);
                default:
                    return typeof(RoomEntity);
            }
        }

        /// <summary>
        /// A room object of the design's size (grid cells, anchored at its top-left corner) with its sprite, the
        /// ship's room frame and, for rooms of more than one cell, its two door frames; its input goes to del.
        /// </summary>
        RoomEntity CreateRoomEntity(Type entityType, RoomDesign roomDesign, Ship ship, Transform parent, RoomButtonClickDelegate del)
        {
            SharedManager sharedManager = Singleton<SharedManager>.Instance;
            GameObject newRoom = Instantiate(roomPrefab, parent);
            newRoom.transform.localScale = Vector3.one;

            RectTransform rectTransform = newRoom.GetComponent<RectTransform>();
            // The top-left pivot makes the localPosition that MoveRoomToGrid sets the room's
            // top-left corner.
            rectTransform.pivot = new Vector2(0f, 1f);
            // Width is Columns × GRID_WIDTH and height is Rows × GRID_WIDTH; e.g. a design with 2
            // columns and 3 rows is 2 cells wide and 3 tall.
            rectTransform.sizeDelta = new Vector2((float)(roomDesign.Columns * Grid.GRID_WIDTH), (float)(roomDesign.Rows * Grid.GRID_WIDTH));
            if (newRoom.GetComponent<Image>() == null)
                newRoom.AddComponent<Image>();
            sharedManager.SetImageWithUnitySprite(newRoom, SingletonManager<SpriteManager>.Instance.GetSpriteById(roomDesign.ImageSpriteId), false);

            RoomEntity roomEntity = (RoomEntity)newRoom.AddComponent(entityType);

            // A prefab may already carry a frame; otherwise one is made. Either way the frame is
            // reparented, sized to the room, pinned to its corner, and drawn sliced so its border
            // keeps its width at any room size.
            if (roomEntity.frame == null)
                roomEntity.frame = CreateRoomPart("Frame", newRoom.transform);
            roomEntity.frame.transform.SetParent(newRoom.transform, false);
            RectTransform frameRectTransform = roomEntity.frame.GetComponent<RectTransform>();
            frameRectTransform.pivot = new Vector2(0f, 1f);
            frameRectTransform.sizeDelta = rectTransform.sizeDelta;
            roomEntity.frame.transform.localPosition = Vector3.zero;
            sharedManager.SetImageWithUnitySprite(roomEntity.frame, ship.ShipDesign.RoomFrameSprite, false, Image.Type.Sliced);

            // Door frames appear only on rooms of more than one cell. With the top-left pivot,
            // rect.xMin is 0 and rect.yMin is −Rows × GRID_WIDTH, so each door sits at the
            // bottom-left corner plus its offset.
            if (roomDesign.Rows * roomDesign.Columns > 1)
            {
                Rect rect = rectTransform.rect;
                roomEntity.door = new GameObject[] { CreateRoomPart("DoorBack", newRoom.transform), CreateRoomPart("DoorFront", newRoom.transform) };
                roomEntity.door[0].transform.localPosition = new Vector3(rect.xMin + doorBackOffsetX, rect.yMin + doorBackOffsetY, 0);
                sharedManager.SetImageWithUnitySprite(roomEntity.door[0], ship.ShipDesign.DoorFrameLeftSprite);
                roomEntity.door[1].transform.localPosition = new Vector3(rect.xMin + doorFrontOffsetX, rect.yMin + doorFrontOffsetY, 0);
                sharedManager.SetImageWithUnitySprite(roomEntity.door[1], ship.ShipDesign.DoorFrameRightSprite);
            }

            if (del != null)
            {
                // Marks the object as a room button through the ButtonData already on the prefab;
                // this method adds none.
                newRoom.GetComponent<ButtonData>().buttonType = ButtonType.Room;
                // The events RoomInputEvent takes: it deselects a selected room on any other (a press's PointerDown would
                // deselect it before its drag began).
                EventTriggerType[] triggerTypes = new EventTriggerType[]
                {
                    EventTriggerType.PointerEnter, EventTriggerType.PointerExit, EventTriggerType.PointerClick, EventTriggerType.BeginDrag,
                    EventTriggerType.Drag, EventTriggerType.EndDrag
                };
                foreach (EventTriggerType triggerType in triggerTypes)
                {
                    // The copy gives each listener its own trigger type, so every call to del
                    // reports the trigger it was wired for.
                    EventTriggerType type = triggerType;
                    // data is cast to PointerEventData; all six triggers listed above deliver
                    // pointer data.
                    sharedManager.SetEventTrigger(newRoom, type, (data) => { del(newRoom, type, (PointerEventData)data); });
                }
            }
            return roomEntity;
        }

        /// <summary>A child image of a room (its frame, a door frame), anchored at its bottom-left corner.</summary>
        static GameObject CreateRoomPart(string name, Transform parent)
        {
            // The bottom-left pivot means positions given to a part are its bottom-left corner, as
            // the door offsets expect.
            GameObject part = new GameObject(name, typeof(RectTransform));
            part.transform.SetParent(parent, false);
            part.transform.localScale = Vector3.one;
            part.GetComponent<RectTransform>().pivot = Vector2.zero;
            part.AddComponent<Image>();
            return part;
        }

        /// <summary>
        /// A room's description for menus: a container holding the room, of the design's size, with its sprite,
        /// the ship's room frame and the design's logo.
        /// </summary>
        public RoomPrefab CreateRoomPrefab(RoomDesign roomDesign, Ship ship)
        {
            SharedManager sharedManager = Singleton<SharedManager>.Instance;
            SpriteManager spriteManager = SingletonManager<SpriteManager>.Instance;
            // The cell size is the same as in CreateRoomEntity, but the pivots here are left at
            // the RectTransform default (the centre), so the room and frame sit centred in the
            // container.
            Vector2 size = new Vector2((float)(roomDesign.Columns * Grid.GRID_WIDTH), (float)(roomDesign.Rows * Grid.GRID_WIDTH));

            // Nothing here is parented to a canvas; the caller places the container.
            RoomPrefab roomPrefab = new RoomPrefab();
            roomPrefab.roomDesign = roomDesign;
            roomPrefab.rows = roomDesign.Rows;
            roomPrefab.columns = roomDesign.Columns;

            roomPrefab.container = new GameObject(roomDesign.RoomName);
            roomPrefab.container.AddComponent<RectTransform>().sizeDelta = size;

            roomPrefab.room = new GameObject("Room");
            roomPrefab.room.transform.SetParent(roomPrefab.container.transform, false);
            roomPrefab.room.AddComponent<RectTransform>().sizeDelta = size;
            roomPrefab.room.AddComponent<Image>();
            sharedManager.SetImageWithUnitySprite(roomPrefab.room, spriteManager.GetSpriteById(roomDesign.ImageSpriteId), false);

            roomPrefab.frame = new GameObject("Frame");
            roomPrefab.frame.transform.SetParent(roomPrefab.container.transform, false);
            roomPrefab.frame.AddComponent<RectTransform>().sizeDelta = size;
            roomPrefab.frame.AddComponent<Image>();
            sharedManager.SetImageWithUnitySprite(roomPrefab.frame, ship.ShipDesign.RoomFrameSprite, false, Image.Type.Sliced);

            roomPrefab.logo = new GameObject("Logo");
            roomPrefab.logo.transform.SetParent(roomPrefab.container.transform, false);
            roomPrefab.logo.AddComponent<RectTransform>();
            roomPrefab.logo.AddComponent<Image>();
            sharedManager.SetImageWithUnitySprite(roomPrefab.logo, spriteManager.GetSpriteById(roomDesign.LogoSpriteId));

            return roomPrefab;
        }

        /// <summary>Puts a room object on the ship at a grid cell (its top-left corner) and marks the cells it covers.</summary>
        public void MoveRoomToGrid(GameObject room, GameObject gridObject, ShipEntity shipEntity)
        {
            RoomEntity roomEntity = room.GetComponent<RoomEntity>();
            Grid grid = gridObject.GetComponent<Grid>();

            // The room moves to the ship's room layer even if it was built in the inventory list.
            room.transform.SetParent(shipEntity.roomLayer.transform, false);
            room.transform.localScale = Vector3.one;
            room.transform.localPosition = gridObject.transform.localPosition;
            // Position is set from the new local position, which is the top-left cell's position.
            roomEntity.Position = new Vector2Double(room.transform.localPosition);
            // Back on the grid, the room takes taps and drags again (a drag turns its trigger off)
            EventTrigger trigger = room.GetComponent<EventTrigger>();
            if (trigger != null)
                trigger.enabled = true;

            // Placed rooms take their size from their Room's design, and inventory entities from
            // inventoryRoomDesign.
            RoomDesign roomDesign = roomEntity.room != null ? roomEntity.room.RoomDesign : roomEntity.inventoryRoomDesign;
            // Cells past the ship's columns or rows are skipped rather than indexed; e.g. a
            // 2-column room at column 9 of a 10-column ship marks only column 9.
            for (int column = grid.column; column < grid.column + roomDesign.Columns && column < shipEntity.ship.columns; column++)
            {
                for (int row = grid.row; row < grid.row + roomDesign.Rows && row < shipEntity.ship.rows; row++)
                {
                    shipEntity.gridMap.grid[column, row].room = room;
                }
            }
        }

        /// <summary>Whether a room of the design can't go at the grid cell: off the ship, or on cells taken or not part of it.</summary>
        public bool GridAreaIsOccupied(Grid grid, RoomDesign roomDesign, ShipEntity shipEntity)
        {
            // The bounds check comes first so that the loops below stay inside the grid; e.g. a
            // 3-column design at column 8 of a 10-column ship gives 8 + 3 = 11 > 10, so the area
            // counts as occupied.
            if (grid.column + roomDesign.Columns > shipEntity.ship.columns || grid.row + roomDesign.Rows > shipEntity.ship.rows)
                return true;

            for (int column = grid.column; column < grid.column + roomDesign.Columns; column++)
            {
                for (int row = grid.row; row < grid.row + roomDesign.Rows; row++)
                {
                    Grid cell = shipEntity.gridMap.grid[column, row];
                    // The first taken or hidden cell ends the search.
                    if (cell.room != null || !cell.lineRenderer.enabled)
                        return true;
                }
            }
            return false;
        }

        /// <summary>Takes a removed room off the ship's grid: its cells are free and the room is in the inventory.</summary>
        public void StoreRoom(RoomEntity roomEntity, ShipEntity shipEntity)
        {
            // Scans the whole grid rather than the room's footprint, freeing every cell that
            // points at this entity and skipping null cells. Nothing is sent to the server, and
            // the entity is neither moved nor destroyed here.
            foreach (Grid grid in shipEntity.gridMap.grid)
            {
                if (grid != null && grid.room == roomEntity.gameObject)
                    grid.room = null;
            }
            roomEntity.room.RoomStatus = RoomStatus.Inventory;
        }

        /// <summary>
        /// Gives a room another design. Upgrading, the room stays what it is while it is built to the new design
        /// (which its construction completes); otherwise it becomes the new design at once.
        /// </summary>
        public void ReplaceRoom(Ship ship, RoomEntity roomEntity, RoomDesign roomDesign, bool upgrading)
        {
            Room room = roomEntity.room;
            room.ship = ship;
            // When upgrading, RoomDesignId and the sprite stay those of the old design, and
            // construction restarts now.
            if (upgrading)
            {
                room.upgradeToRoomDesign = roomDesign;
                room.ConstructionStartDate = Singleton<SharedManager>.Instance.CurrentTime();
            }
            else
            {
                // Otherwise the design and sprite change at once. The object's size, frame and
                // doors are not rebuilt.
                room.RoomDesignId = roomDesign.RoomDesignId;
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(roomEntity.gameObject, SingletonManager<SpriteManager>.Instance.GetSpriteById(roomDesign.ImageSpriteId), false);
            }
            // Runs in both cases so the overlay follows the room's new design or construction.
            roomEntity.UpdateRoomStatusOverlay();
        }

        #endregion
    }
}
