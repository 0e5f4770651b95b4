/*
 * Shared base for sliding menu panels. Showing fades in a grey screen, lowers the inventory frame
 * and slides the panel up by its own height. Closing plays the reverse and, once the tween
 * finishes, hands the panel to the UI manager for destruction, optionally with a callback. The
 * scene controller and UI manager are static and set only when a panel wakes in the scene named
 * "MainScene", so showing and closing depend on that having happened first. Sub-menus toggle an
 * optional secondary background without any tween.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PixelStarships
{
    public class MenuPanel : MonoBehaviour
    {
        #region General Menu Attributes

        [Header("<|| MenuPanel Attributes ||>")]
        public GameObject mainBackground;
        public GameObject subBackground;
        public GameObject closeButton;
        public GameObject backButton;
        public Text titleText;

        /// <summary>
        /// Static, so the references set by any panel are shared by every panel and remain after
        /// that panel is gone.
        /// </summary>
        protected static MainSceneController gameManager;
        protected static MainSceneUIManager uiManager;

        // Use this for initialization
        protected virtual void Awake()
        {
            if (SceneManager.GetActiveScene().name == "MainScene")
            {
                gameManager = TempSingleton<MainSceneController>.Instance;
                uiManager = TempSingleton<MainSceneUIManager>.Instance;
            }
        }

        public virtual void OpenMenu()
        {
            ShowMenu();
        }

        public virtual void ShowMenu()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("menuOpen.wav");
            Singleton<SharedManager>.Instance.FadeImage(uiManager.uiGreyScreen, 0.5f, 1.0f, true);
            uiManager.ResetInventoryUI();
            iTween.MoveTo(uiManager.inventoryFrame, iTween.Hash("y", Singleton<SharedManager>.Instance.GetUIPositionY(-50), "time", 0.5f, "islocal", true));
            // The panel rises by its rect height after a 0.2 s delay, letting the inventory frame
            // start moving first; a panel at y = -400 with height 400 ends at y = 0.
            iTween.MoveTo(gameObject, iTween.Hash("y", transform.localPosition.y + GetComponent<RectTransform>().rect.height, "time", 0.5f, "delay", 0.2f, "islocal", true));
        }

        /// <summary>
        /// Marks the OpenArenaMenu tutorial step complete, then closes with no callback and the
        /// inventory restored.
        /// </summary>
        public virtual void CloseMenu()
        {
            SingletonManager<TutorialManager>.Instance.StepComplete((int)TutorialStep.OpenArenaMenu);
            CloseMenu(null);
        }

        public virtual void CloseMenu(System.Action endAction, bool showInventory = true)
        {
            try
            {
                // Unity's null check is also true for a destroyed object, so closing an already
                // destroyed panel starts no tweens.
                if (gameObject != null)
                {
                    // Start Animation
                    SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
                    Singleton<SharedManager>.Instance.FadeImage(uiManager.uiGreyScreen, 0.0f, 0.5f, false);
                    // With the inventory shown, destruction is triggered by the inventory frame's
                    // tween, which ends 0.2 s after the panel's; otherwise it is triggered by the
                    // panel's own tween.
                    if (showInventory)
                    {
                        iTween.MoveTo(gameObject, iTween.Hash("y", Singleton<SharedManager>.Instance.ConvertScreenToCanvasPosition(new Vector3(0, Singleton<SharedManager>.Instance.GetUIPositionY(-100.0f), 0), gameManager.canvas[0]).y, "time", 0.5f));
                        if (endAction == null)
                        {
                            // iTween calls the oncomplete method by name on oncompletetarget,
                            // passing oncompleteparams if given, so the no-argument
                            // DestroyMenuWithoutAction is used when there is no callback.
                            iTween.MoveTo(uiManager.inventoryFrame, iTween.Hash("y", 0f, "time", 0.5f, "islocal", true, "delay", 0.2f, "oncomplete", "DestroyMenuWithoutAction", "oncompletetarget", gameObject));
                        }
                        else
                        {
                            iTween.MoveTo(uiManager.inventoryFrame, iTween.Hash("y", 0f, "time", 0.5f, "islocal", true, "delay", 0.2f, "oncomplete", "DestroyMenu", "oncompleteparams", endAction, "oncompletetarget", gameObject));
                        }
                    }
                    else
                    {
                        if (endAction != null)
                        {
                            iTween.MoveTo(gameObject, iTween.Hash("y", Singleton<SharedManager>.Instance.ConvertScreenToCanvasPosition(new Vector3(0, Singleton<SharedManager>.Instance.GetUIPositionY(-100.0f), 0), gameManager.canvas[0]).y, "time", 0.5f, "oncomplete", "DestroyMenu", "oncompleteparams", endAction, "oncompletetarget", gameObject));
                        }
                        else
                        {
                            iTween.MoveTo(gameObject, iTween.Hash("y", Singleton<SharedManager>.Instance.ConvertScreenToCanvasPosition(new Vector3(0, Singleton<SharedManager>.Instance.GetUIPositionY(-100.0f), 0), gameManager.canvas[0]).y, "time", 0.5f, "oncomplete", "DestroyMenuWithoutAction", "oncompletetarget", gameObject));
                        }
                    }
                }
            }
            catch
            {

            }
        }

        public void DestroyMenuWithoutAction()
        {
            DestroyMenu(null);
        }

        public virtual void DestroyMenu(System.Action endAction)
        {
            uiManager.DestroyMenu(gameObject, endAction);
        }
        #endregion General Menu Attributes

        #region SubMenu Attributes
        public virtual void OpenSubMenu()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("menuOpen.wav");
            // subBackground is optional; panels without one only play the sound.
            if (subBackground != null)
            {
                subBackground.SetActive(true);
            }
        }

        public virtual void CloseSubMenu()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
            if (subBackground != null)
            {
                subBackground.SetActive(false);
            }
        }
        #endregion SubMenu Attributes
    }
}
