// Stand-in for Unity (Application, Time, Debug, Screen, Input, SystemInfo, attributes): a plain working replacement.
// Input is one finger on a phone's screen, moved by the start's commands.
// This is not a genuine Unity build, and it says so: isEditor false, genuineCheckAvailable true, genuine false.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
	public enum RuntimePlatform
	{
		IPhonePlayer = 8,
		Android = 11,
		LinuxPlayer = 13
	}

	public enum SystemLanguage
	{
		ChineseSimplified = 40,
		ChineseTraditional = 41,
		English = 10,
		French = 14,
		German = 15,
		Japanese = 22,
		Korean = 23,
		Russian = 30,
		Spanish = 34
	}

	public static class Application
	{
		static string dataPath;

		public static bool isEditor { get { return false; } }
		public static bool isPlaying { get { return true; } }
		public static bool genuineCheckAvailable { get { return true; } }
		public static bool genuine { get { return false; } }
		public static RuntimePlatform platform { get { return RuntimePlatform.LinuxPlayer; } }
		public static SystemLanguage systemLanguage { get { return SystemLanguage.English; } }
		public static string version { get { return "1.0"; } }

		/// <summary>The stand-in's own folder (settable, for tests): PlayerPrefs and the game's saved files live under it.</summary>
		public static string persistentDataPath
		{
			get
			{
				if (dataPath == null)
					dataPath = Environment.GetEnvironmentVariable("PIXELSTARSHIPS_DATA") ??
						Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "PixelStarships");
				Directory.CreateDirectory(dataPath);
				return dataPath;
			}
			set
			{
				dataPath = value;
				PlayerPrefs.Reload();
			}
		}

		public static void OpenURL(string url) { Debug.Log("OpenURL: " + url); }
		public static void Quit() { Debug.Log("Application.Quit"); }
	}

	public static class Time
	{
		public static float deltaTime { get { return Engine.DeltaTime; } }
		public static float fixedDeltaTime { get { return Engine.DeltaTime; } }
		public static float time { get { return Engine.time; } }
		public static int frameCount { get { return Engine.frameCount; } }
	}

	public static class Debug
	{
		public static bool isDebugBuild { get { return false; } }

		public static void Log(object message) { Write("", message); }
		public static void LogWarning(object message) { Write("Warning: ", message); }
		public static void LogError(object message) { Write("Error: ", message); }
		/// <summary>As Unity writes an exception: its type and message, then its stack trace.</summary>
		public static void LogException(Exception exception) { Write("", exception.GetType().Name + ": " + exception.Message + "\n" + exception.StackTrace); }

		static void Write(string level, object message) { Console.Error.WriteLine(level + message); }
	}

	public static class Screen
	{
		public static int width { get { return 1136; } }
		public static int height { get { return 640; } }
	}

	public static class SystemInfo
	{
		public static string deviceModel { get { return "Stand-in"; } }
		public static string operatingSystem { get { return Environment.OSVersion.ToString(); } }
	}

	/// <summary>
	/// One pointer, as a phone's touch with Unity's mouse simulation (no mouse: mousePresent stays false; no axes).
	/// The start moves it (Press, MoveTo, Release); each change takes effect from the next frame, one a frame, so a
	/// run repeats. Each frame the event system then sends the pointer's events (EventSystem.ProcessPointer).
	/// </summary>
	public static class Input
	{
		struct Change
		{
			public bool held, move;
			public Vector2 position;
			public GameObject target;
		}

		static readonly Queue<Change> changes = new Queue<Change>();
		static bool held, wasHeld;
		static Vector2 position, lastPosition;

		public static bool mousePresent { get { return false; } }
		public static Vector3 mousePosition { get { return position; } }
		public static int touchCount { get { return held || wasHeld ? 1 : 0; } }
		public static bool GetMouseButton(int button) { return button == 0 && held; }
		public static bool GetMouseButtonDown(int button) { return button == 0 && held && !wasHeld; }
		public static bool GetMouseButtonUp(int button) { return button == 0 && !held && wasHeld; }
		public static float GetAxis(string axisName) { return 0f; }

		public static Touch GetTouch(int index)
		{
			if (index >= touchCount)
				throw new ArgumentException("Index out of bounds.");
			TouchPhase phase = !wasHeld ? TouchPhase.Began : !held ? TouchPhase.Ended : position != lastPosition ? TouchPhase.Moved : TouchPhase.Stationary;
			return new Touch { position = position, deltaPosition = phase == TouchPhase.Began ? Vector2.zero : position - lastPosition, phase = phase };
		}

		/// <summary>Stand-in only: the finger goes down at a screen point, on an object (its EventTrigger gets the events; null: none).</summary>
		public static void Press(Vector2 at, GameObject target) { changes.Enqueue(new Change { held = true, position = at, target = target }); }

		/// <summary>Stand-in only: the held finger moves to a screen point, onto an object (it enters its EventTrigger; null: a bare point).</summary>
		public static void MoveTo(Vector2 at, GameObject target = null) { changes.Enqueue(new Change { held = true, move = true, position = at, target = target }); }

		/// <summary>Stand-in only: the finger goes up where it is.</summary>
		public static void Release() { changes.Enqueue(new Change { held = false }); }

		internal static void NextFrame()
		{
			wasHeld = held;
			lastPosition = position;
			if (changes.Count == 0)
				return;
			Change change = changes.Dequeue();
			if (change.held && !change.move ? held : !held)
				return; // a press while down, a move or a release while up: nothing happens
			if (change.held)
				position = change.position;
			held = change.held;
			EventSystems.EventSystem.ProcessPointer(change.target);
		}

		internal static void Reset()
		{
			changes.Clear();
			EventSystems.EventSystem.Reset();
			held = wasHeld = false;
			position = lastPosition = Vector2.zero;
		}
	}

	public enum TouchPhase
	{
		Began,
		Moved,
		Stationary,
		Ended,
		Canceled
	}

	public struct Touch
	{
		public Vector2 position { get; set; }
		public Vector2 deltaPosition { get; set; }
		public TouchPhase phase { get; set; }
	}

	[AttributeUsage(AttributeTargets.Field)]
	public sealed class SerializeField : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Field)]
	public sealed class HideInInspector : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
	public sealed class HeaderAttribute : Attribute
	{
		public readonly string header;
		public HeaderAttribute(string header) { this.header = header; }
	}

	[AttributeUsage(AttributeTargets.Field)]
	public sealed class RangeAttribute : Attribute
	{
		public RangeAttribute(float min, float max) { }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class RequireComponent : Attribute
	{
		public RequireComponent(Type type) { }
	}

	/// <summary>No Android runtime here: every call answers the type's default.</summary>
	public class AndroidJavaObject
	{
		public AndroidJavaObject(string className, params object[] args) { }
		public T Call<T>(string methodName, params object[] args) { return default(T); }
	}
}
