using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships
{
    /// <summary>
    /// An alliance found by the alliance menu's search.
    /// </summary>
    public class AllianceMenuSearchResultsSelection : MonoBehaviour
    {
        public Alliance alliance;
        public GameObject allianceIcon;
        public Text allianceNameText;
        public Text membersText;
        public Text trophyText;
    }
}
