/*
 * Keeps the game's league list in memory and matches trophy counts to leagues. A download fetches
 * the league XML from the server, saves it as Leagues.txt and rebuilds the list through
 * ParseLeagues. LoadLeagues rebuilds the list from that saved file instead, and Awake does this in
 * every scene except LoadingScene. GetLeagueForTrophyCount then looks up the league for a trophy
 * count.
 */
using System;
using System.Collections; 
using System.Collections.Generic; 
using System.Linq;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace PixelStarships
{
    public class LeagueManager : SingletonManager<LeagueManager>
    {
        public List<League> leagueList = new List<League>();

        protected LeagueManager()
        {
        }


        void Awake()
        {
            if (SceneManager.GetActiveScene().name != "LoadingScene")
                LoadLeagues(null);
        }

        public void DownloadLeagues(SimpleManager.DownloadDelegate del, Action failAction = null)
        {
            StartCoroutine(DownloadLeagues(SingletonManager<Configuration>.Instance.ServerUrl + "/LeagueService/ListLeagues2?languageKey=" + LocalizationManager.Instance.CurrentServerLanguage + "&accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken, del, failAction));
        }



        IEnumerator DownloadLeagues(string url, SimpleManager.DownloadDelegate del, Action failAction = null)
        {
         
            WWW w = new WWW(url);

            yield return w;

            // Any non-empty error reports failure through the delegate, leaving the list and the
            // saved file as they were.
            if (!string.IsNullOrEmpty(w.error) )
            {
                Debug.Log("Error .. " + w.error + "12345");
                del(w.url, w.error, false, failAction);
            }
            else
            {
                // The text is saved under the same name that LoadLeagues reads, so a later offline
                // load sees this download.
                SaveXml("Leagues.txt", w.text);

                // The list is cleared first so that parsed leagues replace the old entries rather
                // than being appended to them.
                leagueList.Clear();
                ReadXML(url, del, w.text, "Leagues", ParseLeagues, failAction);
            }
        }


        void ParseLeague(string xml)
        {
            League league = PSObject.Deserialize<League>(xml);
            Debug.Log(league.ToString() + leagueList.Count);
            leagueList.Add(league);
        }


        void ParseLeagues(string xml)
        {
            LeagueContainer leagueContainer = LeagueContainer.LoadFromText(xml);
            foreach (League default_League in leagueContainer.leagues)
            {
                Debug.Log(default_League.ToString() + leagueList.Count);
                leagueList.Add(default_League);
            }

            Singleton<SharedManager>.Instance.SendTaskToMainThread(() =>
            {
                // The league version from the current settings is stored only after parsing,
                // alongside the leagues just added.
                PlayerPrefs.SetFloat("LeagueVersion", SingletonManager<SystemManager>.Instance.settings.LeagueVersion);
            });       
        }        

        public void LoadLeagues(SimpleManager.DownloadDelegate del)
        {
            leagueList.Clear();
            ReadXML(SingletonManager<Configuration>.Instance.ServerUrl + "/LeagueService/ListLeagues?accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken, del, LoadXML("Leagues.txt"), "Leagues", ParseLeagues);
        }



        public League GetLeagueForTrophyCount(int trophy) {
            // Iterating a ToArray snapshot means a list change during the loop cannot break the
            // enumeration. Both bounds are inclusive, so with MinTrophy 0 and MaxTrophy 99, a
            // count of 99 matches. If ranges overlap, the earliest league in the list wins.
            foreach (League league in leagueList.ToArray()) {
                if (league.MinTrophy <= trophy && league.MaxTrophy >= trophy)
                    return league;
            }

            return null;
        }
    }
}
