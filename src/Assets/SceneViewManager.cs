/*
 * Keeps the pool of backgrounds on a stack, picks the current one, and resolves its far, medium
 * and close object sprites. Backgrounds arrive either from the server list or from the saved
 * Backgrounds.txt text; both paths hand the XML to ReadXML with ParseBackgrounds, which pushes
 * entries onto backgroundStack. SetRandomBackground then selects from that stack and calls
 * PopulateSprites, so backgrounds must be loaded before a selection is made.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using PixelStarships;

namespace PixelStarships
{
    public class SceneViewManager : SingletonManager<SceneViewManager>
    {
        public Background currentBackground;
        /// <summary>
        /// Parsing only pushes and never removes, so each load adds its entries on top of any
        /// already present.
        /// </summary>
        public Stack backgroundStack = new Stack();

        public List<Sprite> farSprites = new List<Sprite>();
        public List<Sprite> mediumSprites = new List<Sprite>();
        public List<Sprite> closeSprites = new List<Sprite>();

        protected SceneViewManager()
        {

        }

        void Awake()
        {
            // Any scene except "LoadingScene" fills the stack from the saved text at startup, with
            // no callback.
            if (SceneManager.GetActiveScene().name != "LoadingScene")
            {
                LoadBackgrounds(null);
            }
        }

        /// <summary>
        /// Needs currentBackground set; each list is cleared first, so it mirrors only that
        /// background's sprite IDs, in order.
        /// </summary>
        public void PopulateSprites()
        {
            farSprites.Clear();
            mediumSprites.Clear();
            closeSprites.Clear();
            foreach (var i in currentBackground._farObjectSpriteIDs)
            {
                farSprites.Add(SpriteManager.Instance.GetSpriteById(i));
            }
            foreach (var i in currentBackground._mediumObjectSpriteIDs)
            {
                mediumSprites.Add(SpriteManager.Instance.GetSpriteById(i));
            }
            foreach (var i in currentBackground._closeObjectSpriteIDs)
            {
                closeSprites.Add(SpriteManager.Instance.GetSpriteById(i));
            }
        }

        public void SetRandomBackground(BackgroundType type, double interval)
        {
            int forcedBackgroundId = SystemManager.Instance.settings.BackgroundId;
            // A BackgroundId of zero means no forced background, so one is picked from the pool.
            if (forcedBackgroundId == 0)
            {
                var backgrounds = new List<Background>();
                foreach (Background bg in backgroundStack.ToArray())
                {
                    if (bg.BackgroundType == type || bg.BackgroundType == BackgroundType.Both)
                    {
                        backgrounds.Add(bg);
                    }
                }

                // Needs at least one background of this type or Both. The index is interval/11
                // (integer division) plus the type's value, wrapped by the count: interval 100
                // with a type value of 1 gives 9+1=10, and with 3 backgrounds that is index 1.
                currentBackground = backgrounds[(int)((long)interval / 11L + (int)type) % backgrounds.Count];
            }
            else
            {
                foreach (Background bg in backgroundStack.ToArray())
                {
                    // ToArray lists the top of the stack first, so the last match kept is the
                    // earliest pushed; with no match, currentBackground stays as it was.
                    if (bg.BackgroundId == forcedBackgroundId)
                    {
                        currentBackground = bg;
                    }
                }
            }

            PopulateSprites();
        }

        public void DownloadBackgrounds(SimpleManager.DownloadDelegate del, System.Action failAction = null)
        {
            StartCoroutine(DownloadBackgrounds(SingletonManager<Configuration>.Instance.ServerUrl + "/BackgroundService/ListBackgrounds", del, failAction));
        }

        private IEnumerator DownloadBackgrounds(string url, SimpleManager.DownloadDelegate del, System.Action failAction = null)
        {
            var w = new WWW(url);
            yield return w;
            // On failure, only the delegate is told, with the error and false; nothing is saved or
            // parsed.
            if (!string.IsNullOrEmpty(w.error))
            {
                Debug.Log("Error .. " + w.error + "12345");
                if (del != null) del(w.url, w.error, false, failAction);
            }
            else
            {
                string xml = w.text;
                // The downloaded text is saved under the same name that LoadBackgrounds reads
                // back.
                SaveXml("Backgrounds.txt", xml);

                ReadXML(url, del, xml, "Backgrounds", ParseBackgrounds, failAction);
                yield break;
            }
        }

        private void ParseBackground(string xml)
        {
            var background = PSObject.Deserialize<Background>(xml);

            Debug.Log(background + "" + backgroundStack.Count);

            backgroundStack.Push(background);
        }

        private void ParseBackgrounds(string xml)
        {
            var backgrounds = BackgroundContainer.LoadFromText(xml);

            foreach (var background in backgrounds.backgrounds)
            {
                Debug.Log(background + "" + backgroundStack.Count);
                backgroundStack.Push(background);
            }
            
            // The PlayerPrefs write is routed through SendTaskToMainThread rather than made
            // directly.
            SharedManager.Instance.SendTaskToMainThread(() =>
            {
                PlayerPrefs.SetFloat("BackgroundVersion", (float)SystemManager.Instance.settings.BackgroundVersion);
            }, false);
        }

        public void LoadBackgrounds(SimpleManager.DownloadDelegate del)
        {
            ReadXML(SingletonManager<Configuration>.Instance.ServerUrl + "/BackgroundService/ListBackgrounds", del, LoadXML("Backgrounds.txt"), "Backgrounds", ParseBackgrounds, null);
        }
    }
}
