/*
 * Drives the loading screen that runs before play. It checks the device, fetches server settings
 * and the user login, then pulls twenty-nine table entries, the player's ship and the asset files
 * the next scene needs, and finally hands over to the intro or main scene. Each download is
 * started here and reports back through a Complete... callback. CompleteXMLDownload pushes each
 * finished table's url onto nameStack, and CheckTableProgress reads that count to move the bar and
 * launch the next batch, so the table-count constants must match the calls made. One downloadFails
 * counter, shared by all callbacks, decides between retrying and showing a notification panel
 * whose confirm action reloads the scene.
 */
namespace PixelStarships
{
	using UnityEngine;
	using System.Collections;
	using System.Collections.Generic;
	using System;
	using System.Globalization;
	using Fabric.Crashlytics;
	using UnityEngine.UI;
	using UnityEngine.SceneManagement;
	using SPINACH.iSCentralDispatch;

	/// <summary>
	/// The three status flags are static, so they outlive this object and can be read without a
	/// reference to it; everything else lives on the single scene object.
	/// </summary>
	public class DownloadSceneController : TempSingleton<DownloadSceneController>
	{
		/// <summary>
		/// Set when nameStack reaches 29 entries in CheckTableProgress. assetDownloadComplete is
		/// set when the assets finish or none are needed, and sceneComplete is set just before the
		/// scene change. Awake resets all three.
		/// </summary>
		public static bool dataDownloadComplete = false;
		public static bool assetDownloadComplete = false;
		public static bool sceneComplete = false;
		public GameObject eventSystem;
		public GameObject[] canvases;

		public ProgressBar.ProgressBarBehaviour loadingBar;
		public Text versionText;
		public Text hintText;
		public GameObject titleImage;
		public GameObject loadingBG;
		public GameObject loadingFG;

		public GameObject notificationPanel;
		public GameObject dialogOptionsPanel;
		public Text notificationTitleText;
		public Text notificationMessageText;
		public Text notificationConfirmText;
		public GameObject loadingAssetPanel;
		public Text loadingAssetPanelText;

		public Text loadingDebugText;
		public Text debugServerText;
		/// <summary>
		/// Time the scene started, logged as elapsed seconds once the assets are done.
		/// </summary>
		private DateTime lastTimeCheck;
		public float animTime = 1.5f;
		/// <summary>
		/// Callback for the single notification panel. Each ShowNotificationPanel call replaces it,
		/// and HideNotificationPanel runs it.
		/// </summary>
		Action notificationPanelCloseAction;
		/// <summary>
		/// Urls of finished tables. Only its Count drives CheckTableProgress, not its order.
		/// Duplicates are kept out, so a repeated success for the same url does not advance the
		/// count.
		/// </summary>
		Stack<string> nameStack;
		/// <summary>
		/// Number of asset files queued in DownloadAssetFiles; it is the divisor for the asset
		/// percentage.
		/// </summary>
		int requiredDownload;
		/// <summary>
		/// Must equal the design-side entries counted in nameStack: Files and Sprites, eight
		/// primary tables and nine secondary tables, 2 + 8 + 9 = 19.
		/// </summary>
		const int numberOfDesignTables = 19;
		/// <summary>
		/// Eight user tables plus room actions and character actions, which start from the room and
		/// character callbacks, giving 10. The no-ship branch pushes this many Skip names instead.
		/// </summary>
		const int numberOfUserTables = 10;
		/// <summary>
		/// Shared by every callback and reset to zero on most successes. Failures of different
		/// downloads running at the same time therefore add up toward the same limit.
		/// </summary>
		int downloadFails = 0;
		/// <summary>
		/// Latest progress value per asset file name; the values are summed to get overall asset
		/// progress.
		/// </summary>
		Dictionary<string, int> fileProgressDictionary = new Dictionary<string, int>();
		/// <summary>
		/// Scene load started in PreloadNextScene with activation held back; it is passed to
		/// ChangeScene at the end.
		/// </summary>
		AsyncOperation operation;

		SystemManager systemManager;
		SoundManager soundManager;
		LocalizationManager localizationManager;

		/// <summary>
		/// Shown in rotation by ShowHints. Each entry is used as a localization key before it is
		/// displayed.
		/// </summary>
		static readonly string[] hints = new string[]
		{
			"You can fire unwanted crew by dragging them into space",
			"Starships were meant to fly",
			"Donate crew to your alliance by dragging them to the council",
			"Tips are supposed to go here...",
			"Placing starbux in galaxies...",
			"Bug 1 : Engineer 0",
			"Happy happy... Joy joy...",
			"Don't forget to tell your mum how awesome Pixel Starships is...",
			"If you didn't turn on push notifications, you're missing out...",
			"www.pixelstarships.com - tell your friends to go there",
			"C is for cookie, that's good enough for me, oh cookie cookie start with C",
			"The shield system can effectively counter most energy weapons",
			"Assigning power to ship engines allows your ship to dodge projectiles",
			"Send away teams using the teleport system",
			"Extra rooms and crew can be held in inventory",
			"You earn starbux when someone views the interior of your ship",
			"Turbofan lifts carry your crew to different ship levels",
			"Row, row, row your ship...",
			"Pixel Starships is in continuous full time development! Yipee!",
			"Hidden factions and ships can be unlocked",
			"Crews get tired from training. Try to rotate crews & workouts.",
			"Pixel Starships is community driven and development is ongoing",
			"Please PM us with storyline suggestions, translation, or volunteering.",
		};

		void Awake()
		{
            // Static fields keep their values across scene loads, so a reload starts with all
            // three cleared.
            dataDownloadComplete = false;
            assetDownloadComplete = false;
            sceneComplete = false;

			Debug.LogWarning("Save Location: " + SingletonManager<Configuration>.Instance.DeviceStoragePath);
			this.lastTimeCheck = DateTime.Now;
			this.localizationManager = SingletonManager<LocalizationManager>.Instance;
			// The title art follows the device's system language until the user's own language key
			// is known in CompleteUserDownload.
			this.UpdateTitleImageByLanguage(this.localizationManager.ConvertLanguageStringToServerLanguageKey(Application.systemLanguage.ToString()));
			// A top-centre pivot makes the later y tween in ShowLoadingSceneObjects place the
			// image by its top edge.
			this.titleImage.GetComponent<RectTransform>().pivot = new Vector2(0.5f, 1f);

			this.soundManager = SingletonManager<SoundManager>.Instance;
			this.soundManager.PlayMusic("Loading");
			this.systemManager = SingletonManager<SystemManager>.Instance;

			Singleton<SharedManager>.Instance.FadePanel(this.loadingBG, 1f, this.animTime / 2f, true, 0f, true);
			Singleton<SharedManager>.Instance.FadePanel(this.loadingBar.gameObject, 1f, this.animTime / 2f, true, 0f, true);

			// The slide-in waits the full animTime, while the fades started just above run for
			// half of it.
			Singleton<SharedManager>.Instance.DelayAction(() => { ShowLoadingSceneObjects(); }, this.animTime);

			if (Debug.isDebugBuild)
			{
				(this.loadingDebugText.gameObject as GameObject).SetActive(true);
				(this.debugServerText.gameObject as GameObject).SetActive(true);
				this.debugServerText.text = "Server: " + SingletonManager<Configuration>.Instance.Server;
			}
			this.loadingBar.enabled = true;

			this.nameStack = new Stack<string>();
			// Fresh collections on each scene load, since table counting must start from zero.
			this.fileProgressDictionary = new Dictionary<string, int>();
			// Clears lists left from an earlier session, so a reload does not mix old messages,
			// friends or alliance with the newly downloaded user.
			this.ClearOldUserData();

			// If a check fails, only the notification panel is shown and nothing downloads;
			// confirming it opens the store or quits.
			if (this.IsSafeToStartGame())
			{
				// The dispatch runtime is set up before the first request goes out.
				iSCentralDispatch.InitDispatchRuntime();
				this.DownloadSettings();
			}
		}

		/// <summary>
		/// Outside the editor, it asks Android's StatFs for block size times available blocks on
		/// the persistent data path. Fewer than 104,857,600 bytes (100 MiB) fails the check. In the
		/// editor it returns true.
		/// </summary>
		public bool HasEnoughFreeSpace()
		{
			bool returnVal = true;
			if (!Application.isEditor)
			{
				AndroidJavaObject stat = new AndroidJavaObject("android.os.StatFs", Application.persistentDataPath);
				long bytes = stat.Call<long>("getBlockSizeLong") * stat.Call<long>("getAvailableBlocksLong");
				if (bytes < 100 * 1024 * 1024)
				{
					returnVal = false;
				}
			}

			return returnVal;
		}

		/// <summary>
		/// Both checks run only outside the editor. A failed genuine check leads to the store, and
		/// too little free space leads to quitting. The method returns false at the first failure,
		/// so only one problem is shown.
		/// </summary>
		public bool IsSafeToStartGame()
		{
			if (!Application.isEditor)
			{
				if (Application.genuineCheckAvailable && !Application.genuine)
				{
					//Tampered Code
					ShowNotificationPanel(this.localizationManager.GetLocalizedText("Error"), this.localizationManager.GetLocalizedText("Unauthorized changes to the application has been detected. Please reinstall the application."), this.localizationManager.GetLocalizedText("Ok"),
						() => { GoToAppStore(); });
					return false;
				}

				if (!this.HasEnoughFreeSpace())
				{
					//Insufficient space
					ShowNotificationPanel(this.localizationManager.GetLocalizedText("Error"), this.localizationManager.GetLocalizedText("You have insufficient device storage space available. Please ensure you have at least 100mb free storage space and try again."), this.localizationManager.GetLocalizedText("Ok"),
						() => { Application.Quit(); });
					return false;
				}
			}
			return true;
		}


		public void ShowLoadingSceneObjects()
		{
			// The null checks let a slide-in be skipped if its object is gone when the delayed
			// action fires.
			if (this.loadingFG != null)
				iTween.MoveTo(this.loadingFG, iTween.Hash("y", 0f, "time", this.animTime));

			if (this.titleImage != null)
				iTween.MoveTo(this.titleImage, iTween.Hash("y", Singleton<SharedManager>.Instance.GetUIPositionY(90f), "time", 1f, "easetype", "easeOutCirc"));
		}

		void Start()
		{
			// Re-enables the event system; LoadNextScene destroys it before leaving.
			this.eventSystem.SetActive(true);
			// Registers with OneSignal. The opened handler below is empty, so opening a
			// notification runs no code here, and notifications arriving in focus are shown as
			// system notifications.
			OneSignal.StartInit("YOUR_ONESIGNAL_APP_ID")
				.HandleNotificationOpened(HandleNotificationOpened)
				.EndInit();
			OneSignal.inFocusDisplayType = OneSignal.OSInFocusDisplayOption.Notification;
		}

		static void HandleNotificationOpened(OSNotificationOpenedResult result)
		{
		}

		void Update()
		{
		}

		/// <summary>
		/// Maps a server language key to a title sprite from Resources. zh-Hans, zh-Hant, ja and ko
		/// have their own art; any other key, including null, gets the English title. SetNativeSize
		/// then resizes the image to the chosen sprite.
		/// </summary>
		public void UpdateTitleImageByLanguage(string language)
		{
			switch (language)
			{
			case ("zh-Hans"):
				this.titleImage.GetComponent<Image>().sprite = Resources.Load("Props/Game_Title_ZH_New_2", typeof(UnityEngine.Sprite)) as UnityEngine.Sprite;
				break;
			case ("zh-Hant"):
				this.titleImage.GetComponent<Image>().sprite = Resources.Load("Props/Game_Title_CHT", typeof(UnityEngine.Sprite)) as UnityEngine.Sprite;
				break;
			case ("ja"):
				this.titleImage.GetComponent<Image>().sprite = Resources.Load("Props/Game_Title_JPN", typeof(UnityEngine.Sprite)) as UnityEngine.Sprite;
				break;
			case ("ko"):
				this.titleImage.GetComponent<Image>().sprite = Resources.Load("Props/Game_Title_KOR", typeof(UnityEngine.Sprite)) as UnityEngine.Sprite;
				break;
			default:
				this.titleImage.GetComponent<Image>().sprite = Resources.Load("Props/Game_Title_ENG", typeof(UnityEngine.Sprite)) as UnityEngine.Sprite;
				break;
			}
			this.titleImage.GetComponent<Image>().SetNativeSize();
		}

		/// <summary>
		/// Endless coroutine started with a 30 second interval once the user has loaded. It ends
		/// only when the coroutine is stopped or this object is destroyed.
		/// </summary>
		public IEnumerator ShowHints(float interval)
		{
			int currentHint = -1;
			while (true)
			{
				// Redrawing until the index differs from the previous one keeps the same hint from
				// showing twice in a row. With currentHint at -1, the first draw always ends the
				// inner loop.
				int rand = currentHint;
				while (rand == currentHint)
				{
					rand = UnityEngine.Random.Range(0, hints.Length - 1);
				}
				currentHint = rand;
				hintText.text = this.localizationManager.GetLocalizedText(hints[rand]);
				yield return new WaitForSeconds(interval);
			}
		}

		public void ClearOldUserData()
		{
			SingletonManager<MessageManager>.Instance.publicMessageList.Clear();
			SingletonManager<MessageManager>.Instance.privateMessageList.Clear();
			SingletonManager<MessageManager>.Instance.inboxMessageList.Clear();
			SingletonManager<MessageManager>.Instance.allianceMessageList.Clear();
			SingletonManager<MessageManager>.Instance.marketMessageList.Clear();

			SingletonManager<UserManager>.Instance.userFriends.Clear();
			SingletonManager<UserManager>.Instance.blockedUsers.InvalidateData();
			SingletonManager<AllianceManager>.Instance.playerAlliance = null;
			SingletonManager<PusherManager>.Instance.UnSubscribeFromAllChannels();
		}

		#region Download Settings, User, Sprites & File, Ship
		/// <summary>
		/// Step one of the chain. Only exceptions thrown while starting the request are caught
		/// here; a failed request arrives in CompleteSettingsDownload.
		/// </summary>
		public void DownloadSettings()
		{
			try
			{
				this.loadingDebugText.text = "Debug: Currently downloading Settings";
				SimpleManager.DownloadDelegate callBack = this.CompleteSettingsDownload;
				this.systemManager.DownloadSettings(callBack);
			}
			catch
			{
				this.ShowNotificationPanel(
					this.localizationManager.GetLocalizedText("Error"),
					this.localizationManager.GetLocalizedText("Failed to download data from server."),
					this.localizationManager.GetLocalizedText("Ok"),
					() => { this.ReloadScene(); }
				);
			}
		}

		/// <summary>
		/// On success, the version checks run in order. A client below the minimum is sent to the
		/// store. A maintenance message reloads the scene on confirm. Otherwise an optional
		/// build-update prompt comes before DownloadUser. On failure, it retries while
		/// downloadFails is below 3.
		/// </summary>
		public void CompleteSettingsDownload(string url, string message, bool success, Action failAction = null)
		{
			if (success)
			{
				this.downloadFails = 0;
				Debug.LogWarning("Settings download successful.");
				decimal clientVersion = 0;
				decimal minVersion = this.systemManager.settings.MinimumClientVersion;
				Debug.LogWarning("Minimum Version: " + minVersion);
				// Application.version is parsed with the invariant culture. If it cannot be
				// parsed, clientVersion stays 0, so any positive minimum version triggers the
				// update notice.
				if (decimal.TryParse(Application.version, NumberStyles.Number, CultureInfo.InvariantCulture, out clientVersion))
					Debug.LogWarning("Client Version: " + clientVersion);
				else
					Debug.LogWarning("Failed to obtain client version.");
				if (minVersion > clientVersion)
				{
					//Notify to update game through app store
					this.ShowNotificationPanel(
						this.localizationManager.GetLocalizedText("New Version"),
						this.localizationManager.GetLocalizedText("A new version of Pixel Starships is available. Please update now."),
						this.localizationManager.GetLocalizedText("Ok"),
						() => { this.GoToAppStore(); }
					);
				}
				else if (this.systemManager.settings.MaintenanceMessage != string.Empty)
				{
					// Any non-empty maintenance text blocks play; confirming reloads the scene,
					// which fetches the settings again.
					this.ShowNotificationPanel(
						this.localizationManager.GetLocalizedText("Maintenance"),
						this.systemManager.settings.MaintenanceMessage,
						this.localizationManager.GetLocalizedText("Ok"),
						() => { this.ReloadScene(); }
						);
				}
				else//Proceed with game
				{
					// 5% marks the settings as done; later stages move the bar from 10% upward.
					this.loadingBar.SetFillerSizeAsPercentage(5f);
					int internalVersion = 0;
					// Derives a build number by dropping as many leading characters of the client
					// version string as the minimum version string has. Example: a minimum of 0.95
					// (4 characters) and a client of 0.9512 leave "12", so internalVersion is 12.
					// If both strings are equally long, nothing remains, TryParse fails and
					// internalVersion stays 0.
					int.TryParse(clientVersion.ToString().Remove(0, Math.Min(minVersion.ToString().Length, clientVersion.ToString().Length)), out internalVersion);
					Debug.LogWarning("Internal Version: " + internalVersion);
					Debug.LogWarning("Android Latest Version: " + this.systemManager.settings.AndroidBuild);
					// A larger AndroidBuild only offers the update; answering No still continues
					// with DownloadUser.
					if (this.systemManager.settings.AndroidBuild > internalVersion)
					{
						//Notify to download latest build
						Action<bool> okAction = (yes) =>
							{
								if (yes)
									GoToAppStore();
								else
									this.DownloadUser();
							};
						this.ShowDialogOptionsPanel(
							this.localizationManager.GetLocalizedText("New Version"),
							this.localizationManager.GetLocalizedText("A new update for Pixel Starships is now available. Do you wish to download this update?"),
							okAction,
							this.localizationManager.GetLocalizedText("Yes"),
							this.localizationManager.GetLocalizedText("No")
						);
					}
					else
					{
						this.DownloadUser();
					}
				}
			}
			else
			{
				Debug.LogWarning("Settings download failed: " + message);
				if (this.downloadFails < 3)
				{
					this.DownloadSettings();
				}
				else
				{
					this.ShowNotificationPanel(this.localizationManager.GetLocalizedText("Oops"), message, this.localizationManager.GetLocalizedText("Ok"),
						() => { this.ReloadScene(); }
					);
				}
				// The counter grows after the decision. Values 0, 1 and 2 retry, so three retries
				// happen, and the panel appears on the fourth failure in a row.
				this.downloadFails++;
			}
		}

		/// <summary>
		/// Opens the store link from Configuration. It is used by the genuine check, the
		/// minimum-version notice and the optional update.
		/// </summary>
		public void GoToAppStore()
		{
			Application.OpenURL(SingletonManager<Configuration>.Instance.AppStoreLink);
		}

		/// <summary>
		/// Step two, requested only after the settings pass the version checks.
		/// </summary>
		public void DownloadUser()
		{
			try
			{
				this.loadingDebugText.text = "Debug: Currently downloading User";
				SimpleManager.DownloadDelegate completeCallBack = this.CompleteUserDownload;
				SingletonManager<UserManager>.Instance.DownloadUserLogin(completeCallBack);
				Debug.LogWarning("Downloading User");
			}
			catch
			{
				this.ShowNotificationPanel(
					this.localizationManager.GetLocalizedText("Error"),
					this.localizationManager.GetLocalizedText("Failed to download data from server."),
					this.localizationManager.GetLocalizedText("Ok"),
					() => { this.ReloadScene(); }
				);
			}
		}

		/// <summary>
		/// On success, the user's saved language key is applied unless ShouldHideEnglish is set or
		/// the key is empty. In that case the device language is used and written back to the user.
		/// Crash reports then get the user's id, plus name and email when present, before the table
		/// downloads and hints start.
		/// </summary>
		public void CompleteUserDownload(string url, string message, bool success, Action failAction = null)
		{
			if (success)
			{
				this.downloadFails = 0;
				if (!SingletonManager<Configuration>.Instance.ShouldHideEnglish && SingletonManager<UserManager>.Instance.user.LanguageKey != string.Empty)
				{
					this.localizationManager.ChangeLanguage(SingletonManager<UserManager>.Instance.user.LanguageKey);
					this.UpdateTitleImageByLanguage(this.localizationManager.CurrentServerLanguage);
				}
				else
				{
					string language = localizationManager.ConvertLanguageStringToServerLanguageKey(Application.systemLanguage.ToString());
					this.localizationManager.ChangeLanguage(language);
					this.UpdateTitleImageByLanguage(language);
					//Update new language key
					SingletonManager<UserManager>.Instance.UpdateUserLanguageKey(language);
				}
				if (!String.IsNullOrEmpty(SingletonManager<UserManager>.Instance.user.Name))
				{
					Crashlytics.SetUserName(SingletonManager<UserManager>.Instance.user.Name);
				}
				if (!String.IsNullOrEmpty(SingletonManager<UserManager>.Instance.user.Email))
				{
					Crashlytics.SetUserEmail(SingletonManager<UserManager>.Instance.user.Email);
				}
				Crashlytics.SetUserIdentifier(SingletonManager<UserManager>.Instance.user.Id.ToString());
				// The version label needs the localized symbol, so it is set after the language
				// change above.
				this.versionText.text = string.Format("{0}{1}", this.localizationManager.GetLocalizedText("versionSymbol"), Application.version);
				// Starts the Files and Sprites entries; all later tables follow from
				// CheckTableProgress.
				this.StartFileDataDownloads();
				StartCoroutine(this.ShowHints(30f));
			}
			else
			{
				Debug.LogWarning("User download failed: " + message);
				if (this.downloadFails < 3)
				{
					this.DownloadUser();
				}
				else
				{
					this.ShowNotificationPanel(this.localizationManager.GetLocalizedText("Oops"), message, this.localizationManager.GetLocalizedText("Ok"),
						() => { this.ReloadScene(); }
					);
				}
				this.downloadFails++;
			}
		}

		/// <summary>
		/// Common callback for every table. A success records the url once and lets
		/// CheckTableProgress decide what starts next. A failure calls the table's own retry action
		/// while downloadFails is below 3; with no retry action supplied, an early failure is only
		/// logged. After that, the url goes to the debug text and the panel offers a reload.
		/// </summary>
		public void CompleteXMLDownload(string url, string message, bool success, Action failAction)
		{
			if (success)
			{
				this.downloadFails = 0;
				Debug.LogWarning(url);

				// Contains keeps a url from being counted twice, for example after a table
				// succeeds on a later attempt.
				if (!this.nameStack.Contains(url))
				{
					this.nameStack.Push(url);
				}

				this.CheckTableProgress();
			}
			else
			{
				Debug.LogWarning(message);
				if (this.downloadFails < 3)
				{
					if (failAction != null)
					{
						failAction();
					}
				}
				else
				{
					this.loadingDebugText.text = "Debug Fail: " + url;
					this.ShowNotificationPanel(this.localizationManager.GetLocalizedText("Oops"), message, this.localizationManager.GetLocalizedText("Ok"),
						() => { this.ReloadScene(); }
					);
				}
				this.downloadFails++;
			}
		}


		/// <summary>
		/// Files and Sprites count as one entry each. The second one to report brings the count to
		/// 2, which starts the primary tables.
		/// </summary>
		public void StartFileDataDownloads()
		{
			try
			{
				this.loadingDebugText.text = "Debug: Currently downloading Files and Sprites";
				this.DownloadFiles();
				this.DownloadSprites();
				this.loadingBar.SetFillerSizeAsPercentage(10);
			}
			catch
			{
				this.ShowNotificationPanel(
					this.localizationManager.GetLocalizedText("Error"),
					this.localizationManager.GetLocalizedText("Failed to download data from server."),
					this.localizationManager.GetLocalizedText("Ok"),
					() => { this.ReloadScene(); }
				);
			}
		}

		#region Design Tables
		/// <summary>
		/// Eight tables requested back to back; each one reports separately through
		/// CompleteXMLDownload.
		/// </summary>
		public void DownloadPrimaryDesignTables()
		{
			try
			{
				this.loadingDebugText.text = "Debug: Currently downloading Primary Design Tables";
				this.DownloadBackgrounds();
				this.DownloadShipDesigns();
				this.DownloadRoomDesigns();
				this.DownloadCharacterDesigns();
				this.DownloadCharacterDesignActions();
				this.DownloadItemDesigns();
				this.DownloadCraftDesigns();
				this.DownloadMissileDesigns();
			}
			catch
			{
				this.ShowNotificationPanel(
					this.localizationManager.GetLocalizedText("Error"),
					this.localizationManager.GetLocalizedText("Failed to download data from server."),
					this.localizationManager.GetLocalizedText("Ok"),
					() => { this.ReloadScene(); }
				);
			}
		}

		/// <summary>
		/// Nine tables. Together with Files, Sprites and the eight primary tables they make up the
		/// 19 design entries.
		/// </summary>
		public void DownloadSecondaryDesignTables()
		{
			try
			{
				this.loadingDebugText.text = "Debug: Currently downloading Secondary Design Tables";
				this.DownloadLeagues();
				this.DownloadAchievementDesigns();
				this.DownloadRoomDesignPurchases();
				this.DownloadRoomDesignSprites();
				this.DownloadMissions();
				this.DownloadAnimations();
				this.DownloadResearchDesigns();
				this.DownloadTrainingDesigns();
				this.DownloadChallengeDesigns();
			}
			catch
			{
				this.ShowNotificationPanel(
					this.localizationManager.GetLocalizedText("Error"),
					this.localizationManager.GetLocalizedText("Failed to download data from server."),
					this.localizationManager.GetLocalizedText("Ok"),
					() => { this.ReloadScene(); }
				);
			}
		}

		#endregion
		#region User Ship & Designs
		/// <summary>
		/// Runs once the ship has loaded. A ship id of 0 means no ship, and then no user tables are
		/// requested. Ten Skip names are pushed instead and the count is checked at once, so the
		/// flow still reaches 29 and moves on to the asset files.
		/// </summary>
		public void StartUserTableDownloads()
		{
			try
			{
				this.loadingDebugText.text = "Debug: Currently downloading User Tables";
				if (SingletonManager<ShipManager>.Instance.playerShip.ShipId != 0)
				{
					this.DownloadAchievements();
					this.DownloadBattles();
					this.DownloadItems();
					this.DownloadAIActionTypes();
					this.DownloadAIConditionTypes();
					this.DownloadCharacters();
					this.DownloadRooms();
					this.DownloadResearches();
				}
				else
				{
					for (int num = 0; num < numberOfUserTables; num++)
					{
						this.nameStack.Push("Skip" + num);
					}
					this.CheckTableProgress();
				}
			}
			catch
			{
				this.ShowNotificationPanel(
					this.localizationManager.GetLocalizedText("Error"),
					this.localizationManager.GetLocalizedText("Failed to download data from server."),
					this.localizationManager.GetLocalizedText("Ok"),
					() => { this.ReloadScene(); }
				);
			}
		}

		/// <summary>
		/// The bar position and the next stage both come from nameStack.Count. The thresholds are
		/// checked in order: 29 starts the asset files, 19 the ship, 9 the secondary tables and 2
		/// the primary tables. Invoke calls each method by name after 0.1 s, so those method names
		/// must stay as written.
		/// </summary>
		void CheckTableProgress()
		{
			var count = this.nameStack.Count;
			// Integer maths: count * 90 / 29 + 10. Example: count 2 gives 180 / 29 = 6, plus 10 =
			// 16%; count 29 gives 2610 / 29 = 90, plus 10 = 100%.
			this.loadingBar.SetFillerSizeAsPercentage((count * 90 / ((numberOfDesignTables + numberOfUserTables)) + numberOfUserTables));
			if (count == numberOfDesignTables + numberOfUserTables)
			{
				dataDownloadComplete = true;
				Invoke("DownloadAssetFiles", 0.1f);
			}
			else if (count == numberOfDesignTables)
			{
				Invoke("DownloadShip", 0.1f);
			}
			else if (count == numberOfUserTables - 1)
			{
				Invoke("DownloadSecondaryDesignTables", 0.1f);
			}
			else if (count == 2)
			{
				Invoke("DownloadPrimaryDesignTables", 0.1f);
			}
		}

		#endregion

		#region Download Designs
		/// <summary>
		/// Cache rule shared by the design tables. It downloads when the version stored in
		/// PlayerPrefs (0 if never stored) differs from the settings version, or when the cached
		/// text file under DeviceStoragePath/Data/ServerName is missing. Otherwise it loads that
		/// file. Both paths report through CompleteXMLDownload, and the retry action calls this
		/// method again.
		/// </summary>
		void DownloadResearchDesigns()
		{
			SimpleManager.DownloadDelegate completeCallBack = this.CompleteXMLDownload;
			if (PlayerPrefs.GetFloat("ResearchDesignVersion", 0) != this.systemManager.settings.ResearchDesignVersion ||
				!System.IO.File.Exists(SingletonManager<Configuration>.Instance.DeviceStoragePath + "/Data/" + SingletonManager<Configuration>.Instance.ServerName + "/ResearchDesigns.txt"))
			{
				Action retryAction = () =>
				{
					this.DownloadResearchDesigns();
				};
				SingletonManager<ResearchManager>.Instance.DownloadResearchDesigns(completeCallBack, retryAction);
				Debug.LogWarning("Downloading ResearchDesigns");
			}
			else
			{
				SingletonManager<ResearchManager>.Instance.LoadResearchDesigns(completeCallBack);
			}
		}

		/// <summary>
		/// Secondary-batch table, cached as TrainingDesigns.txt under the same rule.
		/// </summary>
		void DownloadTrainingDesigns()
		{
			SimpleManager.DownloadDelegate completeCallBack = this.CompleteXMLDownload;
			if (PlayerPrefs.GetFloat("TrainingDesignVersion", 0) != this.systemManager.settings.TrainingDesignVersion ||
				!System.IO.File.Exists(SingletonManager<Configuration>.Instance.DeviceStoragePath + "/Data/" + SingletonManager<Configuration>.Instance.ServerName + "/TrainingDesigns.txt"))
			{
				Action retryAction = () =>
				{
					this.DownloadTrainingDesigns();
				};
				SingletonManager<TrainingManager>.Instance.DownloadTrainingDesigns(completeCallBack, retryAction);
				Debug.LogWarning("Downloading TrainingDesigns");
			}
			else
			{
				SingletonManager<TrainingManager>.Instance.LoadTrainingDesigns(completeCallBack);
			}
		}

		/// <summary>
		/// Secondary-batch table, cached as ChallengeDesigns.txt.
		/// </summary>
		void DownloadChallengeDesigns()
		{
			SimpleManager.DownloadDelegate completeCallBack = this.CompleteXMLDownload;
			if (PlayerPrefs.GetFloat("ChallengeDesignVersion", 0) != this.systemManager.settings.ChallengeDesignVersion ||
				!System.IO.File.Exists(SingletonManager<Configuration>.Instance.DeviceStoragePath + "/Data/" + SingletonManager<Configuration>.Instance.ServerName + "/ChallengeDesigns.txt"))
			{
				Action retryAction = () =>
				{
					this.DownloadChallengeDesigns();
				};
				SingletonManager<ChallengeManager>.Instance.DownloadChallengeDesigns(completeCallBack, retryAction);
				Debug.LogWarning("Downloading ChallengeDesigns");
			}
			else
			{
				SingletonManager<ChallengeManager>.Instance.LoadChallengeDesigns(completeCallBack);
			}
		}

		/// <summary>
		/// Secondary-batch table. DownloadAssetFiles looks up room sprite animations in the data
		/// loaded here.
		/// </summary>
		void DownloadAnimations()
		{
			SimpleManager.DownloadDelegate completeCallBack = this.CompleteXMLDownload;
			if (PlayerPrefs.GetFloat("AnimationVersion", 0) != this.systemManager.settings.AnimationVersion ||
				!System.IO.File.Exists(SingletonManager<Configuration>.Instance.DeviceStoragePath + "/Data/" + SingletonManager<Configuration>.Instance.ServerName + "/Animations.txt"))
			{
				Action retryAction = () =>
				{
					this.DownloadAnimations();
				};
				SingletonManager<AnimationManager>.Instance.DownloadAnimations(completeCallBack, retryAction);
				Debug.LogWarning("Downloading Animations");
			}
			else
			{
				SingletonManager<AnimationManager>.Instance.LoadAnimations(completeCallBack);
			}
		}

		/// <summary>
		/// Primary-batch table. DownloadAssetFiles picks the scene background from the backgrounds
		/// loaded here.
		/// </summary>
		void DownloadBackgrounds()
		{
			SimpleManager.DownloadDelegate completeCallBack = this.CompleteXMLDownload;
			if (PlayerPrefs.GetFloat("BackgroundVersion", 0) != this.systemManager.settings.BackgroundVersion ||
				!System.IO.File.Exists(SingletonManager<Configuration>.Instance.DeviceStoragePath + "/Data/" + SingletonManager<Configuration>.Instance.ServerName + "/Backgrounds.txt"))
			{
				Action retryAction = () =>
				{
					this.DownloadBackgrounds();
				};
				SingletonManager<SceneViewManager>.Instance.DownloadBackgrounds(completeCallBack, retryAction);
				Debug.LogWarning("Downloading Backgrounds");
			}
			else
			{
				SingletonManager<SceneViewManager>.Instance.LoadBackgrounds(completeCallBack);
			}
		}

		/// <summary>
		/// Secondary-batch table, cached as MissionDesigns.txt.
		/// </summary>
		void DownloadMissions()
		{
			SimpleManager.DownloadDelegate completeCallBack = this.CompleteXMLDownload;
			if (PlayerPrefs.GetFloat("MissionDesignVersion", 0) != this.systemManager.settings.MissionDesignVersion ||
				!System.IO.File.Exists(SingletonManager<Configuration>.Instance.DeviceStoragePath + "/Data/" + SingletonManager<Configuration>.Instance.ServerName + "/MissionDesigns.txt"))
			{
				Action retryAction = () =>
				{
					this.DownloadMissions();
				};
				SingletonManager<MissionManager>.Instance.DownloadMissionDesigns(completeCallBack, retryAction);
				Debug.LogWarning("Downloading Mission Designs");
			}
			else
			{
				SingletonManager<MissionManager>.Instance.LoadMissionDesigns(completeCallBack);
			}
		}

		/// <summary>
		/// Primary-batch table. DownloadAssetFiles walks the room designs stored here to choose
		/// room art by ship level.
		/// </summary>
		void DownloadRoomDesigns()
		{
			SimpleManager.DownloadDelegate completeCallBack = this.CompleteXMLDownload;
			if (PlayerPrefs.GetFloat("RoomDesignVersion", 0) != this.systemManager.settings.RoomDesignVersion ||
				!System.IO.File.Exists(SingletonManager<Configuration>.Instance.DeviceStoragePath + "/Data/" + SingletonManager<Configuration>.Instance.ServerName + "/RoomDesigns.txt"))
			{
				Action retryAction = () =>
				{
					this.DownloadRoomDesigns();
				};
				SingletonManager<RoomManager>.Instance.DownloadRoomDesigns(completeCallBack, retryAction);
				Debug.LogWarning("Downloading Room Designs");
			}
			else
			{
				SingletonManager<RoomManager>.Instance.LoadRoomDesigns(completeCallBack);
			}
		}


		/// <summary>
		/// One of the first two entries. DownloadAssetFiles resolves its collected sprite ids to
		/// image file ids through the data loaded here.
		/// </summary>
		void DownloadSprites()
		{
			SimpleManager.DownloadDelegate completeCallBack = this.CompleteXMLDownload;
			if (PlayerPrefs.GetFloat("SpriteVersion", 0) != this.systemManager.settings.SpriteVersion ||
				!System.IO.File.Exists(SingletonManager<Configuration>.Instance.DeviceStoragePath + "/Data/" + SingletonManager<Configuration>.Instance.ServerName + "/Sprites.txt"))
			{
				Action retryAction = () =>
				{
					this.DownloadSprites();
				};
				SingletonManager<SpriteManager>.Instance.DownloadSprites(completeCallBack, retryAction);
				Debug.LogWarning("Downloading Sprites");
			}
			else
			{
				SingletonManager<SpriteManager>.Instance.LoadSprites(completeCallBack);
			}
		}

		/// <summary>
		/// One of the first two entries. DownloadAssetFiles walks the file list loaded here to
		/// decide which asset files to fetch.
		/// </summary>
		public void DownloadFiles()
		{
			SimpleManager.DownloadDelegate completeCallBack = this.CompleteXMLDownload;
			if (PlayerPrefs.GetFloat("FileVersion", 0) != this.systemManager.settings.FileVersion ||
				!System.IO.File.Exists(SingletonManager<Configuration>.Instance.DeviceStoragePath + "/Data/" + SingletonManager<Configuration>.Instance.ServerName + "/Files.txt"))
			{
				Action retryAction = () =>
				{
					this.DownloadFiles();
				};
				SingletonManager<FileManager>.Instance.DownloadFiles(completeCallBack, retryAction);
				Debug.LogWarning("Downloading File List");
			}
			else
			{
				SingletonManager<FileManager>.Instance.LoadFiles(completeCallBack);
			}
		}

		/// <summary>
		/// Primary-batch table. DownloadAssetFiles draws same-level and upgrade ship designs from
		/// the list stored here.
		/// </summary>
		void DownloadShipDesigns()
		{
			SimpleManager.DownloadDelegate completeCallBack = this.CompleteXMLDownload;
			if (PlayerPrefs.GetFloat("ShipDesignVersion", 0) != this.systemManager.settings.ShipDesignVersion ||
				!System.IO.File.Exists(SingletonManager<Configuration>.Instance.DeviceStoragePath + "/Data/" + SingletonManager<Configuration>.Instance.ServerName + "/ShipDesigns.txt"))
			{
				Action retryAction = () =>
				{
					this.DownloadShipDesigns();
				};
				SingletonManager<ShipManager>.Instance.DownloadShipDesigns(completeCallBack, retryAction);
				Debug.LogWarning("Downloading ShipDesigns");
			}
			else
			{
				SingletonManager<ShipManager>.Instance.LoadShipDesigns(completeCallBack);
			}
		}

		/// <summary>
		/// Primary-batch table, held by RoomManager like the other room-related designs.
		/// </summary>
		void DownloadMissileDesigns()
		{
			SimpleManager.DownloadDelegate completeCallBack = this.CompleteXMLDownload;
			if (PlayerPrefs.GetFloat("MissileDesignVersion", 0) != this.systemManager.settings.MissileDesignVersion ||
				!System.IO.File.Exists(SingletonManager<Configuration>.Instance.DeviceStoragePath + "/Data/" + SingletonManager<Configuration>.Instance.ServerName + "/MissileDesigns.txt"))
			{
				Action retryAction = () =>
				{
					this.DownloadMissileDesigns();
				};
				SingletonManager<RoomManager>.Instance.DownloadMissileDesigns(completeCallBack, retryAction);
				Debug.LogWarning("Downloading MissileDesigns");
			}
			else
			{
				SingletonManager<RoomManager>.Instance.LoadMissileDesigns(completeCallBack);
			}
		}

		/// <summary>
		/// Secondary-batch table linking room designs to sprites and animations for
		/// DownloadAssetFiles.
		/// </summary>
		void DownloadRoomDesignSprites()
		{
			SimpleManager.DownloadDelegate completeCallBack = this.CompleteXMLDownload;
			if (PlayerPrefs.GetFloat("RoomDesignSpriteVersion", 0) != this.systemManager.settings.RoomDesignSpriteVersion ||
				!System.IO.File.Exists(SingletonManager<Configuration>.Instance.DeviceStoragePath + "/Data/" + SingletonManager<Configuration>.Instance.ServerName + "/RoomDesignSprites.txt"))
			{
				Action retryAction = () =>
				{
					this.DownloadRoomDesignSprites();
				};
				SingletonManager<RoomManager>.Instance.DownloadRoomDesignSprites(completeCallBack, retryAction);
				Debug.LogWarning("Downloading RoomDesignSprites");
			}
			else
			{
				SingletonManager<RoomManager>.Instance.LoadRoomDesignSprites(completeCallBack);
			}
		}

		/// <summary>
		/// Primary-batch table, cached as CharacterDesigns.txt.
		/// </summary>
		void DownloadCharacterDesigns()
		{
			SimpleManager.DownloadDelegate completeCallBack = this.CompleteXMLDownload;
			if (PlayerPrefs.GetFloat("CharacterDesignVersion", 0) != this.systemManager.settings.CharacterDesignVersion ||
				!System.IO.File.Exists(SingletonManager<Configuration>.Instance.DeviceStoragePath + "/Data/" + SingletonManager<Configuration>.Instance.ServerName + "/CharacterDesigns.txt"))
			{
				Action retryAction = () =>
				{
					this.DownloadCharacterDesigns();
				};
				SingletonManager<CharacterManager>.Instance.DownloadCharacterDesigns(completeCallBack, retryAction);
				Debug.LogWarning("Downloading CharacterDesigns");
			}
			else
			{
				SingletonManager<CharacterManager>.Instance.LoadCharacterDesigns(completeCallBack);
			}
		}

		/// <summary>
		/// Primary-batch table, cached as CharacterDesignActions.txt.
		/// </summary>
		void DownloadCharacterDesignActions()
		{
			SimpleManager.DownloadDelegate completeCallBack = this.CompleteXMLDownload;
			if (PlayerPrefs.GetFloat("CharacterDesignActionVersion", 0) != this.systemManager.settings.CharacterDesignActionVersion ||
				!System.IO.File.Exists(SingletonManager<Configuration>.Instance.DeviceStoragePath + "/Data/" + SingletonManager<Configuration>.Instance.ServerName + "/CharacterDesignActions.txt"))
			{
				Action retryAction = () =>
				{
					this.DownloadCharacterDesignActions();
				};
				SingletonManager<CharacterManager>.Instance.DownloadCharacterDesignActions(completeCallBack, retryAction);
				Debug.LogWarning("Downloading CharacterDesignActions");
			}
			else
			{
				SingletonManager<CharacterManager>.Instance.LoadCharacterDesignActions(completeCallBack);
			}
		}

		/// <summary>
		/// Primary-batch table. Every item design stored here has its art queued in
		/// DownloadAssetFiles.
		/// </summary>
		void DownloadItemDesigns()
		{
			SimpleManager.DownloadDelegate completeCallBack = this.CompleteXMLDownload;
			if (PlayerPrefs.GetFloat("ItemDesignVersion", 0) != this.systemManager.settings.ItemDesignVersion ||
				!System.IO.File.Exists(SingletonManager<Configuration>.Instance.DeviceStoragePath + "/Data/" + SingletonManager<Configuration>.Instance.ServerName + "/ItemDesigns.txt"))
			{
				Action retryAction = () =>
				{
					this.DownloadItemDesigns();
				};
				SingletonManager<ItemManager>.Instance.DownloadItemDesigns(completeCallBack, retryAction);
				Debug.LogWarning("Downloading ItemDesigns");
			}
			else
			{
				SingletonManager<ItemManager>.Instance.LoadItemDesigns(completeCallBack);
			}
		}

		/// <summary>
		/// Secondary-batch table, cached as RoomDesignPurchases.txt.
		/// </summary>
		void DownloadRoomDesignPurchases()
		{
			SimpleManager.DownloadDelegate completeCallBack = this.CompleteXMLDownload;
			if (PlayerPrefs.GetFloat("RoomDesignPurchaseVersion", 0) != this.systemManager.settings.RoomDesignPurchaseVersion ||
				!System.IO.File.Exists(SingletonManager<Configuration>.Instance.DeviceStoragePath + "/Data/" + SingletonManager<Configuration>.Instance.ServerName + "/RoomDesignPurchases.txt"))
			{
				Action retryAction = () =>
				{
					this.DownloadRoomDesignPurchases();
				};
				SingletonManager<RoomManager>.Instance.DownloadRoomDesignPurchases(completeCallBack, retryAction);
				Debug.LogWarning("Downloading RoomDesignPurchases");
			}
			else
			{
				SingletonManager<RoomManager>.Instance.LoadRoomDesignPurchases(completeCallBack);
			}
		}

		/// <summary>
		/// Secondary-batch table, cached as AchievementDesigns.txt.
		/// </summary>
		void DownloadAchievementDesigns()
		{
			SimpleManager.DownloadDelegate completeCallBack = this.CompleteXMLDownload;
			if (PlayerPrefs.GetFloat("AchievementDesignVersion", 0) != this.systemManager.settings.AchievementDesignVersion ||
				!System.IO.File.Exists(SingletonManager<Configuration>.Instance.DeviceStoragePath + "/Data/" + SingletonManager<Configuration>.Instance.ServerName + "/AchievementDesigns.txt"))
			{
				Action retryAction = () =>
				{
					this.DownloadAchievementDesigns();
				};
				SingletonManager<AchievementManager>.Instance.DownloadAchievementDesigns(completeCallBack, retryAction);
				Debug.LogWarning("Downloading AchievementDesigns");
			}
			else
			{
				SingletonManager<AchievementManager>.Instance.LoadAchievementDesigns(completeCallBack);
			}
		}

		/// <summary>
		/// Primary-batch table, held by RoomManager.
		/// </summary>
		void DownloadCraftDesigns()
		{
			SimpleManager.DownloadDelegate completeCallBack = this.CompleteXMLDownload;
			if (PlayerPrefs.GetFloat("CraftDesignVersion", 0) != this.systemManager.settings.CraftDesignVersion ||
				!System.IO.File.Exists(SingletonManager<Configuration>.Instance.DeviceStoragePath + "/Data/" + SingletonManager<Configuration>.Instance.ServerName + "/CraftDesigns.txt"))
			{
				Action retryAction = () =>
				{
					this.DownloadCraftDesigns();
				};
				SingletonManager<RoomManager>.Instance.DownloadCraftDesigns(completeCallBack, retryAction);
				Debug.LogWarning("Downloading CraftDesigns");
			}
			else
			{
				SingletonManager<RoomManager>.Instance.LoadCraftDesigns(completeCallBack);
			}
		}

		/// <summary>
		/// Secondary-batch table and the first one requested in that batch.
		/// </summary>
		void DownloadLeagues()
		{
			SimpleManager.DownloadDelegate completeCallBack = this.CompleteXMLDownload;
			if (PlayerPrefs.GetFloat("LeagueVersion", 0) != this.systemManager.settings.LeagueVersion ||
				!System.IO.File.Exists(SingletonManager<Configuration>.Instance.DeviceStoragePath + "/Data/" + SingletonManager<Configuration>.Instance.ServerName + "/Leagues.txt"))
			{
				Action retryAction = () =>
				{
					this.DownloadLeagues();
				};
				SingletonManager<LeagueManager>.Instance.DownloadLeagues(completeCallBack, retryAction);
				Debug.LogWarning("Downloading Leagues");
			}
			else
			{
				SingletonManager<LeagueManager>.Instance.LoadLeagues(completeCallBack);
			}
		}

		#endregion
		#region ShipDownload

		/// <summary>
		/// Starts once all 19 design entries are in. It uses the user id from the login and retries
		/// by calling itself.
		/// </summary>
		void DownloadShip()
		{
			ShipManager.DownloadShipDelegate shipCallBack = this.CompleteShipDownload;
			Action retryAction = () =>
			{
				this.DownloadShip();
			};
			SingletonManager<ShipManager>.Instance.DownloadShip(shipCallBack, SingletonManager<UserManager>.Instance.userLogin.UserId, retryAction);
			Debug.LogWarning("Downloading Ship");
		}

		/// <summary>
		/// On success, the ship becomes the player's ship, the next scene starts loading in the
		/// background and the user tables begin. Both of those steps read its ShipId, so it is
		/// assigned first. Failures follow the same retry rule as the tables, and a success does
		/// not count toward nameStack.
		/// </summary>
		public void CompleteShipDownload(Ship newShip, string url, string message, bool success, Action failAction = null)
		{
			if (success)
			{
				SingletonManager<ShipManager>.Instance.playerShip = newShip;
				this.PreloadNextScene();
				this.StartUserTableDownloads();
			}
			else
			{
				Debug.LogWarning("Failed Ship Download");
				if (this.downloadFails < 3)
				{
					if (failAction != null)
					{
						failAction();
					}
				}
				else
				{
					this.ShowNotificationPanel(this.localizationManager.GetLocalizedText("Oops"), message, this.localizationManager.GetLocalizedText("Ok"),
						() => { this.ReloadScene(); }
					);
				}
				this.downloadFails++;
			}
		}
		#endregion

		#region Download User Stuff

		/// <summary>
		/// User tables have no cache check and are fetched on every load.
		/// </summary>
		void DownloadResearches()
		{
			SimpleManager.DownloadDelegate completeCallBack = this.CompleteXMLDownload;
			Action retryAction = () =>
			{
				this.DownloadResearches();
			};
			SingletonManager<ResearchManager>.Instance.DownloadResearches(completeCallBack, retryAction);
		}

		void DownloadRooms()
		{
			SimpleManager.DownloadStackDelegate roomCallBack = this.CompleteRoomDownload;
			Action retryAction = () =>
			{
				this.DownloadRooms();
			};
			SingletonManager<RoomManager>.Instance.DownloadRooms(roomCallBack, retryAction);
		}

		/// <summary>
		/// Links each room to the player ship and adds only rooms whose RoomId the ship lacks, so a
		/// repeated result does not duplicate rooms. The room table is counted before room actions
		/// start.
		/// </summary>
		public void CompleteRoomDownload(Stack roomStack, string url, string message, bool success, Action failAction = null)
		{
			if (success)
			{
				this.downloadFails = 0;
				Ship playerShip = SingletonManager<ShipManager>.Instance.playerShip;
				foreach (Room room in roomStack.ToArray())
				{
					room.ship = playerShip;
					if (!playerShip.HasRoom(room.RoomId))
					{
						playerShip.Rooms.Add(room);
					}
				}
				this.CompleteXMLDownload(url, message, success, failAction);
				this.DownloadRoomActions();
			}
			else
			{
				Debug.LogWarning(message);
				if (this.downloadFails < 3)
				{
					if (failAction != null)
					{
						failAction();
					}
				}
				else
				{
					this.ShowNotificationPanel(this.localizationManager.GetLocalizedText("Oops"), message, this.localizationManager.GetLocalizedText("Ok"),
						() => { this.ReloadScene(); }
					);
				}
				this.downloadFails++;
			}
		}

		public void DownloadRoomActions()
		{
			SimpleManager.DownloadDelegate completeCallBack = this.CompleteXMLDownload;
			Action retryAction = () =>
			{
				this.DownloadRoomActions();
			};
			// Room actions are requested for the player's ShipId, so they can only start after the
			// ship is set; they count as one more user entry.
			SingletonManager<RoomManager>.Instance.DownloadRoomActions(completeCallBack, SingletonManager<ShipManager>.Instance.playerShip.ShipId, retryAction);
		}

		void DownloadCharacters()
		{
			SimpleManager.DownloadStackDelegate characterCallBack = this.CompleteCharacterDownload;
			Action retryAction = () =>
			{
				this.DownloadCharacters();
			};
			SingletonManager<CharacterManager>.Instance.DownloadCharacters(characterCallBack, retryAction);
		}

		/// <summary>
		/// Replaces the ship's characters with the downloaded ones. It then counts the table and
		/// starts character actions, which are another user entry.
		/// </summary>
		public void CompleteCharacterDownload(Stack characterStack, string url, string message, bool success, Action failAction = null)
		{
			if (success)
			{
				this.downloadFails = 0;
				SingletonManager<ShipManager>.Instance.playerShip.Characters.Clear();
				foreach (Character character in characterStack.ToArray())
				{
					SingletonManager<ShipManager>.Instance.playerShip.Characters.Add(character);
				}
				this.CompleteXMLDownload(url, message, success, failAction);
				this.DownloadCharacterActions();
			}
			else
			{
				Debug.LogWarning(message);
				if (this.downloadFails < 3)
				{
					if (failAction != null)
					{
						failAction();
					}
				}
				else
				{
					this.ShowNotificationPanel(this.localizationManager.GetLocalizedText("Oops"), message, this.localizationManager.GetLocalizedText("Ok"),
						() => { this.ReloadScene(); }
					);
				}
				this.downloadFails++;
			}
		}

		public void DownloadCharacterActions()
		{
			SimpleManager.DownloadDelegate completeCallBack = this.CompleteXMLDownload;
			Action retryAction = () =>
			{
				this.DownloadCharacterActions();
			};
			SingletonManager<CharacterManager>.Instance.DownloadCharacterActions(completeCallBack, SingletonManager<ShipManager>.Instance.playerShip.ShipId, retryAction);
		}

		//Ai Conditions
		void DownloadAIConditionTypes()
		{
			SimpleManager.DownloadDelegate completeCallBack = this.CompleteXMLDownload;
			Action retryAction = () =>
			{
				this.DownloadAIConditionTypes();
			};
			SingletonManager<AIManager>.Instance.DownloadConditionTypes(completeCallBack, retryAction);
		}
		//Ai Actions
		void DownloadAIActionTypes()
		{
			SimpleManager.DownloadDelegate completeCallBack = this.CompleteXMLDownload;
			Action retryAction = () =>
			{
				this.DownloadAIActionTypes();
			};
			SingletonManager<AIManager>.Instance.DownloadActionTypes(completeCallBack, retryAction);
		}

		void DownloadItems()
		{
			SimpleManager.DownloadListDelegate<Item> itemCallBack = this.CompleteItemDownload;
			Action retryAction = () =>
			{
				this.DownloadItems();
			};
			SingletonManager<ItemManager>.Instance.DownloadItems(itemCallBack, retryAction);
		}

		/// <summary>
		/// Items whose ShipId matches get a reference to the player ship. The whole list, including
		/// items of other ships, becomes the ship's itemList.
		/// </summary>
		public void CompleteItemDownload(List<Item> itemList, string url, string message, bool success, Action failAction = null)
		{
			if (success)
			{
				this.downloadFails = 0;
				foreach (Item item in itemList.ToArray())
				{
					if (item.ShipId == SingletonManager<ShipManager>.Instance.playerShip.ShipId)
					{
						item.ship = SingletonManager<ShipManager>.Instance.playerShip;
					}
				}
				SingletonManager<ShipManager>.Instance.playerShip.itemList = itemList;
				this.CompleteXMLDownload(url, message, success, failAction);
			}
			else
			{
				Debug.LogWarning("Failed Items Download");
				if (this.downloadFails < 3)
				{
					if (failAction != null)
					{
						failAction();
					}
				}
				else
				{
					this.ShowNotificationPanel(this.localizationManager.GetLocalizedText("Oops"), message, this.localizationManager.GetLocalizedText("Ok"),
						() => { this.ReloadScene(); }
					);
				}
				this.downloadFails++;
			}
		}


		void DownloadBattles()
		{
			SimpleManager.DownloadDelegate completeCallBack = this.CompleteXMLDownload;
			Action retryAction = () =>
			{
				this.DownloadBattles();
			};
			SingletonManager<BattleManager>.Instance.DownloadBattles(completeCallBack, retryAction);
		}

		void DownloadAchievements()
		{
			SimpleManager.DownloadDelegate completeCallBack = this.CompleteXMLDownload;
			Action retryAction = () =>
			{
				this.DownloadAchievements();
			};
			SingletonManager<AchievementManager>.Instance.DownloadAchievements(completeCallBack, retryAction);
		}

		/// <summary>
		/// Builds the set of asset files to fetch. With a ship, it gathers file ids for the chosen
		/// background, the ship designs in reach, room designs up to the ship level, crew, featured
		/// crew and item art. Each listed file that is missing, older than its DateUpdated, or any
		/// file when there is no ship, is then queued by category. Zero queued files finish loading
		/// at once.
		/// </summary>
		void DownloadAssetFiles()
		{
			var shipManager = SingletonManager<ShipManager>.Instance;
			this.requiredDownload = 0;
			var assetFileArrayList = new Stack();
			var playerShipId = shipManager.playerShip.ShipId;
			var designIdStack = new Stack<int>();
			if (playerShipId != 0)
			{
				var spriteIdList = new Stack<int>();
				//Set to random for main scene
				if (this.systemManager.settings.BackgroundId == 0)
				{
					var chosenBackgroundList = new Stack<Background>();
					var randomNum = 0;
					foreach (Background background in SingletonManager<SceneViewManager>.Instance.backgroundStack.ToArray())
					{
						if (background.BackgroundType == BackgroundType.Day || background.BackgroundType == BackgroundType.Both)
						{
							randomNum++;
							chosenBackgroundList.Push(background);
						}
					}
					// Random.Range with ints excludes the upper bound, so three candidates give 0,
					// 1 or 2. With no candidates, no background is chosen and currentBackground
					// keeps its value.
					var randomValue = UnityEngine.Random.Range(0, randomNum);
					var counter = 0;
					// Walks the array until the counter reaches the drawn index, then collects the
					// background sprite and its far, medium and close object sprites.
					foreach (var background in chosenBackgroundList.ToArray())
					{
						if (counter == randomValue)
						{
							SingletonManager<SceneViewManager>.Instance.currentBackground = background;
							spriteIdList.Push(background.BackgroundSpriteId);
							for (var index = 0; index < background._farObjectSpriteIDs.Count; index++)
							{
								spriteIdList.Push(background._farObjectSpriteIDs[index]);
							}
							for (var index = 0; index < background._mediumObjectSpriteIDs.Count; index++)
							{
								spriteIdList.Push(background._mediumObjectSpriteIDs[index]);
							}
							for (var index = 0; index < background._closeObjectSpriteIDs.Count; index++)
							{
								spriteIdList.Push(background._closeObjectSpriteIDs[index]);
							}
							break;
						}
						counter++;
					}
				}
				//Set to Specific Image
				else
				{
					// Same collection as above for the configured background; if no id matches,
					// nothing is collected.
					foreach (Background background in SingletonManager<SceneViewManager>.Instance.backgroundStack.ToArray())
					{
						if (background.BackgroundId == this.systemManager.settings.BackgroundId)
						{
							SingletonManager<SceneViewManager>.Instance.currentBackground = background;
							spriteIdList.Push(background.BackgroundSpriteId);
							for (var index = 0; index < background._farObjectSpriteIDs.Count; index++)
							{
								spriteIdList.Push(background._farObjectSpriteIDs[index]);
							}
							for (var index = 0; index < background._mediumObjectSpriteIDs.Count; index++)
							{
								spriteIdList.Push(background._mediumObjectSpriteIDs[index]);
							}
							for (var index = 0; index < background._closeObjectSpriteIDs.Count; index++)
							{
								spriteIdList.Push(background._closeObjectSpriteIDs[index]);
							}
							break;
						}
					}
				}
				var shipDesigns = new List<ShipDesign>();
				{
					var playerShipDesign = shipManager.playerShip.ShipDesign;
					shipDesigns.Add(playerShipDesign);
					foreach (var unlockedDesign in SingletonManager<UserManager>.Instance.user.UnlockedShipDesigns.ToArray())
					{
						shipDesigns.Add(unlockedDesign);
					}
					//Download on research completed only
					foreach (var shipDesign in shipManager.shipDesignList.ToArray())
					{
						var research = SingletonManager<ResearchManager>.Instance.GetResearch(shipDesign.RequiredResearchDesignId);

						// A design qualifies if it needs no research or its research is completed.
						// It must also be at the player's level, not the player's own design, and
						// of the same race or allowing interracial use.
						if (shipDesign.RequiredResearchDesignId == 0 ||
							(research != null && research.ResearchState == ResearchState.Completed))
						{
							if (shipDesign.ShipLevel == playerShipDesign.ShipLevel && shipDesign.ShipDesignId != playerShipDesign.ShipDesignId)
							{
								if ((shipDesign.RaceId == playerShipDesign.RaceId) || shipDesign.AllowInteracial)
								{
									shipDesigns.Add(shipDesign);
								}
							}
						}
					}
					// The next upgrade design, when one exists, is queued as well.
					var nextShipDesign = shipManager.GetUpgradeShipDesignFromShipDesignId(playerShipDesign.ShipDesignId);
					if (nextShipDesign != null)
					{
						shipDesigns.Add(nextShipDesign);
					}
					// Eight sprite file ids per design. A design added twice only pushes repeated
					// ids.
					foreach (var shipDesign in shipDesigns)
					{
						designIdStack.Push(shipDesign.DoorFrameLeftSprite.ImageFileId);
						designIdStack.Push(shipDesign.DoorFrameRightSprite.ImageFileId);
						designIdStack.Push(shipDesign.ExteriorSprite.ImageFileId);
						designIdStack.Push(shipDesign.InteriorSprite.ImageFileId);
						designIdStack.Push(shipDesign.LiftSprite.ImageFileId);
						designIdStack.Push(shipDesign.LogoSprite.ImageFileId);
						designIdStack.Push(shipDesign.RoomFrameSprite.ImageFileId);
						designIdStack.Push(shipDesign.ThrustParticleSprite.ImageFileId);
					}
					if (shipManager.playerShip.AllianceId != 0)
					{
						designIdStack.Push(shipManager.playerShip.AllianceSprite.ImageFileId);
					}
					foreach (var roomDesign in SingletonManager<RoomManager>.Instance.roomDesignStack.ToArray())
					{
						// A room design also qualifies when the limited catalog is selling it,
						// even above the ship level.
						var limitedRoomDesignId = this.systemManager.settings.LimitedCatalogType == SaleType.Room ? this.systemManager.settings.LimitedCatalogArgument : 0;
						if (roomDesign.MinShipLevel <= shipManager.playerShip.ShipDesign.ShipLevel || roomDesign.RoomDesignId == limitedRoomDesignId)
						{
							designIdStack.Push(roomDesign.InteriorSprite.ImageFileId);
							designIdStack.Push(roomDesign.LogoSprite.ImageFileId);
							designIdStack.Push(roomDesign.ConstructionSprite.ImageFileId);
							// Room sprites go to spriteIdList to be resolved at the end; their
							// animation frames are pushed as file ids directly.
							foreach (var roomDesignSprite in SingletonManager<RoomManager>.Instance.roomDesignSpriteList.ToArray())
							{
								if (roomDesignSprite.RoomDesignId == roomDesign.RoomDesignId)
								{
									spriteIdList.Push(roomDesignSprite.SpriteId);
									if (roomDesignSprite.AnimationId != 0)
									{
										var animationData = SingletonManager<AnimationManager>.Instance.GetAnimationByID(roomDesignSprite.AnimationId);
										foreach (var sprite in animationData.AnimationSprites.ToArray())
										{
											designIdStack.Push(sprite.ImageFileId);
										}
									}
								}
							}
							//Missile Spawns
							if (roomDesign.MissileDesignId != 0)
							{
								// Launch, flight and hit animations are each null-checked on their
								// own, so a missile may have any of them.
								var animationAdd = roomDesign.MissileDesign.LaunchAnimation;

								if (animationAdd != null)
								{
									foreach (var sprite in animationAdd.AnimationSprites.ToArray())
									{
										designIdStack.Push(sprite.ImageFileId);
									}
								}

								var animationArt = roomDesign.MissileDesign.Animation;

								if (animationArt != null)
								{
									foreach (var sprite in animationArt.AnimationSprites.ToArray())
									{
										designIdStack.Push(sprite.ImageFileId);
									}
								}

								var animationDec = roomDesign.MissileDesign.HitAnimation;

								if (animationDec != null)
								{
									foreach (var sprite in animationDec.AnimationSprites.ToArray())
									{
										designIdStack.Push(sprite.ImageFileId);
									}
								}
							}
						}
					}
					// For each crew member on the ship: profile art, two sound file ids and four
					// sprites per part.
					foreach (var character in shipManager.playerShip.Characters.ToArray())
					{
						designIdStack.Push(character.CharacterDesign.ProfileSprite.ImageFileId);
						designIdStack.Push(character.CharacterDesign.TapSoundFileId);
						designIdStack.Push(character.CharacterDesign.ActionSoundFileId);
						foreach (var characterPart in character.parts)
						{
							designIdStack.Push(characterPart.ActionBorderSprite.ImageFileId);
							designIdStack.Push(characterPart.ActionSprite.ImageFileId);
							designIdStack.Push(characterPart.StandardBorderSprite.ImageFileId);
							designIdStack.Push(characterPart.StandardSprite.ImageFileId);
						}
					}
					// Featured crew from settings: the limited-catalog character, common crew and
					// hero crew, each only when configured.
					var characterDesigns = new List<CharacterDesign>();
					if (systemManager.settings.LimitedCatalogType == SaleType.Character)
					{
						characterDesigns.Add(SingletonManager<CharacterManager>.Instance.GetCharacterDesignByID(systemManager.settings.LimitedCatalogArgument));
					}
					if (systemManager.settings.CommonCrewId != 0)
					{
						characterDesigns.Add(SingletonManager<CharacterManager>.Instance.GetCharacterDesignByID(systemManager.settings.CommonCrewId));
					}
					if (systemManager.settings.HeroCrewId != 0)
					{
						characterDesigns.Add(SingletonManager<CharacterManager>.Instance.GetCharacterDesignByID(systemManager.settings.HeroCrewId));
					}
					foreach (var characterDesign in characterDesigns)
					{
						designIdStack.Push(characterDesign.ProfileSprite.ImageFileId);
						foreach (var characterPart in characterDesign.CharacterParts.ToArray())
						{
							designIdStack.Push(characterPart.ActionBorderSprite.ImageFileId);
							designIdStack.Push(characterPart.ActionSprite.ImageFileId);
							designIdStack.Push(characterPart.StandardBorderSprite.ImageFileId);
							designIdStack.Push(characterPart.StandardSprite.ImageFileId);
						}
					}
					// Every item design's art is added, plus the art of the character design it
					// carries, if any.
					foreach (var itemDesign in SingletonManager<ItemManager>.Instance.itemDesignList.ToArray())
					{
						designIdStack.Push(itemDesign.ImageSprite.ImageFileId);
						designIdStack.Push(itemDesign.LogoSprite.ImageFileId);
						if (itemDesign.CharacterDesign != null)
						{
							designIdStack.Push(itemDesign.CharacterDesign.ProfileSprite.ImageFileId);
							foreach (var characterPart in itemDesign.CharacterDesign.CharacterParts.ToArray())
							{
								designIdStack.Push(characterPart.ActionBorderSprite.ImageFileId);
								designIdStack.Push(characterPart.ActionSprite.ImageFileId);
								designIdStack.Push(characterPart.StandardBorderSprite.ImageFileId);
								designIdStack.Push(characterPart.StandardSprite.ImageFileId);
							}
						}
					}
					// Sprite ids collected above are turned into image file ids here.
					foreach (var spriteId in spriteIdList.ToArray())
					{
						designIdStack.Push(SingletonManager<SpriteManager>.Instance.GetSpriteById(spriteId).ImageFileId);
					}

					// Runs after currentBackground has been set above.
					SingletonManager<SceneViewManager>.Instance.PopulateSprites();
				}
			}

			//Check Old Files
			if (!System.IO.Directory.Exists(SingletonManager<Configuration>.Instance.DeviceStoragePath + "/AssetFiles"))
			{
				System.IO.Directory.CreateDirectory(SingletonManager<Configuration>.Instance.DeviceStoragePath + "/AssetFiles");
			}

			foreach (var file in SingletonManager<FileManager>.Instance.fileList.ToArray())
			{
				var path = SingletonManager<Configuration>.Instance.DeviceStoragePath + "/AssetFiles/" + file.AwsFilename;
				var dateModified = SingletonManager<AssetFileManager>.Instance.GetLastModifiedDateOfFile(path);

				// A file is a candidate when it is missing, older on disk than DateUpdated, or
				// when there is no ship. Without a ship, only the NewGame category passes the
				// checks below.
				if (!System.IO.File.Exists(path) ||
					dateModified < file.DateUpdated ||
					playerShipId == 0)
				{
					if (file.FileDownloadCategory == FileDownloadCategory.NewGame)
					{
						assetFileArrayList.Push(file);
					}
					else if (playerShipId != 0)
					{
						if (file.FileDownloadCategory == FileDownloadCategory.MainScene)
						{
							assetFileArrayList.Push(file);
						}
						else
						{

							// Linear search; break stops at the first match, so a file is queued
							// once.
							foreach (var designId in designIdStack.ToArray())
							{
								if (file.Id == designId)
								{
									assetFileArrayList.Push(file);
									break;
								}
							}
						}
					}
				}
			}
			this.requiredDownload = assetFileArrayList.Count;
			Debug.LogWarning("Downloading " + this.requiredDownload + " Assets");
			if (this.requiredDownload > 0)
			{
				// Passed as the third argument to downloadAssets: 50 in the editor, 20 on devices.
				int size = Application.isEditor ? 50 : 20;
				this.loadingAssetPanel.SetActive(true);
				this.loadingAssetPanelText.text = "0%";
				AssetFileManager.DownloadAssetsDelegate downloadAssetsComplete = this.AssetFilesDownloaded;
				SingletonManager<AssetFileManager>.Instance.downloadAssets(assetFileArrayList, downloadAssetsComplete, size);
			}
			else
			{
				// With nothing to fetch, it runs the same finishing steps as AssetFilesDownloaded.
				// It saves ServerSettingVersion, then enters the next scene after 0.5 s or after
				// the beta notice is confirmed.
				assetDownloadComplete = true;
				this.loadingBar.SetFillerSizeAsPercentage(100f);
				PlayerPrefs.SetFloat("ServerSettingVersion", (float)this.systemManager.settings.ServerSettingVersion);
				if (SingletonManager<Configuration>.Instance.ShouldHideEnglish)
				{
					Singleton<SharedManager>.Instance.DelayAction(() => { this.LoadNextScene(); }, 0.5f);
				}
				else
				{
					ShowNotificationPanel(this.localizationManager.GetLocalizedText("Running Beta Version"), this.localizationManager.GetLocalizedText("You have installed the Pixel Starships Beta. Beta versions may not be stable and you may encounter errors during gameplay."),
						this.localizationManager.GetLocalizedText("I Understand"), () => { this.LoadNextScene(); });
				}

				Debug.LogWarning("Time Elapsed: " + (DateTime.Now - this.lastTimeCheck).TotalSeconds);
			}
		}

		/// <summary>
		/// Called per progress report. this != null uses Unity's destroyed-object check, so reports
		/// arriving after this object is gone are ignored. The shown percentage is sum /
		/// requiredDownload, and loading finishes when sum / 100 reaches requiredDownload. Example:
		/// 4 files at 100, 100, 50 and 0 sum to 250, the panel shows 62%, and 250 / 100 = 2 is
		/// below 4, so loading continues.
		/// </summary>
		public void AssetFilesDownloaded(string filename, int fileProgress, string message, bool success, Action failAction = null)
		{
			if (this != null)
			{
				if (success)
				{
					// Overwriting by name keeps repeated reports for one file from adding up.
					if (this.fileProgressDictionary.ContainsKey(filename))
						this.fileProgressDictionary[filename] = fileProgress;
					else
						this.fileProgressDictionary.Add(filename, fileProgress);
					this.loadingAssetPanel.SetActive(true);
					int downloadCount = 0;
					foreach (KeyValuePair<string, int> kvp in this.fileProgressDictionary)
					{
						downloadCount += kvp.Value;
					}
					this.loadingAssetPanelText.text = (downloadCount / this.requiredDownload) + "%";

					if (downloadCount / 100 >= this.requiredDownload)
					{
						assetDownloadComplete = true;
						this.loadingAssetPanel.SetActive(false);
						PlayerPrefs.SetFloat("ServerSettingVersion", (float)this.systemManager.settings.ServerSettingVersion);
						if (SingletonManager<Configuration>.Instance.ShouldHideEnglish)
						{
							Singleton<SharedManager>.Instance.DelayAction(() => { this.LoadNextScene(); }, 0.5f);
						}
						else
						{
							ShowNotificationPanel(this.localizationManager.GetLocalizedText("Running Beta Version"), this.localizationManager.GetLocalizedText("You have installed the Pixel Starships Beta. Beta versions may not be stable and you may encounter errors during gameplay."),
								this.localizationManager.GetLocalizedText("I Understand"), () => { this.LoadNextScene(); });
						}
						Debug.LogWarning("Time Elapsed: " + (DateTime.Now - this.lastTimeCheck).TotalSeconds);
					}
				}
				else
				{
					// A failed file shows its message and reloads the scene on confirm; no retry
					// is made here.
					this.ShowNotificationPanel(this.localizationManager.GetLocalizedText("Oops"),
						string.Format(this.localizationManager.GetLocalizedText("Failed to download asset file {0} from server."), message),
						this.localizationManager.GetLocalizedText("Ok"), () => { this.ReloadScene(); });
				}
			}
		}

		#endregion

		#endregion

		/// <summary>
		/// Starts the intro scene when there is no ship, otherwise the main scene, loading it
		/// additively with activation held back. sceneTransitioning is set at the same time.
		/// </summary>
		public void PreloadNextScene()
		{
			Configuration.sceneTransitioning = true;

			string currentScene = SingletonManager<ShipManager>.Instance.playerShip.ShipId == 0 ? "IntroScene" : "MainScene";
			this.operation = SceneManager.LoadSceneAsync(currentScene, LoadSceneMode.Additive);
			this.operation.allowSceneActivation = false;
		}

		public void LoadNextScene()
		{
			// The event system is destroyed before the fade-out coroutine starts.
			GameObject.Destroy(this.eventSystem);
			Debug.LogWarning("ShipId: " + SingletonManager<ShipManager>.Instance.playerShip.ShipId);
			StartCoroutine(this.GoToSceneCoroutine());
		}

		/// <summary>
		/// Fades every canvas for 0.5 s and waits the same time. It then sets sceneComplete and
		/// hands the held operation to ChangeScene. The scene name follows the same ShipId rule as
		/// PreloadNextScene.
		/// </summary>
		public IEnumerator GoToSceneCoroutine()
		{
			for (int i = 0; i < this.canvases.Length; i++)
			{
				Singleton<SharedManager>.Instance.FadePanel(this.canvases[i], 0f, 0.5f, false, 0f, true);
			}
			yield return new WaitForSeconds(0.5f);

			sceneComplete = true;

			string currentScene = SingletonManager<ShipManager>.Instance.playerShip.ShipId == 0 ? "IntroScene" : "MainScene";
			Singleton<SharedManager>.Instance.ChangeScene(currentScene, this.operation);
		}

		public void ShowNotificationPanel(string title, string message, string confirmText, Action closeAction = null)
		{
			// The destroyed-object check skips the panel when a late callback arrives after this
			// object is gone.
			if (this != null)
			{
				SingletonManager<SoundManager>.Instance.PlaySound("menuOpen.wav");
				this.notificationPanelCloseAction = closeAction;
				this.notificationPanel.SetActive(true);
				this.notificationTitleText.text = title;
				this.notificationMessageText.text = message;
				this.notificationConfirmText.text = confirmText;
			}
		}

		/// <summary>
		/// Runs the stored action after hiding. The action stays stored, so another hide would run
		/// it again.
		/// </summary>
		public void HideNotificationPanel()
		{
			SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
			this.notificationPanel.SetActive(false);
			if (this.notificationPanelCloseAction != null)
			{
				this.notificationPanelCloseAction();
			}
		}

		/// <summary>
		/// Every failure past the retry limit ends here once the panel is confirmed.
		/// </summary>
		public void ReloadScene()
		{
			SceneManager.LoadScene("LoadingScene");
		}

		/// <summary>
		/// Forwards everything to the option panel component. CompleteSettingsDownload treats a
		/// true argument to yesAction as yes.
		/// </summary>
		public void ShowDialogOptionsPanel(string title, string message, Action<bool> yesAction = null, string yesString = null,
			string noString = null, string spriteKey = null, float countdownTime = 0)
		{
			this.dialogOptionsPanel.GetComponent<OptionPanelControoler>().UpdateMessage(title, message, yesString, noString, spriteKey, countdownTime, yesAction);
		}

		/// <summary>
		/// Only plays the click sound; the answer itself reaches callers through the yesAction
		/// passed to ShowDialogOptionsPanel.
		/// </summary>
		public void OptionsDialogButtonClicked(bool yes)
		{
			SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");

		}
	}
}
