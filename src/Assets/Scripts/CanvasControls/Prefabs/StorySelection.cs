/*
 * Story button that hands its mission event to the story scene controller when selected.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships
{
    public class StorySelection : MonoBehaviour
{
    public MissionEvent missionEvent;
    public Text buttonText;

	public void SelectStory()
    {
        TempSingleton<StorySceneController>.Instance.SelectStoryEvent(missionEvent);
    }

}
}
