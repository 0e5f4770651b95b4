// Stand-in for OneSignal (the push-notification service): it takes the game's set-up and never delivers a notification.
public static class OneSignal
{
	public enum OSInFocusDisplayOption
	{
		None,
		InAppAlert,
		Notification
	}

	public delegate void NotificationOpened(OSNotificationOpenedResult result);

	public static OSInFocusDisplayOption inFocusDisplayType = OSInFocusDisplayOption.InAppAlert;

	public static UnityBuilder StartInit(string appId) { return new UnityBuilder { appId = appId }; }

	public class UnityBuilder
	{
		public string appId;
		public NotificationOpened notificationOpenedDelegate;

		public UnityBuilder HandleNotificationOpened(NotificationOpened inNotificationOpenedDelegate)
		{
			notificationOpenedDelegate = inNotificationOpenedDelegate;
			return this;
		}

		public void EndInit() { }
	}
}

public class OSNotificationOpenedResult
{
}
