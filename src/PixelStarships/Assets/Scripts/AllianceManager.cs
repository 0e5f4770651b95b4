using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System;

namespace PixelStarships
{
  /// <summary>
  /// Reached elsewhere through SingletonManager&lt;AllianceManager&gt;.Instance; every request
  /// coroutine is started on this component, so a pending request stops if its GameObject is
  /// deactivated or destroyed.
  /// </summary>
  public class AllianceManager : SingletonManager<AllianceManager> {

    /// <summary>
    /// Leaderboard page filled by DownloadAllianceLeaderboards; it is cleared and refilled inside
    /// the async action, so readers should wait for topAlliancesUpdated rather than read it while a
    /// download is in progress.
    /// </summary>
    public List<Alliance> topAlliances = new List<Alliance>();

    /// <summary>
    /// The alliance the local player belongs to, or null after ResetCurrentAlliance; JoinAlliance
    /// stores the passed object, CreateAlliance stores the parsed response, and
    /// PurchaseAllianceStation writes into it, so it must be set before a station purchase.
    /// </summary>
    public Alliance playerAlliance;

    /// <summary>
    /// Set true once the leaderboard parse finishes; nothing in this class sets it back to false,
    /// so a consumer that polls it has to clear it itself to notice the next download.
    /// </summary>
    public bool topAlliancesUpdated = false;

    public delegate void LeaveAllianceDelegate();
    /// <summary>
    /// Invoked last by ResetCurrentAlliance, after user and message state is cleared, so listeners
    /// already see the player without an alliance; it is called without a null check, so it must be
    /// assigned before any reset.
    /// </summary>
    public LeaveAllianceDelegate leaveAllianceDelegate;

    /// <summary>
    /// Matches the server's membership text exactly and case-sensitively; any other string,
    /// including null (which a C# string switch sends to default), maps to AllianceMembership.None.
    /// Example: "Elder" gives Elder, "elder" gives None.
    /// </summary>
    public AllianceMembership MembershipStringToEnum(string memberShipString){
      switch(memberShipString){
        case "Founder":
          return AllianceMembership.Founder;
        case "CoFounder":
          return AllianceMembership.CoFounder;
        case "Elder":
          return AllianceMembership.Elder;
        case "Member":
          return AllianceMembership.Member;
        case "Applicant":
          return AllianceMembership.Applicant;
        default:
          return AllianceMembership.None;
      }
    }


    public void ResetCurrentAlliance(){
      // The alliance id, name and sprite on the shared user are zeroed or emptied before
      // playerAlliance and the alliance message list are dropped, so all of them agree before the
      // delegate runs.
      SingletonManager<UserManager>.Instance.user.AllianceId = 0;
      SingletonManager<UserManager>.Instance.user.AllianceName = string.Empty;
      SingletonManager<UserManager>.Instance.user.AllianceSpriteId = 0;
      playerAlliance = null;
      SingletonManager<MessageManager>.Instance.allianceMessageList.Clear ();
      leaveAllianceDelegate ();
    }
    // To download alliances that have the top ranking for leaderboards
	public void DownloadAllianceLeaderboards(int skip = 0, int take = 100){
      // Skip and take go straight into the query string; with the defaults the request asks for
      // the first 100 entries.
      StartCoroutine(DownloadAllianceLeaderboards(SingletonManager<Configuration>.Instance.ServerUrl + "/AllianceService/ListAlliancesByRanking?" +
        "skip=" + skip + "&" +
        "take=" + take + "&" +
        "accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken));
    }


    /// <summary>
    /// Sends a GET and logs only the part of the URL before '?', which leaves the query string,
    /// access token included, out of the log; then parses every Alliance element of the response.
    /// </summary>
    IEnumerator DownloadAllianceLeaderboards( string url )
    {
      WWW w = new WWW( url );
      Debug.LogWarning( url.Split('?')[0] );
      yield return w;

      // On a transport or HTTP error nothing is parsed, topAlliances keeps its previous content
      // and topAlliancesUpdated is left unchanged.
      if(!string.IsNullOrEmpty(w.error)){
        Debug.Log( "Error .. " + w.text + "12345" );
      }else{
        string xmlText = w.text;
        SaveXml("AllianceRankings.txt", xmlText);
        Singleton<SharedManager>.Instance.RunActionAsync ("Alliance", () => 
          {
            // Clearing inside the action rather than before the request keeps the old ranking
            // available for the whole download.
            topAlliances.Clear();
            XmlTextReader reader = new XmlTextReader(new StringReader(xmlText));
            // Scan pattern shared by the list downloads: Read advances node by node until the
            // current node is named Alliance; ReadOuterXml then returns that element with its
            // children and moves past it, so the loop continues with the next sibling and ends at
            // EOF. An Alliance nested inside another is consumed with its parent, and an empty
            // body yields an empty list.
            while (!reader.EOF)
            {
              // Read untill find an element
              if (reader.Name != "Alliance")
              {
                reader.Read();
                continue;
              }
              topAlliances.Add(this.ParseAlliance(reader.ReadOuterXml()));
            }
            topAlliancesUpdated = true;
          }
        );
      }
    }

    //creates an alliance from xml
    public Alliance ParseAlliance(string xml)
    {
      // Every Alliance element read in this class passes through here, so a change to the mapping
      // affects leaderboard, search, creation and station purchase alike.
      var data = PSObject.Deserialize<Alliance> (xml);
      return data;
    }

    public delegate void DownloadAllianceMembersDelegate(List<User> users);
    /// <summary>
    /// Lists the users of the given alliance, 100 per page by default; del receives the parsed
    /// users.
    /// </summary>
    public void DownloadAllianceMembers(DownloadAllianceMembersDelegate del, int allianceId, int skip = 0, int take = 100){
      StartCoroutine(DownloadAllianceMembers(SingletonManager<Configuration>.Instance.ServerUrl + "/AllianceService/ListUsers?" +
        "allianceId=" + allianceId + "&" +
        "skip=" + skip + "&" +
        "take=" + take + "&" +
        "accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken, del));
    }


    /// <summary>
    /// Same GET-and-scan shape as the leaderboard download, but the result goes to del instead of a
    /// field, and each User element is handed to UserManager.ParseUser.
    /// </summary>
    IEnumerator DownloadAllianceMembers( string url, DownloadAllianceMembersDelegate del )
    {
      WWW w = new WWW( url );
      Debug.LogWarning( url.Split('?')[0] );
      yield return w;

      // On a failed request only a log entry is written; del is not invoked.
      if(!string.IsNullOrEmpty(w.error)){
        Debug.Log( "Error .. " + w.text + "12345" );
      }else{
        string xmlText = w.text;
        SaveXml("AllianceMembers.txt", xmlText);
        var sharedManager = Singleton<SharedManager>.Instance;
        sharedManager.RunActionAsync ("User", () => 
          {
            List<User> members = new List<User>();
            XmlTextReader reader = new XmlTextReader(new StringReader(xmlText));
            while (!reader.EOF)
            {
              // Read untill find an element
              if (reader.Name != "User")
              {
                reader.Read();
                continue;
              }
              members.Add(SingletonManager<UserManager>.Instance.ParseUser(reader.ReadOuterXml()));
            }

            // The list is built inside the RunActionAsync action and handed to del through
            // SendTaskToMainThread rather than directly from the action; a response without User
            // elements still delivers an empty list.
            if (del != null) {
              sharedManager.SendTaskToMainThread(() => 
                {
                  del(members);
                });
            }
          }
        );
      }
    }

    public delegate void DownloadAlliancesDelegate(List<Alliance> alliance);
    /// <summary>
    /// Searches alliances by name, 25 results per page by default; del receives the matches.
    /// </summary>
    public void SearchAlliances(DownloadAlliancesDelegate del, string name, int skip = 0, int take = 25){
      StartCoroutine(SearchAlliances(SingletonManager<Configuration>.Instance.ServerUrl + "/AllianceService/SearchAlliances?" +
        "name=" + name + "&" +
        "skip=" + skip + "&" +
        "take=" + take + "&" +
        "accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken, del));
    }


    /// <summary>
    /// Identical in shape to the member download, with Alliance elements parsed through
    /// ParseAlliance and delivered to del.
    /// </summary>
    IEnumerator SearchAlliances( string url, DownloadAlliancesDelegate del )
    {
      WWW w = new WWW( url );
      Debug.LogWarning( url.Split('?')[0] );
      yield return w;

      if(!string.IsNullOrEmpty(w.error)){
        Debug.Log( "Error .. " + w.text + "12345" );
      }else{
        string xmlText = w.text;
        SaveXml("SearchAlliances.txt", xmlText);
        var sharedManager = Singleton<SharedManager>.Instance;
        sharedManager.RunActionAsync ("Alliance", () => 
          {
            List<Alliance> returnedAlliances = new List<Alliance>();
            XmlTextReader reader = new XmlTextReader(new StringReader(xmlText));
            while (!reader.EOF)
            {
              // Read untill find an element
              if (reader.Name != "Alliance")
              {
                reader.Read();
                continue;
              }
              returnedAlliances.Add(this.ParseAlliance(reader.ReadOuterXml()));
            }

            if (del != null) {
              sharedManager.SendTaskToMainThread(() => 
                {
                  del(returnedAlliances);
                });
            }
          }
        );
      }
    }

    /// <summary>
    /// error defaults to an empty string, so a success call passes only the alliance; failures pass
    /// null with a message.
    /// </summary>
    public delegate void JoinAllianceDelegate(Alliance alliance, string error = "");
    public void JoinAlliance(JoinAllianceDelegate del, Alliance joinedAlliance){
      StartCoroutine(JoinAlliance(SingletonManager<Configuration>.Instance.ServerUrl + "/AllianceService/JoinAlliance?" +
        "allianceId=" + joinedAlliance.AllianceId + "&" +
        "accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken, del, joinedAlliance));
    }


    /// <summary>
    /// The allianceId and access token travel both in the query string and in the POST form.
    /// </summary>
    IEnumerator JoinAlliance( string url, JoinAllianceDelegate del, Alliance joinedAlliance )
    {
      WWWForm form = new WWWForm();
      form.AddField("allianceId", joinedAlliance.AllianceId);
      form.AddField("accessToken", SingletonManager<UserManager>.Instance.userLogin.accessToken);

      WWW w = new WWW( url, form );
      Debug.LogWarning( url.Split('?')[0] );
      yield return w;
      // Unlike the GET downloads, this logs the full response body.
      Debug.LogWarning( w.text );

      if(!string.IsNullOrEmpty(w.error)){
        Debug.Log( "Error .. " + w.text + "12345" );
        if (del != null) {
          del(null, w.error);
        }
      }else{

        string xmlText = w.text;
        ServerMessage errorMessage = null;
        // Server refusals arrive as a normal response carrying an errorMessage attribute; the text
        // after errorMessage=" up to the next quote is taken and trimmed. Example: a body
        // containing errorMessage=" Alliance is full" gives div1[1] starting with ' Alliance is
        // full"', div2[0] of ' Alliance is full' and the message 'Alliance is full'.
        if (xmlText.Contains ("errorMessage")) {
          string[] div1 = xmlText.Split(new string[] {"errorMessage=\""}, StringSplitOptions.None);
          string[] div2 = div1 [1].Split (new string[] {"\""}, StringSplitOptions.None);
          errorMessage = new ServerMessage (div2 [0].Trim ());
        }
        if (errorMessage == null) {
          // playerAlliance becomes the object the caller passed in, not one parsed from the
          // response, and only when no errorMessage was found.
          playerAlliance = joinedAlliance;
        }
        if (del != null) {
          if (errorMessage == null) {
            // Callbacks here run straight from the coroutine, without going through SharedManager.
            del (joinedAlliance);
          } else {
            del (null, errorMessage.Message);
          }
        }
      }
    }

    /// <summary>
    /// Asks the server to remove the player from their alliance; del gets (url, message, success).
    /// This method does not clear local alliance state; ResetCurrentAlliance is what does that.
    /// </summary>
    public void LeaveAlliance(SimpleManager.DownloadDelegate del){
      StartCoroutine(LeaveAlliance(SingletonManager<Configuration>.Instance.ServerUrl + "/AllianceService/LeaveAlliance?" +
        "accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken, del));
    }


    IEnumerator LeaveAlliance( string url, SimpleManager.DownloadDelegate del )
    {
      WWWForm form = new WWWForm();
      form.AddField("accessToken", SingletonManager<UserManager>.Instance.userLogin.accessToken);

      WWW w = new WWW( url, form );
      Debug.LogWarning( url.Split('?')[0] );
      yield return w;
      Debug.LogWarning( w.text );

      if(!string.IsNullOrEmpty(w.error)){
        Debug.Log( "Error .. " + w.text + "12345" );
        if (del != null) {
          // Passes w.url, the URL actually requested, with the transport error and false.
          del(w.url, w.error, false);
        }
      }else{

        string xmlText = w.text;

        ServerMessage errorMessage = null;
        if (xmlText.Contains ("errorMessage")) {
          string[] div1 = xmlText.Split(new string[] {"errorMessage=\""}, StringSplitOptions.None);
          string[] div2 = div1 [1].Split (new string[] {"\""}, StringSplitOptions.None);
          errorMessage = new ServerMessage (div2 [0].Trim ());
        }
        if (del != null) {
          if (errorMessage == null) {
            // Without an errorMessage the call counts as successful and reports the fixed text
            // "Success".
            del (w.url, "Success", true);
          } else {
            del (w.url, errorMessage.Message, false);
          }
        }
      }
    }


    /// <summary>
    /// minTrophyRequired defaults to 0 and requiresApproval to true; the bool is sent as its
    /// ToString text, True or False, in both query and form.
    /// </summary>
    public void CreateAlliance(SimpleManager.DownloadDelegate del, string allianceName, int allianceSpriteId, int minTrophyRequired = 0, bool requiresApproval = true){
      StartCoroutine(CreateAlliance(SingletonManager<Configuration>.Instance.ServerUrl + "/AllianceService/CreateAlliance?" +
        "allianceName=" + allianceName + "&" +
        "allianceSpriteId=" + allianceSpriteId + "&" +
        "minTrophyRequired=" + minTrophyRequired + "&" +
        "requiresApproval=" + requiresApproval + "&" +
        "accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken, del,
        allianceName, allianceSpriteId, minTrophyRequired, requiresApproval));
    }


    IEnumerator CreateAlliance( string url, SimpleManager.DownloadDelegate del,
      string allianceName, int allianceSpriteId, int minTrophyRequired = 0, bool requiresApproval = true )
    {
      WWWForm form = new WWWForm();
      form.AddField("allianceName", allianceName);
      form.AddField("allianceSpriteId", allianceSpriteId);
      form.AddField("minTrophyRequired", minTrophyRequired);
      // WWWForm.AddField has no bool overload, hence the string.
      form.AddField("requiresApproval", requiresApproval.ToString());
      form.AddField("accessToken", SingletonManager<UserManager>.Instance.userLogin.accessToken);

      WWW w = new WWW( url, form );
      Debug.LogWarning( url.Split('?')[0] );
      yield return w;
      Debug.LogWarning( w.text );

      if(!string.IsNullOrEmpty(w.error)){
        Debug.Log( "Error .. " + w.text + "12345" );
        if (del != null) {
          del(w.url, w.error, false);
        }
      }else{
        string xmlText = w.text;
        SaveXml("CreatedAlliance.txt", xmlText);
        var sharedManager = Singleton<SharedManager>.Instance;
        sharedManager.RunActionAsync ("Alliance", () => 
          {
            ServerMessage errorMessage = null;
            // Unlike JoinAlliance, the errorMessage check runs inside the async action together
            // with the XML parse.
            if (xmlText.Contains ("errorMessage")) {
              string[] div1 = xmlText.Split(new string[] {"errorMessage=\""}, StringSplitOptions.None);
              string[] div2 = div1 [1].Split (new string[] {"\""}, StringSplitOptions.None);
              errorMessage = new ServerMessage (div2 [0].Trim ());
            }

            // Only the first Alliance element is used; when one is present the player becomes
            // Founder, playerAlliance is replaced with the parsed alliance and the user's
            // AllianceId is copied from it. This happens whether or not an errorMessage was also
            // found, and a body without an Alliance element leaves all three untouched.
            XmlTextReader alliancereader = new XmlTextReader(new StringReader(xmlText));
            while (!alliancereader.EOF){
              if (alliancereader.Name != "Alliance"){
                alliancereader.Read ();
                continue;
              }
              SingletonManager<UserManager>.Instance.user.AllianceMembership = AllianceMembership.Founder;
              SingletonManager<AllianceManager>.Instance.playerAlliance = ParseAlliance(alliancereader.ReadOuterXml());
              SingletonManager<UserManager>.Instance.user.AllianceId = playerAlliance.AllianceId;
              break; 
            }

            if (del != null) {
              if (errorMessage == null) {
                sharedManager.SendTaskToMainThread(() => 
                  {
                    // Reports the request URL captured by the coroutine, not w.url as
                    // LeaveAlliance does.
                    del (url, "Success", true);
                  });
              } else {
                sharedManager.SendTaskToMainThread(() => 
                  {
                    del (url, errorMessage.Message, false);
                  });
              }
            }
          }
        );
      }
    }


    /// <summary>
    /// Sends the edited alliance settings; there is no callback, and the local playerAlliance is
    /// not updated from the arguments or the response.
    /// </summary>
    public void UpdateAlliance(int allianceId, string allianceName, string allianceDescription, string allianceCountryCode, int allianceSpriteId, int minTrophyRequired = 0, bool requiresApproval = true){
      StartCoroutine(UpdateAlliance(SingletonManager<Configuration>.Instance.ServerUrl + "/AllianceService/UpdateAlliance?" +
        "allianceId=" + allianceId + "&" +
        "allianceName=" + allianceName + "&" +
        "allianceDescription=" + allianceDescription + "&" +
        "allianceCountryCode=" + allianceCountryCode + "&" +
        "allianceSpriteId=" + allianceSpriteId + "&" +
        "minTrophyRequired=" + minTrophyRequired + "&" +
        "requiresApproval=" + requiresApproval + "&" +
        "accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken,
        allianceId, allianceName, allianceDescription, allianceCountryCode, allianceSpriteId, minTrophyRequired, requiresApproval));
    }


    IEnumerator UpdateAlliance( string url, 
      int allianceId, string allianceName, string allianceDescription, string allianceCountryCode, int allianceSpriteId, int minTrophyRequired = 0, bool requiresApproval = true ){
      WWWForm form = new WWWForm();
      form.AddField("allianceId", allianceId);
      form.AddField("allianceName", allianceName);
      form.AddField("allianceDescription", allianceDescription);
      form.AddField("allianceCountryCode", allianceCountryCode);
      form.AddField("allianceSpriteId", allianceSpriteId);
      form.AddField("minTrophyRequired", minTrophyRequired);
      form.AddField("requiresApproval", requiresApproval.ToString());
      form.AddField("accessToken", SingletonManager<UserManager>.Instance.userLogin.accessToken);

      WWW w = new WWW( url, form );
      Debug.LogWarning( url.Split('?')[0] );
      yield return w;
      Debug.LogWarning( w.text );

      // Only transport errors are logged as errors; an errorMessage in the body appears only in
      // the body log above and is not acted on.
      if(!string.IsNullOrEmpty(w.error)){
        Debug.Log( "Error .. " + w.text + "12345" );
      }
    }

    /// <summary>
    /// Posts the character id; only the response text or error is logged, with no callback.
    /// </summary>
    public void DonateCharacter(int characterId){
      StartCoroutine(DonateCharacter(SingletonManager<Configuration>.Instance.ServerUrl + "/AllianceService/GiveCharacter?" +
        "characterId=" + characterId + "&" +
        "accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken,
        characterId));
    }


    IEnumerator DonateCharacter( string url, int characterId){
      WWWForm form = new WWWForm();
      form.AddField("characterId", characterId);
      form.AddField("accessToken", SingletonManager<UserManager>.Instance.userLogin.accessToken);
      Debug.LogWarning( url.Split('?')[0] );
      WWW w = new WWW( url, form );
      yield return w;
      Debug.LogWarning( w.text );

      if(!string.IsNullOrEmpty(w.error)){
        Debug.Log( "Error .. " + w.text + "12345" );
      }
    }


    public delegate void DownloadAllianceCharactersDelegate(List<Character> characters);
    /// <summary>
    /// Lists characters given within the alliance, 25 per page by default.
    /// </summary>
    public void DownloadAllianceDonatedCharacters(DownloadAllianceCharactersDelegate del, int allianceId, int skip = 0, int take = 25){
      StartCoroutine(DownloadAllianceDonatedCharacters(SingletonManager<Configuration>.Instance.ServerUrl + "/AllianceService/ListCharactersGivenInAlliance?" +
        "allianceId=" + allianceId + "&" +
        "skip=" + skip + "&" +
        "take=" + take + "&" +
        "accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken, 
        allianceId, skip, take, del));
    }


    IEnumerator DownloadAllianceDonatedCharacters( string url, int allianceId, int skip, int take, DownloadAllianceCharactersDelegate del ){
      Debug.LogWarning( url.Split('?')[0] );
      WWW w = new WWW( url );
      yield return w;
      Debug.LogWarning( w.text );
      if(!string.IsNullOrEmpty(w.error)){
        Debug.Log( "Error .. " + w.text + "12345" );
      }else{
        // CharacterManager is fetched on the coroutine before the async action starts, and the
        // action captures that reference.
        var characterManager = SingletonManager<CharacterManager>.Instance;
        string xmlText = w.text;
        SaveXml("AllianceCharacters.txt", xmlText);
        var sharedManager = Singleton<SharedManager>.Instance;
        sharedManager.RunActionAsync ("DownloadAllianceDonatedCharacters", () => 
          {
            List<Character> allianceCharacters = new List<Character>();
            XmlTextReader reader = new XmlTextReader(new StringReader(xmlText));
            // Unlike the other scans, this stops at the first Characters element and passes its
            // whole markup to CharacterManager.ParseCharacters, which builds the list; if no such
            // element exists, del receives the empty list created above.
            while (!reader.EOF){
              // Read untill find an element
              if (reader.Name != "Characters")
              {
                reader.Read();
                continue;
              }

              allianceCharacters = characterManager.ParseCharacters(reader.ReadOuterXml());
              break;
            }

            if (del != null) {
              sharedManager.SendTaskToMainThread(() => 
                {
                  del(allianceCharacters);
                });
            }
          }
        );
      }
    }

    /// <summary>
    /// del gets (url, message, success) with the request URL.
    /// </summary>
    public void BorrowCharacter(int characterId, SimpleManager.DownloadDelegate del){
      StartCoroutine(BorrowCharacter(SingletonManager<Configuration>.Instance.ServerUrl + "/AllianceService/BorrowCharacter?" +
        "characterId=" + characterId + "&" +
        "accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken,
        characterId, del));
    }


    IEnumerator BorrowCharacter( string url, int characterId, SimpleManager.DownloadDelegate del ){
      WWWForm form = new WWWForm();
      form.AddField("characterId", characterId);
      form.AddField("accessToken", SingletonManager<UserManager>.Instance.userLogin.accessToken);
      Debug.LogWarning( url.Split('?')[0] );
      WWW w = new WWW( url, form );
      yield return w;
      Debug.LogWarning( w.text );

      if(!string.IsNullOrEmpty(w.error)){
        Debug.Log( "Error .. " + w.text + "12345" );
        if (del != null) {
          del(url, w.error, false);
        }
      }else{
        if (del != null) {
          del(url, "Success", true);
        }
      }
    }

    /// <summary>
    /// Posts the applicant's user id; only the outcome is logged and no local member list is
    /// changed.
    /// </summary>
    public void ApproveMember(int applicantUserId){
      StartCoroutine(ApproveMember(SingletonManager<Configuration>.Instance.ServerUrl + "/AllianceService/ApproveApplicant?" +
        "applicantUserId=" + applicantUserId + "&" +
        "accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken,
        applicantUserId));
    }


    IEnumerator ApproveMember( string url, int applicantUserId){
      WWWForm form = new WWWForm();
      form.AddField("applicantUserId", applicantUserId);
      form.AddField("accessToken", SingletonManager<UserManager>.Instance.userLogin.accessToken);
      Debug.LogWarning( url.Split('?')[0] );
      WWW w = new WWW( url, form );
      yield return w;
      Debug.LogWarning( w.text );

      if(!string.IsNullOrEmpty(w.error)){
        Debug.Log( "Error .. " + w.text + "12345" );
      }
    }

    public void SetMembership(int userId, string allianceMembership, SimpleManager.DownloadDelegate del = null){
      StartCoroutine(SetMembership(SingletonManager<Configuration>.Instance.ServerUrl + "/AllianceService/SetMembership?" +
        "userId=" + userId + "&" +
        "allianceMembership=" + allianceMembership + "&" +
        "accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken,
        userId, allianceMembership, del));
    }


    IEnumerator SetMembership( string url, int userId, string allianceMembership, SimpleManager.DownloadDelegate del){
      WWWForm form = new WWWForm();
      form.AddField("userId", userId);
      form.AddField("allianceMembership", allianceMembership);
      form.AddField("accessToken", SingletonManager<UserManager>.Instance.userLogin.accessToken);
      Debug.LogWarning( url.Split('?')[0] );
      WWW w = new WWW( url, form );
      yield return w;
      Debug.LogWarning( w.text );

      if(!string.IsNullOrEmpty(w.error)){
        Debug.Log( "Error .. " + w.text + "12345" );
        if (del != null) {
          del(url, w.error, false);
        }
      }else{
        if (del != null) {
          del(url, "Success", true);
        }
      }
    }

    /// <summary>
    /// currencyType reaches the query string through string concatenation and the form through
    /// ToString, so both carry the enum member's name.
    /// </summary>
    public void PurchaseAllianceStation(int shipDesignId, string shipName, CurrencyType currencyType, Action<ServerMessage> endAction = null){
      StartCoroutine(PurchaseAllianceStation(SingletonManager<Configuration>.Instance.ServerUrl + "/AllianceService/CreateStarbase?" +
        "shipDesignId=" + shipDesignId + "&" +
        "shipName=" + shipName + "&" +
        "currencyType=" + currencyType + "&" +
        "accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken,
        shipDesignId, shipName, currencyType.ToString(), endAction));
    }


    IEnumerator PurchaseAllianceStation( string url, int shipDesignId, string shipName, string currencyType, Action<ServerMessage> endAction = null ){
      WWWForm form = new WWWForm();
      form.AddField("shipDesignId", shipDesignId);
      form.AddField("shipName", shipName);
      form.AddField("currencyType", currencyType);
      form.AddField("accessToken", SingletonManager<UserManager>.Instance.userLogin.accessToken);

      Debug.LogWarning( url.Split('?')[0] );
      WWW w = new WWW( url, form );
      yield return w;
      Debug.LogWarning( w.text );
      if(!string.IsNullOrEmpty(w.error)){
        Debug.Log( "Error .. " + w.text + "12345" );
        // A transport failure is turned into a localized "Connection Failure." message, so
        // endAction gets a ServerMessage rather than null in this branch.
        var errorMessage1 = new ServerMessage(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Connection Failure."));
        if (endAction != null) {
          endAction(errorMessage1);
        }
      }else{
        string xmlText = w.text;
        SaveXml("PurchaseAllianceStation", xmlText);
        ServerMessage errorMessage = null;
        // The errorMessage check runs here on the coroutine, before the async parse; the parse
        // below still runs even when an error was found.
        if(xmlText.Contains("errorMessage")){
          string[] div1 = xmlText.Split(new string[] {"errorMessage=\""}, StringSplitOptions.None);
          string[] div2 = div1[1].Split(new string[] {"\""}, StringSplitOptions.None);
          errorMessage = new ServerMessage(div2[0].Trim ());
        }
        // The player ship is read before the async action, so every item update below targets the
        // ship that was current when the response arrived.
        Ship playerShip = SingletonManager<ShipManager>.Instance.playerShip;
        var sharedManager = Singleton<SharedManager>.Instance;
        sharedManager.RunActionAsync ("PurchaseAllianceStation", () => 
          {
            // The body is scanned three times with separate readers: first for the User element,
            // then for the Alliance element, then for every Item element.
            XmlTextReader userreader = new XmlTextReader(new StringReader(xmlText));
            while (!userreader.EOF){
              if (userreader.Name != "User"){
                userreader.Read();
                continue;
              }
              // Only Credits are copied from the returned user; the rest of the local user stays
              // as it was.
              User user = SingletonManager<UserManager>.Instance.ParseUser(userreader.ReadOuterXml());
              SingletonManager<UserManager>.Instance.user.Credits = user.Credits;
              break; 
            }

            XmlTextReader alliancereader = new XmlTextReader(new StringReader(xmlText));
            while (!alliancereader.EOF){
              if (alliancereader.Name != "Alliance"){
                alliancereader.Read ();
                continue;
              }
              Alliance alliance = SingletonManager<AllianceManager>.Instance.ParseAlliance(alliancereader.ReadOuterXml());
              // Copies just AllianceShipUserId into the existing playerAlliance, so playerAlliance
              // must be non-null whenever the response contains an Alliance element.
              SingletonManager<AllianceManager>.Instance.playerAlliance.AllianceShipUserId = alliance.AllianceShipUserId;
              break; 
            }

            Item item = null;
            XmlTextReader itemreader = new XmlTextReader(new StringReader(xmlText));
            // Every Item element is merged into the ship's item list by ItemId: a match has its
            // Quantity replaced, not added to, and an unknown id is appended. Example: a list
            // holding ItemId 7 with Quantity 2 and a response Item 7 with Quantity 5 ends with
            // Quantity 5; a response Item 9 adds a new entry.
            while (!itemreader.EOF){
              if(itemreader.Name != "Item"){
                itemreader.Read();
                continue;
              }

              item = SingletonManager<ItemManager>.Instance.ParseItem(itemreader.ReadOuterXml());
              if(item != null){
                bool itemFound = false;
                // ToArray iterates a snapshot of the list, not the list itself.
                foreach(var i in playerShip.itemList.ToArray()){
                  if(i.ItemId == item.ItemId){
                    itemFound = true;
                    i.Quantity = item.Quantity;
                    break;
                  }
                }
                if(!itemFound){
                  playerShip.itemList.Add(item);
                }
              }
            }

            if (endAction != null) {
              sharedManager.SendTaskToMainThread(() => 
                {
                  // A null argument means no errorMessage was found in the body.
                  endAction(errorMessage);
                });
            }
          }
        );
      }
    }

    /// <summary>
    /// Posts an item id and quantity; endAction receives null or the server's errorMessage.
    /// </summary>
    public void DonateItemsToAlliance(int itemId, int quantity, Action<ServerMessage> endAction = null){
      StartCoroutine(DonateItemsToAlliance(SingletonManager<Configuration>.Instance.ServerUrl + "/AllianceService/DonateItems?" +
        "itemId=" + itemId + "&" +
        "quantity=" + quantity + "&" +
        "accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken,
        itemId, quantity, endAction));
    }


    IEnumerator DonateItemsToAlliance( string url, int itemId, int quantity, Action<ServerMessage> endAction = null ){
      WWWForm form = new WWWForm();
      form.AddField("itemId", itemId);
      form.AddField("quantity", quantity);
      form.AddField("accessToken", SingletonManager<UserManager>.Instance.userLogin.accessToken);


      // Unlike the other POSTs, this request logs neither the URL nor the response body.
      WWW w = new WWW( url, form );
      yield return w;

      if(!string.IsNullOrEmpty(w.error)){
        Debug.Log( "Error .. " + w.error + "12345" );
        var errorMessage1 = new ServerMessage(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Connection Failure."));
        if (endAction != null) {
          endAction(errorMessage1);
        }
      }else{
        string xmlText = w.text;
        ServerMessage errorMessage = null;
        if(xmlText.Contains("errorMessage")){
          string[] div1 = xmlText.Split(new string[] {"errorMessage=\""}, StringSplitOptions.None);
          string[] div2 = div1[1].Split(new string[] {"\""}, StringSplitOptions.None);
          errorMessage = new ServerMessage(div2[0].Trim ());
        }
        // endAction is called straight from the coroutine, with no SharedManager step and no XML
        // parsing, so this method does not adjust the local item list.
        if (endAction != null) {
          endAction(errorMessage);
        }
      }
    }
  }
}
