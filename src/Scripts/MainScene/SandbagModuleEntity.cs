/*
 * Soaks up damage until a capacity taken from the design's enhancement value is used up.
 * AbsorbDamage adds to a running total that HpRemaining subtracts from that capacity; at zero or
 * below, the module is marked EMPed and an animation is attached to its image and played.
 */
using UnityEngine;

namespace PixelStarships
{ 
    public class SandbagModuleEntity : ModuleEntity
    {
        public SandbagModuleEntity()
        {
        }

        private int damageTaken = 0;
        public int HpRemaining
        {
            get
            {
                // Capacity is recomputed on each read, so damageTaken is the only stored state.
                return Singleton<SharedManager>.Instance.ConvertDoubleTo3DigitInt(item.ItemDesign.EnhancementValue) - damageTaken;
            }
        }
        public void AbsorbDamage(int damage)
        {
            damageTaken += damage;
            if(HpRemaining <= 0)
            {
                EMPed = true;

                int animationId = 8;
                // Zero means the design sets no animation, so the default id is kept.
                if (item.ItemDesign.ActiveAnimationId != 0)
                {
                    animationId = item.ItemDesign.ActiveAnimationId;
                }
                Animation itemAnimation = SingletonManager<AnimationManager>.Instance.GetAnimationByID(animationId);
                itemAnimation.CreatePrefab(
                itemAnimation.prefab == null ? Resources.Load("AnimationObject") as GameObject : null);
                animationObject = SingletonManager<AnimationManager>.Instance.AddAnimationToObject(
                 image, itemAnimation, true);
                animationObject.PlayAnimation();
            }
        }
    }
}
