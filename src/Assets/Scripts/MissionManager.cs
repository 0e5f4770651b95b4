/*
 * Fetches mission designs and mission events from the game server and keeps them in two shared
 * lists. Designs come either from the cached MissionDesigns.txt at Awake or from a download that
 * re-caches the response, and both paths clear missionDesignList before ReadXML hands the text to
 * ParseMissionDesigns. CreateMission and SelectMissionEvent post to the server, save the reply,
 * then parse it inside RunActionAsync: one pass for the Battle element and one for every
 * MissionEvent, which replaces missionEventsList. Their callbacks receive the battle and the root
 * event through SendTaskToMainThread, after which GetChildMissionEvents can walk the event tree.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;
using System.Linq;
using System.Xml;

namespace PixelStarships
{
	public class MissionManager : SingletonManager<MissionManager> 
	{
		/// <summary>
		/// Callback for mission requests; on failure battle and event are null, the string carries
		/// the error text and success is false.
		/// </summary>
		public delegate void MissionCreationDelegate(Battle battle, MissionEvent missionEvent, string url, string message, bool success);

		public List<MissionDesign> missionDesignList = new List<MissionDesign>();
        /// <summary>
        /// Holds only the events from the most recent CreateMission or SelectMissionEvent reply,
        /// because each reply clears it before refilling.
        /// </summary>
        public List<MissionEvent> missionEventsList = new List<MissionEvent>();

        protected MissionManager()
		{
			
		}

		void Awake()
		{
			// Outside the loading scene, designs are rebuilt from the local cache file with no
			// callback; in the loading scene the list stays empty here.
			if (SceneManager.GetActiveScene ().name != "LoadingScene")
			{
				LoadMissionDesigns (null);
			}
		}

		public void DownloadMissionDesigns(SimpleManager.DownloadDelegate del, Action failAction = null)
		{
			StartCoroutine(DownloadMissionDesigns(Configuration.Instance.ServerUrl + "/MissionService/ListAllMissionDesigns2?languageKey=" + LocalizationManager.Instance.CurrentServerLanguage, del, failAction));
		}
		
		/// <summary>
		/// Errors go straight to del together with failAction; successful text is cached first so a
		/// later LoadMissionDesigns can rebuild the list from the file.
		/// </summary>
		IEnumerator DownloadMissionDesigns(string url, SimpleManager.DownloadDelegate del, Action failAction = null)
		{
			WWW w = new WWW(url);
			yield return w;
			if (!string.IsNullOrEmpty(w.error)) 
			{
				Debug.Log ("Error .. " + w.error + "12345");
				del(w.url, w.error, false, failAction);
			}
			else {

				SaveXml ("MissionDesigns.txt", w.text);
				// Cleared because ParseMissionDesigns only appends; without this a second download
				// would duplicate every design.
				missionDesignList.Clear ();
				ReadXML (url, del, w.text, "MissionDesigns", ParseMissionDesigns, failAction);
			}
		}

		void ParseMissionDesign(string xml)
		{
			MissionDesign designObject = PSObject.Deserialize<MissionDesign>(xml) as MissionDesign;
			Debug.Log (designObject.ToString() + missionDesignList.Count);			
			missionDesignList.Add (designObject);
		}

		void ParseMissionDesigns(string xml)
		{
			MissionDesignContainer missionDesignContainer = MissionDesignContainer.LoadFromText(xml);
			
			foreach(MissionDesign missionDesign in missionDesignContainer.missionDesigns)
			{
				Debug.Log (missionDesign.ToString() + missionDesignList.Count);			
				missionDesignList.Add (missionDesign);
			}

			// PlayerPrefs is a Unity API used from the main thread, so storing the settings'
			// design version is queued there instead of run inside the parser.
			SharedManager.Singleton.SendTaskToMainThread (delegate {
                PlayerPrefs.SetFloat ("MissionDesignVersion", SystemManager.Instance.settings.MissionDesignVersion);
			});
		}

		
		
		public void LoadMissionDesigns(SimpleManager.DownloadDelegate del)
		{
			missionDesignList.Clear ();
			ReadXML (Configuration.Instance.ServerUrl + "/MissionService/ListAllMissionDesigns2?languageKey=" + LocalizationManager.Instance.CurrentServerLanguage, del, LoadXML ("MissionDesigns.txt"), "MissionDesigns", ParseMissionDesigns);
		}
		
		/// <summary>
		/// Linear scan over a snapshot copy; returns the first design with the id, or null when
		/// none matches.
		/// </summary>
		public MissionDesign GetMissionDesignById(int missionDesignId)
		{
			foreach (MissionDesign missionDesign in missionDesignList.ToArray()) 
			{
                if (missionDesign.MissionDesignId == missionDesignId)
                {
                    return missionDesign;
                }
			}
			return null;
		}

		/// <summary>
		/// Example: designs spanning levels 1-5 and 4-10 both match level 4; at level 12 neither
		/// matches, so the live missionDesignList itself is returned instead of an empty list.
		/// </summary>
		public List<MissionDesign> GetMissionsAtLevel(int level)
		{
			List<MissionDesign> targetMissionDesignList = new List<MissionDesign> ();

			foreach (MissionDesign missionDesign in missionDesignList.ToArray()) 
			{
				if ((missionDesign.MinShipLevel <= level) && (missionDesign.MaxShipLevel >= level)) 
				{
					targetMissionDesignList.Add (missionDesign);
				}
			}

            if (targetMissionDesignList.Count > 0)
            {
                return targetMissionDesignList;
            }

			return missionDesignList;
		}

		public void CreateMission(MissionManager.MissionCreationDelegate del, int missionDesignId)
		{
			StartCoroutine(CreateMission(Configuration.Instance.ServerUrl + "/MissionService/CreateMission?missionDesignId=" + missionDesignId
                + "&accessToken=" + UserManager.Instance.userLogin.accessToken, missionDesignId, del));
		}
		
		/// <summary>
		/// The design id and access token are sent both in the query string and in the posted form.
		/// </summary>
		IEnumerator CreateMission(string url, int missionDesignId, MissionManager.MissionCreationDelegate del)
		{
			WWWForm form = new WWWForm();
			form.AddField ("missionDesignId", missionDesignId);
			form.AddField ("accessToken", UserManager.Instance.userLogin.accessToken);

			// Only the path before '?' is logged, leaving the query parameters out of the log.
			Debug.LogWarning (url.Split('?')[0]);
			WWW w = new WWW(url, form);
			yield return w;
			Debug.LogWarning (w.text);
			if (!string.IsNullOrEmpty(w.error)) 
			{
				Debug.Log ("Error .. " + w.error + "12345");
				
				if (del != null)
				{
					// Failure is reported directly from the coroutine, whereas success is reported
					// from the async action.
					del (null, null, w.url, w.error, false);
				}
				yield break;
			}
			else {
				string xmlText = w.text;
				SaveXml ("CreatedMission.txt", xmlText);

				SharedManager.Singleton.RunActionAsync("CreateMission", delegate {
					
					MissionEvent missionEvent = null;
					Battle battle = null;
					
					// First pass looks for Battle elements; ReadOuterXml moves past the element it
					// returns, so Read is only called on the other branch, otherwise the loop
					// would skip nodes. With several Battle elements the last one parsed wins.
					XmlTextReader reader0 = new XmlTextReader(new StringReader(xmlText));
					while (!reader0.EOF)
					{
						
						if (reader0.Name == "Battle") 
						{
							string outerXml = reader0.ReadOuterXml ();
							SharedManager.Singleton.SendTaskToMainThread (delegate {
								SaveXml ("CreatedMissionBattle.txt", outerXml);
							});
							battle = BattleManager.Instance.ParseBattle(outerXml);
						}
						else 
						{
							reader0.Read();
						}
					}

					// Cleared before the second pass so the list holds exactly this reply's
					// events.
					missionEventsList.Clear();
					
					XmlTextReader reader = new XmlTextReader(new StringReader(xmlText));
					while (!reader.EOF)
					{
						
						if (reader.Name == "MissionEvent") 
						{
							missionEventsList.Add(ParseMissionEvent(reader.ReadOuterXml()));
						}
						else 
						{
							reader.Read();
						}
					}
					
					// The root is an event whose parent id is 0; the loop never breaks, so with
					// two roots the later one is returned, and with none missionEvent stays null.
					foreach(MissionEvent e in missionEventsList.ToArray()) 
					{
						if (e.ParentMissionEventId == 0)
						{
							missionEvent = e;
						}
					}

					if (del != null)
					{
						// The callback is queued through SendTaskToMainThread rather than invoked
						// inside the async action.
						SharedManager.Singleton.SendTaskToMainThread(delegate {
							del(battle, missionEvent, url, "Success", true);
						});
					}

                    return;
				});
			}
		}

		MissionEvent ParseMissionEvent(string xml)
		{
			MissionEvent missionEvent = PSObject.Deserialize<MissionEvent>(xml) as MissionEvent;

			return missionEvent;
		}

		/// <summary>
		/// Scans the events from the last reply only; passing 0 yields the root events.
		/// </summary>
		public List<MissionEvent> GetChildMissionEvents(int parentEventId)
		{
			List<MissionEvent> missionEvents = new List<MissionEvent> ();
			foreach (MissionEvent missionEvent in missionEventsList.ToArray()) 
			{
				if (missionEvent.ParentMissionEventId == parentEventId)
				{
					missionEvents.Add(missionEvent);
				}
			}
			return missionEvents;
		}

		public void SelectMissionEvent(MissionManager.MissionCreationDelegate del, int battleId, int missionEventId)
		{
			StartCoroutine(SelectMissionEvent(Configuration.Instance.ServerUrl + "/MissionService/SelectEvent?battleId=" + battleId
                + "&missionEventId=" + missionEventId
                + "&accessToken=" + UserManager.Instance.userLogin.accessToken, battleId, missionEventId, del));
		}
		
		/// <summary>
		/// Same flow as CreateMission, keyed by the battle and the chosen event id; the reply again
		/// replaces missionEventsList.
		/// </summary>
		IEnumerator SelectMissionEvent(string url, int battleId, int missionEventId, MissionManager.MissionCreationDelegate del)
		{
			WWWForm form = new WWWForm();
			form.AddField ("battleId", battleId);
			form.AddField ("missionEventId", missionEventId);
			form.AddField ("accessToken", UserManager.Instance.userLogin.accessToken);
			
			WWW w = new WWW(url, form);
			yield return w;
			Debug.LogWarning (w.text);
			if (!string.IsNullOrEmpty(w.error)) 
			{
				Debug.Log ("Error .. " + w.error + "12345");
				
				if (del != null)
				{
					del (null, null, w.url, w.error, false);
				}
				yield break;
			}
			else {
				string xmlText = w.text;
				SaveXml ("SelectedMissionEvent.txt", xmlText);

				SharedManager.Singleton.RunActionAsync("SelectMissionEvent", delegate {
					
					MissionEvent missionEvent = null;
					Battle battle = null;
					
					XmlTextReader reader0 = new XmlTextReader(new StringReader(xmlText));
					while (!reader0.EOF)
					{
						
						if (reader0.Name == "Battle") 
						{
							string outerXml = reader0.ReadOuterXml ();
							SharedManager.Singleton.SendTaskToMainThread (delegate {
								SaveXml ("SelectedMissionEvent.txt", outerXml);
							});
							battle = BattleManager.Instance.ParseBattle(outerXml);
						}
						else 
						{
							reader0.Read();
						}
					}
					
					missionEventsList.Clear();
					
					XmlTextReader reader = new XmlTextReader(new StringReader(xmlText));
					while (!reader.EOF)
					{
						
						if (reader.Name == "MissionEvent") 
						{
							// Each MissionEvent element is deserialized on its own via
							// ParseMissionEvent, and ReadOuterXml advances the reader past it.
							missionEventsList.Add(ParseMissionEvent(reader.ReadOuterXml()));
						}
						else 
						{
							reader.Read();
						}
					}
					
					foreach(MissionEvent e in missionEventsList.ToArray()) 
					{
						if (e.ParentMissionEventId == 0)
						{
							missionEvent = e;
						}
					}
					
					// With a null del the parsed results are kept only in missionEventsList and
					// the battle is dropped.
					if (del != null)
					{
						SharedManager.Singleton.SendTaskToMainThread(delegate {
							del(battle, missionEvent, url, "Success", true);
						});
					}

                    return;
				});
			}
		}
	}
}
