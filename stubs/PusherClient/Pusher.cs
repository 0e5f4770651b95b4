// Stand-in for PusherClient (the Pusher real-time messaging client): there is no Pusher service here, so a client
// connects to nothing and delivers nothing: no connection or channel event is ever raised and no channel becomes
// subscribed. It only keeps the channels the game asks for.
using System;
using System.Collections.Generic;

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
#pragma warning disable CS0067 // nothing is ever connected, so the events are never raised
		public event ConnectedEventHandler Connected;
		public event ConnectionStateChangedEventHandler ConnectionStateChanged;
#pragma warning restore CS0067

		public Dictionary<string, Channel> Channels = new Dictionary<string, Channel>();

		public Pusher(string applicationKey, PusherOptions options) { }

		public void Connect() { }
		public void Disconnect() { }

		public Channel Subscribe(string channelName)
		{
			if (!Channels.TryGetValue(channelName, out Channel channel))
				Channels[channelName] = channel = new Channel();
			return channel;
		}

		public void Unsubscribe(string channelName) { Channels.Remove(channelName); }
	}

	public class Channel
	{
		public bool IsSubscribed { get; private set; }

		/// <summary>Takes a listener for the channel's event; no event ever arrives.</summary>
		public void Bind(string eventName, Action<object> listener) { }
	}
}
