/*
 * Keeps the client's list of challenge designs and wraps the challenge server endpoints for
 * joining, starting, cancelling, reporting load progress and collecting rewards. Designs come
 * either from the cached file ChallengeDesigns.txt or from a download that overwrites that file.
 * Both paths clear challengeDesignList and feed the text through ReadXML into
 * ParseChallengeDesigns. Each server action has a public method that builds a time-based checksum
 * and a URL, then starts a coroutine that posts the same values as a form and passes the outcome
 * to the caller's callback as a ServerMessage, which is null when the response has no
 * errorMessage. CreateChallengeBattle and CollectChallengeReward also change shared state: the
 * current battle in BattleManager, the player ship's stock and the user's credits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PixelStarships
{
    /// <summary>
    /// Challenge Manager is for managing Challenge Designs and Platoons for Challenge Battles
    /// </summary>
    public class ChallengeManager : SingletonManager<ChallengeManager>
    {
        /// <summary>
        /// Filled by the parse methods below; both loaders clear it before parsing, so after a load
        /// it holds only the designs from that load.
        /// </summary>
        public List<ChallengeDesign> challengeDesignList = new List<ChallengeDesign>();
        /// <summary>
        /// Returns the design whose time window contains the current time from SharedManager, or
        /// null when no window does.
        /// </summary>
        public ChallengeDesign CurrentChallenge
        {
            get
            {
                ChallengeDesign retVal = null;
                // Iterates a ToArray snapshot, so a change to the list during the loop cannot
                // invalidate the enumerator.
                foreach (var o in challengeDesignList.ToArray())
                {
                    // Both bounds are exclusive: a design counts only strictly after StartDate and
                    // strictly before EndDate. The loop never breaks, so when windows overlap the
                    // last matching design in list order is returned.
                    if (Singleton<SharedManager>.Instance.CurrentTime() > o.StartDate && Singleton<SharedManager>.Instance.CurrentTime() < o.EndDate)
                    {
                        retVal = o;
                    }
                }
                return retVal;
            }
        }

        protected ChallengeManager()
        {
        }

        // Use this for initialization
        void Awake()
        {
            // Outside the scene named LoadingScene, the cached designs are read at startup with a
            // null delegate, so the list can be used before any download. Inside that scene no
            // load happens here.
            if (SceneManager.GetActiveScene().name != "LoadingScene")
            {
                LoadChallengeDesigns(null);
            }
        }
        
        /// <summary>
        /// download challenge designs from server
        /// as well as saving the designs to local machine.
        /// </summary>
        public void DownloadChallengeDesigns(SimpleManager.DownloadDelegate del, Action failAction = null)
        {
            // The request carries the current server language as languageKey, and the same URL is
            // passed on to the coroutine for ReadXML and for the delegate.
            StartCoroutine(DownloadChallengeDesigns(SingletonManager<Configuration>.Instance.ServerUrl + "/ChallengeService/ListAllChallengeDesigns2?languageKey=" + LocalizationManager.Instance.CurrentServerLanguage, del, failAction));
        }

        /// <summary>
        /// Fetches the design list with a GET request and either reports the error to del or caches
        /// and parses the response.
        /// </summary>
        IEnumerator DownloadChallengeDesigns(string url, SimpleManager.DownloadDelegate del, Action failAction = null)
        {
            WWW w = new WWW(url);
            yield return w;

            // On a transport error the delegate gets the URL, the error text, false and
            // failAction; the list and the cached file are left unchanged.
            if (!String.IsNullOrEmpty(w.error))
            {
                Debug.Log("Error .. " + w.error + "12345");
                del(w.url, w.error, false, failAction);
            }
            else
            {
                // The raw response is written to ChallengeDesigns.txt before parsing, so a later
                // LoadChallengeDesigns reads this copy.
                SaveXml("ChallengeDesigns.txt", w.text);
                // Cleared here because ParseChallengeDesigns only appends; without this a second
                // download would duplicate every design.
                challengeDesignList.Clear();
                ReadXML(url, del, w.text, "ChallengeDesigns", ParseChallengeDesigns, failAction);
            }
        }

        /// <summary>
        /// Deserializes one design and appends it to the list. Unlike ParseChallengeDesigns, it
        /// does not record a design version.
        /// </summary>
        void ParseChallengeDesign(string xml)
        {
            ChallengeDesign o = PSObject.Deserialize<ChallengeDesign>(xml);
            Debug.Log(o + challengeDesignList.Count.ToString());
            challengeDesignList.Add(o);
        }

        /// <summary>
        /// Builds a container from the whole XML text and appends each design in it. It never
        /// clears the list, so callers must clear it first.
        /// </summary>
        void ParseChallengeDesigns(string xml)
        {
            var container = ChallengeDesignContainer.LoadFromText(xml);

            foreach (var o in container.challengeDesigns)
            {
                Debug.Log(o + challengeDesignList.Count.ToString());
                challengeDesignList.Add(o);
            }

            // The PlayerPrefs write is posted through SendTaskToMainThread so the Unity call runs
            // there, whichever thread runs this parser. The stored value is the
            // ChallengeDesignVersion from SystemManager settings, cast to float.
            Singleton<SharedManager>.Instance.SendTaskToMainThread(() =>
            {
                PlayerPrefs.SetFloat("ChallengeDesignVersion", (float)SingletonManager<SystemManager>.Instance.settings.ChallengeDesignVersion);
            });
        }

        /// <summary>
        /// load saved challenge Designs from local machine before or while getting the newly downloaded challenge designs from the server.
        /// </summary>
        public void LoadChallengeDesigns(SimpleManager.DownloadDelegate del)
        {
            // Clears first, then parses the text LoadXML returns for ChallengeDesigns.txt. The
            // server URL is passed only as the first argument to ReadXML, and no failAction is
            // given.
            challengeDesignList.Clear();
            ReadXML(SingletonManager<Configuration>.Instance.ServerUrl + "/ChallengeService/ListAllChallengeDesigns2?languageKey=" + LocalizationManager.Instance.CurrentServerLanguage, del, LoadXML("ChallengeDesigns.txt"), "ChallengeDesigns", ParseChallengeDesigns);
        }

        /// <summary>
        /// Linear search over a snapshot. Returns the first design with a matching id, or null when
        /// none matches.
        /// </summary>
        public ChallengeDesign GetChallengeDesignById(int challengeDesignId)
        {
            foreach (var o in challengeDesignList.ToArray())
            {
                if (o.ChallengeDesignId == challengeDesignId)
                {
                    return o;
                }
            }
            return null;
        }

        public void JoinChallenge(int challengeDesignId, Action<ServerMessage> endAction = null)
        {
            var utc = Singleton<SharedManager>.Instance.CurrentTime();

            // The checksum is the integer sum of a checksum of the access token and a checksum of
            // the utc instant. The same utc is then formatted as clientDateTime, so both values
            // describe one moment.
            var checksum = Singleton<SharedManager>.Instance.ChecksumPasswordWithString(SingletonManager<UserManager>.Instance.userLogin.accessToken) + Singleton<SharedManager>.Instance.TimeCheckSum(utc);
            // The "s" format gives the sortable pattern yyyy-MM-ddTHH:mm:ss, with no fractional
            // seconds or zone suffix.
            var clientDateTime = utc.ToString("s");

            // The challenge id, time, checksum and token go into the query string here and are
            // also posted as form fields by the coroutine.
            StartCoroutine(JoinChallenge(SingletonManager<Configuration>.Instance.ServerUrl
                    + "/ChallengeService/JoinChallenge?challengeDesignId=" + challengeDesignId
                    + "&clientDateTime=" + clientDateTime
                    + "&checksum=" + checksum
                    + "&accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken,
                    challengeDesignId,
                    clientDateTime,
                    checksum,
                    endAction));
        }

        /// <summary>
        /// Posts the join request. endAction receives a localized connection-failure message on a
        /// transport error, the server's errorMessage if the response has one, or null otherwise.
        /// </summary>
        IEnumerator JoinChallenge(string url, int challengeDesignId, string clientDateTime, int checksum, Action<ServerMessage> endAction = null)
        {
            WWWForm form = new WWWForm();
            form.AddField("challengeDesignId", challengeDesignId);
            form.AddField("clientDateTime", clientDateTime);
            form.AddField("checksum", checksum);
            form.AddField("accessToken", SingletonManager<UserManager>.Instance.userLogin.accessToken);

            WWW w = new WWW(url, form);
            yield return w;

            // Logs the response body even on success.
            Debug.LogWarning(w.text);

            if (!string.IsNullOrEmpty(w.error))
            {
                Debug.Log("Error .. " + w.text + "12345");
                
                // On a transport error the message is always the localized "Connection Failure."
                // text, whatever the server returned.
                ServerMessage serverMessage = new ServerMessage(LocalizationManager.Instance.GetLocalizedText("Connection Failure."));

                if (endAction != null)
                {
                    endAction(serverMessage);
                }
            }
            else
            {
                var xmlMessage = w.text;

                // Takes the text between errorMessage=" and the next quote, then trims it. For
                // example, errorMessage=" Not joined " yields "Not joined". A response without
                // errorMessage yields null, which callers treat as success.
                ServerMessage serverMessage = w.text.Contains("errorMessage") ? new ServerMessage(xmlMessage.Split(new string[] { "errorMessage=\"" }, StringSplitOptions.None)[1].Split(new string[] { "\"" }, StringSplitOptions.None)[0].Trim()) : null;

                if (endAction != null)
                {
                    endAction(serverMessage);
                }
            }
        }

        /// <summary>
        /// Requests a new challenge battle. The coroutine parses the returned battle and its two
        /// ships and stores the battle as BattleManager's current battle.
        /// </summary>
        public void CreateChallengeBattle(int challengeDesignId, Action<ServerMessage> endAction = null)
        {
            var utc = Singleton<SharedManager>.Instance.CurrentTime();

            var checksum = Singleton<SharedManager>.Instance.ChecksumPasswordWithString(SingletonManager<UserManager>.Instance.userLogin.accessToken) + Singleton<SharedManager>.Instance.TimeCheckSum(utc);
            var clientDateTime = utc.ToString("s");

            StartCoroutine(CreateChallengeBattle(SingletonManager<Configuration>.Instance.ServerUrl
                    + "/ChallengeService/CreateChallengeBattle?challengeDesignId=" + challengeDesignId
                    + "&clientDateTime=" + clientDateTime
                    + "&checksum=" + checksum
                    + "&accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken,
                    challengeDesignId,
                    clientDateTime,
                    checksum,
                    endAction));
        }

        /// <summary>
        /// Posts the create request. On success it hands the XML parsing to RunActionAsync and
        /// reports back through SendTaskToMainThread.
        /// </summary>
        IEnumerator CreateChallengeBattle(string url, int challengeDesignId, string clientDateTime, int checksum, Action<ServerMessage> endAction = null)
        {
            WWWForm form = new WWWForm();
            form.AddField("challengeDesignId", challengeDesignId);
            form.AddField("clientDateTime", clientDateTime);
            form.AddField("checksum", checksum);
            form.AddField("accessToken", SingletonManager<UserManager>.Instance.userLogin.accessToken);

            WWW w = new WWW(url, form);
            yield return w;

            Debug.LogWarning(w.text);

            if (!string.IsNullOrEmpty(w.error))
            {
                Debug.Log("Error .. " + w.text + "12345");

                ServerMessage serverMessage = new ServerMessage(LocalizationManager.Instance.GetLocalizedText("Connection Failure."));

                if (endAction != null)
                {
                    endAction(serverMessage);
                }
            }
            else
            {
                var xmlText = w.text;
                // The raw response is saved to CreateChallengeBattle.txt before any parsing.
                SaveXml("CreateChallengeBattle.txt", xmlText);

                var sharedManager = Singleton<SharedManager>.Instance;
                var shipManager = SingletonManager<ShipManager>.Instance;
                var battleManager = SingletonManager<BattleManager>.Instance;

                Battle challengeBattle = null;
                // Clears the current battle first, so an error response or a failed parse leaves
                // no battle set instead of a stale one.
                BattleManager.Instance.currentBattle = null;

                // Parsing runs inside the action given to RunActionAsync. File writes and the
                // callback are posted back through SendTaskToMainThread.
                sharedManager.RunActionAsync("CreateChallengeBattle", () =>
                {
                    ServerMessage errorMessage = null;
                    if (xmlText.Contains("errorMessage"))
                    {
                        // Same errorMessage extraction as the other requests. Parsing still goes
                        // on after it, so a response may carry both an error and a battle.
                        errorMessage = new ServerMessage(xmlText.Split(new string[] { "errorMessage=\"" }, StringSplitOptions.None)[1].Split(new string[] { "\"" }, StringSplitOptions.None)[0].Trim());
                    }

                    var reader = new XmlTextReader(new StringReader(xmlText));

                    // Walks the XML. ReadOuterXml consumes a whole Battle element and moves the
                    // reader past it, so only non-Battle nodes need an explicit Read. If there are
                    // several Battle elements, the last one parsed is kept.
                    while (!reader.EOF)
                    {
                        if (reader.Name == "Battle")
                        {
                            challengeBattle = battleManager.ParseBattle(reader.ReadOuterXml());
                            // A battle that arrives with a timeLimit of 0 gets 7200 instead.
                            if (challengeBattle.timeLimit == 0)
                            {
                                challengeBattle.timeLimit = 7200;
                            }
                        }
                        else
                        {
                            reader.Read();
                        }
                    }

                    if (challengeBattle != null)
                    {
                        // Saves the attacking and defending ship XML to PlayerShip.txt and
                        // EnemyShip.txt through the main-thread queue.
                        sharedManager.SendTaskToMainThread(() =>
                        {
                            SaveXml("PlayerShip.txt", challengeBattle.AttackingShipXml);
                            SaveXml("EnemyShip.txt", challengeBattle.DefendingShipXml);
                        });

                        // Both ships are built from the XML carried inside the battle, with "Ship"
                        // as the element name and an empty first argument.
                        challengeBattle.AttackingShip = shipManager.ReadShip(string.Empty, challengeBattle.AttackingShipXml, "Ship");

                        challengeBattle.DefendingShip = shipManager.ReadShip(string.Empty, challengeBattle.DefendingShipXml, "Ship");

                        // The battle becomes current only when both ships were read. Otherwise
                        // currentBattle stays null from the reset above.
                        if (challengeBattle.AttackingShip != null && challengeBattle.DefendingShip != null)
                        {
                            battleManager.currentBattle = challengeBattle;
                        }
                    }

                    if (endAction != null)
                    {
                        // endAction gets errorMessage even when no battle was parsed, so callers
                        // must also check BattleManager's currentBattle to know whether a battle
                        // is ready.
                        Singleton<SharedManager>.Instance.SendTaskToMainThread(() =>
                        {
                            endAction(errorMessage);
                        });
                    }
                });
            }
        }

        /// <summary>
        /// Sends a cancel for the given challenge design to CancelChallengeBattle, using the same
        /// checksum scheme as JoinChallenge.
        /// </summary>
        public void CancelChallenge(int challengeDesignId, Action<ServerMessage> endAction = null)
        {
            var utc = Singleton<SharedManager>.Instance.CurrentTime();

            var checksum = Singleton<SharedManager>.Instance.ChecksumPasswordWithString(SingletonManager<UserManager>.Instance.userLogin.accessToken) + Singleton<SharedManager>.Instance.TimeCheckSum(utc);
            var clientDateTime = utc.ToString("s");

            StartCoroutine(CancelChallenge(SingletonManager<Configuration>.Instance.ServerUrl
                    + "/ChallengeService/CancelChallengeBattle?challengeDesignId=" + challengeDesignId
                    + "&clientDateTime=" + clientDateTime
                    + "&checksum=" + checksum
                    + "&accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken,
                    challengeDesignId,
                    clientDateTime,
                    checksum,
                    endAction));
        }

        /// <summary>
        /// Posts the cancel request and reports the result to endAction in the same way as the join
        /// coroutine.
        /// </summary>
        IEnumerator CancelChallenge(string url, int challengeDesignId, string clientDateTime, int checksum, Action<ServerMessage> endAction = null)
        {
            WWWForm form = new WWWForm();
            form.AddField("challengeDesignId", challengeDesignId);
            form.AddField("clientDateTime", clientDateTime);
            form.AddField("checksum", checksum);
            form.AddField("accessToken", SingletonManager<UserManager>.Instance.userLogin.accessToken);

            WWW w = new WWW(url, form);
            yield return w;

            Debug.LogWarning(w.text);

            if (!string.IsNullOrEmpty(w.error))
            {
                Debug.Log("Error .. " + w.text + "12345");

                ServerMessage serverMessage = new ServerMessage(LocalizationManager.Instance.GetLocalizedText("Connection Failure."));

                if (endAction != null)
                {
                    endAction(serverMessage);
                }
            }
            else
            {
                var xmlMessage = w.text;

                ServerMessage serverMessage = w.text.Contains("errorMessage") ? new ServerMessage(xmlMessage.Split(new string[] { "errorMessage=\"" }, StringSplitOptions.None)[1].Split(new string[] { "\"" }, StringSplitOptions.None)[0].Trim()) : null;

                if (endAction != null)
                {
                    endAction(serverMessage);
                }
            }
        }

        /// <summary>
        /// Reports how far the client has loaded a battle. loadingPercentage goes into both the
        /// query string and the form.
        /// </summary>
        public void UpdateChallengeLoading(int battleId, int loadingPercentage, Action<ServerMessage> endAction = null)
        {
            var utc = Singleton<SharedManager>.Instance.CurrentTime();

            var checksum = Singleton<SharedManager>.Instance.ChecksumPasswordWithString(SingletonManager<UserManager>.Instance.userLogin.accessToken) + Singleton<SharedManager>.Instance.TimeCheckSum(utc);
            var clientDateTime = utc.ToString("s");

            StartCoroutine(UpdateChallengeLoading(SingletonManager<Configuration>.Instance.ServerUrl
                    + "/ChallengeService/UpdateLoadingPercentage?battleId=" + battleId
                    + "&loadingPercentage=" + loadingPercentage
                    + "&clientDateTime=" + clientDateTime
                    + "&checksum=" + checksum
                    + "&accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken,
                    battleId,
                    loadingPercentage,
                    clientDateTime,
                    checksum,
                    endAction));
        }

        /// <summary>
        /// Posts the progress update. Any errorMessage in the reply reaches endAction; nothing else
        /// in the reply is used.
        /// </summary>
        IEnumerator UpdateChallengeLoading(string url, int battleId, int loadingPercentage, string clientDateTime, int checksum, Action<ServerMessage> endAction = null)
        {
            WWWForm form = new WWWForm();
            form.AddField("battleId", battleId);
            form.AddField("loadingPercentage", loadingPercentage);
            form.AddField("clientDateTime", clientDateTime);
            form.AddField("checksum", checksum);
            form.AddField("accessToken", SingletonManager<UserManager>.Instance.userLogin.accessToken);

            WWW w = new WWW(url, form);
            yield return w;

            Debug.LogWarning(w.text);

            if (!string.IsNullOrEmpty(w.error))
            {
                Debug.Log("Error .. " + w.text + "12345");

                ServerMessage serverMessage = new ServerMessage(LocalizationManager.Instance.GetLocalizedText("Connection Failure."));

                if (endAction != null)
                {
                    endAction(serverMessage);
                }
            }
            else
            {
                var xmlMessage = w.text;

                ServerMessage serverMessage = w.text.Contains("errorMessage") ? new ServerMessage(xmlMessage.Split(new string[] { "errorMessage=\"" }, StringSplitOptions.None)[1].Split(new string[] { "\"" }, StringSplitOptions.None)[0].Trim()) : null;

                if (endAction != null)
                {
                    endAction(serverMessage);
                }
            }
        }

        /// <summary>
        /// Posts to the same UpdateLoadingPercentage endpoint as UpdateChallengeLoading but sends
        /// no loadingPercentage field, only the battle id, time, checksum and token.
        /// </summary>
        public void CancelChallengeLoading(int battleId, Action<ServerMessage> endAction = null)
        {
            var utc = Singleton<SharedManager>.Instance.CurrentTime();

            var checksum = Singleton<SharedManager>.Instance.ChecksumPasswordWithString(SingletonManager<UserManager>.Instance.userLogin.accessToken) + Singleton<SharedManager>.Instance.TimeCheckSum(utc);
            var clientDateTime = utc.ToString("s");

            StartCoroutine(CancelChallengeLoading(SingletonManager<Configuration>.Instance.ServerUrl
                    + "/ChallengeService/UpdateLoadingPercentage?battleId=" + battleId
                    + "&clientDateTime=" + clientDateTime
                    + "&checksum=" + checksum
                    + "&accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken,
                    battleId,
                    clientDateTime,
                    checksum,
                    endAction));
        }

        /// <summary>
        /// Apart from the missing percentage field, the request and result handling match
        /// UpdateChallengeLoading.
        /// </summary>
        IEnumerator CancelChallengeLoading(string url, int battleId, string clientDateTime, int checksum, Action<ServerMessage> endAction = null)
        {
            WWWForm form = new WWWForm();
            form.AddField("battleId", battleId);
            form.AddField("clientDateTime", clientDateTime);
            form.AddField("checksum", checksum);
            form.AddField("accessToken", SingletonManager<UserManager>.Instance.userLogin.accessToken);

            WWW w = new WWW(url, form);
            yield return w;

            Debug.LogWarning(w.text);

            if (!string.IsNullOrEmpty(w.error))
            {
                Debug.Log("Error .. " + w.text + "12345");

                ServerMessage serverMessage = new ServerMessage(LocalizationManager.Instance.GetLocalizedText("Connection Failure."));

                if (endAction != null)
                {
                    endAction(serverMessage);
                }
            }
            else
            {
                var xmlMessage = w.text;

                ServerMessage serverMessage = w.text.Contains("errorMessage") ? new ServerMessage(xmlMessage.Split(new string[] { "errorMessage=\"" }, StringSplitOptions.None)[1].Split(new string[] { "\"" }, StringSplitOptions.None)[0].Trim()) : null;

                if (endAction != null)
                {
                    endAction(serverMessage);
                }
            }
        }

        /// <summary>
        /// Collects a challenge reward. It applies the rewarded items, minerals, gas and credits to
        /// local state and returns the list of reward groups to endAction.
        /// </summary>
        public void CollectChallengeReward(int challengeDesignId, Action<ServerMessage, List<ItemGroup>> endAction = null)
        {
            var utc = Singleton<SharedManager>.Instance.CurrentTime();

            var checksum = Singleton<SharedManager>.Instance.ChecksumPasswordWithString(SingletonManager<UserManager>.Instance.userLogin.accessToken) + Singleton<SharedManager>.Instance.TimeCheckSum(utc);
            var clientDateTime = utc.ToString("s");

            StartCoroutine(CollectChallengeReward(SingletonManager<Configuration>.Instance.ServerUrl
                    + "/ChallengeService/CollectReward?challengeDesignId=" + challengeDesignId
                    + "&clientDateTime=" + clientDateTime
                    + "&checksum=" + checksum
                    + "&accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken,
                    challengeDesignId,
                    clientDateTime,
                    checksum,
                    endAction));
        }

        IEnumerator CollectChallengeReward(string url, int challengeDesignId, string clientDateTime, int checksum, Action<ServerMessage, List<ItemGroup>> endAction = null)
        {
            WWWForm form = new WWWForm();
            form.AddField("challengeDesignId", challengeDesignId);
            form.AddField("clientDateTime", clientDateTime);
            form.AddField("checksum", checksum);
            form.AddField("accessToken", SingletonManager<UserManager>.Instance.userLogin.accessToken);

            WWW w = new WWW(url, form);
            yield return w;

            Debug.LogWarning(w.text);

            if (!string.IsNullOrEmpty(w.error))
            {
                Debug.Log("Error .. " + w.text + "12345");

                ServerMessage serverMessage = new ServerMessage(LocalizationManager.Instance.GetLocalizedText("Connection Failure."));

                if (endAction != null)
                {
                    // On a transport error the reward list passed to endAction is null, not an
                    // empty list.
                    endAction(serverMessage, null);
                }
            }
            else
            {
                var xmlMessage = w.text;

                var rewards = new List<ItemGroup>();
                var shipManager = SingletonManager<ShipManager>.Instance;

                // Extracted the same way as in the other requests. Rewards in the same response
                // are still applied when an errorMessage is present.
                ServerMessage serverMessage = w.text.Contains("errorMessage") ? new ServerMessage(xmlMessage.Split(new string[] { "errorMessage=\"" }, StringSplitOptions.None)[1].Split(new string[] { "\"" }, StringSplitOptions.None)[0].Trim()) : null;

                // Takes the rewards attribute of a CollectReward element written exactly as
                // <CollectReward rewards="..."></CollectReward>. When the response has no
                // "rewards" text, the string is empty and nothing is applied.
                var rewardString = w.text.Contains("rewards") ? xmlMessage.Split(new string[] { "<CollectReward rewards=\"" }, StringSplitOptions.None)[1].Split(new string[] { "\"></CollectReward>" }, StringSplitOptions.None)[0].Trim() : string.Empty;

                if (rewardString != string.Empty)
                {
                    // Tokens are separated by '|'. For example, "item:12x3|mineral:500|starbux:5"
                    // gives three reward groups.
                    var itemsTextSlipits = rewardString.Split('|').ToList();
                    foreach (var itemText in itemsTextSlipits.ToArray())
                    {
                        var o = new ItemGroup();

                        if (itemText.Contains("item:"))
                        {
                            // Strips "item:" and splits on 'x', so "item:12x3" gives design id 12
                            // and quantity 3.
                            var itemText2 = itemText.Replace("item:", string.Empty).Split('x');
                            var items = itemText2.Select(x => int.Parse(x)).ToArray();

                            o.itemType = ItemType.Equipment;
                            o.itemDesignId = items[0];
                            o.quantity = items[1];

                            var found = false;
                            // Looks for an existing stack of the same item design on the player
                            // ship and updates the first one found.
                            foreach (var m in shipManager.playerShip.itemList.ToArray())
                            {
                                if (m.ItemDesignId == o.itemDesignId)
                                {
                                    found = true;
                                    // An existing stack grows by at most the ship's free item
                                    // capacity. For example, with capacity 100, 95 items held and
                                    // a reward of 10, needed is 5 and the stack grows by 5.
                                    var needed = shipManager.playerShip.ItemCapacity - shipManager.playerShip.TotalItems;
                                    m.Quantity += Mathf.Min(o.quantity, needed);
                                    break;
                                }
                            }

                            // When there is no existing stack, a new item is added with the full
                            // rewarded quantity and linked to the player ship and its id.
                            if (!found)
                            {
                                var e = new Item();
                                e.ItemDesignId = o.itemDesignId;
                                e.Quantity = o.quantity;
                                e.ship = shipManager.playerShip;
                                e.ShipId = shipManager.playerShip.ShipId;

                                shipManager.playerShip.itemList.Add(e);
                            }
                        }
                        else if (itemText.Contains("mineral:"))
                        {
                            var mineral = itemText.Split(':');

                            o.itemType = ItemType.Mineral;
                            o.itemDesignId = 0;
                            o.quantity = int.Parse(mineral[1]);

                            // Minerals are capped at MineralCapacity. For example, with capacity
                            // 1000, 950 held and a reward of 100, the total becomes 1000.
                            shipManager.playerShip.TotalMinerals = Mathf.Min(shipManager.playerShip.MineralCapacity, shipManager.playerShip.TotalMinerals + o.quantity);

                        }
                        else if (itemText.Contains("gas:"))
                        {
                            var gas = itemText.Split(':');

                            o.itemType = ItemType.Gas;
                            o.itemDesignId = 0;
                            o.quantity = int.Parse(gas[1]);

                            // Gas is capped at GasCapacity in the same way as minerals.
                            shipManager.playerShip.TotalGas = Mathf.Min(shipManager.playerShip.GasCapacity, shipManager.playerShip.TotalGas + o.quantity);
                        }
                        else if (itemText.Contains("starbux:"))
                        {
                            var starbux = itemText.Split(':');

                            o.itemType = ItemType.None;
                            o.itemDesignId = 0;
                            o.quantity = int.Parse(starbux[1]);

                            // Starbux rewards are recorded with ItemType.None and added to the
                            // user's Credits with no cap.
                            SingletonManager<UserManager>.Instance.user.Credits += o.quantity;

                        }

                        // Each token adds a group, including one that matches none of the
                        // prefixes, which keeps the default ItemGroup values.
                        rewards.Add(o);
                    }
                }
                
                if (endAction != null)
                {
                    // The returned list reports the rewarded quantities as sent by the server, not
                    // the amounts actually added after capping.
                    endAction(serverMessage, rewards);
                }
            }
        }
    }
}
