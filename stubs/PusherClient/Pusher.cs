// Stand-in for PusherClient (the Pusher real-time messaging client): there is no Pusher service here, so the
// game-server stand-in holds each channel's messages (its Pusher/{channel}.xml, asked for at /Pusher/{channel} of the
// server named by PIXELSTARSHIPS_SERVER). A connection is made on the frame loop the frame after Connect; from then on
// it asks, once a second, for the messages of each subscribed channel, and hands each message it has not handed yet
// to the listeners bound to its event (the element's name), as the event's data: its attributes, by name. A message
// whose `After` attribute gives a number of seconds comes that long after the channel's first answer (a message that
// a player sends later on), and those behind it wait for it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using UnityEngine;

namespace PusherClient
{
	public static class PusherSettings
	{
		public static bool Verbose;
		public static string AppKey = "";
	}

	public class PusherOptions
	{
	}

	public enum ConnectionState
	{
		Initialized,
		Connecting,
		Connected,
		Disconnected
	}

	public delegate void ConnectedEventHandler(object sender);
	public delegate void ConnectionStateChangedEventHandler(object sender, ConnectionState state);

	public class Pusher
	{
		public event ConnectedEventHandler Connected;
		public event ConnectionStateChangedEventHandler ConnectionStateChanged;

		public Dictionary<string, Channel> Channels = new Dictionary<string, Channel>();

		ConnectionState state = ConnectionState.Initialized;
		PusherConnection connection;

		public Pusher(string applicationKey, PusherOptions options) { }

		public void Connect()
		{
			if (connection != null)
				return;
			var holder = new GameObject("Pusher");
			UnityEngine.Object.DontDestroyOnLoad(holder);
			connection = holder.AddComponent<PusherConnection>();
			connection.StartCoroutine(Run());
		}

		public void Disconnect()
		{
			if (connection != null)
				UnityEngine.Object.Destroy(connection.gameObject);
			connection = null;
			ChangeState(ConnectionState.Disconnected);
		}

		void ChangeState(ConnectionState newState)
		{
			if (state == newState)
				return;
			state = newState;
			ConnectionStateChanged?.Invoke(this, state);
		}

		IEnumerator Run()
		{
			ChangeState(ConnectionState.Connecting);
			yield return null;
			ChangeState(ConnectionState.Connected);
			Connected?.Invoke(this);
			string server = Environment.GetEnvironmentVariable("PIXELSTARSHIPS_SERVER");
			server = (string.IsNullOrEmpty(server) ? "http://127.0.0.1:8080" : server).TrimEnd('/');
			while (true)
			{
				foreach (KeyValuePair<string, Channel> channel in Channels.ToArray())
				{
					var www = new WWW(server + "/Pusher/" + WWW.EscapeURL(channel.Key));
					yield return www;
					if (www.error == null && Channels.ContainsValue(channel.Value))
						channel.Value.Deliver(www.text);
				}
				yield return new WaitForSeconds(1f);
			}
		}

		public Channel Subscribe(string channelName)
		{
			if (!Channels.TryGetValue(channelName, out Channel channel))
				Channels[channelName] = channel = new Channel();
			return channel;
		}

		public void Unsubscribe(string channelName) { Channels.Remove(channelName); }
	}

	/// <summary>Keeps a connection's work on the frame loop.</summary>
	public class PusherConnection : MonoBehaviour
	{
	}

	public class Channel
	{
		readonly List<KeyValuePair<string, Action<object>>> listeners = new List<KeyValuePair<string, Action<object>>>();
		int delivered;
		float subscribedAt;

		public bool IsSubscribed { get; private set; }

		public void Bind(string eventName, Action<object> listener) { listeners.Add(new KeyValuePair<string, Action<object>>(eventName, listener)); }

		/// <summary>Hands the listeners the channel's messages (the server's answer) that were not handed yet.</summary>
		internal void Deliver(string xml)
		{
			if (!IsSubscribed)
				subscribedAt = Time.time;
			IsSubscribed = true;
			XElement[] messages;
			try
			{
				messages = XDocument.Parse(xml).Root.Elements().ToArray();
			}
			catch (System.Xml.XmlException)
			{
				return;
			}
			for (; delivered < messages.Length; delivered++)
			{
				XElement message = messages[delivered];
				if (float.TryParse((string)message.Attribute("After"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float after)
					&& Time.time < subscribedAt + after)
					break;
				Dictionary<string, object> data = message.Attributes().ToDictionary(a => a.Name.LocalName, a => (object)a.Value);
				foreach (KeyValuePair<string, Action<object>> listener in listeners.ToArray())
					if (listener.Key == message.Name.LocalName)
						listener.Value(data);
			}
		}
	}
}
