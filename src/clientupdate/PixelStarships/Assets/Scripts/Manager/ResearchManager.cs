/*
 * Keeps two collections for the research screens: a catalogue of research designs and a stack of
 * the player's own research entries. It fills them from the server or from saved text, and starts
 * and rushes research through server calls. Each download coroutine requests a URL, saves the raw
 * reply with SaveXml, and then parses it, either through ReadXML or inside a RunActionAsync
 * action. Callers get results through a DownloadDelegate or an Action<ServerMessage>, and most of
 * these are invoked through SendTaskToMainThread. The query helpers scan snapshots of the stack or
 * the list. They answer whether a design is unlocked, which research is active, and what completed
 * research grants.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System;
using UnityEngine.SceneManagement;

namespace PixelStarships
{

    public class ResearchManager : SingletonManager<ResearchManager>
    {
        protected ResearchManager ()
        {
        }

        /// <summary>
        /// Set to true only after a full parse of the player's researches, whether from the server
        /// reply or from the saved file; nothing here sets it back to false.
        /// </summary>
        public bool researchDownloaded;
        /// <summary>
        /// Holds Research objects; Stack.ToArray returns the most recently pushed entry first, so
        /// every lookup below prefers later pushes, e.g. the last Research element in a reply or a
        /// research just started.
        /// </summary>
        public Stack researchStack = new Stack ();
        /// <summary>
        /// Catalogue of designs, sorted by RequiredLabLevel ascending after each parse; cleared
        /// before every reload so designs are not duplicated.
        /// </summary>
        public List<ResearchDesign> researchDesignList = new List<ResearchDesign> ();

        /// <summary>
        /// Outside the loading scene the catalogue is rebuilt from the saved design text with no
        /// callback, so a scene can query designs without a fresh download.
        /// </summary>
        void Awake ()
        {
            if (SceneManager.GetActiveScene ().name != "LoadingScene")
            {
                LoadResearchDesigns (null);
            }
        }

        /// <summary>
        /// The entry is pushed locally before the server answers, so GetResearch and
        /// GetCurrentResearch see it at once; AddResearch later copies the server's ResearchId into
        /// this same object. The start date is sent in the sortable "s" format, e.g.
        /// 2000-01-02T03:04:05.
        /// </summary>
        public void StartResearch (Research newResearch, Ship ship, Action<ServerMessage> endAction = null)
        {
            researchStack.Push (newResearch);
            AddResearch (newResearch.ResearchDesignId, newResearch.ResearchStartDate.ToString ("s"), newResearch, endAction);
        }

        /// <summary>
        /// Changes only local state; no server call is made here.
        /// </summary>
        public void CompleteResearch (Research research)
        {
            research.ResearchState = ResearchState.Completed;
        }

        /// <summary>
        /// Iterates a copy of the list, so a reload that clears or fills it does not break this
        /// loop.
        /// </summary>
        public bool HasAvailableResearch (int currentLabLevel)
        {
            foreach (ResearchDesign research in researchDesignList.ToArray())
            {
                if (AvailableForResearch (research, currentLabLevel))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Three gates in order: lab level, not already completed, and prerequisite completed. For
        /// example, a design with RequiredLabLevel 3 and lab level 2 fails at the first check. A
        /// design requiring design 7 fails if the player has no entry for 7 or that entry is still
        /// running.
        /// </summary>
        public bool AvailableForResearch (ResearchDesign researchDesign, int currentLabLevel)
        {
            if (researchDesign.RequiredLabLevel > currentLabLevel)
            {
                return false;
            }
            Research research = GetResearch (researchDesign.ResearchDesignId);
            if (research != null && research.ResearchState == ResearchState.Completed)
            {
                return false;
            }
            // A RequiredResearchDesignId of 0 means no prerequisite, so the check is skipped.
            if (researchDesign.RequiredResearchDesignId != 0)
            {
                Research requiredResearch = GetResearch (researchDesign.RequiredResearchDesignId);
                
                if (requiredResearch == null)
                {
                    return false;
                }
                if (requiredResearch.ResearchState != ResearchState.Completed)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the first match in stack order, which is the most recently pushed entry for that
        /// design; null when none exists.
        /// </summary>
        public Research GetResearch (int researchDesignID)
        {
            foreach (Research research in researchStack.ToArray())
            {
                if (research.ResearchDesignId == researchDesignID)
                {

                    return research;
                }
            }
            return null;
        }

        public ResearchDesign GetResearchDesignById (int researchDesignID)
        {
            foreach (ResearchDesign research in researchDesignList.ToArray())
            {
                if (research.ResearchDesignId == researchDesignID)
                {
                    
                    return research;
                }
            }
            return null;
        }
        
        /// <summary>
        /// Returns the first entry in stack order that is Researching. If there is none and the
        /// flag is set, it falls back to the first entry that is not Completed. Otherwise it
        /// returns null.
        /// </summary>
        public Research GetCurrentResearch (bool getFirstResearchIfNull = false)
        {
            foreach (Research research in researchStack.ToArray())
            {
                if (research.ResearchState == ResearchState.Researching)
                {
                    return research;
                }
            }
            return getFirstResearchIfNull ? GetFirstUncompletedResearch () : null;
        }

        public Research GetFirstUncompletedResearch ()
        {
            foreach (Research research in researchStack.ToArray())
            {
                if (research.ResearchState != ResearchState.Completed)
                {
                    return research;
                }
            }
            return null;
        }

        /// <summary>
        /// Starts from a base of 2 and raises it to the largest Argument among completed
        /// ConcurrentConstruction research. With completed Arguments 3 and 5 the result is 5. With
        /// only an Argument of 1 it stays 2. Research still in progress is ignored.
        /// </summary>
        public int GetMaxConstructionLimit ()
        {
            int maxConstruction = 2;
            foreach (Research research in researchStack.ToArray())
            {
                if (research.ResearchDesign.ResearchDesignType == ResearchDesignType.ConcurrentConstruction)
                {
                    if (research.ResearchState == ResearchState.Completed)
                    {
                        if (research.ResearchDesign.Argument > maxConstruction)
                        {
                            maxConstruction = research.ResearchDesign.Argument;
                        }
                    }
                }
            }
            return maxConstruction;
        }

        #region Research Design

        /// <summary>
        /// The design list is requested in the current server language, so a language change needs
        /// a new download.
        /// </summary>
        public void DownloadResearchDesigns (SimpleManager.DownloadDelegate del, Action failAction)
        {
            StartCoroutine (DownloadResearchDesigns (SingletonManager< Configuration>.Instance.ServerUrl + "/ResearchService/ListAllResearchDesigns2?languageKey=" + SingletonManager< LocalizationManager>.Instance.CurrentServerLanguage, del, failAction));
        }

        IEnumerator DownloadResearchDesigns (string url, SimpleManager.DownloadDelegate del, Action failAction)
        {
            WWW w = new WWW (url);
            yield return w;
            // On a network error the delegate gets the URL, the error text and false, together
            // with failAction, and the list and saved file are left untouched.
            if (!string.IsNullOrEmpty (w.error))
            {
                Debug.Log ("Error .. " + w.error + "12345");
                if (del != null)
                    del (w.url, w.error, false, failAction);
            }
            else
            {
                string xml = w.text;
                // The raw reply is saved before parsing, which is the text LoadResearchDesigns
                // later reads back under the same name.
                SaveXml ("ResearchDesigns.txt", xml);

                // Cleared just before ReadXML so ParseResearchDesigns appends to an empty list.
                researchDesignList.Clear ();
                ReadXML (url, del, xml, "ResearchDesigns", ParseResearchDesigns, failAction);
            }
        }

        void ParseResearchDesign (string xml)
        {
            ResearchDesign researchDesign = PSObject.Deserialize<ResearchDesign> (xml);
            Debug.Log (researchDesign.ToString () + researchDesignList.Count);
            researchDesignList.Add (researchDesign);
        }

        /// <summary>
        /// Appends every design from the container and then sorts by RequiredLabLevel. List.Sort is
        /// not stable, so designs with equal lab levels may end up in any order.
        /// </summary>
        void ParseResearchDesigns (string xml)
        {
            ResearchDesignContainer container = ResearchDesignContainer.LoadFromText (xml);
            foreach (ResearchDesign researchDesign in container.researchDesigns)
            {
                
                Debug.Log (researchDesign.ToString () + researchDesignList.Count);
                researchDesignList.Add (researchDesign);
            }
            researchDesignList.Sort (
                delegate(ResearchDesign x, ResearchDesign y)
                {
                    return x.RequiredLabLevel.CompareTo (y.RequiredLabLevel);
            });

            // Records the design version from the current settings in PlayerPrefs, queued through
            // SendTaskToMainThread.
            Singleton< SharedManager>.Instance.SendTaskToMainThread (delegate() {
                PlayerPrefs.SetFloat ("ResearchDesignVersion", SingletonManager<SystemManager>.Instance.settings.ResearchDesignVersion);
            });
        }

        /// <summary>
        /// Rebuilds the catalogue from the saved text instead of the network; the URL is only
        /// passed along to ReadXML and the delegate.
        /// </summary>
        public void LoadResearchDesigns (SimpleManager.DownloadDelegate del)
        {
            researchDesignList.Clear ();
            ReadXML (SingletonManager< Configuration>.Instance.ServerUrl + "/ResearchService/ListAllResearchDesigns2?languageKey=" + SingletonManager< LocalizationManager>.Instance.CurrentServerLanguage, del, LoadXML ("ResearchDesigns.txt"), "ResearchDesigns", ParseResearchDesigns, null);
        }
        #endregion

        #region researches

        public void DownloadResearches (SimpleManager.DownloadDelegate del, Action failAction = null)
        {
            StartCoroutine (DownloadResearches (SingletonManager< Configuration>.Instance.ServerUrl + "/ResearchService/ListAllResearches?accessToken=" + SingletonManager< UserManager>.Instance.userLogin.accessToken, del, failAction));
        }
        
        /// <summary>
        /// The player's researches are fetched with the user's access token in the query string.
        /// </summary>
        IEnumerator DownloadResearches (string url, SimpleManager.DownloadDelegate del, Action failAction = null)
        {
            WWW w = new WWW (url);
            yield return w;
            if (!string.IsNullOrEmpty (w.error))
            {
                Debug.Log ("Error .. " + w.error + "12345");
                if (del != null)
                    del (w.url, w.error, false, failAction);
            }
            else
            {
                string xmlText = w.text;
                SaveXml ("Researches.txt", xmlText);

                SharedManager sharedManager = Singleton< SharedManager>.Instance;

                sharedManager.RunActionAsync ("DownloadResearches", new Action (delegate() {

                    // An error is detected by the text "errorMessage" and taken from between
                    // errorMessage=" and the next quote; for errorMessage="Not enough" the message
                    // is Not enough. No error leaves this null.
                    ServerMessage errorMessage = xmlText.Contains ("errorMessage") ? new ServerMessage (xmlText.Split (new string[] { "errorMessage=\"" }, StringSplitOptions.None) [1].Split (new string[] { "\"" }, StringSplitOptions.None) [0].Trim ()) : null;
                    
                    if (errorMessage == null)
                    {
                        // The stack is replaced wholesale, so entries pushed by StartResearch are
                        // dropped unless the server returns them.
                        researchStack.Clear ();
                        XmlTextReader reader = new XmlTextReader (new StringReader (xmlText));
                        while (!reader.EOF)
                        {
                            // ReadOuterXml consumes the whole element and moves the reader past
                            // it, so only the other branch needs an explicit Read to make progress
                            // toward EOF.
                            if (reader.Name == "Research")
                            {
                                researchStack.Push (ParseResearch (reader.ReadOuterXml ()));
                            }
                            else
                            {
                                reader.Read ();
                            }
                        }

                        researchDownloaded = true;
                        if (del != null)
                        {
                            sharedManager.SendTaskToMainThread (delegate() {
                                del (url, "Success", true, failAction);
                            });

                        }
                    }
                    else
                    {
                        // On a server-reported error the stack and researchDownloaded are left
                        // unchanged and the delegate gets the message with false.
                        if (del != null)
                        {
                            sharedManager.SendTaskToMainThread (delegate() {
                                del (url, errorMessage.Message, false, failAction);
                            });

                        }
                    }
                }));

            }
        }

        Research ParseResearch (string xml)
        {
            return PSObject.Deserialize<Research> (xml);
        }

        public void LoadResearches (SimpleManager.DownloadDelegate del)
        {
            ReadResearches (SingletonManager< Configuration>.Instance.ServerUrl + "/ResearchService/ListAllResearches?accessToken=" + SingletonManager< UserManager>.Instance.userLogin.accessToken, del);
        }

        /// <summary>
        /// Parses saved text with the same loop as the download path, with no error check, and
        /// always reports "Success" with a null fail action.
        /// </summary>
        void ReadResearches (string url, SimpleManager.DownloadDelegate del)
        {
            string xmlText = LoadXML ("/Researches.txt");

            SharedManager sharedManager = Singleton< SharedManager>.Instance;
            
            sharedManager.RunActionAsync ("ReadResearches", new Action (delegate() {

                researchStack.Clear ();
                XmlTextReader reader = new XmlTextReader (new StringReader (xmlText));
                while (!reader.EOF)
                {
                    if (reader.Name == "Research")
                    {
                        researchStack.Push (ParseResearch (reader.ReadOuterXml ()));
                    }
                    else
                    {
                        reader.Read ();
                    }
                }

                researchDownloaded = true;
                if (del != null)
                {
                    sharedManager.SendTaskToMainThread (delegate() {
                        del (url, "Success", true, null);
                    });
                    
                }
            }));

        }

        /// <summary>
        /// The ids, start date and token go both in the query string and in the form. Because a
        /// form is supplied, WWW sends this as a POST.
        /// </summary>
        public void AddResearch (int researchDesignId, string researchStartDate, Research research, Action<ServerMessage> endAction = null)
        {
            StartCoroutine (AddResearch (SingletonManager< Configuration>.Instance.ServerUrl + "/ResearchService/AddResearch?researchDesignId=" + researchDesignId + "&researchStartDate=" + researchStartDate + "&accessToken=" + SingletonManager< UserManager>.Instance.userLogin.accessToken, researchDesignId, researchStartDate, research, endAction));
        }

        IEnumerator AddResearch (string url, int researchDesignId, string researchStartDate, Research research, Action<ServerMessage> endAction = null)
        {
            WWWForm form = new WWWForm ();
            form.AddField ("researchDesignId", researchDesignId);
            form.AddField ("researchStartDate", researchStartDate);
            form.AddField ("accessToken", SingletonManager< UserManager>.Instance.userLogin.accessToken);
            
            
            Debug.LogWarning (url.Split ('?') [0]);
            WWW w = new WWW (url, form);
            yield return w;
            Debug.LogWarning (w.text);
            // On a network failure endAction receives a localized "Connection Failure." message
            // immediately. The research stays on the stack without a server id.
            if (!string.IsNullOrEmpty (w.error))
            {
                Debug.Log ("Error .. " + w.text + "12345");
                ServerMessage errorMessage = new ServerMessage (SingletonManager< LocalizationManager>.Instance.GetLocalizedText ("Connection Failure."));

                if (endAction != null)
                {
                    endAction (errorMessage);
                }
            }
            else
            {
                string xmlText = w.text;
                SaveXml ("newResearch.txt", xmlText);

                Singleton< SharedManager>.Instance.RunActionAsync ("AddResearch", new Action (delegate() {
                    // The error message, if any, is extracted before the reply is parsed.
                    // endAction receives it, or null when the reply holds no error.
                    ServerMessage errorMessage = xmlText.Contains ("errorMessage") ? new ServerMessage (xmlText.Split (new string[] { "errorMessage=\"" }, StringSplitOptions.None) [1].Split (new string[] { "\"" }, StringSplitOptions.None) [0].Trim ()) : null;

                    XmlTextReader reader = new XmlTextReader (new StringReader (xmlText));
                    while (!reader.EOF)
                    {
                        if (reader.Name == "Research")
                        {
                            // Only the server's ResearchId is copied into the caller's object; its
                            // other fields keep their local values.
                            Research newResearch = ParseResearch (reader.ReadOuterXml ());
                            research.ResearchId = newResearch.ResearchId;
                        }
                        else
                        {
                            reader.Read ();
                        }
                    }
                    
                    if (endAction != null)
                    {
                        Singleton< SharedManager>.Instance.SendTaskToMainThread (delegate() {
                            endAction (errorMessage);
                        });
                    }
                }));
            }
        }

        /// <summary>
        /// Asks the server to finish a research early; local state is not changed here, so callers
        /// need a reload or CompleteResearch to reflect it.
        /// </summary>
        public void RushResearch (int researchId, Action<ServerMessage> endAction = null)
        {
            StartCoroutine (RushResearch (SingletonManager< Configuration>.Instance.ServerUrl + "/ResearchService/SpeedUpResearchUsingCredits?researchId=" + researchId + "&accessToken=" + SingletonManager< UserManager>.Instance.userLogin.accessToken, researchId, endAction));
        }
        
        IEnumerator RushResearch (string url, int researchId, Action<ServerMessage> endAction = null)
        {
            WWWForm form = new WWWForm ();
            form.AddField ("researchId", researchId);
            form.AddField ("accessToken", SingletonManager< UserManager>.Instance.userLogin.accessToken);
            
            
            Debug.LogWarning (url.Split ('?') [0]);
            WWW w = new WWW (url, form);
            yield return w;
            Debug.LogWarning (w.text);
            // Both branches call endAction directly from the coroutine, without
            // SendTaskToMainThread.
            if (!string.IsNullOrEmpty (w.error))
            {
                Debug.Log ("Error .. " + w.text + "12345");
                ServerMessage errorMessage = new ServerMessage (SingletonManager< LocalizationManager>.Instance.GetLocalizedText ("Connection Failure."));
                
                if (endAction != null)
                {
                    endAction (errorMessage);
                }
            }
            else
            {
                string xmlText = w.text;
                ServerMessage errorMessage = xmlText.Contains ("errorMessage") ? new ServerMessage (xmlText.Split (new string[] { "errorMessage=\"" }, StringSplitOptions.None) [1].Split (new string[] { "\"" }, StringSplitOptions.None) [0].Trim ()) : null;


                
                if (endAction != null)
                {
                    endAction (errorMessage);
                }
            }
        }


        /// <summary>
        /// Returns only completed entries of the type, in stack order, which is most recent first.
        /// </summary>
        public List<Research> GetAllResearchOfType (ResearchDesignType type)
        {
            List<Research> researchList = new List<Research> ();
            foreach (Research research in researchStack.ToArray())
            {
                if (research.ResearchDesign.ResearchDesignType == type && research.ResearchState == ResearchState.Completed)
                {
                    researchList.Add (research);
                }
            }
            return researchList;
        }

        /// <summary>
        /// Picks the completed research whose design has the largest ResearchTime. The comparison
        /// is strict, so on ties the earlier entry in stack order is kept. With no completed
        /// research of the type it returns null.
        /// </summary>
        public Research GetHighestCompletedResearchOfType (ResearchDesignType type)
        {
            List<Research> researchList = GetAllResearchOfType (type);
            Research currentResearch = null;
            if (researchList.Count > 0)
            {
                currentResearch = researchList [0];

                foreach (Research research in researchList.ToArray())
                {
                    if (currentResearch.ResearchDesign.ResearchTime < research.ResearchDesign.ResearchTime)
                    {
                        currentResearch = research;
                    }
                }

            }
            return currentResearch;
        }

        #endregion


    }
}
