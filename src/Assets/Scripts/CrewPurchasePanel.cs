/*
 * Shows a purchased crew member with its name as the title. purchasedCharacter must be set before
 * OpenMenu, and each opening clears the display panel first so figures do not pile up.
 */
using UnityEngine;

namespace PixelStarships
{
    /// <summary>
    /// Dialog that presents a newly purchased crew member.
    /// </summary>
    public class CrewPurchasePanel : DialogPanel
    {
        public Character purchasedCharacter;
        public GameObject characterDisplayPanel;

        public override void OpenMenu()
        {
            base.OpenMenu();

            titleText.text = purchasedCharacter.CharacterName;
            Singleton<SharedManager>.Instance.DestroyAllChildObjects(characterDisplayPanel.transform);
            CharacterEntity characterEntity = SingletonManager<CharacterManager>.Instance.CreateNonStandardCrew(null, characterDisplayPanel, purchasedCharacter, null, true);
            // The new figure is placed at unit scale on the panel's origin.
            characterEntity.transform.localScale = Vector3.one;
            characterEntity.transform.localPosition = Vector3.zero;
        }
    }
}
