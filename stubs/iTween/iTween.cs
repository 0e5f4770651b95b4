// Stand-in for iTween (the tweening plug-in): each tween is an iTween component added to its target GameObject that
// moves, scales, colours, shakes or counts a value from/to over "time" seconds after "delay", stepped each frame in
// Update by Time.deltaTime along its ease curve; "onupdate" gets the current value (ValueTo) and, at the end,
// "oncomplete" is sent by name to "oncompletetarget" (default: the target) with "oncompleteparams".
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Launch stores the arguments on a new component, Begin reads the start and end values once the
/// delay has passed, and Update eases and applies them each frame until Dispose removes the
/// component.
/// </summary>
public class iTween : MonoBehaviour
{
	/// <summary>
	/// iTween defines many more curves, among them easeInQuad, spring and easeInBounce; only these
	/// exist in this stub, and ParseEase turns any other name into linear.
	/// </summary>
	public enum EaseType
	{
		linear,
		easeInQuart,
		easeOutQuart,
		easeInExpo,
		easeOutExpo,
		easeOutCirc,
		easeInOutCirc,
		easeInOutBack
	}

	public bool isRunning;

	string kind;
	Hashtable args;
	string tweenName;
	float delay;
	float duration;
	float waited;
	float elapsed;
	EaseType ease;
	bool isLocal;
	bool stopped;
	object from;
	object to;
	Vector3 origin;
	Vector3 applied;
	Graphic graphic;

	/// <summary>
	/// iTween logs an error and returns null when given an odd number of arguments; this stub drops
	/// the unpaired last one and returns the table.
	/// </summary>
	public static Hashtable Hash(params object[] args)
	{
		var table = new Hashtable(args.Length / 2);
		for (int i = 0; i + 1 < args.Length; i += 2)
			table[args[i]] = args[i + 1];
		return table;
	}

	public static void MoveTo(GameObject target, Vector3 position, float time) { MoveTo(target, Hash("position", position, "time", time)); }
	public static void MoveTo(GameObject target, Hashtable args) { Launch(target, args, "moveto"); }
	public static void MoveBy(GameObject target, Hashtable args) { Launch(target, args, "moveby"); }
	public static void ScaleTo(GameObject target, Vector3 scale, float time) { ScaleTo(target, Hash("scale", scale, "time", time)); }
	public static void ScaleTo(GameObject target, Hashtable args) { Launch(target, args, "scale"); }
	public static void ScaleFrom(GameObject target, Vector3 scale, float time) { ScaleFrom(target, Hash("scale", scale, "time", time)); }

	/// <summary>Jumps to the given scale at once and tweens back to the scale the target had.</summary>
	public static void ScaleFrom(GameObject target, Hashtable args)
	{
		args = Clean(args);
		Vector3 original = target.transform.localScale;
		target.transform.localScale = Axes(args, "scale", original);
		args["scale"] = original;
		args.Remove("x");
		args.Remove("y");
		args.Remove("z");
		Launch(target, args, "scale");
	}

	public static void ColorTo(GameObject target, Color color, float time) { ColorTo(target, Hash("color", color, "time", time)); }
	public static void ColorTo(GameObject target, Hashtable args) { Launch(target, args, "color"); }
	public static void ValueTo(GameObject target, Hashtable args) { Launch(target, args, "value"); }
	public static void ShakePosition(GameObject target, Hashtable args) { Launch(target, args, "shakeposition"); }
	public static void ShakeRotation(GameObject target, Hashtable args) { Launch(target, args, "shakerotation"); }

	public static void Stop(GameObject target) { Stop(target, false); }

	public static void Stop(GameObject target, bool includechildren)
	{
		foreach (iTween tween in target.GetComponents<iTween>())
			tween.Dispose();
		if (includechildren)
			foreach (Transform child in target.transform)
				Stop(child.gameObject, true);
	}

	public static void StopByName(GameObject target, string name)
	{
		foreach (iTween tween in target.GetComponents<iTween>())
			if (tween.tweenName == name)
				tween.Dispose();
	}

	/// <summary>
	/// Keys that iTween honours, such as "looptype", "onstart" and "space", are never read in this
	/// stub, so they have no effect here.
	/// </summary>
	static void Launch(GameObject target, Hashtable args, string kind)
	{
		iTween tween = target.AddComponent<iTween>();
		tween.kind = kind;
		tween.args = Clean(args);
		tween.tweenName = tween.args["name"] as string;
		tween.delay = Number(tween.args["delay"], 0f);
		tween.duration = Number(tween.args["time"], 1f);
		tween.isLocal = tween.args["islocal"] is bool local && local;
		tween.ease = ParseEase(tween.args["easetype"]);
	}

	/// <summary>The arguments with their keys read regardless of case ("easeType" is "easetype").</summary>
	static Hashtable Clean(Hashtable args) { return new Hashtable(args, StringComparer.OrdinalIgnoreCase); }

	static float Number(object value, float fallback) { return value is IConvertible ? Convert.ToSingle(value) : fallback; }

	static EaseType ParseEase(object value)
	{
		if (value == null)
			return EaseType.easeOutExpo;
		if (value is EaseType ease)
			return ease;
		return Enum.TryParse(value.ToString(), true, out ease) ? ease : EaseType.linear;
	}

	/// <summary>The vector given under key (if any), with "x", "y", "z" overriding its axes.</summary>
	static Vector3 Axes(Hashtable args, string key, Vector3 current)
	{
		Vector3 v = args[key] is Vector3 given ? given : args[key] is Vector2 flat ? (Vector3)flat : current;
		v.x = Number(args["x"], v.x);
		v.y = Number(args["y"], v.y);
		v.z = Number(args["z"], v.z);
		return v;
	}

	Vector3 Position
	{
		get { return isLocal ? transform.localPosition : transform.position; }
		set { if (isLocal) transform.localPosition = value; else transform.position = value; }
	}

	void Begin()
	{
		isRunning = true;
		switch (kind)
		{
			case "moveto":
				from = Position;
				to = Axes(args, "position", Position);
				break;
			case "moveby":
				from = Vector3.zero;
				to = Axes(args, "amount", Vector3.zero);
				break;
			case "scale":
				from = transform.localScale;
				to = Axes(args, "scale", transform.localScale);
				break;
			case "color":
				// iTween's ColorTo tints a renderer, light, GUIText or GUITexture; this stub tints
				// only a UI Graphic and leaves everything else unchanged.
				graphic = GetComponent<Graphic>() ?? GetComponent<Image>();
				from = graphic != null ? graphic.color : Color.white;
				to = args["color"] is Color color ? color : from;
				break;
			case "value":
				from = args["from"];
				to = args["to"];
				if (from is Vector2 || to is Vector2 || from is Vector3 || to is Vector3 || from is Color || to is Color)
					break;
				from = Number(from, 0f);
				to = Number(to, 0f);
				break;
			case "shakeposition":
				origin = Position;
				to = Axes(args, "amount", Vector3.zero);
				break;
			case "shakerotation":
				origin = transform.localEulerAngles;
				to = Axes(args, "amount", Vector3.zero);
				break;
		}
		if (args["speed"] != null && from is Vector3 start && to is Vector3 end)
			duration = Vector3.Distance(start, end) / Number(args["speed"], 1f);
	}

	void Update()
	{
		if (args == null)
		{
			// A copy made by Instantiate of an object while it was tweened: the tween stays with the original.
			Destroy(this);
			return;
		}
		if (stopped)
			return;
		if (!isRunning)
		{
			waited += Time.deltaTime;
			if (waited < delay)
				return;
			Begin();
		}
		elapsed += Time.deltaTime;
		bool done = duration <= 0f || elapsed >= duration;
		float t = done ? 1f : Ease(ease, elapsed / duration);
		Apply(t, done);
		if (kind == "value")
			Send(args["onupdatetarget"] as GameObject ?? gameObject, args["onupdate"] as string, Between(from, to, t));
		if (!done)
			return;
		Dispose();
		Send(args["oncompletetarget"] as GameObject ?? gameObject, args["oncomplete"] as string, args["oncompleteparams"]);
	}

	void Apply(float t, bool done)
	{
		switch (kind)
		{
			case "moveto":
				Position = (Vector3)Between(from, to, t);
				break;
			case "moveby":
				Vector3 offset = (Vector3)Between(from, to, t);
				transform.position += offset - applied;
				applied = offset;
				break;
			case "scale":
				transform.localScale = (Vector3)Between(from, to, t);
				break;
			case "color":
				if (graphic != null)
					graphic.color = (Color)Between(from, to, t);
				break;
			case "shakeposition":
				Position = done ? origin : origin + Shake((Vector3)to, elapsed / duration);
				break;
			case "shakerotation":
				transform.localEulerAngles = done ? origin : origin + Shake((Vector3)to, elapsed / duration);
				break;
		}
	}

	/// <summary>A random offset within the amount, dying down as the shake goes on.</summary>
	static Vector3 Shake(Vector3 amount, float progress)
	{
		Vector3 range = amount * (1f - progress);
		return new Vector3(UnityEngine.Random.Range(-range.x, range.x), UnityEngine.Random.Range(-range.y, range.y), UnityEngine.Random.Range(-range.z, range.z));
	}

	static object Between(object a, object b, float t)
	{
		if (a is Vector3 || b is Vector3)
		{
			Vector3 va = a is Vector2 a2 ? a2 : (Vector3)a, vb = b is Vector2 b2 ? b2 : (Vector3)b;
			return va + (vb - va) * t;
		}
		if (a is Vector2 fa && b is Vector2 fb)
			return fa + (fb - fa) * t;
		if (a is Color ca && b is Color cb)
			return new Color(ca.r + (cb.r - ca.r) * t, ca.g + (cb.g - ca.g) * t, ca.b + (cb.b - ca.b) * t, ca.a + (cb.a - ca.a) * t);
		float x = (float)a, y = (float)b;
		return x + (y - x) * t;
	}

	/// <summary>Sends a callback by name; a counted value goes as a whole number to a receiver that takes an int.</summary>
	static void Send(GameObject target, string method, object value)
	{
		if (method == null || target == null)
			return;
		if (value is float number)
			foreach (MonoBehaviour receiver in target.GetComponents<MonoBehaviour>())
			{
				var found = receiver.GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(int) }, null);
				if (found != null)
					value = Mathf.RoundToInt(number);
			}
		target.SendMessage(method, value, SendMessageOptions.DontRequireReceiver);
	}

	void Dispose()
	{
		stopped = true;
		isRunning = false;
		Destroy(this);
	}

	static float Ease(EaseType type, float t)
	{
		switch (type)
		{
			case EaseType.easeInQuart:
				return t * t * t * t;
			case EaseType.easeOutQuart:
				return 1f - (1f - t) * (1f - t) * (1f - t) * (1f - t);
			case EaseType.easeInExpo:
				return Mathf.Pow(2f, 10f * (t - 1f));
			case EaseType.easeOutExpo:
				return 1f - Mathf.Pow(2f, -10f * t);
			case EaseType.easeOutCirc:
				return Mathf.Sqrt(1f - (t - 1f) * (t - 1f));
			case EaseType.easeInOutCirc:
				t *= 2f;
				if (t < 1f)
					return -0.5f * (Mathf.Sqrt(1f - t * t) - 1f);
				t -= 2f;
				return 0.5f * (Mathf.Sqrt(1f - t * t) + 1f);
			case EaseType.easeInOutBack:
				const float s = 1.70158f * 1.525f;
				t *= 2f;
				if (t < 1f)
					return 0.5f * (t * t * ((s + 1f) * t - s));
				t -= 2f;
				return 0.5f * (t * t * ((s + 1f) * t + s) + 2f);
			default:
				return t;
		}
	}
}
