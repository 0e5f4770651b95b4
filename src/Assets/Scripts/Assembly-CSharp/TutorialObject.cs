using System.Collections.Generic;
using UnityEngine;

namespace PixelStarships
{
    /// <summary>
    /// Marks an object that a tutorial step points at: when it starts, and whenever the TutorialManager
    /// broadcasts, it offers its steps (tutorialIds, each with its type, the descriptions des1 and its
    /// reference object) to the TutorialManager, which starts the one that comes next.
    /// </summary>
    public class TutorialObject : MonoBehaviour
    {
        public List<int> tutorialIds = new List<int>();
        public List<string> des1 = new List<string>();
        public List<TutorialType> types = new List<TutorialType>();
        public List<GameObject> references = new List<GameObject>();
        public bool reverseDrag;
        public bool tapBlackPass;

        void Start()
        {
            runCallTutorial();
        }

        // Called on every TutorialObject by TutorialManager.broadcastDoTutorial when a step may begin.
        public void runCallTutorial()
        {
            for (int i = 0; i < tutorialIds.Count && i < types.Count; i++)
            {
                GameObject reference = i < references.Count ? references[i] : null;
                if (SingletonManager<TutorialManager>.Instance.RunTutorial(tutorialIds[i], gameObject, des1, types[i], reference))
                {
                    break;
                }
            }
        }
    }
}
