/*
 * Connects the client to Pusher realtime channels and forwards every channel message, serialized
 * to a JSON string, to one delegate. SetupPusher builds a fresh client, discarding any earlier
 * one, and its Connected handler subscribes to the public chat, user, alliance and system
 * channels. Incoming events are queued as an async action that hands the work to the main thread,
 * where, in the editor only, each message is also saved to a numbered file. Awake must run before
 * any event arrives, because the handler uses the shared manager it caches.
 */
using UnityEngine;
using System.IO;
using System;
using System.Collections.Generic;
using PusherClient;

namespace PixelStarships
{
    public class PusherManager : SingletonManager<PusherManager>
    {

        #region private members

        /// <summary>
        /// Receives the JSON text of one channel event.
        /// </summary>
        public delegate void EventReceivedDelegate (string eventString);
        /// <summary>
        /// Called only when non-null; assigning with = replaces any earlier listener.
        /// </summary>
        public EventReceivedDelegate eventReceivedDelegate;

        /// <summary>
        /// The only platforms for which isPusherAvailable is true.
        /// </summary>
        List<RuntimePlatform> supportedPlatforms = new List<RuntimePlatform> { RuntimePlatform.Android, RuntimePlatform.IPhonePlayer };
        SharedManager sharedManager;
        Pusher pusherClient;
        /// <summary>
        /// Handles to the primary channels, kept so SubscribeToPrimaryChannels can skip channels
        /// already subscribed; UnSubscribeFromAllChannels resets them to null.
        /// </summary>
        PusherClient.Channel publicChannelForLanguage;
        PusherClient.Channel pusherUserChannel;
        PusherClient.Channel allianceChannel;
        PusherClient.Channel systemChannel;

        /// <summary>
        /// Next file name for editor message dumps, counting 0, 1, 2 in arrival order; it restarts
        /// at 0 each session, which is why Start empties the folder first.
        /// </summary>
        int pusherMessageCount = 0;

        #endregion

        /// <summary>
        /// Determine if pusher should run
        /// </summary>
        /// <value><c>true</c> if is pusher available; otherwise, <c>false</c>.</value>
        public bool isPusherAvailable
        {
            get
            {
                return supportedPlatforms.Contains (Application.platform);
            }
        }

        // Use this for initialization
        void Awake ()
        {
            sharedManager = Singleton<SharedManager>.Instance;
        }

        // Use this for initialization
        void Start ()
        {

            if (SingletonManager<UserManager>.Instance.user != null && SingletonManager<UserManager>.Instance.user.Id != 0)
            {
            }

            // Editor only: an existing message folder is emptied, otherwise its Public subfolder
            // is created along with any missing parents.
            if (Application.isEditor)
            {
                if (Directory.Exists (SingletonManager<Configuration>.Instance.DeviceStoragePath + "/Data/" + SingletonManager<Configuration>.Instance.ServerName + "/PusherMessages"))
                {

                    DirectoryInfo dir = new DirectoryInfo (SingletonManager<Configuration>.Instance.DeviceStoragePath + "/Data/" + SingletonManager<Configuration>.Instance.ServerName + "/PusherMessages");
                    foreach (FileInfo file in dir.GetFiles())
                    {
                        file.Delete ();
                    }
                    
                    foreach (DirectoryInfo subDirectory in dir.GetDirectories())
                    {
                        // Recursive delete also removes Public, so HandlePusherChannelEvent
                        // recreates it before writing.
                        subDirectory.Delete (true);
                    }
                }
                else
                {
                    Directory.CreateDirectory (SingletonManager<Configuration>.Instance.DeviceStoragePath + "/Data/" + SingletonManager<Configuration>.Instance.ServerName + "/PusherMessages/Public");
                }
                
            }


        }

        void OnApplicationFocus (bool focusStatus)
        {
            // Regaining focus on a platform outside supportedPlatforms does nothing; losing focus
            // never reaches the Connect call either.
            if (focusStatus && isPusherAvailable == false)
            {
                return;
            }
            // Reconnects only a client that SetupPusher has already built.
            if (focusStatus && pusherClient != null)
            {
                pusherClient.Connect ();
            }
        }

        public override void OnDestroy ()
        {
            base.OnDestroy ();
            // SetupPusher may never have run, leaving no client to disconnect.
            if (pusherClient != null)
            {
                pusherClient.Disconnect ();
            }

        }

        public void SetupPusher ()
        {
            // On a second call the old client's handlers are detached first, so its later events
            // can no longer trigger subscriptions here, and the channel handles are cleared so the
            // new client subscribes afresh.
            bool pusherReconnect = pusherClient != null;
            if (pusherReconnect)
            {
                pusherClient.Connected -= HandleConnected;
                pusherClient.ConnectionStateChanged -= HandleConnectionStateChanged;
                UnSubscribeFromAllChannels ();
                pusherClient.Disconnect ();
            }
            // These settings are static, so they apply to the whole process.
            PusherSettings.Verbose = true;
            PusherSettings.AppKey = SingletonManager<Configuration>.Instance.PusherAPIKey;
            PusherOptions options = new PusherOptions ();
            pusherClient = new Pusher (PusherSettings.AppKey, options);
            pusherClient.Connected += HandleConnected;
            pusherClient.ConnectionStateChanged += HandleConnectionStateChanged;

            // Subscriptions are not made here but in HandleConnected once the connection is up.
            pusherClient.Connect ();
        }

        /// <summary>
        /// Needs a client from SetupPusher and a loaded user, because user.Id and AllianceId are
        /// read without a null check.
        /// </summary>
        public void SubscribeToPrimaryChannels ()
        {
            if (publicChannelForLanguage == null || !publicChannelForLanguage.IsSubscribed)
            {
                publicChannelForLanguage = pusherClient.Subscribe (SingletonManager<Configuration>.Instance.PublicChatChannel);
                publicChannelForLanguage.Bind ("message", HandlePusherChannelEvent);
            }
            
            if (pusherUserChannel == null || !pusherUserChannel.IsSubscribed)
            {
                // For example, a user with Id 42 gets the channel "user-42".
                pusherUserChannel = pusherClient.Subscribe ("user-" + SingletonManager<UserManager>.Instance.user.Id);
                pusherUserChannel.Bind ("message", HandlePusherChannelEvent);
            }

            // An AllianceId of 0 means no alliance, so no alliance channel is subscribed.
            if (SingletonManager<UserManager>.Instance.user.AllianceId != 0)
            {
                if (allianceChannel == null || !allianceChannel.IsSubscribed)
                {
                    allianceChannel = pusherClient.Subscribe ("alliance-" + SingletonManager<UserManager>.Instance.user.AllianceId);
                    allianceChannel.Bind ("message", HandlePusherChannelEvent);
                }
                
            }
            
            if (systemChannel == null || !systemChannel.IsSubscribed)
            {
                systemChannel = pusherClient.Subscribe ("system");
                systemChannel.Bind ("message", HandlePusherChannelEvent);
            }
        }
        
        /// <summary>
        /// Channels subscribed here are not kept in fields; they are removed only by
        /// UnsubscribeFromChannel or UnSubscribeFromAllChannels.
        /// </summary>
        public void SubscribeToChannel (string channelName, string eventName = "message")
        {
            PusherClient.Channel userChannel = pusherClient.Subscribe (channelName);
            userChannel.Bind (eventName, HandlePusherChannelEvent);
        }
        
        public void UnsubscribeFromChannel (string channelName)
        {
            pusherClient.Unsubscribe (channelName);
        }

        /// <summary>
        /// Without a client there is nothing to unsubscribe.
        /// </summary>
        public void UnSubscribeFromAllChannels ()
        {
            if (pusherClient == null)
            {
                return;
            }
            // Nulling the handles makes the next SubscribeToPrimaryChannels subscribe every
            // primary channel again.
            publicChannelForLanguage = null;
            pusherUserChannel = null;
            allianceChannel = null;
            systemChannel = null;

            System.Collections.Generic.Dictionary<string, PusherClient.Channel> channels = pusherClient.Channels;
            foreach (System.Collections.Generic.KeyValuePair<string, PusherClient.Channel> entry in channels)
            {
                pusherClient.Unsubscribe (entry.Key);
            }
        }
        
        //-- Public Events ---
        public void HandleConnected (object sender)
        {
            // This may run again after a reconnect; the null-or-unsubscribed checks in
            // SubscribeToPrimaryChannels prevent binding a channel twice.
            Debug.Log ("Pusher client connected, now subscribing to channels");
            SubscribeToPrimaryChannels ();
        }

        public void HandlePusherChannelEvent (object evData)
        {
            // The event is queued as an async action named "newMessage", which then passes the
            // body to the main thread, so serialization, file writes and the delegate all run
            // there.
            sharedManager.RunActionAsync ("newMessage", new System.Action (() =>
            {
                sharedManager.SendTaskToMainThread (new System.Action (() =>
                {
                    string eventString = JsonHelper.Serialize (evData);
                    Debug.Log ("Received channel message event data: " + eventString);
                    
                    if (Application.isEditor)
                    {
                        
                        // Start may have deleted the Public subfolder, so it is checked before
                        // every save.
                        if (!Directory.Exists (SingletonManager<Configuration>.Instance.DeviceStoragePath + "/Data/" + SingletonManager<Configuration>.Instance.ServerName + "/PusherMessages/Public"))
                        {
                            Directory.CreateDirectory (SingletonManager<Configuration>.Instance.DeviceStoragePath + "/Data/" + SingletonManager<Configuration>.Instance.ServerName + "/PusherMessages/Public");
                        }

                        // For example, the third message of a session is saved under the name "2".
                        SaveXml ("/PusherMessages/Public/" + pusherMessageCount, eventString);
                        pusherMessageCount++;
                    }
                    
                    // Messages are dropped silently when no listener is set.
                    if (eventReceivedDelegate != null && eventString != null)
                    {
                        eventReceivedDelegate.Invoke (eventString);
                    }
                }), true);
            }), true);
        }

        public void HandleConnectionStateChanged (object sender, ConnectionState state)
        {
            // State changes are only logged; no reconnect or resubscribe happens here.
            Debug.Log ("Pusher connection state changed to: " + state);
        }
    }

}
