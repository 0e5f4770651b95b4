// Stand-in for Unity's player loop: not part of Unity's API, the engine's own part of the stand-in.
// It keeps the live objects and the scenes, runs components' lives (Awake, OnEnable, Start, Update, LateUpdate,
// OnDisable, OnDestroy), coroutines and Invoke over frames of a fixed time step, clones and destroys objects,
// and makes the blank placeholders that stand for the scenes' and assets' missing contents.
// The start fills the scene table (RegisterScene, SetArrayLength) and drives RunFrames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	/// <summary>
	/// Each RunFrames step advances a fixed clock, runs pending scene loads and one input change,
	/// then Start, Update, due invokes, coroutine steps and LateUpdate over a snapshot of the live
	/// behaviours, and ends by carrying out due destroys and dropping dead entries. Placeholder
	/// filling reads the tables that the start registers; fillChain and sceneRoots let it hand back
	/// a component that is already being filled, or one already standing as a scene root, instead
	/// of making a new one.
	/// </summary>
	public static class Engine
	{
		internal sealed class SceneData
		{
			internal readonly string name;
			internal SceneData(string name) { this.name = name; }
		}

		sealed class PendingLoad
		{
			internal string name;
			internal bool additive;
			internal AsyncOperation operation;
		}

		sealed class PendingInvoke
		{
			internal MonoBehaviour target;
			internal string method;
			internal float time;
		}

		/// <summary>
		/// Game time moves a fixed 1/30 second per frame whatever the wall clock says, unlike
		/// Unity's measured frame time.
		/// </summary>
		public const float DeltaTime = 1f / 30f;

		static readonly Dictionary<string, Type[]> sceneTable = new Dictionary<string, Type[]>();
		static readonly Dictionary<string, int> arrayLengths = new Dictionary<string, int>();
		static readonly Dictionary<string, Array> arrayValues = new Dictionary<string, Array>();
		static readonly Dictionary<string, FieldObject> fieldObjects = new Dictionary<string, FieldObject>();
		static readonly Dictionary<string, Type[]> heldParts = new Dictionary<string, Type[]>();
		static readonly List<Type> leftUnset = new List<Type>();
		static readonly List<GameObject> objects = new List<GameObject>();
		static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
		static readonly List<Coroutine> coroutines = new List<Coroutine>();
		static readonly List<PendingInvoke> invokes = new List<PendingInvoke>();
		static readonly List<KeyValuePair<Object, float>> destroyQueue = new List<KeyValuePair<Object, float>>();
		static readonly List<PendingLoad> pendingLoads = new List<PendingLoad>();
		static readonly List<SceneData> loadedScenes = new List<SceneData>();
		static readonly HashSet<GameObject> sceneRoots = new HashSet<GameObject>();
		static readonly Dictionary<string, MethodInfo> methodCache = new Dictionary<string, MethodInfo>();
		static readonly List<Component> fillChain = new List<Component>();

		internal static readonly SceneData DontDestroyScene = new SceneData("DontDestroyOnLoad");
		internal static SceneData ActiveSceneData;
		internal static int frameCount;
		internal static float time;

		static Engine() { Reset(); }

		/// <summary>Clears every object, scene, timer and table: a fresh engine, as at a program's start.</summary>
		public static void Reset()
		{
			foreach (GameObject go in objects.ToArray())
			{
				go.destroyed = true;
				foreach (Component c in go.components)
					c.destroyed = true;
			}
			objects.Clear();
			behaviours.Clear();
			coroutines.Clear();
			invokes.Clear();
			destroyQueue.Clear();
			pendingLoads.Clear();
			sceneRoots.Clear();
			sceneTable.Clear();
			arrayLengths.Clear();
			arrayValues.Clear();
			fieldObjects.Clear();
			heldParts.Clear();
			leftUnset.Clear();
			loadedScenes.Clear();
			ActiveSceneData = new SceneData("Untitled");
			loadedScenes.Add(ActiveSceneData);
			frameCount = 0;
			time = 0f;
			Resources.Clear();
			Input.Reset();
			PlayerPrefs.Reload();
			// A fixed seed makes runs repeat, whereas Unity seeds its generator differently at
			// each start.
			Random.InitState(0);
		}

		/// <summary>Names a scene and the root components it holds: each gets a placeholder GameObject of its own.</summary>
		public static void RegisterScene(string name, params Type[] rootComponents) { sceneTable[name] = rootComponents; }

		/// <summary>The length a serialized array field of placeholder components starts with (empty otherwise).</summary>
		public static void SetArrayLength(Type type, string field, int length) { arrayLengths[type.Name + "." + field] = length; }

		/// <summary>The values a serialized array field of plain values (ints, say) of placeholder components starts with.</summary>
		public static void SetArrayValues(Type type, string field, Array values) { arrayValues[type.Name + "." + field] = values; }

		sealed class FieldObject
		{
			internal string name;
			internal bool root;
			internal bool active;
			internal Type[] carries;
			internal bool part;
			internal string tag;
			internal bool empty;
			internal string parent;
		}

		/// <summary>How the scene or prefab holds the object of a serialized GameObject field of placeholder components: its
		/// name, whether it is a root of the scene (else a part of its owner), whether it starts active, the component it
		/// carries (a tab panel with its script, say; or the scripts), whether it is a part of its owner though named like a prefab, and its tag.
		/// For an array field, each of its objects is so. parent names the owner's field whose object holds it (a panel's text).</summary>
		public static void DescribeField(Type type, string field, string name = null, bool root = false, bool active = true, Type[] carries = null, bool part = false, string tag = null, string parent = null)
		{
			fieldObjects[type.Name + "." + field] = new FieldObject { name = name, root = root, active = active, carries = carries, part = part, tag = tag, parent = parent };
		}

		/// <summary>A part that the object of such a field holds, carrying those components (a drop ship's reward box, say): a
		/// child named after the first.</summary>
		public static void DescribeHeldPart(Type type, string field, params Type[] carries) { heldParts[type.Name + "." + field] = carries; }

		/// <summary>Reference fields of this component type (or a kind of it) are left empty on placeholders, as the
		/// scenes and prefabs leave them: the game sets them itself at run time.</summary>
		public static void LeaveUnset(Type type) { leftUnset.Add(type); }

		/// <summary>These fields of placeholder components stay empty, as the scene or prefab leaves them (the game sets them).</summary>
		public static void LeaveUnset(Type type, params string[] fields)
		{
			foreach (string field in fields)
				fieldObjects[type.Name + "." + field] = new FieldObject { empty = true };
		}

		/// <summary>Names the type of an asset that the game loads by path alone (a material, say), or the scripts a prefab carries.</summary>
		public static void RegisterAsset(string path, params Type[] types) { Resources.RegisterAsset(path, types); }

		public static string ActiveSceneName { get { return ActiveSceneData.name; } }

		public static void RunFrames(int count)
		{
			for (int i = 0; i < count; i++)
				Frame();
		}

		static void Frame()
		{
			frameCount++;
			time += DeltaTime;
			ProcessSceneLoads();
			Input.NextFrame();
			foreach (MonoBehaviour mb in behaviours.ToArray())
			{
				if (!mb.destroyed && !mb.started && mb.isActiveAndEnabled)
				{
					mb.started = true;
					Call(mb, "Start");
				}
			}
			foreach (MonoBehaviour mb in behaviours.ToArray())
				if (!mb.destroyed && mb.started && mb.isActiveAndEnabled)
					Call(mb, "Update");
			ProcessInvokes();
			foreach (Coroutine co in coroutines.ToArray())
			{
				if (co.done)
					continue;
				if (co.owner.destroyed || !co.owner.gameObject.activeInHierarchy)
					co.done = true;
				else
					Step(co);
			}
			coroutines.RemoveAll(c => c.done);
			foreach (MonoBehaviour mb in behaviours.ToArray())
				if (!mb.destroyed && mb.started && mb.isActiveAndEnabled)
					Call(mb, "LateUpdate");
			ProcessDestroys();
			objects.RemoveAll(o => o.destroyed);
			behaviours.RemoveAll(b => b.destroyed);
		}

		#region objects and components

		internal static void Register(GameObject go)
		{
			objects.Add(go);
			foreach (Component c in go.components)
				if (c is MonoBehaviour mb)
					behaviours.Add(mb);
		}

		internal static IEnumerable<GameObject> SceneObjects() { return objects.Where(o => !o.destroyed).ToArray(); }

		internal static IEnumerable<Object> FindLive(Type type, bool includeInactive)
		{
			foreach (GameObject go in SceneObjects())
			{
				if (!includeInactive && !go.activeInHierarchy)
					continue;
				if (type.IsInstanceOfType(go))
					yield return go;
				foreach (Component c in go.components.ToArray())
					if (type.IsInstanceOfType(c) && !c.destroyed)
						yield return c;
			}
		}

		/// <summary>Adds a component; on a placeholder (fill) its reference fields start filled; one the scene or prefab
		/// carries (carried) also has its [Serializable] class fields hold blank instances, as Unity's serialization gives them.</summary>
		internal static Component AddComponent(GameObject go, Type type, bool fill, bool carried = false)
		{
			if (type == typeof(Transform))
				return go.transform;
			if (type == typeof(RectTransform) || (type.Namespace == "UnityEngine.UI" && !(go.transform is RectTransform)))
			{
				EnsureRectTransform(go);
				if (type == typeof(RectTransform))
					return go.transform;
			}
			var component = (Component)Activator.CreateInstance(type, true);
			component.go = go;
			go.components.Add(component);
			if (fill && go.placeholder)
				FillPlaceholderFields(component, carried);
			if (component is MonoBehaviour mb)
			{
				if (go.scene != null)
					behaviours.Add(mb);
				if (go.activeInHierarchy)
					Awaken(mb);
			}
			return component;
		}

		static void EnsureRectTransform(GameObject go)
		{
			if (go.transform is RectTransform)
				return;
			Transform old = go.transform;
			var rect = new RectTransform { go = go };
			rect.CopyFrom(old);
			rect.parentTransform = old.parentTransform;
			rect.children.AddRange(old.children);
			foreach (Transform child in old.children)
				child.parentTransform = rect;
			if (old.parentTransform != null)
				old.parentTransform.children[old.parentTransform.children.IndexOf(old)] = rect;
			go.components[0] = rect;
		}

		static void Awaken(MonoBehaviour mb)
		{
			if (!mb.awoken)
			{
				mb.awoken = true;
				Call(mb, "Awake");
			}
			if (mb.enabled && !mb.destroyed && mb.gameObject.activeInHierarchy)
				Call(mb, "OnEnable");
		}

		internal static void Activate(GameObject go)
		{
			foreach (Component c in go.components.ToArray())
				if (c is MonoBehaviour mb && !mb.destroyed && go.activeInHierarchy)
					Awaken(mb);
			foreach (Transform child in go.transform.children.ToArray())
				if (child.gameObject.activeSelf && go.activeInHierarchy)
					Activate(child.gameObject);
		}

		internal static void Deactivate(GameObject go)
		{
			foreach (Component c in go.components.ToArray())
			{
				if (c is MonoBehaviour mb && !mb.destroyed && mb.awoken)
				{
					if (mb.enabled)
						Call(mb, "OnDisable");
					StopCoroutines(mb, co => true);
				}
			}
			foreach (Transform child in go.transform.children.ToArray())
				if (child.gameObject.activeSelf)
					Deactivate(child.gameObject);
		}

		internal static void MoveToScene(GameObject go, SceneData scene)
		{
			if (go.scene == scene)
				return;
			bool register = go.scene == null;
			go.scene = scene;
			if (register)
				Register(go);
			foreach (Transform child in go.transform.children)
				MoveToScene(child.gameObject, scene);
		}

		internal static void MoveToDontDestroyOnLoad(GameObject root)
		{
			if (root.scene != null && root.transform.parent == null)
				MoveToScene(root, DontDestroyScene);
		}

		#endregion

		#region messages

		static MethodInfo FindMethod(Type type, string name, int maxParameters)
		{
			string key = type.FullName + ":" + name + ":" + maxParameters;
			lock (methodCache)
			{
				if (methodCache.TryGetValue(key, out MethodInfo cached))
					return cached;
				MethodInfo found = null;
				for (Type t = type; t != null && found == null; t = t.BaseType)
					found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
						.Where(m => m.Name == name && m.GetParameters().Length <= maxParameters && !m.ContainsGenericParameters)
						.OrderBy(m => m.GetParameters().Length).FirstOrDefault();
				methodCache[key] = found;
				return found;
			}
		}

		/// <summary>Calls a message method (Awake, Start, Update...) if the component's class has one.</summary>
		internal static void Call(MonoBehaviour mb, string name)
		{
			MethodInfo method = FindMethod(mb.GetType(), name, 0);
			if (method == null || method.GetParameters().Length != 0)
				return;
			// Here any message that returns an IEnumerator becomes a coroutine, Update included;
			// Unity does this for Start but not for Update.
			object result = Run(mb, method, new object[0]);
			if (result is IEnumerator routine)
				StartCoroutine(mb, routine);
		}

		internal static object Invoke(MonoBehaviour mb, string name, object value, bool required)
		{
			MethodInfo method = FindMethod(mb.GetType(), name, 1);
			if (method == null)
			{
				if (required)
					Debug.LogError(mb.GetType().Name + " has no method " + name);
				return null;
			}
			object[] args = method.GetParameters().Length == 0 ? new object[0] : new[] { value };
			return Run(mb, method, args);
		}

		static object Run(object target, MethodInfo method, object[] args)
		{
			try
			{
				return method.Invoke(target, args);
			}
			catch (TargetInvocationException e)
			{
				Debug.LogException(e.InnerException ?? e);
				return null;
			}
			catch (ArgumentException e)
			{
				Debug.LogException(e);
				return null;
			}
		}

		internal static void SendMessage(GameObject go, string name, object value, SendMessageOptions options)
		{
			bool received = false;
			foreach (Component c in go.components.ToArray())
			{
				if (c is MonoBehaviour mb && !mb.destroyed && FindMethod(mb.GetType(), name, 1) != null)
				{
					received = true;
					Invoke(mb, name, value, true);
				}
			}
			if (!received && options == SendMessageOptions.RequireReceiver)
				Debug.LogError("SendMessage " + name + " has no receiver!");
		}

		internal static void ScheduleInvoke(MonoBehaviour mb, string name, float delay)
		{
			invokes.Add(new PendingInvoke { target = mb, method = name, time = time + delay });
		}

		internal static void CancelInvoke(MonoBehaviour mb, string name) { invokes.RemoveAll(i => i.target == (object)mb && (name == null || i.method == name)); }

		static void ProcessInvokes()
		{
			foreach (PendingInvoke invoke in invokes.ToArray())
			{
				// Half a step of slack lets a call fire up to half a frame early: a 0.1 s delay
				// fires on the third frame at 1/30 s despite float rounding, whereas Unity waits
				// until its time has passed. The Contains check skips invokes that were cancelled
				// earlier in this pass.
				if (invoke.time > time + DeltaTime / 2f || !invokes.Contains(invoke))
					continue;
				invokes.Remove(invoke);
				// A scheduled method that takes one parameter is called with null here; Unity's
				// Invoke calls only parameterless methods.
				if (!invoke.target.destroyed)
					Invoke(invoke.target, invoke.method, null, true);
			}
		}

		#endregion

		#region coroutines

		sealed class NextFrame
		{
			internal static readonly NextFrame Instance = new NextFrame();
		}

		internal static Coroutine StartCoroutine(MonoBehaviour mb, IEnumerator routine, string methodName = null)
		{
			if (routine == null)
				return null;
			var co = new Coroutine(mb, routine, methodName);
			if (mb.go == null || !mb.go.activeInHierarchy)
			{
				Debug.LogError("Coroutine couldn't be started because the game object '" + mb.name + "' is inactive!");
				co.done = true;
				return co;
			}
			coroutines.Add(co);
			Step(co);
			return co;
		}

		internal static void StopCoroutines(MonoBehaviour mb, Func<Coroutine, bool> match)
		{
			foreach (Coroutine co in coroutines)
				if (co.owner == (object)mb && match(co))
					co.done = true;
		}

		static bool Ready(Coroutine co)
		{
			switch (co.waitingFor)
			{
				case NextFrame _:
					return frameCount > co.yieldFrame;
				case WaitForSeconds _:
					// This uses the same half-step slack as invokes, and never resumes in the
					// frame of the yield.
					return frameCount > co.yieldFrame && time >= co.resumeTime - DeltaTime / 2f;
				case Coroutine other:
					return other.done;
				case CustomYieldInstruction custom:
					return !custom.keepWaiting;
				case AsyncOperation operation:
					return operation.isDone;
				default:
					return true;
			}
		}

		static void Step(Coroutine co)
		{
			while (!co.done)
			{
				if (co.waitingFor != null && !Ready(co))
					return;
				co.waitingFor = null;
				IEnumerator top = co.stack.Peek();
				bool moved;
				try
				{
					moved = top.MoveNext();
				}
				catch (Exception e)
				{
					Debug.LogException(e);
					co.done = true;
					return;
				}
				if (!moved)
				{
					co.stack.Pop();
					if (co.stack.Count == 0)
						co.done = true;
					continue;
				}
				object yielded = top.Current;
				co.yieldFrame = frameCount;
				switch (yielded)
				{
					case WaitForSeconds wait:
						co.waitingFor = wait;
						co.resumeTime = time + wait.seconds;
						return;
					case Coroutine _:
					case CustomYieldInstruction _:
					case AsyncOperation _:
						co.waitingFor = yielded;
						break;
					case IEnumerator nested:
						co.stack.Push(nested);
						break;
					default:
						co.waitingFor = NextFrame.Instance;
						return;
				}
			}
		}

		#endregion

		#region destroying

		internal static void ScheduleDestroy(Object obj, float delay)
		{
			destroyQueue.Add(new KeyValuePair<Object, float>(obj, time + delay));
		}

		static void ProcessDestroys()
		{
			while (true)
			{
				var due = destroyQueue.Where(d => d.Value <= time + DeltaTime / 2f).ToArray();
				if (due.Length == 0)
					return;
				foreach (var d in due)
				{
					destroyQueue.Remove(d);
					if (!d.Key.destroyed)
						DestroyNow(d.Key);
				}
			}
		}

		internal static void DestroyNow(Object obj)
		{
			if (obj is GameObject go)
			{
				if (go.activeInHierarchy)
					Deactivate(go);
				DestroyTree(go);
				if (go.transform.parentTransform != null)
					go.transform.parentTransform.children.Remove(go.transform);
			}
			else if (obj is Transform t)
			{
				DestroyNow(t.gameObject);
			}
			else if (obj is Component c)
			{
				if (c is MonoBehaviour mb)
					DestroyBehaviour(mb, true);
				c.destroyed = true;
				c.go?.components.Remove(c);
			}
			else
			{
				obj.destroyed = true;
			}
		}

		static void DestroyTree(GameObject go)
		{
			foreach (Component c in go.components.ToArray())
			{
				if (c is MonoBehaviour mb)
					DestroyBehaviour(mb, false);
				c.destroyed = true;
			}
			go.destroyed = true;
			sceneRoots.Remove(go);
			foreach (Transform child in go.transform.children.ToArray())
				DestroyTree(child.gameObject);
		}

		static void DestroyBehaviour(MonoBehaviour mb, bool disable)
		{
			if (mb.destroyed)
				return;
			if (disable && mb.awoken && mb.enabled && mb.gameObject.activeInHierarchy)
				Call(mb, "OnDisable");
			StopCoroutines(mb, co => true);
			CancelInvoke(mb, null);
			if (mb.awoken)
				Call(mb, "OnDestroy");
			mb.destroyed = true;
		}

		#endregion

		#region instantiate

		internal static Object Clone(Object original, Transform parent, bool worldPositionStays)
		{
			if (original is Component component)
			{
				var clone = (GameObject)Clone(component.gameObject, parent, worldPositionStays);
				return clone.components[component.gameObject.components.IndexOf(component)];
			}
			if (original is GameObject source)
			{
				var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
				GameObject clone = CloneTree(source, map);
				foreach (var pair in map.ToArray())
					if (pair.Key is Component from && !(from is Transform))
						CopySerializedFields(from, pair.Value, map);
				clone.name = source.name + "(Clone)";
				if (parent != null)
				{
					clone.transform.parentTransform = parent;
					parent.children.Add(clone.transform);
					if (worldPositionStays)
						clone.transform.position = source.transform.position;
				}
				MoveToScene(clone, parent != null ? parent.go.scene : ActiveSceneData);
				if (clone.activeInHierarchy)
					Activate(clone);
				return clone;
			}
			Object copy = (Object)Activator.CreateInstance(original.GetType(), true);
			CopySerializedFields(original, copy, new Dictionary<object, object>());
			copy.name = original.name + "(Clone)";
			return copy;
		}

		static GameObject CloneTree(GameObject source, Dictionary<object, object> map)
		{
			var clone = new GameObject(source.name, null, source.placeholder)
			{
				tag = source.tag,
				layer = source.layer,
				activeSelfFlag = source.activeSelfFlag
			};
			map[source] = clone;
			if (source.transform is RectTransform sourceRect)
			{
				EnsureRectTransform(clone);
				((RectTransform)clone.transform).CopyRectFrom(sourceRect);
			}
			clone.transform.CopyFrom(source.transform);
			map[source.transform] = clone.transform;
			foreach (Component c in source.components.Skip(1))
			{
				if (c.destroyed)
					continue;
				var copy = (Component)Activator.CreateInstance(c.GetType(), true);
				copy.go = clone;
				if (c is Behaviour b)
					((Behaviour)copy).SetEnabledSilently(b.enabled);
				clone.components.Add(copy);
				map[c] = copy;
			}
			foreach (Transform child in source.transform.children)
			{
				GameObject childClone = CloneTree(child.gameObject, map);
				childClone.transform.parentTransform = clone.transform;
				clone.transform.children.Add(childClone.transform);
			}
			return clone;
		}

		static void CopySerializedFields(object from, object to, Dictionary<object, object> map)
		{
			foreach (FieldInfo field in SerializedFields(from.GetType()))
				field.SetValue(to, CopyValue(field.GetValue(from), field.FieldType, map, 0));
		}

		static object CopyValue(object value, Type type, Dictionary<object, object> map, int depth)
		{
			if (value == null)
				return null;
			if (value is Object obj)
				return map.TryGetValue(obj, out object mapped) ? mapped : obj;
			if (value is Array array)
			{
				Type element = type.IsArray ? type.GetElementType() : typeof(object);
				Array result = Array.CreateInstance(element, array.Length);
				for (int i = 0; i < array.Length; i++)
					result.SetValue(CopyValue(array.GetValue(i), element, map, depth + 1), i);
				return result;
			}
			Type valueType = value.GetType();
			if (valueType.IsGenericType && valueType.GetGenericTypeDefinition() == typeof(List<>))
			{
				var list = (IList)Activator.CreateInstance(valueType);
				Type element = valueType.GetGenericArguments()[0];
				foreach (object item in (IList)value)
					list.Add(CopyValue(item, element, map, depth + 1));
				return list;
			}
			if (!valueType.IsValueType && valueType != typeof(string) && IsSerializableClass(valueType) && depth < 8)
			{
				object copy = Activator.CreateInstance(valueType, true);
				foreach (FieldInfo field in SerializedFields(valueType))
					field.SetValue(copy, CopyValue(field.GetValue(value), field.FieldType, map, depth + 1));
				return copy;
			}
			// Value types and strings copy as they are; any other reference, such as a Dictionary
			// that Unity would not serialize, is shared with the original here, whereas Unity's
			// copy keeps the clone's own initializer value.
			return value;
		}

		static bool IsSerializableClass(Type type)
		{
			return type.IsDefined(typeof(SerializableAttribute), false) && !type.IsAbstract
				&& type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null;
		}

		/// <summary>The fields Unity would serialize: public or [SerializeField], neither static, readonly nor [NonSerialized].</summary>
		static IEnumerable<FieldInfo> SerializedFields(Type type)
		{
			for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
			{
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (f.IsInitOnly || f.IsNotSerialized || f.FieldType.IsPointer || typeof(Delegate).IsAssignableFrom(f.FieldType))
						continue;
					if (f.IsPublic || f.IsDefined(typeof(SerializeField), false))
						yield return f;
				}
			}
		}

		#endregion

		#region placeholders

		/// <summary>A blank GameObject standing for a missing asset or scene object: a part of its owner, or an asset of its own
		/// (in no scene).</summary>
		internal static GameObject CreatePlaceholder(string name, GameObject owner, bool asset)
		{
			var go = new GameObject(name, null, true);
			if (!asset && owner != null)
			{
				go.transform.parentTransform = owner.transform;
				owner.transform.children.Add(go.transform);
				if (owner.scene != null)
					MoveToScene(go, owner.scene);
			}
			return go;
		}

		static void FillPlaceholderFields(Component component, bool carried)
		{
			fillChain.Add(component);
			try
			{
				foreach (FieldInfo field in SerializedFields(component.GetType()))
				{
					if (Described(component.GetType(), field.Name)?.empty == true)
						continue;
					Type type = field.FieldType;
					object current = field.GetValue(component);
					if (current is Array initialized && typeof(Object).IsAssignableFrom(type.GetElementType()))
					{
						for (int i = 0; i < initialized.Length; i++)
							if (initialized.GetValue(i) == null)
								initialized.SetValue(PlaceholderFor(type.GetElementType(), field.Name + i, component.gameObject), i);
						continue;
					}
					if (current != null && !(current is Object o && o.destroyed))
						continue;
					if (type == typeof(string))
						field.SetValue(component, "");
					else if (typeof(Object).IsAssignableFrom(type))
					{
						FieldObject described = Described(component.GetType(), field.Name);
						object placeholder;
						if (described != null && described.root && type == typeof(GameObject))
						{
							var root = new GameObject(described.name ?? field.Name, null, true);
							if (component.gameObject.scene != null)
								MoveToScene(root, component.gameObject.scene);
							placeholder = root;
						}
						else
							placeholder = PlaceholderFor(type, described?.name ?? field.Name, component.gameObject, described != null && described.part);
						DescribeObject(placeholder as GameObject, described);
						if (placeholder is GameObject holder && heldParts.TryGetValue(component.GetType().Name + "." + field.Name, out Type[] held))
						{
							GameObject part = CreatePlaceholder(held[0].Name, holder, false);
							foreach (Type script in held)
								part.AddComponent(script);
						}
						field.SetValue(component, placeholder);
					}
					else if (type.IsArray && type.GetArrayRank() == 1)
						field.SetValue(component, PlaceholderArray(type.GetElementType(), component.GetType(), field.Name, component.gameObject));
					else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
						field.SetValue(component, Activator.CreateInstance(type));
					else if (carried && IsSerializableClass(type))
						field.SetValue(component, Blank(type, 1));
				}
				// A part held by another part of the owner (a panel's text) goes under it, so that it hides with it.
				foreach (FieldInfo field in SerializedFields(component.GetType()))
				{
					string parent = Described(component.GetType(), field.Name)?.parent;
					Transform part = parent == null ? null : (field.GetValue(component) as GameObject)?.transform ?? (field.GetValue(component) as Component)?.transform;
					object holder = parent == null ? null : SerializedFields(component.GetType()).FirstOrDefault(f => f.Name == parent)?.GetValue(component);
					Transform holderTransform = (holder as GameObject)?.transform ?? (holder as Component)?.transform;
					if (part != null && holderTransform != null && part.parent == component.transform)
						part.SetParent(holderTransform, false);
				}
			}
			finally
			{
				fillChain.Remove(component);
			}
		}

		static FieldObject Described(Type owner, string field)
		{
			FieldObject described = null;
			for (Type t = owner; t != null && described == null; t = t.BaseType)
				fieldObjects.TryGetValue(t.Name + "." + field, out described);
			return described;
		}

		static void DescribeObject(GameObject go, FieldObject described)
		{
			if (go == null || described == null)
				return;
			go.activeSelfFlag = described.active;
			go.tag = described.tag ?? go.tag;
			foreach (Type script in described.carries ?? Type.EmptyTypes)
				if (!go.components.Any(c => script.IsInstanceOfType(c)))
					AddComponent(go, script, true, true);
		}

		/// <summary>A blank instance of a [Serializable] class, as Unity's serialization makes it: texts empty, lists and
		/// arrays empty, nested serializable classes blank (to Unity's depth limit), object references empty.</summary>
		static object Blank(Type type, int depth)
		{
			object blank = Activator.CreateInstance(type, true);
			foreach (FieldInfo field in SerializedFields(type))
			{
				Type t = field.FieldType;
				if (field.GetValue(blank) != null)
					continue;
				if (t == typeof(string))
					field.SetValue(blank, "");
				else if (t.IsArray && t.GetArrayRank() == 1)
					field.SetValue(blank, Array.CreateInstance(t.GetElementType(), 0));
				else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
					field.SetValue(blank, Activator.CreateInstance(t));
				else if (depth < 7 && !typeof(Object).IsAssignableFrom(t) && IsSerializableClass(t))
					field.SetValue(blank, Blank(t, depth + 1));
			}
			return blank;
		}

		static Array PlaceholderArray(Type element, Type owner, string field, GameObject go)
		{
			if (arrayValues.TryGetValue(owner.Name + "." + field, out Array values))
				return (Array)values.Clone();
			int length = 0;
			for (Type t = owner; t != null && length == 0; t = t.BaseType)
				arrayLengths.TryGetValue(t.Name + "." + field, out length);
			Array array = Array.CreateInstance(element, length);
			if (typeof(Object).IsAssignableFrom(element))
				for (int i = 0; i < length; i++)
				{
					array.SetValue(PlaceholderFor(element, field + i, go), i);
					DescribeObject((array.GetValue(i) as Component)?.gameObject ?? array.GetValue(i) as GameObject, Described(owner, field));
				}
			else if (element == typeof(string))
				for (int i = 0; i < length; i++)
					array.SetValue("", i);
			return array;
		}

		static object PlaceholderFor(Type type, string name, GameObject owner, bool sceneField = false)
		{
			// A field named for a prefab refers to an asset of its own; any other object is a part of its owner (of the
			// scene, or of the prefab the owner belongs to, so that a copy of the prefab holds its own).
			bool asset = !sceneField && name.IndexOf("prefab", StringComparison.OrdinalIgnoreCase) >= 0;
			if (type == typeof(GameObject) || type == typeof(Object))
				return CreatePlaceholder(name, owner, asset);
			if (type == typeof(Transform) || type == typeof(RectTransform))
				return CreatePlaceholder(name, owner, asset).transform;
			if (typeof(Component).IsAssignableFrom(type))
			{
				if (type.IsAbstract || leftUnset.Any(t => t.IsAssignableFrom(type)))
					return null;
				// A field of the type being filled, reached directly or through nested
				// placeholders, gets that component back instead of a new one, which would
				// otherwise recurse without end.
				Component inChain = fillChain.LastOrDefault(c => c.GetType() == type);
				if (inChain != null)
					return inChain;
				// A type that is registered as a scene root is shared: the field gets the live
				// root component, or null before its scene has loaded, rather than a copy of its
				// own.
				if (IsSceneRootType(type))
					return sceneRoots.SelectMany(r => r.components).FirstOrDefault(c => c.GetType() == type && !c.destroyed);
				return AddComponent(CreatePlaceholder(name, owner, asset), type, true, true);
			}
			if (type.IsAbstract || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null)
				return null;
			var blank = (Object)Activator.CreateInstance(type, true);
			blank.name = name;
			return blank;
		}

		static bool IsSceneRootType(Type type)
		{
			foreach (Type[] roots in sceneTable.Values)
				if (roots.Contains(type))
					return true;
			return false;
		}

		#endregion

		#region scenes

		internal static SceneData[] LoadedScenes { get { return loadedScenes.ToArray(); } }

		internal static AsyncOperation RequestLoad(string name, bool additive)
		{
			// Progress sits at 0.9, as Unity's does while activation is held back; here the whole
			// load runs at the start of the next frame once allowSceneActivation is true, with no
			// loading frames in between.
			var load = new PendingLoad { name = name, additive = additive, operation = new AsyncOperation { progressValue = 0.9f } };
			pendingLoads.Add(load);
			return load.operation;
		}

		static void ProcessSceneLoads()
		{
			foreach (PendingLoad load in pendingLoads.ToArray())
			{
				if (!load.operation.allowSceneActivation)
					continue;
				pendingLoads.Remove(load);
				LoadNow(load.name, load.additive);
				load.operation.finished = true;
			}
		}

		internal static SceneData FindLoaded(string name) { return loadedScenes.LastOrDefault(s => s.name == name); }

		internal static void SetActiveScene(SceneData scene)
		{
			if (scene != null && loadedScenes.Contains(scene))
				ActiveSceneData = scene;
		}

		internal static void Unload(SceneData scene)
		{
			if (scene == null || scene == DontDestroyScene || !loadedScenes.Contains(scene))
				return;
			foreach (GameObject go in SceneObjects().Where(o => o.scene == scene && o.transform.parent == null))
				DestroyNow(go);
			loadedScenes.Remove(scene);
			// Unity refuses to unload the last loaded scene; here it is unloaded, and a new scene
			// named Untitled becomes active.
			if (ActiveSceneData == scene)
				ActiveSceneData = loadedScenes.LastOrDefault(s => s != DontDestroyScene) ?? new SceneData("Untitled");
		}

		static void LoadNow(string name, bool additive)
		{
			if (!sceneTable.TryGetValue(name, out Type[] rootTypes))
			{
				Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings");
				return;
			}
			if (!additive)
			{
				foreach (GameObject go in SceneObjects().Where(o => o.scene != DontDestroyScene && o.transform.parent == null))
					DestroyNow(go);
				loadedScenes.RemoveAll(s => s != DontDestroyScene);
			}
			var scene = new SceneData(name);
			loadedScenes.Add(scene);
			if (!additive)
				ActiveSceneData = scene;
			var roots = new List<GameObject>();
			// Unity rebuilds a scene from its saved objects; here each root is a blank placeholder
			// that holds only its registered component, kept inactive until every root's fields
			// are filled, so that no Awake sees an empty reference.
			foreach (Type type in rootTypes)
			{
				var go = new GameObject(type.Name, null, true);
				go.activeSelfFlag = false;
				AddComponent(go, type, false);
				MoveToScene(go, scene);
				sceneRoots.Add(go);
				roots.Add(go);
			}
			foreach (GameObject go in roots)
				FillPlaceholderFields(go.components[1], true);
			foreach (GameObject go in roots)
				if (!go.destroyed)
					go.SetActive(true);
		}

		#endregion

		/// <summary>The texts the screen shows: every active Text and InputField of the loaded scenes, in hierarchy order.</summary>
		public static List<string> ScreenTexts()
		{
			var texts = new List<string>();
			foreach (GameObject root in SceneObjects().Where(o => o.transform.parent == null))
				CollectTexts(root, texts);
			return texts;
		}

		static void CollectTexts(GameObject go, List<string> texts)
		{
			if (!go.activeInHierarchy)
				return;
			foreach (Component c in go.components)
			{
				string text = c is UI.Text t && t.enabled ? t.text : c is UI.InputField f && f.enabled ? f.text : null;
				if (!string.IsNullOrEmpty(text))
					texts.Add(text);
			}
			foreach (Transform child in go.transform.children)
				CollectTexts(child.gameObject, texts);
		}
	}
}
