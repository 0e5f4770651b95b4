/*
 * Manages item data: the catalogue of item designs in itemDesignList, the player ship's items, and
 * server actions that delete, activate and combine items. Designs and ship items come either from
 * a coroutine download, whose raw response is first cached with SaveXml, or from the cached file
 * via LoadXML; both feed the same parsing path. Response handling runs inside
 * SharedManager.RunActionAsync, while callbacks, PlayerPrefs writes and changes to the player ship
 * are queued through SendTaskToMainThread. Server failures are read from an errorMessage attribute
 * in the response text and passed on as a ServerMessage.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections; 
using System.Collections.Generic; 
using System.Linq;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;


namespace PixelStarships
{
    public class ItemManager : SingletonManager<ItemManager>
    {
        /// <summary>
        /// Set to true only after a successful DownloadItems response has been cached; nothing in
        /// this class resets it.
        /// </summary>
        public bool downloaded;

        /// <summary>
        /// Shared by every lookup below. Both loading paths clear it before parsing, so a reload
        /// replaces the catalogue instead of appending to it.
        /// </summary>
        public List<ItemDesign> itemDesignList = new List<ItemDesign>();
 
        protected ItemManager()
        {
        }


        void Awake()
        {
            // Outside the scene named "LoadingScene", designs are read from the cached
            // "ItemDesigns.txt" with no callback.
            if (SceneManager.GetActiveScene().name != "LoadingScene")
                LoadItemDesigns(null);
        }


        public ItemDesign GetItemDesignByID(int itemDesignID)
        {
            // A linear scan over an array snapshot, so the list can change during the scan without
            // breaking the enumeration. It returns the first match, or null.
            foreach (ItemDesign itemDesign in itemDesignList.ToArray())
            {
                if (itemDesign.ItemDesignId == itemDesignID)
                {
                    return itemDesign;
                }
            }

            return null;
        }

        public void DownloadItemDesigns(SimpleManager.DownloadDelegate del, Action failAction = null)
        {
            // The languageKey parameter comes from LocalizationManager, so the cached design text
            // is in the current server language.
            StartCoroutine(DownloadItemDesigns(SingletonManager<Configuration>.Instance.ServerUrl + "/ItemService/ListItemDesigns2?languageKey=" + LocalizationManager.Instance.CurrentServerLanguage, del, failAction));
        }



        IEnumerator DownloadItemDesigns(string url, SimpleManager.DownloadDelegate del, Action failAction = null)
        {
         
            WWW w = new WWW(url);

            yield return w;

            if (!string.IsNullOrEmpty(w.error) )
            {
                Debug.Log("Error .. " + w.error + "12345");
                // On a transport error the list is left untouched, and del receives the error text
                // with a false success flag.
                del(w.url, w.error, false, failAction);
            }
            else
            {
                // The raw response is cached before parsing, so a later LoadItemDesigns reads this
                // same payload.
                SaveXml("ItemDesigns.txt", w.text);

                itemDesignList.Clear();
                ReadXML(url, del, w.text, "ItemDesigns", ParseItemDesigns, failAction);
            }
        }


        void ParseItemDesign(string xml)
        {
            // Deserializes a single design and appends it; the log shows the list count from
            // before the add.
            ItemDesign questDesign = PSObject.Deserialize<ItemDesign>(xml);
            Debug.Log(questDesign.ToString() + itemDesignList.Count);
            itemDesignList.Add(questDesign);
        }


        void ParseItemDesigns(string xml)
        {
            // Appends without clearing, relying on callers to have cleared itemDesignList first.
            ItemDesignContainer itemDesignContainer = ItemDesignContainer.LoadFromText(xml);
            foreach (ItemDesign default_ItemDesign in itemDesignContainer.itemDesigns)
            {
                Debug.Log(default_ItemDesign.ToString() + itemDesignList.Count);
                itemDesignList.Add(default_ItemDesign);
            }

            // PlayerPrefs is a Unity main-thread API, so storing the design version reported by
            // SystemManager's settings is queued there.
            Singleton<SharedManager>.Instance.SendTaskToMainThread(() =>
            {
                PlayerPrefs.SetFloat("ItemDesignVersion", SingletonManager<SystemManager>.Instance.settings.ItemDesignVersion);
            });     
        }        

        public void LoadItemDesigns(SimpleManager.DownloadDelegate del)
        {
            itemDesignList.Clear();
            // Builds the same URL as the download path, but the text comes from the local cache
            // file instead of the network.
            ReadXML(SingletonManager<Configuration>.Instance.ServerUrl + "/ItemService/ListItemDesigns2?languageKey=" + LocalizationManager.Instance.CurrentServerLanguage, del, LoadXML("ItemDesigns.txt"), "ItemDesigns", ParseItemDesigns);
        }



        public void DownloadItems(SimpleManager.DownloadListDelegate<Item> del, Action failAction = null){
            StartCoroutine(DownloadItems(SingletonManager<Configuration>.Instance.ServerUrl + "/ItemService/ListItemsOfAShip?accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken, del, failAction));
        }
            
        IEnumerator DownloadItems(string url, SimpleManager.DownloadListDelegate<Item> del, Action failAction = null)
        {

            WWW w = new WWW(url);

            yield return w;

            if (!string.IsNullOrEmpty(w.error))
            {
                Debug.Log("Error .. " + w.error + "12345");

                // del may be null here, unlike in the design download, where it is called
                // unconditionally.
                if (del != null)
                    del(null, w.url, w.error, false, failAction);
            }
            else
            {
                SaveXml("Items.txt", w.text);

                // Marked as soon as the response is cached, before parsing finishes.
                downloaded = true;

                ReadItems(url, del, w.text, "Item", failAction);
            }
        }


        public Item ParseItem(string xml)
        {
            Item item = PSObject.Deserialize<Item>(xml);
            return item;
        }


        public void ReadItems(string url, SimpleManager.DownloadListDelegate<Item> del, string text, string name, Action failAction = null)
        {
            ReadItemXML(url, del, text, name, failAction);
        }


        public void ReadItemXML(string url, SimpleManager.DownloadListDelegate<Item> del, string text, string name, Action failAction = null)
        {
            SharedManager sharedManager = Singleton<SharedManager>.Instance;     
           
            sharedManager.RunActionAsync("ReadItems", ()=>{   
                // Takes the text between the first errorMessage=" and the next quote, trimmed. For
                // example, errorMessage=" Not enough " gives "Not enough". When a message exists,
                // no items are parsed.
                ServerMessage errorMessage = text.Contains("errorMessage") ? new ServerMessage(text.Split(new string[] { "errorMessage=\"" }, StringSplitOptions.None)[1].Split(new string[] { "\"" }, StringSplitOptions.None)[0].Trim()) : null;
                    
                if (errorMessage == null)
                {
                    List<Item> itemList = new List<Item>();

                    XmlTextReader xmlReader = new XmlTextReader(new StringReader(text));

                    // ReadOuterXml consumes a whole matching element and moves the reader past it,
                    // while every other node needs an explicit Read. Without the else branch, the
                    // loop would never reach EOF. Nested elements with the same name are swallowed
                    // by their parent.
                    while (!xmlReader.EOF)
                    {
                        if (xmlReader.Name == name)
                        {
                            Item item = ParseItem(xmlReader.ReadOuterXml());
                            itemList.Add(item);
                        } else {
                            xmlReader.Read();
                        }
                    }

                    // With a null del, the text is still parsed but the list is discarded.
                    if (del != null){
                        sharedManager.SendTaskToMainThread(()=>{
                            // Success reports the literal "Success" with a true flag; the error
                            // branch passes a null list and false.
                            del(itemList, url, "Success", true, failAction);
                        });                              
                    }
                }
                else {
                    if (del != null){
                        sharedManager.SendTaskToMainThread(()=>{
                            del(null, url, errorMessage.Message, false, failAction); 
                        });                              
                    }       
                }                    
            });
        }

        public void LoadItems(SimpleManager.DownloadListDelegate<Item> del)
        {
            // Reads "Items.txt" from the cache; no failAction is forwarded.
            ReadItems(SingletonManager<Configuration>.Instance.ServerUrl + "/ItemService/ListItemsOfAShip?accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken, del, LoadXML("Items.txt"), "Item");
        }           


        /// <summary>
        /// Returns the first design in list order whose required research matches, or null.
        /// </summary>
        public ItemDesign GetItemDesignByResearchDesignId (int researchDesignId) {
            foreach (ItemDesign itemDesign in itemDesignList.ToArray()) {

                if (itemDesign.RequiredResearchDesignId == researchDesignId)
                    return itemDesign;
            }

            return null;
        }

        /// <summary>
        /// Same first-match rule, keyed on CraftDesignId.
        /// </summary>
        public ItemDesign GetItemDesignByCraftDesignId (int craftDesignId) {
            foreach (ItemDesign itemDesign in itemDesignList.ToArray()) {

                if (itemDesign.CraftDesignId == craftDesignId)
                    return itemDesign;
            }

            return null;
        }

        /// <summary>
        /// Picks the highest Level among designs sharing the root id; the strict comparison keeps
        /// the earlier design on ties. Example: levels 1, 3, 3 in list order return the first
        /// level-3 design. No match returns null.
        /// </summary>
        public ItemDesign GetTopLevelItemDesign(int rootItemDesignId){
            ItemDesign topItemDesign = null;
            foreach (ItemDesign itemDesign in itemDesignList.ToArray())
            {
                if (itemDesign.RootItemDesignId == rootItemDesignId)
                {
                    if (topItemDesign == null || itemDesign.Level > topItemDesign.Level)
                        topItemDesign = itemDesign;
                }
            }
            return topItemDesign;
        }

        /// <summary>
        /// Only reports the server outcome; it does not change the local ship item list.
        /// </summary>
        public void DeleteItem(int itemId, int quantity, Action<ServerMessage> endAction = null)
        {
            StartCoroutine(DeleteItem(SingletonManager<Configuration>.Instance.ServerUrl + "/ItemService/DeleteItem2?itemId=" + itemId + "&quantity=" + quantity + "&accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken, itemId, quantity, endAction));
        }

        IEnumerator DeleteItem(string url, int itemId, int quantity, Action<ServerMessage> endAction = null)
        {
            WWWForm form = new WWWForm();
            // itemId, quantity and the token are sent both in the query string and as form fields.
            form.AddField("itemId", itemId);
            form.AddField("quantity", quantity);
            form.AddField("accessToken", SingletonManager<UserManager>.Instance.userLogin.accessToken);

            WWW w = new WWW(url, form);
            yield return w;

            if (!string.IsNullOrEmpty(w.error)) 
            {
                Debug.Log("Error .. " + w.error + "12345"); 
                // Transport failures become a localized "Connection Failure." message.
                ServerMessage message = new ServerMessage(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Connection Failure."));
                if (endAction != null)
                    endAction(message);

            }
            else
            {
                string xmlText = w.text;                       

                // A null message tells endAction that no errorMessage attribute was found in the
                // response.
                ServerMessage errorMessage = xmlText.Contains("errorMessage") ? new ServerMessage(xmlText.Split(new string[] { "errorMessage=\"" }, StringSplitOptions.None)[1].Split(new string[] { "\"" }, StringSplitOptions.None)[0].Trim()) : null;
                               
                if (endAction != null)
                    endAction(errorMessage);
                
            }   

        }

        public void UseItem(int itemId, Action<List<ItemGroup>,ServerMessage> endAction = null)
        { 
            StartCoroutine(UseItem(SingletonManager<Configuration>.Instance.ServerUrl + "/ItemService/ActivateItem?itemId=" + itemId + "&accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken, itemId, endAction));
        }

        IEnumerator UseItem(string url, int itemId, Action<List<ItemGroup>,ServerMessage> endAction = null)
        {
            WWWForm form = new WWWForm();
            form.AddField("itemId", itemId);
            form.AddField("accessToken", SingletonManager<UserManager>.Instance.userLogin.accessToken);

            WWW w = new WWW(url, form);
            yield return w;
            Debug.LogWarning(w.text);

            if (!string.IsNullOrEmpty(w.error)) 
            {
                Debug.Log("Error .. " + w.error + "12345"); 
                ServerMessage message = new ServerMessage(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Connection Failure."));
                
                if (endAction != null)
                    endAction(null, message);
            }
            else
            {
                ShipManager shipManager = SingletonManager<ShipManager>.Instance;
                string xmlText = w.text;                       
                SharedManager sharedManager = Singleton<SharedManager>.Instance;

                // The raw response is cached under "ActivateItem" before parsing.
                SaveXml("ActivateItem", xmlText);

                sharedManager.RunActionAsync("UseItem", ()=>{
                    
                    // The error text is captured, but reward parsing still runs, and endAction
                    // receives both.
                    ServerMessage errorMessage = xmlText.Contains("errorMessage") ? new ServerMessage(xmlText.Split(new string[] { "errorMessage=\"" }, StringSplitOptions.None)[1].Split(new string[] { "\"" }, StringSplitOptions.None)[0].Trim()) : null;
                    List<ItemGroup> returnedItems = new List<ItemGroup>();

                    XmlTextReader xmlReader = new XmlTextReader(new StringReader(xmlText));

                    while (!xmlReader.EOF)
                    {
                        if (xmlReader.Name == "ActivateItem")
                        {
                            ActivateItem activateItem = PSObject.Deserialize<ActivateItem>(xmlReader.ReadOuterXml());

                            if (!string.IsNullOrEmpty(activateItem.result)){
                                // result is a '|'-separated list of rewards. Example:
                                // "item:105x2|mineral:500" yields an Equipment group for design
                                // 105 with quantity 2, then a Mineral group of 500.
                                List<string> rewardItems = activateItem.result.Split('|').ToList();
                                foreach (string item in rewardItems.ToArray()){

                                    // Declared inside the loop, so each queued main-thread task
                                    // captures its own group. A token matching none of the
                                    // prefixes still adds a group with default values.
                                    ItemGroup itemGroup = new ItemGroup();

                                    if (item.Contains("item:")){
                                        // Strips the prefix and splits on 'x' into design id and
                                        // quantity, so "105x2" becomes [105, 2].
                                        int[] itemStrings = item.Replace("item:", string.Empty).Split('x').Select(x => int.Parse(x)).ToArray();
                                        itemGroup.itemType = ItemType.Equipment;
                                        itemGroup.itemDesignId = itemStrings[0];
                                        itemGroup.quantity = itemStrings[1];

                                        sharedManager.SendTaskToMainThread(()=>{
                                        bool add = false;

                                        // An existing stack of the same design grows by at most
                                        // the free space, ItemCapacity minus TotalItems. Example:
                                        // capacity 50, total 48 and reward 5 give +2.
                                        foreach (Item resultItem in shipManager.playerShip.itemList.ToArray())
                                        {
                                            if (resultItem.ItemDesignId == itemGroup.itemDesignId)
                                            {
                                                add = true;
                                                int freeCapacity = shipManager.playerShip.ItemCapacity - shipManager.playerShip.TotalItems;
                                                resultItem.Quantity += Mathf.Min(itemGroup.quantity, freeCapacity);
                                                break;
                                            }
                                        }
                                        if (add == false)
                                        {
                                            // With no existing stack, a new local Item with the
                                            // full reward quantity is linked to the player ship.
                                            Item dummyItem = new Item();
                                            dummyItem.ItemDesignId = itemGroup.itemDesignId;
                                            dummyItem.Quantity = itemGroup.quantity;
                                            dummyItem.ship = shipManager.playerShip;
                                            dummyItem.ShipId = shipManager.playerShip.ShipId;

                                            shipManager.playerShip.itemList.Add(dummyItem);
                                        }
                                        });

                                    } else if (item.Contains("mineral:")){
                                        string[] itemStrings = item.Split(':');
                                        itemGroup.itemType = ItemType.Mineral;
                                        itemGroup.itemDesignId = 0;
                                        itemGroup.quantity = int.Parse(itemStrings[1]);

                                        // Minerals are clamped to capacity, so capacity 1000,
                                        // total 900 and reward 500 leave 1000. Gas below follows
                                        // the same rule.
                                        sharedManager.SendTaskToMainThread(()=>{ shipManager.playerShip.TotalMinerals = Mathf.Min(shipManager.playerShip.MineralCapacity, shipManager.playerShip.TotalMinerals + itemGroup.quantity); });
                                    } else if (item.Contains("gas:")){
                                        string[] itemStrings = item.Split(':');
                                        itemGroup.itemType = ItemType.Gas;
                                        itemGroup.itemDesignId = 0;
                                        itemGroup.quantity = int.Parse(itemStrings[1]);

                                        sharedManager.SendTaskToMainThread(()=>{ shipManager.playerShip.TotalGas = Mathf.Min(shipManager.playerShip.GasCapacity, shipManager.playerShip.TotalGas + itemGroup.quantity); });
                                    } else if (item.Contains("starbux:")){
                                        string[] itemStrings = item.Split(':');
                                        itemGroup.itemType = ItemType.None;
                                        itemGroup.itemDesignId = 0;
                                        itemGroup.quantity = int.Parse(itemStrings[1]);

                                        // Starbux are added to the user's Credits with no cap.
                                        sharedManager.SendTaskToMainThread(()=>{ SingletonManager<UserManager>.Instance.user.Credits += itemGroup.quantity; });
                                    }

                                    returnedItems.Add(itemGroup);
                                }
                                
                            }
                        } else {
                            xmlReader.Read();
                        }
                    }

                    if (endAction != null){        
                        sharedManager.SendTaskToMainThread(()=>{
                            endAction(returnedItems, errorMessage);
                        });                              
                    }
                });
                
            }   

        }


        public void CombineItem(int itemId, int itemDesignId, Action<ServerMessage> endAction = null)
        {
            StartCoroutine(CombineItem(SingletonManager<Configuration>.Instance.ServerUrl + "/ItemService/CombineItem?itemId=" + itemId + "&itemDesignId=" + itemDesignId + "&accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken, itemId, itemDesignId, endAction));
        }

        IEnumerator CombineItem(string url, int itemId, int itemDesignId, Action<ServerMessage> endAction = null)
        {
            WWWForm form = new WWWForm();
            form.AddField("itemId", itemId);
            form.AddField("itemDesignId", itemDesignId);
            form.AddField("accessToken", SingletonManager<UserManager>.Instance.userLogin.accessToken);

            WWW w = new WWW(url, form);
            yield return w;
            Debug.LogWarning(w.text);

            if (!string.IsNullOrEmpty(w.error)) 
            {
                Debug.Log("Error .. " + w.error + "12345"); 
                ServerMessage message = new ServerMessage(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Connection Failure."));
                if (endAction != null)
                    endAction(message);
            }
            else
            {
                ShipManager shipManager = SingletonManager<ShipManager>.Instance;
                string xmlText = w.text;                       
                SharedManager sharedManager = Singleton<SharedManager>.Instance;

                sharedManager.RunActionAsync("CombineItem", ()=>{
                    // Unlike UseItem, this response is a list of Item elements, parsed with the
                    // same consume-or-skip reader loop as ReadItemXML.
                    ServerMessage errorMessage = xmlText.Contains("errorMessage") ? new ServerMessage(xmlText.Split(new string[] { "errorMessage=\"" }, StringSplitOptions.None)[1].Split(new string[] { "\"" }, StringSplitOptions.None)[0].Trim()) : null;
                   
                    List<Item> itemList = new List<Item>();

                    XmlTextReader xmlReader = new XmlTextReader(new StringReader(xmlText));

                    while (!xmlReader.EOF)
                    {
                        if (xmlReader.Name == "Item")
                        {
                            Item item = ParseItem(xmlReader.ReadOuterXml());
                            itemList.Add(item);
                        } else {
                            xmlReader.Read();
                        }
                    }

                    // Each returned item is merged into the player ship on the main thread,
                    // matched by ItemId rather than by design id.
                    foreach(Item item in itemList.ToArray()) 
                    {
                        sharedManager.SendTaskToMainThread(()=>{
                        bool add = false;

                        foreach (Item shipItem in shipManager.playerShip.itemList.ToArray())
                        {
                            if (shipItem.ItemId == item.ItemId)
                            {
                                add = true;
                                // The stack's own current quantity counts as free room because it
                                // is being replaced. Example: capacity 50, total 45, stack 10 and
                                // returned 20 give min(50 - 45 + 10, 20) = 15, which is written to
                                // both objects.
                                item.Quantity = Mathf.Min(shipManager.playerShip.ItemCapacity - shipManager.playerShip.TotalItems + shipItem.Quantity, item.Quantity);
                                shipItem.Quantity = item.Quantity;
                                break;
                            }
                        }

                        if (add == false)
                        {
                            // A new item is capped to the remaining free space before it is added.
                            item.Quantity = Mathf.Min(shipManager.playerShip.ItemCapacity - shipManager.playerShip.TotalItems, item.Quantity);
                            shipManager.playerShip.itemList.Add(item);

                        }
                        });
                    }
                    
                    if (endAction != null){        
                        sharedManager.SendTaskToMainThread(()=>{
                            endAction(errorMessage);
                        });                              
                    } 
                });                           
                
            }  
        }

   
        public string GetEnhancementTypeShortString(EnhancementType type)
        {
            // Returns three-letter abbreviations except "HP"; any unlisted value returns an empty
            // string.
            switch (type)
            {
                case EnhancementType.Ability:
                    return "ABL";
                case EnhancementType.Attack:
                    return "ATK";
                case EnhancementType.Engine:
                    return "ENG";
                case EnhancementType.FireResistance:
                    return "RST";
                case EnhancementType.Hp:
                    return "HP";
                case EnhancementType.Pilot:
                    return "PLT";
                case EnhancementType.Repair:
                    return "RPR";
                case EnhancementType.Shield:
                    return "SHL";
                case EnhancementType.Stamina:
                    return "STA";
                case EnhancementType.Weapon:
                    return "WPN";
                default:
                    return string.Empty;
            }
        }

        public string GetEnhancementTypeProperString(EnhancementType type)
        {
            // Only FireResistance needs a spaced name; every other value uses its enum name
            // unchanged.
            switch (type)
            {
                case EnhancementType.FireResistance:
                    return "Fire Resistance";
                default:
                    return type.ToString();
            }
        }

        /// <summary>
        /// Keeps list order and returns an empty list, not null, when nothing matches.
        /// </summary>
        public List<ItemDesign> GetItemDesignsOfItemSubType(ItemSubType subType){
            List<ItemDesign> result = new List<ItemDesign>();

            foreach (ItemDesign itemDesign in itemDesignList.ToArray()){
                if (itemDesign.ItemSubType == subType)
                    result.Add(itemDesign);
            }

            return result;
        }

    }
}
