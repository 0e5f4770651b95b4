/*
 * Keeps the client's list of training designs and wraps the server's training calls. Designs come
 * from a saved text file at startup or through LoadTrainingDesigns, or from a download that first
 * saves the response under the file name LoadTrainingDesigns reads. Either path clears the list
 * and hands the text to ReadXML with ParseTrainingDesigns, which appends, sorts and queues a
 * version write to the main thread. AddTraining, FinishTraining and RushTraining each start a
 * coroutine that posts a form and reports through a callback. FinishTraining and RushTraining
 * parse the returned character through RunActionAsync and queue their callback with
 * SendTaskToMainThread.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using UnityEngine;

namespace PixelStarships
{
  public class TrainingManager : SingletonManager<TrainingManager>
  {
    /// <summary>
    /// On a connection failure trainedCharacter is null; a null error means the server reported
    /// none, though both values can be set at once.
    /// </summary>
    public delegate void TrainingCompleteDelegate(Character trainedCharacter, ServerMessage error);

    /// <summary>
    /// Shared by the parsers, TrainingDesignIsAvailable and GetTrainingDesignById;
    /// ParseTrainingDesigns replaces it with a new sorted list instance.
    /// </summary>
    public List<TrainingDesign> trainingDesignList = new List<TrainingDesign>();

    protected TrainingManager ()
    {
    }

    void Awake ()
    {
      // Outside the scene named LoadingScene, designs are read from the saved file at startup with
      // no callback; inside it, Awake loads nothing.
      if (UnityEngine.SceneManagement.SceneManager.GetActiveScene ().name != "LoadingScene") {
        LoadTrainingDesigns (null);
      }
    }

    public void DownloadTrainingDesigns (SimpleManager.DownloadDelegate del, System.Action failAction = null)
    {
      // The language key comes from the current server language, so designs are requested in that
      // language; failAction is passed on to del untouched.
      StartCoroutine (DownloadTrainingDesigns (SingletonManager<Configuration>.Instance.ServerUrl + "/TrainingService/ListAllTrainingDesigns2?languageKey=" + SingletonManager<LocalizationManager>.Instance.CurrentServerLanguage, del, failAction));
    }

    IEnumerator<WWW> DownloadTrainingDesigns (string url, SimpleManager.DownloadDelegate del, System.Action failAction = null)
    {
      WWW w = new WWW (url);
      yield return w;
      // On a transport error del receives the url, the error text and false, and the list keeps
      // its previous contents.
      if (!string.IsNullOrEmpty (w.error)) {
        Debug.Log("Error .. " + w.error + "12345");
        del (w.url, w.error, false, failAction);
      } else {
        // Saving before parsing means the next LoadTrainingDesigns reads this response; clearing
        // first stops ParseTrainingDesigns appending onto old entries.
        SaveXml ("TrainingDesigns.txt", w.text);
        trainingDesignList.Clear ();
        ReadXML (url, del, w.text, "TrainingDesigns", ParseTrainingDesigns, failAction);
      }
    }

    /// <summary>
    /// Appends one design without the sort or version write that ParseTrainingDesigns does.
    /// </summary>
    void ParseTrainingDesign (string xml)
    {
      TrainingDesign trainingDesign = PSObject.Deserialize<TrainingDesign>(xml);

      Debug.Log (trainingDesign + trainingDesignList.Count.ToString ());
      trainingDesignList.Add (trainingDesign);
    }

    void ParseTrainingDesigns (string xml)
    {
      TrainingDesignContainer container = TrainingDesignContainer.LoadFromText (xml);
      foreach (TrainingDesign trainingDesign in container.trainingDesigns) {
        Debug.Log (trainingDesign + trainingDesignList.Count.ToString ());
        trainingDesignList.Add (trainingDesign);
      }

      // Sort by Duration, then TrainingDesignId within equal durations. Example: (60, id 5), (30,
      // id 9), (60, id 2) becomes (30, 9), (60, 2), (60, 5).
      trainingDesignList = trainingDesignList.OrderBy (o => o.Duration).ThenBy (o => o.TrainingDesignId).ToList ();

      // PlayerPrefs can only be used from Unity's main thread, so the stored design version is
      // written through a queued task.
      Singleton<SharedManager>.Instance.SendTaskToMainThread (delegate() {
        PlayerPrefs.SetFloat ("TrainingDesignVersion", SingletonManager<SystemManager> .Instance.settings.TrainingDesignVersion);
      });
    }

    public void LoadTrainingDesigns (SimpleManager.DownloadDelegate del)
    {
      trainingDesignList.Clear ();
      // The server URL is passed only as an identifier for ReadXML, since the text comes from the
      // saved file rather than the network.
      ReadXML (SingletonManager<Configuration>.Instance.ServerUrl + "/TrainingService/ListAllTrainingDesigns2?languageKey=" + SingletonManager<LocalizationManager>.Instance.CurrentServerLanguage, del, LoadXML ("TrainingDesigns.txt"), "TrainingDesigns", ParseTrainingDesigns);
    }

    /// <summary>
    /// A design is unavailable when its required research is not completed, with 0 meaning no
    /// requirement. It is also unavailable once another design that requires it has its own
    /// research completed. Example: design 3 is hidden when design B has RequiredTrainingId 3 and
    /// research 12, and research 12 is completed.
    /// </summary>
    public bool TrainingDesignIsAvailable (TrainingDesign trainingDesign)
    {
      if (trainingDesign.RequiredResearchDesignId != 0) {
        Research research = SingletonManager<ResearchManager>.Instance.GetResearch (trainingDesign.RequiredResearchDesignId);
        if (research == null || research.ResearchState != ResearchState.Completed) {
          return false;
        }
      }

      // Iterating a ToArray snapshot keeps the loop valid even if the list is changed or replaced
      // meanwhile.
      foreach (TrainingDesign otherTrainingDesign in trainingDesignList.ToArray()) {
        if (otherTrainingDesign.RequiredTrainingId == trainingDesign.TrainingDesignId) {
          Research research = SingletonManager<ResearchManager>.Instance.GetResearch (otherTrainingDesign.RequiredResearchDesignId);
          if (research != null && research.ResearchState == ResearchState.Completed) {
            return false;
          }
        }
      }

      return true;
    }

    public void AddTraining (int trainingDesignId, int characterId, string trainingStartDate, System.Action<ServerMessage> endAction = null)
    {
      // The same values go in the query string here and again in the form body built by the
      // coroutine.
      StartCoroutine (AddTraining (SingletonManager<Configuration>.Instance.ServerUrl + "/TrainingService/AddTraining?trainingDesignId=" + trainingDesignId
        + "&characterId=" + characterId + "&trainingStartDate=" + trainingStartDate + "&accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken, trainingDesignId, characterId, trainingStartDate, endAction));  
    }

    IEnumerator<WWW> AddTraining (string url, int trainingDesignId, int characterId, string trainingStartDate, System.Action<ServerMessage> endAction = null)
    {
      WWWForm form = new WWWForm ();
      form.AddField ("trainingDesignId", trainingDesignId);
      form.AddField ("characterId", characterId);
      form.AddField ("trainingStartDate", trainingStartDate);

      form.AddField ("accessToken", SingletonManager<UserManager>.Instance.userLogin.accessToken);

      WWW w = new WWW (url, form);
      yield return w;
      if (!string.IsNullOrEmpty (w.error)) {
        Debug.Log("Error .. " + w.error + "12345");
        // A transport failure is reported as a localized generic message, not as w.error.
        ServerMessage error = new ServerMessage (SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("Connection Failure."));
        if (endAction != null) {
          endAction (error);
        }
      } else {
        string xmlText = w.text;

        ServerMessage error = null;
        // Takes the text between the first errorMessage=" and the next quote, trimmed. Example:
        // errorMessage=" No crew " yields "No crew". With no such attribute, endAction receives
        // null.
        if (xmlText.Contains ("errorMessage")) {
          error = new ServerMessage (xmlText.Split (new string[] { "errorMessage=\"" }, System.StringSplitOptions.None) [1].Split(new string[] { "\"" }, System.StringSplitOptions.None)[0].Trim ());
        }

        if (endAction != null) {
          endAction (error);
        }
      }
    }

    public void FinishTraining (int characterId, TrainingCompleteDelegate del)
    {
      StartCoroutine (FinishTraining (SingletonManager<Configuration>.Instance.ServerUrl + "/TrainingService/FinishTraining?characterId=" + characterId + "&accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken, characterId, del));  
    }

    IEnumerator<WWW> FinishTraining (string url, int characterId, TrainingCompleteDelegate del)
    {
      WWWForm form = new WWWForm ();
      form.AddField ("characterId", characterId);
      form.AddField ("accessToken", SingletonManager<UserManager>.Instance.userLogin.accessToken);

      WWW w = new WWW (url, form);
      yield return w;
      if (!string.IsNullOrEmpty (w.error)) {
        Debug.Log("Error .. " + w.error + "12345");

        ServerMessage error = new ServerMessage (SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("Connection Failure."));
        if (del != null) {
          del (null, error);
        }
      } else {
        string xmlText = w.text;


        // The raw response is saved before parsing, whether or not it carries an error.
        SaveXml ("TrainedCharacter.txt", xmlText);

        // The singletons are fetched here, before the queued action, and the action uses these
        // captured references.
        CharacterManager characterManager = SingletonManager<CharacterManager>.Instance;
        SharedManager sharedManager = Singleton<SharedManager>.Instance;
        Singleton<SharedManager>.Instance.RunActionAsync ("FinishTraining", () => 
          {
            Character trainedCharacter = null;

            ServerMessage error = null;
            if (xmlText.Contains ("errorMessage")) {
              error = new ServerMessage (xmlText.Split (new string[] { "errorMessage=\"" }, System.StringSplitOptions.None) [1].Split(new string[] { "\"" }, System.StringSplitOptions.None)[0].Trim ());
            }

            XmlTextReader reader = new XmlTextReader (new StringReader (xmlText));
            // Setting XmlResolver to null stops the reader from resolving external resources named
            // in the response.
            reader.XmlResolver = null;
            // ReadOuterXml moves the reader past the element it returns, so only the other branch
            // calls Read. With several Character elements the last one wins, and with none
            // trainedCharacter stays null.
            while (!reader.EOF)
            {
              if (reader.Name == "Character") 
              {
                trainedCharacter = characterManager.ParseCharacter (reader.ReadOuterXml ());
              } 
              else
              {
                reader.Read ();
              }
            }

            if (del != null) {
              // The callback is queued back to the main thread, so callers may touch Unity objects
              // inside it.
              sharedManager.SendTaskToMainThread (delegate ()
                {
                  del (trainedCharacter, error);
                });
            }
          });
      }
    }

    /// <summary>
    /// Linear search over a snapshot; returns the first match, or null when no design has that id.
    /// </summary>
    public TrainingDesign GetTrainingDesignById (int trainingDesignId)
    {
      foreach (TrainingDesign trainingDesign in trainingDesignList.ToArray()) {
        if (trainingDesign.TrainingDesignId == trainingDesignId) {
          return trainingDesign;
        }
      }

      return null;
    }

    public void RushTraining (int characterId, string finishDate, TrainingCompleteDelegate del)
    {
      // finishDate is forwarded unchanged in both the query string and the form.
      StartCoroutine (RushTraining (SingletonManager<Configuration>.Instance.ServerUrl + "/TrainingService/SpeedUpTrainingUsingCredits?characterId=" + characterId + "&finishDate=" + finishDate + "&accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken, characterId, finishDate, del));  
    }

    /// <summary>
    /// Follows the same flow as FinishTraining, but uses the credit speed-up endpoint and also
    /// sends finishDate.
    /// </summary>
    IEnumerator<WWW> RushTraining (string url, int characterId, string finishDate, TrainingCompleteDelegate del)
    {
      WWWForm form = new WWWForm ();
      form.AddField ("characterId", characterId);
      form.AddField ("finishDate", finishDate);
      form.AddField ("accessToken", SingletonManager<UserManager>.Instance.userLogin.accessToken);

      WWW w = new WWW (url, form);
      yield return w;
      if (!string.IsNullOrEmpty (w.error)) {
        Debug.Log("Error .. " + w.error + "12345");

        ServerMessage error = new ServerMessage (SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("Connection Failure."));
        if (del != null) {
          del (null, error);
        }
      } else {
        string xmlText = w.text;

        // Uses the same file name as FinishTraining, so the later of the two responses replaces
        // the earlier.
        SaveXml ("TrainedCharacter.txt", xmlText);

        CharacterManager characterManager = SingletonManager<CharacterManager>.Instance;
        SharedManager sharedManager = Singleton<SharedManager>.Instance;
        Singleton<SharedManager>.Instance.RunActionAsync ("DownloadSettings", () => 
          {
            Character trainedCharacter = null;

            ServerMessage error = null;
            if (xmlText.Contains ("errorMessage")) {
              error = new ServerMessage (xmlText.Split (new string[] { "errorMessage=\"" }, System.StringSplitOptions.None) [1].Split(new string[] { "\"" }, System.StringSplitOptions.None)[0].Trim ());
            }

            XmlTextReader reader = new XmlTextReader (new StringReader (xmlText));
            reader.XmlResolver = null;
            // Same scan as in FinishTraining: the last Character element found becomes
            // trainedCharacter.
            while (!reader.EOF)
            {
              if (reader.Name == "Character") 
              {
                trainedCharacter = characterManager.ParseCharacter (reader.ReadOuterXml ());
              }
              else
              {
                reader.Read ();
              }
            }

            if (del != null) {
              sharedManager.SendTaskToMainThread (delegate ()
                {
                  del (trainedCharacter, error);
                });
            }
          });
      }
    }
  }
}
