// Stand-in for Unity (UnityEngine.GameObject): a plain working replacement so that the game's code runs.
// A placeholder GameObject stands for an asset or scene object that this build doesn't have: it answers the
// engine's components and the children that the code looks up on it with blank ones; it carries a game script only
// where the game adds it or the start's table says the scene or prefab carries it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public sealed class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();
		internal bool activeSelfFlag = true;
		internal Engine.SceneData scene;
		internal bool placeholder;
		public string tag = "Untagged";
		public int layer;

		public GameObject() : this("New Game Object") { }

		public GameObject(string name, params Type[] components) : this(name, Engine.ActiveSceneData, false)
		{
			foreach (Type type in components)
				AddComponent(type);
		}

		internal GameObject(string name, Engine.SceneData scene, bool placeholder)
		{
			this.name = name;
			this.scene = scene;
			this.placeholder = placeholder;
			Transform t = placeholder ? new RectTransform() : new Transform();
			t.go = this;
			this.components.Add(t);
			if (scene != null)
				Engine.Register(this);
		}

		public Transform transform { get { return (Transform)components[0]; } }
		public GameObject gameObject { get { return this; } }
		public bool activeSelf { get { return activeSelfFlag; } }

		public bool activeInHierarchy
		{
			get
			{
				if (destroyed || !activeSelfFlag || scene == null)
					return false;
				Transform parent = transform.parent;
				return parent == null || parent.gameObject.activeInHierarchy;
			}
		}


		public void SetActive(bool value)
		{
			if (value == activeSelfFlag)
				return;
			bool before = activeInHierarchy;
			activeSelfFlag = value;
			bool after = activeInHierarchy;
			if (!before && after)
				Engine.Activate(this);
			else if (before && !after)
				Engine.Deactivate(this);
		}

		public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
		public Component AddComponent(Type type) { return Engine.AddComponent(this, type, true); }

		public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }

		/// <summary>
		/// Unity returns null when the object has no such component; here a placeholder instead
		/// gets an engine component added by the lookup itself, and that component is returned.
		/// </summary>
		public Component GetComponent(Type type)
		{
			foreach (Component c in components)
				if (type.IsInstanceOfType(c) && !c.destroyed)
					return c;
			// The engine's own parts (Image, Text, Button...) that a scene object has; a game script only where it was put.
			if (placeholder && typeof(Component).IsAssignableFrom(type) && !type.IsAbstract && type.Assembly == typeof(GameObject).Assembly)
				return AddComponent(type);
			return null;
		}

		public T[] GetComponents<T>() { return components.Where(c => c is T && !c.destroyed).Cast<T>().ToArray(); }

		public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }

		public T GetComponentInChildren<T>(bool includeInactive)
		{
			T found = GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
			if (found == null && placeholder)
				found = GetComponent<T>();
			return found;
		}

		public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }

		public T[] GetComponentsInChildren<T>(bool includeInactive)
		{
			var result = new List<T>();
			Collect(this, includeInactive, result);
			return result.ToArray();
		}

		static void Collect<T>(GameObject go, bool includeInactive, List<T> result)
		{
			if (!includeInactive && !go.activeInHierarchy && go.scene != null)
				return;
			result.AddRange(go.GetComponents<T>());
			foreach (Transform child in go.transform.children.ToArray())
				Collect(child.gameObject, includeInactive, result);
		}

		public T GetComponentInParent<T>()
		{
			for (Transform t = transform; t != null; t = t.parent)
			{
				T found = t.gameObject.GetComponents<T>().FirstOrDefault();
				if (found != null)
					return found;
			}
			return placeholder ? GetComponent<T>() : default(T);
		}

		public bool CompareTag(string tag) { return this.tag == tag; }

		public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
		{
			Engine.SendMessage(this, methodName, value, options);
		}

		public void SendMessage(string methodName, SendMessageOptions options) { SendMessage(methodName, null, options); }

		public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
		{
			Engine.SendMessage(this, methodName, parameter, SendMessageOptions.DontRequireReceiver);
			foreach (Transform child in transform.children.ToArray())
				child.gameObject.BroadcastMessage(methodName, parameter, options);
		}

		/// <summary>
		/// Only the whole name is compared, so a slash-separated path, which Unity's Find follows
		/// down the hierarchy, finds nothing here.
		/// </summary>
		public static GameObject Find(string name)
		{
			foreach (GameObject go in Engine.SceneObjects())
				if (go.activeInHierarchy && go.name == name)
					return go;
			return null;
		}

		public static GameObject[] FindGameObjectsWithTag(string tag)
		{
			return Engine.SceneObjects().Where(go => go.activeInHierarchy && go.tag == tag).ToArray();
		}

	}

	public enum SendMessageOptions
	{
		RequireReceiver,
		DontRequireReceiver
	}
}
