using UnityEngine;

namespace PixelStarships
{
    public class TutorialMaskBehavior : MonoBehaviour
    {

        // Use this for initialization
        void Start()
        {

        }

        // Update is called once per frame
        void Update()
        {

        }

        public void PointerIn()
        {
            transform.parent.GetComponent<TutorialBlocker>().ChildTouched();
        }
    }
}
