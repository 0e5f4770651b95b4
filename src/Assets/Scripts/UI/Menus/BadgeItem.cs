using UnityEngine;

namespace PixelStarships
{
    /// <summary>
    /// A badge offered when creating an alliance; tapping it makes it the new alliance's badge.
    /// </summary>
    public class BadgeItem : MonoBehaviour
    {
        public Sprite badgeSprite;

        public void BadgeClicked()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
            AllianceCouncilMenuPanel.SetNewBadge(badgeSprite);
        }
    }
}
