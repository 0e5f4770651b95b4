/*
 * Keeps the list of ship designs, calls the ship service for the player's and other users' ships,
 * and builds a ship's object in a scene layer. Designs come from the server or a cached file and
 * are parsed into shipDesignList, which the lookups then search. A ship download runs as a
 * coroutine, saves the raw XML, parses it through SharedManager.RunActionAsync and hands the
 * result to the caller's delegate through SendTaskToMainThread. Simple actions such as upgrades or
 * paint go through Post with name/value pairs. CreateShip relies on the prefabs that Awake loads.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace PixelStarships
{
    /// <summary>
    /// Ship designs, the player's ship and the server calls on it, and the building of a ship's entity in a scene.
    /// </summary>
    public class ShipManager : SingletonManager<ShipManager>
    {
        /// <summary>
        /// success is false when the request failed or the server sent an error. failAction is
        /// passed through unchanged, so the receiver can decide whether to run it.
        /// </summary>
        public delegate void DownloadShipDelegate(Ship ship, string url, string message, bool success, Action failAction = null);

        public delegate void ShipCreationDelegate(ShipEntity shipEntity);

        /// <summary>
        /// shipXML is the raw text of the first Ship element. It is null when the request fails or
        /// the reply holds no Ship.
        /// </summary>
        public delegate void InspectShipDelegate(User inspectedUser, Ship inspectedShip, string shipXML, string url, string message, bool success);

        /// <summary>
        /// Replaced by ChooseShip when its reply contains a Ship.
        /// </summary>
        public Ship playerShip;
        /// <summary>
        /// ParseShipDesigns only appends to this list, so each reload must clear it first.
        /// </summary>
        public List<ShipDesign> shipDesignList = new List<ShipDesign>();

        public GameObject shipPrefab;
        public GameObject gridBoxPrefab;

        protected ShipManager()
        {
        }

        /// <summary>
        /// In the scene named LoadingScene, designs are not loaded here and must be loaded by an
        /// explicit call. In every other scene they load with no callback.
        /// </summary>
        void Awake()
        {
            if (SceneManager.GetActiveScene().name != "LoadingScene")
                LoadShipDesigns(null);

            // Resources.Load with as gives null if the asset is missing or is not a GameObject.
            // CreateShip would then fail at Instantiate.
            shipPrefab = Resources.Load("ShipPrefab") as GameObject;
            gridBoxPrefab = Resources.Load("GridBoxPrefab") as GameObject;
        }

        /// <summary>
        /// Appends the method after /ShipService/ on the configured server URL, so
        /// ServiceUrl("ChooseShip") ends in /ShipService/ChooseShip.
        /// </summary>
        string ServiceUrl(string method)
        {
            return SingletonManager<Configuration>.Instance.ServerUrl + "/ShipService/" + method;
        }

        #region Ship Designs

        public void DownloadShipDesigns(SimpleManager.DownloadDelegate del, Action failAction = null)
        {
            // Passes shipDesignList.Clear for DownloadXml to run, so new designs are not appended
            // to old ones. The file name and root element match the ones LoadShipDesigns uses.
            StartCoroutine(DownloadXml(ServiceUrl("ListAllShipDesigns2") + "?languageKey=" + SingletonManager<LocalizationManager>.Instance.CurrentServerLanguage, "ShipDesigns.txt", "ShipDesigns", shipDesignList.Clear, ParseShipDesigns, del, failAction));
        }

        /// <summary>
        /// Adds one ShipDesign per ShipDesign element, in document order. Lookups depend on that
        /// order when several designs match.
        /// </summary>
        void ParseShipDesigns(string xml)
        {
            foreach (string designXml in ReadElements(xml, "ShipDesign"))
            {
                shipDesignList.Add(PSObject.Deserialize<ShipDesign>(designXml));
            }
            // Passes a getter rather than the current value, so ShipDesignVersion is read only
            // when SaveVersion runs it.
            SaveVersion("ShipDesignVersion", () => SingletonManager<SystemManager>.Instance.settings.ShipDesignVersion);
        }

        public void LoadShipDesigns(SimpleManager.DownloadDelegate del)
        {
            // Cleared here because ParseShipDesigns only adds. Loading twice without clearing
            // would list each design twice.
            shipDesignList.Clear();
            ReadXML(ServiceUrl("ListAllShipDesigns2") + "?languageKey=" + SingletonManager<LocalizationManager>.Instance.CurrentServerLanguage, del, LoadXML("ShipDesigns.txt"), "ShipDesigns", ParseShipDesigns);
        }

        public ShipDesign GetShipDesignById(int shipDesignId)
        {
            // Loops over a copy of the list, so a change to the list during the loop does not
            // throw as enumerating the list itself would. Returns the first match, or null if
            // none.
            foreach (ShipDesign shipDesign in shipDesignList.ToArray())
            {
                if (shipDesign.ShipDesignId == shipDesignId)
                    return shipDesign;
            }
            return null;
        }

        /// <summary>The design a ship of this design upgrades to: the next ship level of the same race.</summary>
        public ShipDesign GetUpgradeShipDesignFromShipDesignId(int shipDesignId)
        {
            // An unknown id yields null and no upgrade.
            ShipDesign current = GetShipDesignById(shipDesignId);
            if (current == null)
                return null;

            foreach (ShipDesign shipDesign in shipDesignList.ToArray())
            {
                // The first design in list order wins. For example, a level 2 design of race 1
                // upgrades to the first listed design with level 3 and race 1. If no design has
                // the next level, the result is null.
                if (shipDesign.ShipLevel == current.ShipLevel + 1 && shipDesign.RaceId == current.RaceId)
                    return shipDesign;
            }
            return null;
        }

        #endregion

        #region Ships

        /// <summary>Sets up what a ship read from XML doesn't carry: its size in grids, from its design.</summary>
        public void InitShip(Ship ship)
        {
            // Needs ship.ShipDesign to be non-null, or this throws.
            ship.columns = ship.ShipDesign.Columns;
            ship.rows = ship.ShipDesign.Rows;
        }

        /// <summary>The first element called name in text, as a Ship (null when there is none).</summary>
        public Ship ReadShip(string url, string text, string name)
        {
            // Returns null for a null or empty reply before any parsing.
            if (string.IsNullOrEmpty(text))
                return null;

            // Returns from inside the loop, so only the first matching element is read and later
            // ones are ignored.
            foreach (string xml in ReadElements(text, name))
            {
                Ship ship = PSObject.Deserialize<Ship>(xml);
                InitShip(ship);
                return ship;
            }
            return null;
        }

        /// <summary>Downloads the ship of a user; a user who has no ship yet gets a ship with ShipId 0.</summary>
        public void DownloadShip(DownloadShipDelegate del, int userId, Action failAction = null)
        {
            StartCoroutine(DownloadShip(ServiceUrl("GetShipByUserId") + "?userId=" + userId + "&accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken, del, failAction));
        }

        IEnumerator DownloadShip(string url, DownloadShipDelegate del, Action failAction)
        {
            WWW w = new WWW(url);
            yield return w;

            // On a transport error, the delegate runs directly in the coroutine with a null ship,
            // and nothing is saved.
            if (!string.IsNullOrEmpty(w.error))
            {
                Debug.Log("Error .. " + w.error + "12345");
                if (del != null)
                    del(null, w.url, w.error, false, failAction);
            }
            else
            {
                string xmlText = w.text;
                // Saves the raw reply before parsing, even when it holds a server error message.
                SaveXml("Ship.txt", xmlText);
                SharedManager sharedManager = Singleton<SharedManager>.Instance;
                sharedManager.RunActionAsync("DownloadShip", () =>
                {
                    ServerMessage errorMessage = ReadErrorMessage(xmlText);
                    // A server error gives a null ship. A reply without a Ship element gives new
                    // Ship(), which skips InitShip, so its columns and rows are left unset.
                    Ship ship = errorMessage == null ? (ReadShip(url, xmlText, "Ship") ?? new Ship()) : null;
                    if (del != null)
                    {
                        // The delegate is queued through SendTaskToMainThread rather than called
                        // from the action.
                        sharedManager.SendTaskToMainThread(() =>
                        {
                            del(ship, url, errorMessage == null ? "Success" : errorMessage.Message, errorMessage == null, failAction);
                        });
                    }
                });
            }
        }

        /// <summary>Downloads another user and that user's ship, with the ship's XML (rooms, crew and items are read from it).</summary>
        public void InspectShip(int userId, InspectShipDelegate del)
        {
            StartCoroutine(InspectShip(ServiceUrl("InspectShip") + "?userId=" + userId + "&accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken, del));
        }

        IEnumerator InspectShip(string url, InspectShipDelegate del)
        {
            WWW w = new WWW(url);
            yield return w;

            if (!string.IsNullOrEmpty(w.error))
            {
                Debug.Log("Error .. " + w.error + "12345");
                if (del != null)
                    del(null, null, null, w.url, w.error, false);
            }
            else
            {
                string xmlText = w.text;
                SaveXml("InspectShip.txt", xmlText);
                SharedManager sharedManager = Singleton<SharedManager>.Instance;
                sharedManager.RunActionAsync("InspectShip", () =>
                {
                    ServerMessage errorMessage = ReadErrorMessage(xmlText);
                    User inspectedUser = null;
                    Ship inspectedShip = null;
                    string shipXml = null;
                    // The user and ship are read only when the reply carries no server error.
                    if (errorMessage == null)
                    {
                        inspectedUser = SingletonManager<UserManager>.Instance.ReadUser(url, xmlText, "User");
                        // break keeps only the first Ship element. shipXml and inspectedShip
                        // always come from the same element.
                        foreach (string xml in ReadElements(xmlText, "Ship"))
                        {
                            shipXml = xml;
                            inspectedShip = ReadShip(url, xml, "Ship");
                            break;
                        }
                    }
                    // Both the user and the ship must be found. A reply with a user but no Ship
                    // gives success false with the message "No ship found".
                    bool success = inspectedUser != null && inspectedShip != null;
                    string message = errorMessage != null ? errorMessage.Message : (success ? "Success" : "No ship found");
                    if (del != null)
                    {
                        sharedManager.SendTaskToMainThread(() =>
                        {
                            del(inspectedUser, inspectedShip, shipXml, url, message, success);
                        });
                    }
                });
            }
        }

        /// <summary>Reveals the interior of another user's ship (the caller pays the Starbux).</summary>
        public void ScanShip(int userId, Action<ServerMessage> endAction = null)
        {
            StartCoroutine(Post(ServiceUrl("ScanShip"), endAction, null, "userId", userId));
        }

        /// <summary>Gives a new player the first ship, of the chosen design.</summary>
        public void ChooseShip(int shipDesignId, SimpleManager.DownloadDelegate del)
        {
            string url = ServiceUrl("ChooseShip");
            // The first callback reports the outcome, with a null error meaning success. The
            // second receives the reply text.
            StartCoroutine(Post(url, (error) =>
            {
                if (del != null)
                    del(url, error == null ? "Success" : error.Message, error == null);
            }, (xmlText) =>
            {
                // playerShip is left unchanged when the reply has no Ship element.
                Ship ship = ReadShip(url, xmlText, "Ship");
                if (ship != null)
                    playerShip = ship;
            }, "shipDesignId", shipDesignId));
        }

        public void UpgradeShip(int shipDesignId, Action<ServerMessage> endAction)
        {
            StartCoroutine(Post(ServiceUrl("UpgradeShip"), endAction, null, "shipDesignId", shipDesignId));
        }

        public void TransformShip(int shipDesignId, Action<ServerMessage> endAction)
        {
            StartCoroutine(Post(ServiceUrl("TransformShip"), endAction, null, "shipDesignId", shipDesignId));
        }

        public void RushShipUpgrade(Action<ServerMessage> endAction)
        {
            StartCoroutine(Post(ServiceUrl("SpeedUpShipUpgradeUsingCredits"), endAction, null));
        }

        public void RushShipRepair(Action<ServerMessage> endAction)
        {
            StartCoroutine(Post(ServiceUrl("RepairShipUsingCredits"), endAction, null));
        }

        public void UpdateShipPaint(int shipId, double brightness, double saturation, double hue, Action<ServerMessage> endAction)
        {
            // Arguments after the two callbacks are alternating field names and values, here four
            // pairs: shipId, brightness, saturation and hue.
            StartCoroutine(Post(ServiceUrl("UpdateShipPaint"), endAction, null, "shipId", shipId, "brightness", brightness, "saturation", saturation, "hue", hue));
        }

        public void UpdateShipSkin(int shipId, int skinItemDesignId, Action<ServerMessage> endAction)
        {
            StartCoroutine(Post(ServiceUrl("UpdateShipSkin"), endAction, null, "shipId", shipId, "skinItemDesignId", skinItemDesignId));
        }

        public void UpdateShipStickers(int shipId, string stickers, Action<ServerMessage> endAction)
        {
            StartCoroutine(Post(ServiceUrl("UpdateShipStickers"), endAction, null, "shipId", shipId, "stickers", stickers));
        }

        #endregion

        #region Ship Entity

        /// <summary>
        /// Builds the entity of a ship in a scene layer: the ship object sized to its design's exterior, with the
        /// exterior and interior sprites; a tap on it (the click detector) calls clickDel. The grids, rooms and crew
        /// come after, from the caller (del).
        /// </summary>
        public void CreateShip(Ship ship, GameObject layer, SimpleManager.GenericDelegate clickDel, ShipCreationDelegate del)
        {
            // Instantiate with a parent keeps the prefab's local transform. The next lines reset
            // scale to one and move the ship to the layer's origin.
            GameObject newShip = Instantiate(shipPrefab, layer.transform);
            newShip.name = ship.ShipName + "-" + ship.ShipId;
            newShip.transform.localScale = Vector3.one;
            newShip.transform.localPosition = Vector3.zero;

            ShipEntity shipEntity = newShip.GetComponent<ShipEntity>();
            shipEntity.ship = ship;
            // Records ship.Hp at creation, so later HP changes can be compared with the starting
            // value.
            shipEntity.InitialHP = ship.Hp;

            Sprite exteriorSprite = ship.ShipDesign.ExteriorSprite;
            // Sizes the object to the exterior sprite. A 400 by 300 exterior gives a sizeDelta of
            // (400, 300).
            newShip.GetComponent<RectTransform>().sizeDelta = new Vector2((float)exteriorSprite.Width, (float)exteriorSprite.Height);
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(shipEntity.shipExterior, exteriorSprite);
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(shipEntity.shipInterior, ship.ShipDesign.InteriorSprite);

            // Without clickDel, no click trigger is added, and taps on the ship do nothing here.
            if (clickDel != null)
            {
                Singleton<SharedManager>.Instance.SetEventTrigger(shipEntity.clickDetector, EventTriggerType.PointerClick, (data) => { clickDel(); });
            }

            // Called synchronously, after the sprites and trigger are set, so the caller can add
            // grids, rooms and crew to a complete entity.
            if (del != null)
                del(shipEntity);
        }

        #endregion
    }
}
