using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships
{
    public class TutorialDescriptionBehavior : MonoBehaviour
    {
        public GameObject label;
        // Use this for initialization
        void Start()
        {

        }

        public void setString(string text){			
            label.GetComponent<Text> ().text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(text);
        }
        // Update is called once per frame
        void Update()
        {

        }
    }
}
