using System;
using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships
{
    /// <summary>
    /// A donated crew member offered in the alliance request menu; tapping it runs its select action.
    /// </summary>
    public class AllianceRequestMenuCharacterButton : MonoBehaviour
    {
        public CharacterEntity characterEntity;
        public Text nameText;
        public Action selectAction;

        public void ButtonClicked()
        {
            if (selectAction != null)
            {
                selectAction();
            }
        }
    }
}
