/*
 * Logs this device in to the user service with a key kept in PlayerPrefs, keeps the session
 * (userLogin) and the player's record (user) that the answer brings, and wraps the service's other
 * calls: names, tutorial and language, rankings, search, friends and purchases. Each call runs as
 * a coroutine, either a plain WWW request built here or the inherited Post, and reports back
 * through a DownloadDelegate (via ToEndAction), a caller's end action, or only a logged warning
 * (via LogError). Most calls read userLogin.accessToken at the moment they start, including the
 * inherited Post overload without a token, so a login has to have succeeded before them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;

using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships
{
    /// <summary>
    /// The player's account: the login with the device key, the user record, friends and the user's own server calls.
    /// </summary>
    public class UserManager : SingletonManager<UserManager>
    {
        /// <summary>True while the player is logged in to the alliance station rather than to the own ship.</summary>
        public static bool stationLogin;

        /// <summary>
        /// Replaced by each successful login answer; its accessToken is what the token-less Post
        /// overload and the hand-built GET urls send, and it is unset until then.
        /// </summary>
        public UserLogin userLogin = new UserLogin();
        /// <summary>
        /// Replaced as a whole by a login; later calls change single fields of it (Email, Name,
        /// LanguageKey, TutorialStatus, Credits) only after, or sometimes before, the server
        /// answers.
        /// </summary>
        public User user = new User();

        /// <summary>
        /// Refilled by GetFriends and edited in place by AddFriend and RemoveFriend; holds entries
        /// of every FriendType, not only accepted friends.
        /// </summary>
        public List<Friend> userFriends = new List<Friend>();
        public BlockedUserList blockedUsers = new BlockedUserList();
        /// <summary>
        /// Cleared and refilled by each search whose answer carries no server error.
        /// </summary>
        public List<User> userSearchResults = new List<User>();
        /// <summary>
        /// Swapped for a freshly built list by DownloadPlayerLeaderboards on a worker thread, so a
        /// reader sees the old list or the new one, never one half filled.
        /// </summary>
        public List<User> topUsers = new List<User>();

        /// <summary>
        /// Cache of the key; set back to null by NewAccount so the next read goes to PlayerPrefs
        /// again.
        /// </summary>
        string _deviceKey;

        /// <summary>
        /// Protected so other classes cannot call new; Instance makes the component with
        /// AddComponent.
        /// </summary>
        protected UserManager()
        {
        }

        /// <summary>The key the account is logged in with on this device: made once and kept in PlayerPrefs.</summary>
        public string deviceKey
        {
            get
            {
                if (string.IsNullOrEmpty(_deviceKey))
                {
                    // GetString falls back to the empty default when no key was stored, e.g. on
                    // the first launch, which leads to making a new one below.
                    _deviceKey = PlayerPrefs.GetString("DeviceKey", string.Empty);
                    if (_deviceKey == string.Empty)
                    {
                        // The "N" format gives 32 hex digits with no hyphens; the key is saved to
                        // disk at once so it is the same on every later launch.
                        _deviceKey = Guid.NewGuid().ToString("N");
                        PlayerPrefs.SetString("DeviceKey", _deviceKey);
                        PlayerPrefs.Save();
                    }
                }
                return _deviceKey;
            }
        }

        /// <summary>
        /// For example, "ListFriends" becomes the configured ServerUrl followed by
        /// "/UserService/ListFriends".
        /// </summary>
        string ServiceUrl(string method)
        {
            return SingletonManager<Configuration>.Instance.ServerUrl + "/UserService/" + method;
        }

        /// <summary>
        /// Turns Post's end callback into a DownloadDelegate call: a null error becomes ("Success",
        /// true), otherwise (its message, false); no retry action is ever passed, so failAction
        /// arrives as null.
        /// </summary>
        static Action<ServerMessage> ToEndAction(SimpleManager.DownloadDelegate del, string url)
        {
            return (error) =>
            {
                if (del != null)
                    del(url, error == null ? "Success" : error.Message, error == null);
            };
        }

        /// <summary>
        /// For calls whose result nobody waits for: a failure is only logged, a success passes
        /// silently.
        /// </summary>
        static Action<ServerMessage> LogError(string what)
        {
            return (error) =>
            {
                if (error != null)
                    Debug.LogWarning(what + " failed: " + error.Message);
            };
        }

        #region Login

        public void DownloadUserLogin(SimpleManager.DownloadDelegate del)
        {
            // The device key is escaped into the query; reading deviceKey here makes the key on
            // the first login.
            StartCoroutine(DownloadUserLogin(ServiceUrl("DeviceLogin") + "?deviceKey=" + WWW.EscapeURL(deviceKey), del));
        }

        /// <summary>
        /// A GET without any access token, since none exists before login; a transport error hands
        /// del the requested url and WWW's error text.
        /// </summary>
        IEnumerator DownloadUserLogin(string url, SimpleManager.DownloadDelegate del)
        {
            WWW w = new WWW(url);
            yield return w;

            if (!string.IsNullOrEmpty(w.error))
            {
                Debug.Log("Error .. " + w.error + "12345");
                if (del != null)
                    del(w.url, w.error, false);
            }
            else
            {
                // State is updated before del runs, so the delegate already sees the new token and
                // user.
                ServerMessage errorMessage = ReadUserLogin(w.text);
                if (del != null)
                    del(url, errorMessage == null ? "Success" : errorMessage.Message, errorMessage == null);
            }
        }

        /// <summary>Takes the UserLogin and the User of a login answer; answers the server's error, or null.</summary>
        ServerMessage ReadUserLogin(string xmlText)
        {
            ServerMessage errorMessage = ReadErrorMessage(xmlText);
            if (errorMessage == null)
            {
                // Every UserLogin element overwrites the last, so the last one wins; with none,
                // the old session stays.
                foreach (string xml in ReadElements(xmlText, "UserLogin"))
                {
                    userLogin = PSObject.Deserialize<UserLogin>(xml);
                }
                User loggedInUser = ReadUser(string.Empty, xmlText, "User");
                if (loggedInUser != null)
                {
                    user = loggedInUser;
                    // Stores the gap between the server's login time and the device's clock, e.g.
                    // 12:00:05 from the server against 12:00:00 here gives plus five seconds.
                    user.serverTimeDiff = user.LastLoginDate - DateTime.UtcNow;
                }
            }
            return errorMessage;
        }

        /// <summary>Starts again as a new player: this device gets a new key, and the next login makes a new account.</summary>
        public void NewAccount()
        {
            // With the key gone, the next deviceKey read makes a new GUID, so the next login sends
            // a key this device has not used before.
            PlayerPrefs.DeleteKey("DeviceKey");
            PlayerPrefs.Save();
            _deviceKey = null;
            userLogin = new UserLogin();
            user = new User();
            userFriends.Clear();
            // Among the lists only friends and blocked users are reset; search results and top
            // users stay.
            blockedUsers.InvalidateData();
        }

        public void RegisterAccount(string email, string password, SimpleManager.DownloadDelegate del)
        {
            string url = ServiceUrl("RegisterUser");
            // Email is written into user only when the answer has no server error, since Post
            // calls readAction only then.
            StartCoroutine(Post(url, userLogin.accessToken, ToEndAction(del, url), (xmlText) => user.Email = email, "email", email, "password", password, "deviceKey", deviceKey));
        }

        /// <summary>Logs this device in to an account registered with e-mail and password.</summary>
        public void LoginExistingAccount(string email, string password, SimpleManager.DownloadDelegate del)
        {
            string url = ServiceUrl("UserEmailPasswordAuthorize");
            Action<ServerMessage> endAction = ToEndAction(del, url);
            // Replaces userLogin and user from the answer; the error ReadUserLogin returns is
            // dropped because Post already found none before calling it.
            StartCoroutine(Post(url, userLogin.accessToken, endAction, (xmlText) => ReadUserLogin(xmlText), "email", email, "password", password, "deviceKey", deviceKey));
        }

        public void ValidateUser(SimpleManager.DownloadDelegate del, string name, string accessToken)
        {
            string url = ServiceUrl("ValidateUser");
            // Uses the token it is given rather than userLogin's; the name reaches user only on
            // success.
            StartCoroutine(Post(url, accessToken, ToEndAction(del, url), (xmlText) => user.Name = name, "name", name));
        }

        public void SetGenderType(SimpleManager.DownloadDelegate del, int genderType, string accessToken)
        {
            string url = ServiceUrl("SetGenderType");
            // Leaves local state untouched; only the delegate learns the outcome.
            StartCoroutine(Post(url, accessToken, ToEndAction(del, url), null, "genderType", genderType));
        }

        public void SetRaceType(SimpleManager.DownloadDelegate del, int raceType, string accessToken)
        {
            string url = ServiceUrl("SetRaceType");
            StartCoroutine(Post(url, accessToken, ToEndAction(del, url), null, "raceType", raceType));
        }

        public void ChangeLanguage(string languageKey)
        {
            UpdateUserLanguageKey(languageKey);
        }

        public void UpdateUserLanguageKey(string languageKey)
        {
            // The local value changes before the post and stays even if the server refuses, since
            // LogError only logs.
            user.LanguageKey = languageKey;
            StartCoroutine(Post(ServiceUrl("UpdateUserLanguage"), LogError("UpdateUserLanguage"), null, "languageKey", languageKey));
        }

        public void updateTutorialStep(TutorialStep step)
        {
            // Same order as the language call: the step is stored locally first, then sent as its
            // int value.
            user.TutorialStatus = (int)step;
            StartCoroutine(Post(ServiceUrl("UpdateTutorialStatus"), LogError("UpdateTutorialStatus"), null, "tutorialStatus", (int)step));
        }

        #endregion

        #region Users

        public User ParseUser(string xml)
        {
            return PSObject.Deserialize<User>(xml);
        }

        /// <summary>The first element called name in text, as a User (null when there is none).</summary>
        public User ReadUser(string url, string text, string name)
        {
            // Only the first matching element is parsed; any others are ignored.
            if (string.IsNullOrEmpty(text))
                return null;

            foreach (string xml in ReadElements(text, name))
            {
                return ParseUser(xml);
            }
            return null;
        }

        public void DownloadPlayerLeaderboards(int skip = 0, int take = 100)
        {
            // Paged by skip and take, e.g. skip 100, take 100 asks for ranks 101 to 200.
            StartCoroutine(DownloadPlayerLeaderboards(ServiceUrl("ListUsersByRanking") + "?skip=" + skip + "&take=" + take + "&accessToken=" + userLogin.accessToken));
        }

        IEnumerator DownloadPlayerLeaderboards(string url)
        {
            WWW w = new WWW(url);
            yield return w;

            if (!string.IsNullOrEmpty(w.error))
            {
                Debug.Log("Error .. " + w.error + "12345");
            }
            else
            {
                string xmlText = w.text;
                // The answer is cached as received, before it is parsed and without checking for a
                // server error.
                SaveXml("UserRankings.txt", xmlText);
                Singleton<SharedManager>.Instance.RunActionAsync("DownloadPlayerLeaderboards", () =>
                {
                    // Parsing runs off the main thread; the list is built locally and assigned
                    // only at the end.
                    List<User> users = new List<User>();
                    foreach (string xml in ReadElements(xmlText, "User"))
                    {
                        users.Add(ParseUser(xml));
                    }
                    topUsers = users;
                });
            }
        }

        /// <summary>Asks the server for the player's rank and writes it into rankText.</summary>
        public void GetPlayerRankings(Text rankText)
        {
            // The rank is written straight into rankText; nothing else hears of the result.
            StartCoroutine(GetPlayerRankings(ServiceUrl("GetUserRanking") + "?accessToken=" + userLogin.accessToken, rankText));
        }

        IEnumerator GetPlayerRankings(string url, Text rankText)
        {
            WWW w = new WWW(url);
            yield return w;

            if (!string.IsNullOrEmpty(w.error))
            {
                Debug.Log("Error .. " + w.error + "12345");
            }
            else if (ReadErrorMessage(w.text) == null && rankText != null)
            {
                // Scans for the first User element with a Ranking attribute and writes e.g. "Rank:
                // 42" with the localized label; with none, the text is left as it was.
                XmlTextReader reader = new XmlTextReader(new StringReader(w.text));
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element && reader.Name == "User" && reader.GetAttribute("Ranking") != null)
                    {
                        rankText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Rank") + ": " + reader.GetAttribute("Ranking");
                        break;
                    }
                }
            }
        }

        public void SearchUsers(string searchString, SimpleManager.DownloadDelegate del)
        {
            // The search string is escaped into the query, as the device key is for login.
            StartCoroutine(DownloadSearchResults(ServiceUrl("SearchUsers") + "?searchString=" + WWW.EscapeURL(searchString) + "&accessToken=" + userLogin.accessToken, del));
        }

        IEnumerator DownloadSearchResults(string url, SimpleManager.DownloadDelegate del)
        {
            WWW w = new WWW(url);
            yield return w;

            if (!string.IsNullOrEmpty(w.error))
            {
                Debug.Log("Error .. " + w.error + "12345");
                if (del != null)
                    del(w.url, w.error, false);
            }
            else
            {
                string xmlText = w.text;
                ServerMessage errorMessage = ReadErrorMessage(xmlText);
                // A server error leaves the previous results in place.
                if (errorMessage == null)
                {
                    userSearchResults.Clear();
                    foreach (string xml in ReadElements(xmlText, "User"))
                    {
                        userSearchResults.Add(ParseUser(xml));
                    }
                }
                if (del != null)
                    del(url, errorMessage == null ? "Success" : errorMessage.Message, errorMessage == null);
            }
        }

        public void ReportUser(int userId)
        {
            StartCoroutine(Post(ServiceUrl("ReportUser"), LogError("ReportUser"), null, "reportedUserId", userId));
        }

        #endregion

        #region Friends

        public void GetFriends(SimpleManager.DownloadDelegate del = null)
        {
            string url = ServiceUrl("ListFriends");
            // Uses the session token; the list is cleared and refilled only when the answer has no
            // error, and del is optional.
            StartCoroutine(Post(url, ToEndAction(del, url), (xmlText) =>
            {
                userFriends.Clear();
                foreach (string xml in ReadElements(xmlText, "Friend"))
                {
                    userFriends.Add(PSObject.Deserialize<Friend>(xml));
                }
            }));
        }

        public bool IsCurrentUserFriendsWithUser(int userId)
        {
            // Only entries of type FriendTypeFriend count; entries of other types are in the list
            // but give false.
            return userFriends.Exists(friend => friend.FriendUserId == userId && friend.FriendType == FriendType.FriendTypeFriend);
        }

        /// <summary>Sends a friend request; the friend the server answers joins the list.</summary>
        public void AddFriend(int friendUserId)
        {
            StartCoroutine(Post(ServiceUrl("AddFriend"), LogError("AddFriend"), (xmlText) =>
            {
                foreach (string xml in ReadElements(xmlText, "Friend"))
                {
                    Friend friend = PSObject.Deserialize<Friend>(xml);
                    // Any entry with the same user id is dropped first, so the list never holds
                    // two for one user; each friend read is also announced through
                    // MessageManager.newFriendDelegate.
                    userFriends.RemoveAll(f => f.FriendUserId == friend.FriendUserId);
                    userFriends.Add(friend);
                    if (MessageManager.newFriendDelegate != null)
                        MessageManager.newFriendDelegate(friend);
                }
            }, "friendUserId", friendUserId));
        }

        public void AcceptFriend(int friendUserId)
        {
            // Leaves userFriends as it is; nothing here changes the entry's FriendType.
            StartCoroutine(Post(ServiceUrl("AcceptFriend"), LogError("AcceptFriend"), null, "friendUserId", friendUserId));
        }

        public void RemoveFriend(int friendUserId)
        {
            StartCoroutine(Post(ServiceUrl("RemoveFriend"), LogError("RemoveFriend"), (xmlText) =>
            {
                // The delegate runs before the entry is removed, so its handlers can still find
                // the friend in userFriends.
                if (MessageManager.removeFriendDelegate != null)
                    MessageManager.removeFriendDelegate(friendUserId);
                userFriends.RemoveAll(f => f.FriendUserId == friendUserId);
            }, "friendUserId", friendUserId));
        }

        #endregion

        #region Purchases

        public void CollectDailyReward(DailyRewardStatus status, int argument, Action<ServerMessage> endAction)
        {
            // Post sends every field through ToString(), so status goes as its string form.
            StartCoroutine(Post(ServiceUrl("CollectDailyReward"), endAction, null, "dailyRewardStatus", status, "argument", argument));
        }

        public void BuyItemWithStarbux(int itemDesignId, int quantity, Action<ServerMessage> endAction, Action finalAction = null)
        {
            // ReadPurchase runs only on a successful answer; EndPurchase runs on either outcome.
            StartCoroutine(Post(ServiceUrl("BuyItemWithStarbux"), (error) => EndPurchase(error, endAction, finalAction), ReadPurchase,
                "itemDesignId", itemDesignId, "quantity", quantity));
        }

        public void BuyItemsWithStarbux(int itemDesignId1, int quantity1, int itemDesignId2, int quantity2, Action<ServerMessage> endAction, Action finalAction = null)
        {
            StartCoroutine(Post(ServiceUrl("BuyItemsWithStarbux"), (error) => EndPurchase(error, endAction, finalAction), ReadPurchase,
                "itemDesignId1", itemDesignId1, "quantity1", quantity1, "itemDesignId2", itemDesignId2, "quantity2", quantity2));
        }

        static void EndPurchase(ServerMessage error, Action<ServerMessage> endAction, Action finalAction)
        {
            // finalAction runs first and also after a failure or a connection error, before
            // endAction gets the error or null.
            if (finalAction != null)
                finalAction();
            if (endAction != null)
                endAction(error);
        }

        /// <summary>A purchase answers the user (its Starbux left) and the items bought with their new quantities.</summary>
        void ReadPurchase(string xmlText)
        {
            // Only Credits is copied from the answered user; the rest of user stays.
            User purchaseUser = ReadUser(string.Empty, xmlText, "User");
            if (purchaseUser != null)
                user.Credits = purchaseUser.Credits;

            Ship ship = SingletonManager<ShipManager>.Instance.playerShip;
            foreach (string xml in ReadElements(xmlText, "Item"))
            {
                Item item = SingletonManager<ItemManager>.Instance.ParseItem(xml);
                // Mineral and gas items set the ship's totals instead of joining its item list;
                // other items are matched by ItemId.
                switch (item.ItemDesign.ItemType)
                {
                    case ItemType.Mineral:
                        ship.TotalMinerals = item.Quantity;
                        break;
                    case ItemType.Gas:
                        ship.TotalGas = item.Quantity;
                        break;
                    default:
                        Item existingItem = ship.GetItemById(item.ItemId);
                        if (existingItem == null)
                        {
                            item.ship = ship;
                            ship.itemList.Add(item);
                        }
                        else
                        {
                            // The server's quantity replaces the local one rather than adding to
                            // it, e.g. 3 in the answer leaves 3 whatever was held before.
                            existingItem.Quantity = item.Quantity;
                        }
                        break;
                }
            }
        }

        /// <summary>Has the server verify a store purchase of Starbux; del hears whether it was accepted.</summary>
        public void PurchaseStarbux(SimpleManager.DownloadDelegate del, int starbuxAmount, string productId, bool isNewPurchase, string receipt, string transactionId, string deviceType, string accessToken)
        {
            string url = ServiceUrl("PurchaseStarbux");
            // Null receipt and transaction id become empty strings because Post calls ToString()
            // on every field value; isNewPurchase goes as "True" or "False".
            StartCoroutine(Post(url, accessToken, ToEndAction(del, url), null,
                "starbuxAmount", starbuxAmount, "productId", productId, "isNewPurchase", isNewPurchase, "receipt", receipt ?? string.Empty,
                "transactionId", transactionId ?? string.Empty, "deviceType", deviceType));
        }

        #endregion
    }
}
