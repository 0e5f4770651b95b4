// Stand-in for Fabric Crashlytics (the crash-report service): nothing is reported anywhere; what the game gives it
// is written to the log.
using UnityEngine;

namespace Fabric.Crashlytics
{
	public static class Crashlytics
	{
		public static void SetUserName(string name) { Debug.Log("Crashlytics user name: " + name); }
		public static void SetUserEmail(string email) { Debug.Log("Crashlytics user email: " + email); }
		public static void SetUserIdentifier(string identifier) { Debug.Log("Crashlytics user identifier: " + identifier); }

		public static void RecordCustomException(string name, string reason, string stackTraceString)
		{
			Debug.Log("Crashlytics exception " + name + ": " + reason + "\n" + stackTraceString);
		}
	}
}
