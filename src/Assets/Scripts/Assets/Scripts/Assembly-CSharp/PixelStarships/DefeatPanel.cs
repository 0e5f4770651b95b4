using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships
{
    /// <summary>
    /// The panel shown when a battle or an adventure is lost: the defeat text with its message.
    /// </summary>
    public class DefeatPanel : MonoBehaviour
    {
        public GameObject defeatText;

        public void ShowDefeat(string message, bool animate)
        {
            if (!string.IsNullOrEmpty(message))
            {
                defeatText.GetComponent<Text>().text = message;
            }
            defeatText.SetActive(true);

            if (animate)
            {
                defeatText.GetComponent<Text>().color = Color.white;
                iTween.ColorTo(defeatText, Color.red, 0.5f);
                iTween.MoveTo(defeatText, iTween.Hash(@"y", 0f, @"time", 1f, @"islocal", true));
            }
        }
    }
}
