/*
 * Keeps two in-memory lists: the achievement designs and the current user's achievements. Each
 * list is filled either by a download coroutine, which caches the raw response to a text file, or
 * by a Load method that reads that cached file. Both paths clear the list first and then hand the
 * XML to ReadXML with a parse callback that appends the parsed items. The query methods follow
 * design chains through ParentAchievementDesignId to find the current step of each chain, match
 * each step to the user's achievement, and count those ready to collect. Designs and achievements
 * must both be loaded before these lookups return anything, and CollectAchievements posts a
 * collect request and reports the outcome through a callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PixelStarships
{
	public class AchievementManager : SingletonManager<AchievementManager>
	{
		#region public members	
		/// <summary>
		/// The user's achievement records, matched to designs through AchievementDesignId;
		/// DownloadAchievements and LoadAchievements clear and refill it.
		/// </summary>
		public List<Achievement> achievementList = new List<Achievement>();
		/// <summary>
		/// All design definitions. A design whose ParentAchievementDesignId is 0 starts a chain,
		/// and every other design follows the design whose id it names.
		/// </summary>
		public List<AchievementDesign> achievementDesignList = new List<AchievementDesign>();
		/// <summary>
		/// Set to true only at the end of ParseAchievements; nothing in this class sets it back to
		/// false.
		/// </summary>
		public bool achievementsDownloaded = false;
		#endregion
		#region Unity framework
		protected AchievementManager()
		{
		}

		void Awake()
		{
			// Outside the scene named LoadingScene, or when the editor is not playing, designs are
			// read from the local cache straight away.
			if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != "LoadingScene" || !Application.isPlaying)
			{
				LoadAchievementDesigns(null);
			}
		}
		#endregion

		#region achievementDesigns

		public void DownloadAchievementDesigns(SimpleManager.DownloadDelegate del, Action failAction = null)
		{
			// The URL must stay identical to the one built in LoadAchievementDesigns, since both
			// are handed to ReadXML for the same data.
			StartCoroutine(this.DownloadAchievementDesigns(SingletonManager<Configuration>.Instance.ServerUrl + "/AchievementService/ListAchievementDesigns2?languageKey=" + SingletonManager<LocalizationManager>.Instance.CurrentServerLanguage, del, failAction));
		}

		/// <summary>
		/// On a request error the callback receives the URL, the error, false and failAction, and
		/// the current list is left untouched. On success the raw text is cached to
		/// AchievementDesigns.txt before it is parsed.
		/// </summary>
		IEnumerator DownloadAchievementDesigns(string url, SimpleManager.DownloadDelegate del, Action failAction = null)
		{
			WWW w = new WWW(url);

			yield return w;
			if (!string.IsNullOrEmpty(w.error))
			{
				Debug.Log("Error .. " + w.error + "12345");
				if (del != null)
				{
					del(w.url, w.error, false, failAction);
				}

			}
			else
			{
				var xml = w.text;
				SaveXml("AchievementDesigns.txt", xml);

				// ParseAchievementDesigns appends rather than replaces, so without this clear a
				// second download would duplicate every design.
				this.achievementDesignList.Clear();
				this.ReadXML(url, del, w.text, "AchievementDesigns",
					ParseAchievementDesigns, failAction);
			}
		}

		private void ParseAchievementDesign(string xml)
		{
			var achievementDesign = PSObject.Deserialize<AchievementDesign>(xml);
			Debug.Log(string.Format("{0}{1}", achievementDesign, this.achievementDesignList.Count));
			this.achievementDesignList.Add(achievementDesign);
		}

		private void ParseAchievementDesigns(string xml)
		{
			var achievementDesigns = AchievementDesignContainer.LoadFromText(xml);
			foreach (var achievement in achievementDesigns.achievementDesigns)
			{
				Debug.Log(string.Format("{0}{1}", achievement, this.achievementDesignList.Count));
				this.achievementDesignList.Add(achievement);
			}

			// The current AchievementDesignVersion is stored in PlayerPrefs as a float. It goes
			// through SendTaskToMainThread because Unity's PlayerPrefs belongs on the main thread.
			Singleton<SharedManager>.Instance.SendTaskToMainThread(() => {
                PlayerPrefs.SetFloat("AchievementDesignVersion", (float)SingletonManager<SystemManager>.Instance.settings.AchievementDesignVersion);
            }, false);
		}

		/// <summary>
		/// Sorts the given list in place by OrderIndex and returns that same list. With
		/// sortByGuideType, designs of GuideType Type are moved to the end in OrderIndex order.
		/// Example: A(1, Type), B(2), C(3) gives [B, C, A].
		/// </summary>
		public List<AchievementDesign> SortAchievementDesignsByOrderIndex(List<AchievementDesign> sortingAchievementDesigns, bool sortByGuideType)
		{
			sortingAchievementDesigns.Sort(delegate (AchievementDesign d1, AchievementDesign d2) {
				return d1.OrderIndex.CompareTo(d2.OrderIndex);
			});

			if (sortByGuideType)
			{
				List<AchievementDesign> typeDesigns = new List<AchievementDesign>();
				// Iterating over a ToArray snapshot lets Remove run inside the loop without
				// breaking the enumeration.
				foreach (AchievementDesign achievementDesign in sortingAchievementDesigns.ToArray())
				{
					if (achievementDesign.GuideType == AchievementGuideType.Type)
					{
						typeDesigns.Add(achievementDesign);
						sortingAchievementDesigns.Remove(achievementDesign);
					}
				}
				if (typeDesigns.Count > 0)
				{
					typeDesigns.Sort(delegate (AchievementDesign d1, AchievementDesign d2) {
						return d1.OrderIndex.CompareTo(d2.OrderIndex);
					});
					sortingAchievementDesigns.AddRange(typeDesigns);
				}
			}
			return sortingAchievementDesigns;
		}

		/// <summary>
		/// With sortByCompletion, returns a new list in three groups, each ordered by OrderIndex:
		/// ready (not collected and progress at or above goal), then in progress, then collected.
		/// The passed list is left holding only the in-progress ones. Example with goal 10: A(order
		/// 1, progress 4), B(order 2, progress 10), C(order 3, collected) gives [B, A, C].
		/// </summary>
		public List<Achievement> SortAchievementsByOrderIndex(List<Achievement> sortingAchievements, bool sortByCompletion)
		{
			sortingAchievements.Sort(delegate (Achievement a1, Achievement a2) {
				return a1.AchievementDesign.OrderIndex.CompareTo(a2.AchievementDesign.OrderIndex);
			});

			if (sortByCompletion)
			{
				List<Achievement> readyAchievements = new List<Achievement>();
				foreach (Achievement achievement in sortingAchievements.ToArray())
				{
					if (!achievement.Collected && achievement.ProgressValue >= achievement.AchievementDesign.AchievementGoal)
					{
						readyAchievements.Add(achievement);
						sortingAchievements.Remove(achievement);
					}
				}

				readyAchievements.Sort(delegate (Achievement a1, Achievement a2) {
					return a1.AchievementDesign.OrderIndex.CompareTo(a2.AchievementDesign.OrderIndex);
				});


				List<Achievement> collectedAchievements = new List<Achievement>();
				// Ready items have already been removed, so what is left after this loop is only
				// the uncollected ones still below their goal.
				foreach (Achievement achievement in sortingAchievements.ToArray())
				{
					if (achievement.Collected)
					{
						collectedAchievements.Add(achievement);
						sortingAchievements.Remove(achievement);
					}
				}
				// The in-progress items keep the OrderIndex order from the first sort.
				readyAchievements.AddRange(sortingAchievements);
				if (collectedAchievements.Count > 0)
				{
					collectedAchievements.Sort(delegate (Achievement a1, Achievement a2) {
						return a1.AchievementDesign.OrderIndex.CompareTo(a2.AchievementDesign.OrderIndex);
					});
					readyAchievements.AddRange(collectedAchievements);
				}

				return readyAchievements;
			}
			return sortingAchievements;
		}

		/// <summary>
		/// Reads the cached AchievementDesigns.txt instead of the network. The server URL is still
		/// passed along to ReadXML, and no failAction is given.
		/// </summary>
		public void LoadAchievementDesigns(SimpleManager.DownloadDelegate del)
		{
			achievementDesignList.Clear();

			ReadXML(
				  SingletonManager<Configuration>.Instance.ServerUrl + "/AchievementService/ListAchievementDesigns2?languageKey=" + SingletonManager<LocalizationManager>.Instance.CurrentServerLanguage,
				del,
				LoadXML("AchievementDesigns.txt"),
				"AchievementDesigns",
				ParseAchievementDesigns,
				null
				);
		}
		#endregion


		#region achievements
		public void DownloadAchievements(SimpleManager.DownloadDelegate del = null, Action failAction = null)
		{
			StartCoroutine(this.DownloadAchievements(SingletonManager<Configuration>.Instance.ServerUrl + "/AchievementService/ListAchievementsOfAUser?accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken, del, failAction));
		}

		/// <summary>
		/// Same flow as the design download, except that w.url is passed to ReadXML and the cache
		/// file is Achievements.txt.
		/// </summary>
		IEnumerator DownloadAchievements(string url, SimpleManager.DownloadDelegate del, Action failAction = null)
		{
			WWW w = new WWW(url);

			yield return w;
			if (!string.IsNullOrEmpty(w.error))
			{
				Debug.Log("Error .. " + w.error + "12345");
				if (del != null)
				{
					del(w.url, w.error, false, failAction);
				}

			}
			else
			{
				var xml = w.text;
				SaveXml("Achievements.txt", xml);

				// Needed for the same reason as the design clear: ParseAchievements appends.
				this.achievementList.Clear();

				this.ReadXML(w.url, del, w.text,
					"Achievements",
					ParseAchievements, failAction);
			}
		}

		private void ParseAchievement(string xml)
		{
			var achievement = PSObject.Deserialize<Achievement>(xml);
			Debug.Log(string.Format("{0}{1}", achievement, this.achievementList.Count));
			this.achievementList.Add(achievement);
		}

		private void ParseAchievements(string xml)
		{
			var achievements = AchievementContainer.LoadFromText(xml);
			foreach (var achievement in achievements.achievements)
			{
				Debug.Log(string.Format("{0}{1}", achievement, this.achievementList.Count));
				this.achievementList.Add(achievement);
			}

			achievementsDownloaded = true;
		}

		public void LoadAchievements(SimpleManager.DownloadDelegate del = null)
		{
			achievementList.Clear();

			ReadXML(
				  SingletonManager<Configuration>.Instance.ServerUrl + "/AchievementService/ListAchievementsOfAUser?accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken,
				del,
				LoadXML("Achievements.txt"),
				"Achievements",
				ParseAchievements,
				null
				);
		}
		#endregion

		#region public methods

		/// <summary>
		/// Linear search that returns the first design with the given id, or null.
		/// </summary>
		public AchievementDesign GetAchievementDesignById(int achievementDesignId)
		{
			foreach (var achievementDesign in this.achievementDesignList.ToArray())
			{
				if (achievementDesign.AchievementDesignId == achievementDesignId)
				{
					return achievementDesign;
				}
			}
			return null;
		}

		public Achievement GetAchievementWithAchievementDesignId(int achievementDesignId)
		{
			for (int i = 0; i < this.achievementList.Count; i++)
			{
				if (this.achievementList[i].AchievementDesignId == achievementDesignId)
				{
					return this.achievementList[i];
				}
			}
			return null;
		}

		public List<AchievementDesign> GetRootAchievementDesigns()
		{
			List<AchievementDesign> achievementDesigns = new List<AchievementDesign>();
			foreach (AchievementDesign currentAchievementDesign in achievementDesignList.ToArray())
			{
				if (currentAchievementDesign.ParentAchievementDesignId == 0)
				{
					achievementDesigns.Add(currentAchievementDesign);
				}
			}
			return achievementDesigns;
		}

		/// <summary>
		/// Returns the first design in list order whose parent is the given id. If a design has
		/// several children, only that first one is ever found.
		/// </summary>
		public AchievementDesign GetNextAchievementDesign(int parentDesignId)
		{
			foreach (AchievementDesign currentAchievementDesign in achievementDesignList.ToArray())
			{
				if (currentAchievementDesign.ParentAchievementDesignId == parentDesignId)
				{
					return currentAchievementDesign;
				}
			}
			return null;
		}

		/// <summary>
		/// Replaces each root with the furthest step of its chain that the user has reached.
		/// Example: for chain 1→5→9 with 1 and 5 collected, 1 is swapped for 5 and then 5 for 9; 9
		/// is not collected, so the walk stops and 9 is kept. Replaced steps move to the end of the
		/// list.
		/// </summary>
		public List<AchievementDesign> GetLowestAchievementDesigns()
		{
			List<AchievementDesign> rootAchievementDesigns = GetRootAchievementDesigns();
			// A snapshot is used because the loop body removes and adds entries in the same list.
			foreach (AchievementDesign rootAchievementDesign in rootAchievementDesigns.ToArray())
			{
				Achievement achievement = GetAchievementWithAchievementDesignId(rootAchievementDesign.AchievementDesignId);
				if (achievement != null && achievement.Collected)
				{
					AchievementDesign newRootAchievementDesign = rootAchievementDesign;
					AchievementDesign nextAchievementDesign = GetNextAchievementDesign(rootAchievementDesign.AchievementDesignId);
					while (nextAchievementDesign != null)
					{
						// A root with no collected achievement, or no achievement record, stays in
						// the list unchanged.
						rootAchievementDesigns.Remove(newRootAchievementDesign);
						rootAchievementDesigns.Add(nextAchievementDesign);
						newRootAchievementDesign = nextAchievementDesign;
						Achievement nextAchievement = GetAchievementWithAchievementDesignId(newRootAchievementDesign.AchievementDesignId);
						nextAchievementDesign = (nextAchievement != null && nextAchievement.Collected) ? GetNextAchievementDesign(newRootAchievementDesign.AchievementDesignId) : null;
					}
				}
			}
			return rootAchievementDesigns;
		}

		/// <summary>
		/// Designs that have no achievement record for the user are dropped. Hidden designs appear
		/// only once collected; the hidden flag is read from the achievement's own
		/// AchievementDesign.
		/// </summary>
		public List<Achievement> GetAvailableAchievements()
		{
			List<AchievementDesign> achievementDesigns = GetLowestAchievementDesigns();
			List<Achievement> availableAchievements = new List<Achievement>();
			foreach (AchievementDesign currentAchievementDesign in achievementDesigns.ToArray())
			{
				Achievement currentAchievement = SingletonManager<AchievementManager>.Instance.GetAchievementWithAchievementDesignId(currentAchievementDesign.AchievementDesignId);
				if (currentAchievement != null)
				{
					if (!currentAchievement.AchievementDesign.IsHidden || currentAchievement.Collected)
					{
						availableAchievements.Add(currentAchievement);
					}
				}
			}
			return availableAchievements;
		}

		/// <summary>
		/// Counts the available achievements that are uncollected and whose ProgressValue has
		/// reached AchievementGoal, the same test that SortAchievementsByOrderIndex uses for its
		/// ready group.
		/// </summary>
		public int GetNumberOfCollectableAchievements()
		{
			int numberOfDailyMissionsDone = 0;
			List<Achievement> currentAchievements = GetAvailableAchievements();
			for (int index = 0; index < currentAchievements.Count; index++)
			{
				if (!currentAchievements[index].Collected && currentAchievements[index].ProgressValue >= currentAchievements[index].AchievementDesign.AchievementGoal)
				{
					numberOfDailyMissionsDone++;
				}
			}
			return numberOfDailyMissionsDone;
		}
		#endregion

		public void CollectAchievements(string achievementKey, Action<ServerMessage> endAction = null)
		{
			// The key and the access token go both in the query string and in the form fields
			// built by the coroutine.
			StartCoroutine(this.CollectAchievements(SingletonManager<Configuration>.Instance.ServerUrl + "/AchievementService/CollectAchievement?achievementKey=" + achievementKey + "&accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken, achievementKey, endAction));
		}

		/// <summary>
		/// Sends the collect request as a form POST. On a request error, endAction gets a localized
		/// "Connection Failure." message. Otherwise endAction gets the server's errorMessage text,
		/// or null when the response contains none.
		/// </summary>
		IEnumerator CollectAchievements(string url, string achievementKey, Action<ServerMessage> endAction = null)
		{
			WWWForm form = new WWWForm();
			form.AddField("achievementKey", achievementKey);
			form.AddField("accessToken", SingletonManager<UserManager>.Instance.userLogin.accessToken);
			Debug.LogWarning(url.Split('?')[0]);
			WWW w = new WWW(url, form);

			yield return w;
			Debug.LogWarning(w.text);
			if (!string.IsNullOrEmpty(w.error))
			{
				Debug.Log("Error .. " + w.text + "12345");
				ServerMessage serverMessage = new ServerMessage(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Connection Failure."));
				if (endAction != null)
				{
					endAction(serverMessage);
				}
			}
			else
			{
				var xml = w.text;
				ServerMessage serverMessage = null;
				if (xml.Contains("errorMessage"))
				{
					// Takes the text between errorMessage=" and the next quote, then trims it. For
					// example, a response holding errorMessage=" Not ready " gives "Not ready".
					serverMessage = new ServerMessage(xml.Split(new string[] { "errorMessage=\"" }, StringSplitOptions.None)[1].Split(new string[] { "\"" }, StringSplitOptions.None)[0].Trim());
				}
				if (endAction != null)
				{
					endAction(serverMessage);
				}
			}
		}
	}
}
