using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PixelStarships
{
    /// <summary>
    /// Base of the main scene's dialogs: a panel that pops up in the middle of the menu layer
    /// over the grey screen, and goes at once when it is closed (the main scene is free again for the next menu).
    /// </summary>
    public class DialogPanel : MonoBehaviour
    {
        public Text titleText;

        protected MainSceneController gameManager;
        protected MainSceneUIManager uiManager;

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
            SingletonManager<SoundManager>.Instance.PlaySound("menuOpen.wav");
            Singleton<SharedManager>.Instance.FadeImage(uiManager.uiGreyScreen, 0.5f, 1.0f, true);
            iTween.ScaleFrom(gameObject, iTween.Hash("scale", Vector3.zero, "time", 0.3f));
        }

        public virtual void CloseMenu()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
            Singleton<SharedManager>.Instance.FadeImage(uiManager.uiGreyScreen, 0.0f, 0.5f, false);
            DestroyMenu();
        }

        public virtual void DestroyMenu()
        {
            uiManager.DestroyMenu(gameObject, null);
        }
    }
}
