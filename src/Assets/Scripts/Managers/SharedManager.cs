using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PixelStarships
{
	/// <summary>
	/// The game's shared helpers: UI (sprites, fades, tweens, positions), server time, the cost rules, numbers and
	/// text, the checksums that sign server requests, action sequences, worker threads and scene changes.
	/// Work handed to the main thread runs in Update, on the frame loop.
	/// </summary>
	public class SharedManager : Singleton<SharedManager>
	{
		/// <summary>Seconds of waiting that one starbux buys off (speed-ups, repairs).</summary>
		const int SecondsPerStarbux = 300;

		/// <summary>Minerals or gas that one starbux buys.</summary>
		const int ResourcesPerStarbux = 100;

		/// <summary>How long a frame waits for the game's worker threads before it goes on without those still running.</summary>
		const int WorkerWaitMilliseconds = 5000;

		public Dictionary<string, Color> colorPresets = new Dictionary<string, Color>
		{
			{ "common", Color.white },
			{ "elite", new Color(0.3f, 0.9f, 0.3f) },
			{ "unique", new Color(0.3f, 0.6f, 1f) },
			{ "epic", new Color(0.7f, 0.35f, 1f) },
			{ "hero", new Color(1f, 0.55f, 0.1f) },
			{ "special", new Color(1f, 0.4f, 0.7f) },
			{ "legendary", new Color(1f, 0.85f, 0.1f) },
			{ "lightGray", new Color(0.75f, 0.75f, 0.75f) },
			{ "purple", new Color(0.6f, 0.2f, 0.8f) }
		};

		readonly Queue<Action> mainThreadTasks = new Queue<Action>();
		readonly List<Thread> workers = new List<Thread>();
		readonly Dictionary<object, int> fades = new Dictionary<object, int>();
		int mainThreadId;

		public static SharedManager Singleton
		{
			get { return Instance; }
		}

		void Awake()
		{
			mainThreadId = Thread.CurrentThread.ManagedThreadId;
		}

		/// <summary>
		/// Runs the work the game's threads handed to the main thread. The frame waits for the workers started before it,
		/// so that what they hand over lands in the same frame on every run; those still running after WorkerWaitMilliseconds
		/// (a long request, a loop that never ends) are no longer waited for, and what they hand over lands in a later frame.
		/// </summary>
		void Update()
		{
			DateTime stopWaiting = DateTime.UtcNow.AddMilliseconds(WorkerWaitMilliseconds);
			while (true)
			{
				RunMainThreadTasks();
				Thread worker;
				lock (mainThreadTasks)
				{
					workers.RemoveAll(t => !t.IsAlive || DateTime.UtcNow > stopWaiting);
					if (workers.Count == 0 && mainThreadTasks.Count == 0)
						break;
					worker = workers.Count > 0 ? workers[0] : null;
				}
				if (worker != null)
					worker.Join(1);
			}
		}

		void RunMainThreadTasks()
		{
			while (true)
			{
				Action task;
				lock (mainThreadTasks)
				{
					if (mainThreadTasks.Count == 0)
						return;
					task = mainThreadTasks.Dequeue();
				}
				try
				{
					task();
				}
				catch (Exception e)
				{
					Debug.LogException(e);
				}
			}
		}

		#region threads

		/// <summary>Runs the action on a worker thread of that name.</summary>
		public void RunActionAsync(string name, Action action, bool isBackground = true)
		{
			var thread = new Thread(() =>
			{
				try
				{
					action();
				}
				catch (Exception e)
				{
					Debug.LogException(e);
				}
			});
			thread.Name = name;
			thread.IsBackground = isBackground;
			lock (mainThreadTasks)
				workers.Add(thread);
			thread.Start();
		}

		/// <summary>Queues the task for the main thread's next Update; with wait, a worker waits until it has run.</summary>
		public void SendTaskToMainThread(Action task, bool wait = false)
		{
			if (wait && Thread.CurrentThread.ManagedThreadId == mainThreadId)
			{
				task();
				return;
			}
			ManualResetEventSlim done = wait ? new ManualResetEventSlim() : null;
			lock (mainThreadTasks)
			{
				mainThreadTasks.Enqueue(done == null ? task : () =>
				{
					try
					{
						task();
					}
					finally
					{
						done.Set();
					}
				});
			}
			if (done != null)
				done.Wait();
		}

		/// <summary>Instantiates on the main thread and hands the copy to endAction.</summary>
		public void RunInstantiateAsync(UnityEngine.Object original, Transform parent, bool worldPositionStays, Action<UnityEngine.Object> endAction)
		{
			SendTaskToMainThread(() => endAction(Instantiate(original, parent, worldPositionStays)));
		}

		#endregion

		#region UI

		public void SetImageWithUnitySprite(Image image, UnityEngine.Sprite sprite, bool nativeSize = true, Image.Type type = Image.Type.Simple, bool preserveAspect = false)
		{
			image.sprite = sprite;
			image.type = type;
			image.preserveAspect = preserveAspect;
			if (nativeSize)
				image.SetNativeSize();
		}

		public void SetImageWithUnitySprite(Image image, Sprite sprite, bool nativeSize = true, Image.Type type = Image.Type.Simple, bool preserveAspect = false)
		{
			SetImageWithUnitySprite(image, sprite == null ? null : sprite.unitySprite, nativeSize, type, preserveAspect);
		}

		public void SetImageWithUnitySprite(GameObject obj, Sprite sprite, bool nativeSize = true, Image.Type type = Image.Type.Simple, bool preserveAspect = false)
		{
			SetImageWithUnitySprite(obj.GetComponent<Image>(), sprite, nativeSize, type, preserveAspect);
		}

		/// <summary>Shows the server sprite of that key on the object's Image.</summary>
		public void SetSpriteKey(GameObject obj, string spriteKey, bool nativeSize = true, Image.Type type = Image.Type.Simple, bool preserveAspect = false)
		{
			SetImageWithUnitySprite(obj, SingletonManager<SpriteManager>.Instance.GetSpriteByKey(spriteKey), nativeSize, type, preserveAspect);
		}

		/// <summary>The button's look when highlighted or pressed, and when disabled (kept as it is when not given).</summary>
		public void SetImageSpriteStates(Button button, Sprite highlightedSprite, Sprite disabledSprite = null)
		{
			SpriteState state = button.spriteState;
			state.highlightedSprite = highlightedSprite == null ? null : highlightedSprite.unitySprite;
			state.pressedSprite = state.highlightedSprite;
			if (disabledSprite != null)
				state.disabledSprite = disabledSprite.unitySprite;
			button.spriteState = state;
		}

		/// <summary>Adds an EventTrigger entry to the object: the action runs on that event.</summary>
		public void SetEventTrigger(GameObject obj, EventTriggerType eventType, UnityAction<BaseEventData> action)
		{
			EventTrigger trigger = obj.GetComponent<EventTrigger>();
			if (trigger == null)
				trigger = obj.AddComponent<EventTrigger>();
			var entry = new EventTrigger.Entry { eventID = eventType };
			entry.callback.AddListener(action);
			trigger.triggers.Add(entry);
		}

		/// <summary>Shows a panel that stays in place (its CanvasGroup): visible and taking taps.</summary>
		public void ShowPanel(GameObject obj)
		{
			SetPanelShown(obj, true);
		}

		/// <summary>Hides a panel that stays in place (its CanvasGroup): transparent and letting taps through.</summary>
		public void HidePanel(GameObject obj)
		{
			SetPanelShown(obj, false);
		}

		static void SetPanelShown(GameObject obj, bool shown)
		{
			CanvasGroup group = obj.GetComponent<CanvasGroup>();
			if (group == null)
				group = obj.AddComponent<CanvasGroup>();
			group.alpha = shown ? 1f : 0f;
			group.interactable = shown;
			group.blocksRaycasts = shown;
		}

		public GameObject CreateGameObjectWithSprite(GameObject prefab, Transform parent, Sprite sprite)
		{
			return CreateGameObjectWithSprite(prefab, parent, sprite, Vector3.one, true, Image.Type.Simple);
		}

		public GameObject CreateGameObjectWithSprite(GameObject prefab, Transform parent, Sprite sprite, Vector3 scale, bool nativeSize, Image.Type type)
		{
			GameObject obj = Instantiate(prefab, parent);
			obj.transform.localScale = scale;
			SetImageWithUnitySprite(obj, sprite, nativeSize, type);
			return obj;
		}

		public void DestroyAllChildObjects(Transform parent)
		{
			foreach (Transform child in parent)
				Destroy(child.gameObject);
		}

		public Color GetColorByRarity(Rarity rarity)
		{
			return colorPresets[rarity.ToString().ToLowerInvariant()];
		}

		/// <summary>A panel telling the player the connection to the server is lost; its button starts the game again.</summary>
		public void ShowDisconnectionPanel(string title, string message, string buttonText)
		{
			LocalizationManager localizationManager = SingletonManager<LocalizationManager>.Instance;
			Canvas canvas = FindObjectOfType<Canvas>();
			var panel = new GameObject("DisconnectionPanel");
			if (canvas != null)
				panel.transform.SetParent(canvas.transform, false);
			AddText(panel, "Title", localizationManager.GetLocalizedText(title));
			AddText(panel, "Message", localizationManager.GetLocalizedText(message));
			var buttonObject = new GameObject("Button");
			buttonObject.transform.SetParent(panel.transform, false);
			AddText(buttonObject, "Text", localizationManager.GetLocalizedText(buttonText));
			buttonObject.AddComponent<Button>().onClick.AddListener(() =>
			{
				Destroy(panel);
				SceneManager.LoadScene("LoadingScene");
			});
		}

		static void AddText(GameObject parent, string name, string text)
		{
			var textObject = new GameObject(name);
			textObject.transform.SetParent(parent.transform, false);
			textObject.AddComponent<Text>().text = text;
		}

		#endregion

		#region positions

		/// <summary>A screen position, percent of the screen's width from its left edge (from its right edge if not fromLeft).</summary>
		public float GetUIPositionX(float percent, bool fromLeft = true)
		{
			return Screen.width * (fromLeft ? percent : 100f - percent) / 100f;
		}

		/// <summary>A screen position, percent of the screen's height from its bottom edge.</summary>
		public float GetUIPositionY(float percent)
		{
			return Screen.height * percent / 100f;
		}

		/// <summary>A position in a rect, percent of its width from its centre (-50 its left edge, 50 its right edge).</summary>
		public float GetRectPositionX(float percent, Rect rect)
		{
			return rect.center.x + rect.width * percent / 100f;
		}

		/// <summary>A position in a rect, percent of its height from its centre (-50 its bottom edge, 50 its top edge).</summary>
		public float GetRectPositionY(float percent, Rect rect)
		{
			return rect.center.y + rect.height * percent / 100f;
		}

		/// <summary>The world position on the canvas under a screen position.</summary>
		public Vector3 ConvertScreenToCanvasPosition(Vector3 screenPosition, GameObject canvas)
		{
			Camera camera = canvas.GetComponent<Canvas>().worldCamera;
			return camera == null ? screenPosition : camera.ScreenToWorldPoint(screenPosition);
		}

		#endregion

		#region fades and tweens

		/// <summary>
		/// Fades a panel (its CanvasGroup) to alpha over time, after delay. fadeIn shows it from transparent; a fade to a
		/// visible alpha activates it; with deactivate, a fade to 0 deactivates it at the end.
		/// </summary>
		public void FadePanel(GameObject obj, float alpha, float time, bool fadeIn = false, float delay = 0f, bool deactivate = true)
		{
			CanvasGroup group = obj.GetComponent<CanvasGroup>();
			if (group == null)
				group = obj.AddComponent<CanvasGroup>();
			StartCoroutine(Fade(group, obj, () => group.alpha, a => group.alpha = a, alpha, time, fadeIn, delay, deactivate, null));
		}

		/// <summary>Fades an Image's colour alpha, as FadePanel does; endAction runs when it is done.</summary>
		public void FadeImage(GameObject obj, float alpha, float time, bool fadeIn = false, float delay = 0f, bool deactivate = true, Action endAction = null)
		{
			Image image = obj.GetComponent<Image>();
			if (image != null)
				StartCoroutine(Fade(image, obj, () => image.color.a, a => image.color = new Color(image.color.r, image.color.g, image.color.b, a), alpha, time, fadeIn, delay, deactivate, endAction));
		}

		/// <summary>Fades a Text's colour alpha, as FadePanel does.</summary>
		public void FadeText(GameObject obj, float alpha, float time, bool fadeIn = false)
		{
			Text text = obj.GetComponent<Text>();
			if (text != null)
				StartCoroutine(Fade(text, obj, () => text.color.a, a => text.color = new Color(text.color.r, text.color.g, text.color.b, a), alpha, time, fadeIn, 0f, true, null));
		}

		/// <summary>Fades the "_Alpha" of the object's Image material (the scrolling backgrounds); the object stays active.</summary>
		public void FadeMaterial(GameObject obj, float alpha, float time, bool fadeIn = false)
		{
			Image image = obj.GetComponent<Image>();
			Material material = image == null ? null : image.material;
			if (material != null)
				StartCoroutine(Fade(material, obj, () => material.GetFloat("_Alpha"), a => material.SetFloat("_Alpha", a), alpha, time, fadeIn, 0f, false, null));
		}

		/// <summary>One fade of a target; a later fade of the same target takes over from it.</summary>
		IEnumerator Fade(object target, GameObject obj, Func<float> getAlpha, Action<float> setAlpha, float alpha, float time, bool fadeIn, float delay, bool deactivate, Action endAction)
		{
			int fade;
			fades.TryGetValue(target, out fade);
			fades[target] = ++fade;
			if (fadeIn)
			{
				setAlpha(0f);
				obj.SetActive(true);
			}
			if (delay > 0f)
			{
				yield return new WaitForSeconds(delay);
				if (!IsCurrentFade(target, fade, obj))
					yield break;
			}
			if (alpha > 0f)
				obj.SetActive(true);
			float from = getAlpha();
			for (float elapsed = 0f; elapsed < time; elapsed += Time.deltaTime)
			{
				setAlpha(Mathf.Lerp(from, alpha, elapsed / time));
				yield return null;
				if (!IsCurrentFade(target, fade, obj))
					yield break;
			}
			setAlpha(alpha);
			if (deactivate && alpha <= 0f)
				obj.SetActive(false);
			fades.Remove(target);
			if (endAction != null)
				endAction();
		}

		bool IsCurrentFade(object target, int fade, GameObject obj)
		{
			int current;
			if (obj == null)
			{
				fades.Remove(target);
				return false;
			}
			return fades.TryGetValue(target, out current) && current == fade;
		}

		/// <summary>Zooms a canvas (its CanvasScaler's reference resolution, defaultResolution times the scale) from one scale to another over time.</summary>
		public void ZoomCanvas(GameObject canvas, Vector2 defaultResolution, float fromScale, float toScale, float time)
		{
			StartCoroutine(Zoom(canvas.GetComponent<CanvasScaler>(), defaultResolution, fromScale, toScale, time));
		}

		IEnumerator Zoom(CanvasScaler scaler, Vector2 defaultResolution, float fromScale, float toScale, float time)
		{
			for (float elapsed = 0f; elapsed < time; elapsed += Time.deltaTime)
			{
				scaler.referenceResolution = defaultResolution * Mathf.Lerp(fromScale, toScale, elapsed / time);
				yield return null;
				if (scaler == null)
					yield break;
			}
			scaler.referenceResolution = defaultResolution * toScale;
		}

		/// <summary>Moves the object to position in time (valueType "time") or at a speed (valueType "speed"); then the sequence goes on.</summary>
		public void MoveToAction(Queue<Action> actionQueue, GameObject obj, Vector3 position, float value, string valueType, string easeType = "linear", bool isLocal = false)
		{
			iTween.MoveTo(obj, WithNextAction(iTween.Hash("position", position, valueType, value, "easetype", easeType, "islocal", isLocal), actionQueue));
		}

		public void MoveByAction(Queue<Action> actionQueue, GameObject obj, Vector3 amount, float time, string easeType)
		{
			iTween.MoveBy(obj, WithNextAction(iTween.Hash("amount", amount, "time", time, "easetype", easeType), actionQueue));
		}

		public void ScaleToAction(Queue<Action> actionQueue, GameObject obj, Vector3 scale, float time, string easeType)
		{
			iTween.ScaleTo(obj, WithNextAction(iTween.Hash("scale", scale, "time", time, "easetype", easeType), actionQueue));
		}

		/// <summary>When the tween is done, the next action of the sequence runs (if it belongs to one).</summary>
		Hashtable WithNextAction(Hashtable args, Queue<Action> actionQueue)
		{
			if (actionQueue != null)
			{
				args["oncomplete"] = "RunActionSequence";
				args["oncompletetarget"] = gameObject;
				args["oncompleteparams"] = actionQueue;
			}
			return args;
		}

		#endregion

		#region action sequences

		/// <summary>Queues the actions (leaving out missing ones) and starts the sequence: each action, when it is done, runs the next.</summary>
		public void CompileAndRunActions(Queue<Action> actionQueue, params Action[] actions)
		{
			foreach (Action action in actions)
			{
				if (action != null)
					actionQueue.Enqueue(action);
			}
			RunActionSequence(actionQueue);
		}

		/// <summary>Runs the next action of the sequence.</summary>
		public void RunActionSequence(Queue<Action> actionQueue)
		{
			if (actionQueue.Count > 0)
				actionQueue.Dequeue()();
		}

		/// <summary>An instant step of a sequence: runs the action, then the next one.</summary>
		public void RunActionSequenceAction(Queue<Action> actionQueue, Action action)
		{
			action();
			RunActionSequence(actionQueue);
		}

		public void DelayAction(Action action, float delay)
		{
			StartCoroutine(Delay(action, delay));
		}

		public void DelayDeactivate(GameObject obj, float delay)
		{
			StartCoroutine(Delay(() =>
			{
				if (obj != null)
					obj.SetActive(false);
			}, delay));
		}

		IEnumerator Delay(Action action, float delay)
		{
			yield return new WaitForSeconds(delay);
			action();
		}

		#endregion

		#region time

		/// <summary>The server's time (UTC, corrected by the user's difference to the server's clock).</summary>
		public DateTime CurrentTime()
		{
			User user = SingletonManager<UserManager>.Instance.user;
			return DateTime.UtcNow.Add(user == null ? TimeSpan.Zero : user.serverTimeDiff);
		}

		/// <summary>
		/// A duration: with TimeFormat.Suffix its days, hours and minutes ("1d 2h 5m"), with NoSuffix as a clock
		/// ("26:05"); seconds only when asked for ("2h 5m 9s", "26:05:09").
		/// </summary>
		public string ConvertTimeToString(int seconds, TimeFormat format, bool showSeconds = false)
		{
			seconds = Math.Max(0, seconds);
			if (format == TimeFormat.NoSuffix)
			{
				string clock = (seconds / 3600).ToString("00") + ":" + (seconds / 60 % 60).ToString("00");
				return showSeconds ? clock + ":" + (seconds % 60).ToString("00") : clock;
			}
			var parts = new List<string>();
			if (seconds >= 86400)
				parts.Add(seconds / 86400 + "d");
			if (seconds / 3600 % 24 > 0)
				parts.Add(seconds / 3600 % 24 + "h");
			if (seconds / 60 % 60 > 0)
				parts.Add(seconds / 60 % 60 + "m");
			if (showSeconds && seconds % 60 > 0)
				parts.Add(seconds % 60 + "s");
			if (parts.Count == 0)
				parts.Add(showSeconds ? "0s" : "0m");
			return string.Join(" ", parts.ToArray());
		}

		/// <summary>When a chat message was written, from the seconds since: "just now" or "5m ago".</summary>
		public string ConvertTimeToChatDateString(int secondsAgo)
		{
			if (secondsAgo < 60)
				return SingletonManager<LocalizationManager>.Instance.GetLocalizedText("just now");
			return string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("{0} ago"), ConvertTimeToString(secondsAgo, TimeFormat.Suffix));
		}

		#endregion

		#region cost rules

		/// <summary>
		/// The starbux that finish a wait of that many seconds now: one per SecondsPerStarbux begun. With allowFree,
		/// only whole ones count, so a wait shorter than that is finished for free.
		/// </summary>
		public int GetSpeedUpCostWithConstructionTime(double seconds, bool allowFree = false)
		{
			if (seconds <= 0)
				return 0;
			double starbux = seconds / SecondsPerStarbux;
			return (int)(allowFree ? Math.Floor(starbux) : Math.Ceiling(starbux));
		}

		/// <summary>The starbux that buy that many minerals or gas (any part of a starbux's worth costs a whole one).</summary>
		public int GetStarbuxRequiredToPurchaseResources(int resources)
		{
			return resources <= 0 ? 0 : (resources + ResourcesPerStarbux - 1) / ResourcesPerStarbux;
		}

		/// <summary>The minerals or gas worth that many starbux: the inverse of GetStarbuxRequiredToPurchaseResources.</summary>
		public int ConvertStarbuxCostToResourceCost(int starbux)
		{
			return starbux * ResourcesPerStarbux;
		}

		/// <summary>
		/// An alliance station pays with supplies: one supply for each starbux of a cost (the station's purchases charge
		/// a starbux cost as that many supplies).
		/// </summary>
		public int ConvertStarbuxToSupplyCost(int starbux)
		{
			return starbux;
		}

		/// <summary>One supply for each mineral or gas of a cost (the station's purchases charge a resource cost as that many supplies).</summary>
		public int ConvertResourceToSupplyCost(int resources)
		{
			return resources;
		}

		#endregion

		#region numbers and text

		public double RoundDoubleToDigits(double value, int digits)
		{
			return Math.Round(value, digits);
		}

		public int RoundDoubleToInt(double value)
		{
			return (int)Math.Round(value);
		}

		/// <summary>A value with two decimals as an int in hundredths (1.25 is 125), the battle's units of hit points and damage.</summary>
		public int ConvertDoubleTo3DigitInt(double value)
		{
			return (int)Math.Round(value * 100);
		}

		/// <summary>A number for the UI: 1500 is "1.5K", 2300000 is "2.3M" (rounded down), smaller ones as they are.</summary>
		public string ConvertNumToString(double num)
		{
			if (Math.Abs(num) >= 1000000)
				return (Math.Truncate(num / 100000) / 10).ToString("0.#", CultureInfo.InvariantCulture) + "M";
			if (Math.Abs(num) >= 1000)
				return (Math.Truncate(num / 100) / 10).ToString("0.#", CultureInfo.InvariantCulture) + "K";
			return num.ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>The text without the characters the game's fonts can't show (those beyond the Basic Multilingual Plane, e.g. emoji).</summary>
		public string StripUnsupportedUnicodeChars(string text)
		{
			if (text == null)
				return null;
			var stripped = new StringBuilder(text.Length);
			foreach (char c in text)
			{
				if (!char.IsSurrogate(c))
					stripped.Append(c);
			}
			return stripped.ToString();
		}

		#endregion

		#region checksums

		/// <summary>The md5 of the text (UTF-8), in lower-case hex.</summary>
		public string Md5Sum(string text)
		{
			using (MD5 md5 = MD5.Create())
			{
				byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text));
				var hex = new StringBuilder(hash.Length * 2);
				foreach (byte b in hash)
					hex.Append(b.ToString("x2"));
				return hex.ToString();
			}
		}

		/// <summary>The signature of a request's text (its callers end the text with Configuration.ChecksumKey): its md5.</summary>
		public string BrivevanEncryptString(string text)
		{
			return Md5Sum(text);
		}

		/// <summary>The checksum of a text (the access token) signed with Configuration.ChecksumKey: the sum of their character codes.</summary>
		public int ChecksumPasswordWithString(string text)
		{
			return CharacterSum(text + SingletonManager<Configuration>.Instance.ChecksumKey);
		}

		/// <summary>The checksum of a request's time, as it is sent (clientDateTime, "s" format): the sum of its character codes.</summary>
		public int TimeCheckSum(DateTime time)
		{
			return CharacterSum(time.ToString("s", CultureInfo.InvariantCulture));
		}

		static int CharacterSum(string text)
		{
			int sum = 0;
			foreach (char c in text)
				sum += c;
			return sum;
		}

		#endregion

		#region scenes and files

		/// <summary>
		/// Goes to a scene: one loaded beside the current one (operation) is let in, made the active scene and the
		/// old one unloaded; without an operation the scene is loaded in place of the current one.
		/// </summary>
		public void ChangeScene(string sceneName, AsyncOperation operation)
		{
			StartCoroutine(ChangeSceneCoroutine(sceneName, operation));
		}

		IEnumerator ChangeSceneCoroutine(string sceneName, AsyncOperation operation)
		{
			if (operation == null)
			{
				SceneManager.LoadScene(sceneName);
				yield return null;
			}
			else
			{
				Scene oldScene = SceneManager.GetActiveScene();
				operation.allowSceneActivation = true;
				while (!operation.isDone)
					yield return null;
				SceneManager.SetActiveScene(SceneManager.GetSceneByName(sceneName));
				if (oldScene.name != sceneName)
					yield return SceneManager.UnloadSceneAsync(oldScene);
			}
			Configuration.sceneTransitioning = false;
		}

		/// <summary>Forgets the versions of the downloaded tables, so that they are downloaded again.</summary>
		public void ClearPlayerPrefVersionNumbers()
		{
			string[] versions =
			{
				"ServerSettingVersion", "FileVersion", "SpriteVersion", "ShipDesignVersion", "RoomDesignVersion", "RoomDesignSpriteVersion",
				"RoomDesignPurchaseVersion", "MissileDesignVersion", "CraftDesignVersion", "CharacterDesignVersion", "CharacterDesignActionVersion",
				"ItemDesignVersion", "ResearchDesignVersion", "TrainingDesignVersion", "MissionDesignVersion", "ChallengeDesignVersion",
				"AchievementDesignVersion", "AnimationVersion", "BackgroundVersion", "LeagueVersion"
			};
			foreach (string version in versions)
				PlayerPrefs.DeleteKey(version);
		}

		/// <summary>Deletes the cached XML answers of the server (the player's and the tables).</summary>
		public void DeleteTempFiles()
		{
			Configuration configuration = SingletonManager<Configuration>.Instance;
			string folder = configuration.DeviceStoragePath + "/Data/" + configuration.ServerName;
			if (Directory.Exists(folder))
				Directory.Delete(folder, true);
		}

		#endregion
	}
}
