/*
 * Keeps per-channel lists of chat and inbox messages and fills them from two sources. Each push
 * event from PusherManager is parsed as JSON through ParseJsonMessage. Each server download goes
 * through DownloadMessagesCoroutine, whose XML is handed to ReadXML with ParseXMLMessages as the
 * parser. Both routes end in AddNewMessage, which files a message by its MessageType and then
 * raises newMessageDelegate. The send, reward and replay methods build a URL carrying the access
 * token and run a WWW coroutine. Where a callback is given, it receives a ServerMessage holding
 * the server's errorMessage text or a connection-failure text, or null when the reply has no
 * errorMessage.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;
using System.Linq;
using System.Xml;

namespace PixelStarships
{
    public class MessageManager : SingletonManager<MessageManager>
    {
        /// <summary>
        /// Static, so subscribers hear about every message passed to AddNewMessage, whichever
        /// instance receives it.
        /// </summary>
        public delegate void NewMessageDelegate(Message message);
        public static NewMessageDelegate newMessageDelegate;

        public delegate void NewFriendDelegate(Friend friend);
        public static NewFriendDelegate newFriendDelegate;

        public delegate void RemoveFriendDelegate(int friendUserId);
        public static RemoveFriendDelegate removeFriendDelegate;

        /// <summary>
        /// Duplicates are found with List.Contains, so whether a re-delivered message counts as
        /// already present depends on Message's own equality.
        /// </summary>
        public List<Message> publicMessageList = new List<Message>();
        public List<Message> allianceMessageList = new List<Message>();
        public List<Message> privateMessageList = new List<Message>();
        public List<Message> marketMessageList = new List<Message>();
        public List<Message> inboxMessageList = new List<Message>();

        /// <summary>
        /// Push payloads arrive as strings and are routed to ParseJsonMessage from here on.
        /// </summary>
        void Awake()
        {
            PusherManager.Instance.eventReceivedDelegate += ParseJsonMessage;
        }

        /// <summary>
        /// Tells callers whether a channel's cache is thin enough to fetch from the server. Public
        /// refetches while it holds 10 or fewer messages: with 10 cached it returns true, with 11
        /// false. The other listed channels refetch only when empty, and any channel not listed
        /// returns false.
        /// </summary>
        public bool shouldLoadMessagesForChatChannel(ChatChannel channel)
        {
            switch (channel)
            {
                case ChatChannel.Public:
                    if (publicMessageList.Count <= 10)
                    {
                        return true;
                    }
                    break;
                case ChatChannel.Alliance:
                    if (allianceMessageList.Count == 0)
                    {
                        return true;
                    }
                    break;
                case ChatChannel.Private:
                    if (privateMessageList.Count == 0)
                    {
                        return true;
                    }
                    break;
                case ChatChannel.Market:
                    if (marketMessageList.Count == 0)
                    {
                        return true;
                    }
                    break;
                case ChatChannel.Inbox:
                    if (inboxMessageList.Count == 0)
                    {
                        return true;
                    }
                    break;
            }
            return false;
        }

        /// <summary>
        /// The text is URL-escaped, but the channel key and token are appended as they are. A
        /// successful send changes no list here.
        /// </summary>
        public void sendMessageToPublicChannel(string message)
        {
            StartCoroutine(SendMessageCoroutine(Configuration.Instance.ServerUrl + "/MessageService/SendMessage?channelKey=" + Configuration.Instance.PublicChatChannel + "&message=" + WWW.EscapeURL(message) + "&accessToken=" + UserManager.Instance.userLogin.accessToken));
        }

        public void sendMessageToChannel(string channelKey, string message)
        {
            StartCoroutine(SendMessageCoroutine(Configuration.Instance.ServerUrl + "/MessageService/SendMessage?channelKey=" + channelKey + "&message=" + WWW.EscapeURL(message) + "&accessToken=" + UserManager.Instance.userLogin.accessToken));
        }

        public void sendPrivateMessage(string message, int toUserId)
        {
            StartCoroutine(SendMessageCoroutine(Configuration.Instance.ServerUrl + "/MessageService/SendPrivateMessage?toUserId=" + toUserId + "&message=" + WWW.EscapeURL(message) + "&accessToken=" + UserManager.Instance.userLogin.accessToken));
        }

        public void sendAllianceMessage(string message, int toAllianceId)
        {
            StartCoroutine(SendMessageCoroutine(Configuration.Instance.ServerUrl + "/MessageService/SendAllianceMessage?allianceId=" + toAllianceId + "&message=" + WWW.EscapeURL(message) + "&accessToken=" + UserManager.Instance.userLogin.accessToken));
        }
        /// <summary>
        /// The body is empty, so calling this sends nothing; ShareAllianceReplay is the path that
        /// posts a replay.
        /// </summary>
        public void sendAllianceReplay(string message, int theBattleId, int toAllianceId)
        {

        }

        public void collectRewardFromMessage(int messageId, Action<ServerMessage, Item, Room, Character> endAction = null)
        {
            // The same currentTime feeds both the checksum and the clientDateTime parameter, so
            // the two always describe the same instant.
            DateTime currentTime = SharedManager.Singleton.CurrentTime();
            // The checksum is the sum of a checksum of the access token and a checksum of the
            // time.
            int checksum = SharedManager.Singleton.ChecksumPasswordWithString(UserManager.Instance.userLogin.accessToken) +
                SharedManager.Singleton.TimeCheckSum(currentTime);
            StartCoroutine(CollectRewardCoroutine(Configuration.Instance.ServerUrl + "/MessageService/CollectReward2?messageId=" + messageId
                                                  + "&clientDateTime=" + currentTime.ToString("s")
                                                  + "&checksum=" + checksum
                                                  + "&accessToken=" + UserManager.Instance.userLogin.accessToken,
                                                  messageId, currentTime.ToString("s"), checksum, endAction));
        }

        /// <summary>
        /// Every list method only starts a download; the results reach the lists later through
        /// ReadXML and ParseXMLMessages.
        /// </summary>
        public void listMessagesInChannelFromServer(string channelKey)
        {
            StartCoroutine(DownloadMessagesCoroutine(Configuration.Instance.ServerUrl + "/MessageService/ListMessagesForChannelKey?channelKey=" + channelKey + "&accessToken=" + UserManager.Instance.userLogin.accessToken));
        }

        public void listPrivateMessagesFromServer()
        {
            StartCoroutine(DownloadMessagesCoroutine(Configuration.Instance.ServerUrl + "/MessageService/ListPrivateMessages?accessToken=" + UserManager.Instance.userLogin.accessToken));
        }

        public void listAllianceMessagesFromServer()
        {
            // The channel key is built from the user's alliance id, so AllianceId 42 gives
            // "alliance-42".
            string channelKey = string.Format("alliance-{0}", UserManager.Instance.user.AllianceId);
            StartCoroutine(DownloadMessagesCoroutine(Configuration.Instance.ServerUrl + "/MessageService/ListMessagesForChannelKey?channelKey=" + channelKey + "&accessToken=" + UserManager.Instance.userLogin.accessToken));
        }

        public void listSystemMessageFromServer()
        {
            StartCoroutine(DownloadMessagesCoroutine(Configuration.Instance.ServerUrl + "/MessageService/ListSystemMessagesForUser?accessToken=" + UserManager.Instance.userLogin.accessToken));
        }

        public void listActiveMarketplaceMessagesFromServer()
        {
			StartCoroutine(DownloadMessagesCoroutine(Configuration.Instance.ServerUrl + "/MessageService/ListActiveMarketplaceMessages?accessToken=" + UserManager.Instance.userLogin.accessToken));
        }

        IEnumerator SendMessageCoroutine(string url)
        {
            // Passing a form makes WWW send a POST instead of a GET.
            WWWForm form = new WWWForm();
            form.AddField("Content-Type", "text/xml; charset=utf-8");
            WWW w = new WWW(url, form);
            yield return w;
            Debug.Log("(MessageManager:SendMessage) Url: " + w.url.Split('?')[0]);
            Debug.Log("(MessageManager:SendMessage) Data: " + w.text);

            // Only failures reach the user, as an error popup; a successful reply is just logged.
            if (!string.IsNullOrEmpty(w.error))
            {

                Debug.Log("(MessageManager:SendMessage) Error: " + w.error);

                string xmlText = w.text;
                // The error text is whatever lies between errorMessage=" and the next quote,
                // trimmed. A reply containing errorMessage=" Too long " yields "Too long".
                ServerMessage serverMessage = (xmlText.Contains("errorMessage") ? new ServerMessage(xmlText.Split(new string[] { "errorMessage=\"" }, StringSplitOptions.None)[1].Split(new string[] { "\"" }, StringSplitOptions.None)[0].Trim()) : null);

                // The server's own message is preferred, and the localized connection-failure text
                // is the fallback.
                string errorText = serverMessage != null ? serverMessage.Message : SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Connection Failure.");
                TempSingleton<MainSceneUIManager>.Instance.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Error"), errorText, true);
            }
        }

        IEnumerator DownloadMessagesCoroutine(string url)
        {
            WWW w = new WWW(url);
            yield return w;
            Debug.Log("(MessageManager:DownloadMessages) Url: " + w.url.Split('?')[0]);
            Debug.Log("(MessageManager:DownloadMessages) Data: " + w.text);

            // A failed download is only logged, so the lists and the UI keep their current
            // contents.
            if (!string.IsNullOrEmpty(w.error))
            {
                Debug.Log("(MessageManager:DownloadMessages) Error: " + w.error);
            }
            else
            {
                // The "Messages" name and ParseXMLMessages are passed to ReadXML, which hands the
                // text on for parsing.
                ReadXML(url, null, w.text, "Messages", ParseXMLMessages);
            }
        }

        IEnumerator CollectRewardCoroutine(string url, int messageId, string dateTime, int checksum, Action<ServerMessage, Item, Room, Character> endAction = null)
        {
            WWWForm form = new WWWForm();
            // The field's value is never used; the form only makes WWW send a POST.
            form.AddField("blah", "blah");

            Debug.LogWarning(url.Split('?')[0]);
            WWW w = new WWW(url, form);
            yield return w;
            Debug.Log("(MessageManager:CollectReward2) Url: " + w.url.Split('?')[0]);
            Debug.Log("(MessageManager:CollectReward2) Data: " + w.text);
            // On a transport error the callback gets the localized connection-failure message and
            // null for the item, room and character.
            if (!string.IsNullOrEmpty(w.error))
            {
                Debug.Log("Error .. " + w.text + "12345");
                ServerMessage serverMessage = new ServerMessage(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Connection Failure."));

                if (endAction != null)
                {
                    endAction(serverMessage, null, null, null);
                }
                yield break;
            }
            else
            {
                string xmlText = w.text;

                // An errorMessage does not stop the reward elements from being parsed, so the
                // callback can get both an error and objects.
                ServerMessage serverMessage = (xmlText.Contains("errorMessage") ? new ServerMessage(xmlText.Split(new string[] { "errorMessage=\"" }, StringSplitOptions.None)[1].Split(new string[] { "\"" }, StringSplitOptions.None)[0].Trim()) : null);

                Item item = null;
                Room room = null;
                Character character = null;

                // Walks the reply node by node and picks out the elements it knows. ReadOuterXml
                // reads a whole element and moves past it, so only the fallback branch needs Read
                // to move on. If an element name repeats, the last one parsed wins.
                XmlTextReader reader = new XmlTextReader(new StringReader(w.text));
                while (!reader.EOF)
                {

                    if (reader.Name == "Item")
                    {
                        item = ItemManager.Instance.ParseItem(reader.ReadOuterXml());
                    }
                    else if (reader.Name == "Room")
                    {
						room = RoomManager.Instance.ParseRoom(reader.ReadOuterXml());
                    }
                    else if (reader.Name == "Character")
                    {
                        character = CharacterManager.Instance.ParseCharacter(reader.ReadOuterXml());
                    }
                    else if (reader.Name == "User")
                    {
                        // Only the Credits value is copied from the returned user into the current
                        // user; the rest of the parsed user is discarded.
                        UserManager.Instance.user.Credits = UserManager.Instance.ParseUser(reader.ReadOuterXml()).Credits;
                    }
                    else
                    {
                        reader.Read();
                    }
                }

                if (endAction != null)
                {
                    endAction(serverMessage, item, room, character);
                }
            }
        }
        public void ShareAllianceReplay(int allianceId, string message, int battleId, Action<ServerMessage> endAction = null)
        {
            // The alliance id, message, battle id and token go both into the query string and into
            // the POST form built by the coroutine.
            StartCoroutine(ShareAllianceReplay(Configuration.Instance.ServerUrl + "/MessageService/SendAllianceReplay?allianceId=" + allianceId
                                              + "&message=" + WWW.EscapeURL(message)
                                              + "&battleId=" + battleId
                                              + "&accessToken=" + UserManager.Instance.userLogin.accessToken, allianceId, message, battleId, endAction));
        }
        IEnumerator ShareAllianceReplay(string url, int allianceId, string message, int battleId, Action<ServerMessage> endAction = null)
        {
            WWWForm form = new WWWForm();
            form.AddField("allianceId", allianceId);
            form.AddField("message", message);
            form.AddField("battleId", battleId);
            form.AddField("accessToken", UserManager.Instance.userLogin.accessToken);


            Debug.LogWarning(url.Split('?')[0]);
            WWW w = new WWW(url, form);
            yield return w;
            Debug.LogWarning(w.text);
            if (!string.IsNullOrEmpty(w.error))
            {
                Debug.Log("Error .. " + w.text + "12345");
                ServerMessage serverMessage = new ServerMessage(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Connection Failure."));

                if (endAction != null)
                {
                    endAction(serverMessage);
                }
                yield break;
            }
            else
            {
                string xmlText = w.text;
                // Same errorMessage extraction as the other handlers. Unlike SellItem in
                // MarketManager, the callback runs directly in the coroutine, not through
                // RunActionAsync.
                ServerMessage serverMessage = (xmlText.Contains("errorMessage") ? new ServerMessage(xmlText.Split(new string[] { "errorMessage=\"" }, StringSplitOptions.None)[1].Split(new string[] { "\"" }, StringSplitOptions.None)[0].Trim()) : null);

                if (endAction != null)
                {
                    endAction(serverMessage);
                }
            }
        }

        /// <summary>
        /// A null payload is ignored. Otherwise the message goes straight to AddNewMessage on
        /// whatever thread invoked the event, with no SendTaskToMainThread step.
        /// </summary>
        void ParseJsonMessage(string data)
        {
            if (data == null)
            {
                return;
            }

            Message message = new Message();
            message.MapFromJson(data);

            AddNewMessage(message);
        }

        /// <summary>
        /// Deserializes a single message on the calling thread and defers the list update to the
        /// main thread.
        /// </summary>
        void ParseXMLMessage(string data)
        {
            if (data == null)
            {
                return;
            }

            Message message = PSObject.Deserialize<Message>(data);
            SharedManager.Singleton.SendTaskToMainThread(delegate
            {
                AddNewMessage(message);
            });
        }

        /// <summary>
        /// Parsing happens on the calling thread. All messages are then added in one main-thread
        /// task, in container order, so the delegate fires once per message.
        /// </summary>
        void ParseXMLMessages(string data)
        {
            MessageContainer messageContainer = MessageContainer.LoadFromText(data);
            SharedManager.Singleton.SendTaskToMainThread(delegate
            {
                foreach (Message message in messageContainer.messages)
                {
                    AddNewMessage(message);
                }
            });
        }

        /// <summary>
        /// newMessageDelegate fires on every call: for duplicates that were not re-added, for
        /// DeviceLogin system messages that are not stored, and for message types outside the
        /// switch. playSound is never set to false here, so only a null delegate stops the call.
        /// </summary>
        void AddNewMessage(Message message)
        {
            bool playSound = true;
            switch (message.MessageType)
            {
                case MessageType.Public:
                    if (!publicMessageList.Contains(message))
                    {
                        publicMessageList.Add(message);
                    }
                    break;
                case MessageType.Alliance:
                    if (!allianceMessageList.Contains(message))
                    {
                        allianceMessageList.Add(message);
                    }
                    break;
                case MessageType.Market:
                    if (!marketMessageList.Contains(message))
                    {
                        marketMessageList.Add(message);
                    }
                    break;
                case MessageType.Private:
                    if (!privateMessageList.Contains(message))
                    {
                        privateMessageList.Add(message);
                    }
                    break;
                case MessageType.System:

                    // System messages of the DeviceLogin activity type are kept out of the inbox,
                    // but listeners are still notified of them.
                    if (message.ActivityType == ActivityType.DeviceLogin)
                    {
                    }
                    else if (!inboxMessageList.Contains(message))
                    {
                        inboxMessageList.Add(message);
                    }

                    break;
            }

            if (playSound && newMessageDelegate != null)
            {
                newMessageDelegate(message);
            }
        }
    }
}
