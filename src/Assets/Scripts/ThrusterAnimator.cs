/*
 * Initialize must run before anything shows, because Update stays idle until a thrust line has
 * been made and a particle sprite and layer are set. After that, Update adds up frame time and
 * emits one particle for every particleInterval seconds that have passed. Each particle is a new
 * Image on particleLayer that iTween slides along x, and its TimedLife destroys it when the slide
 * ends.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships
{
    /// <summary>
    /// A ship's engine flame: once initialized it plays the ship design's thrust line animation in a loop and
    /// sends the design's thrust particles out behind the ship on particleLayer, each drifting animationDist
    /// back before it is gone.
    /// </summary>
    public class ThrusterAnimator : MonoBehaviour
    {
        public Animation anim;
        public float animationDist;
        public Sprite particleSprite;
        public GameObject particleLayer;

        private const float particleInterval = 0.1f;
        private const float particleLifetime = 1f;

        private GameObject thrustLine;
        private float particleTimer;

        public void Initialize()
        {
            // The null check on thrustLine means calling Initialize again makes no second flame.
            // Without anim or its prefab, no line is made and Update never emits.
            if (thrustLine == null && anim != null && anim.prefab != null)
            {
                thrustLine = Instantiate(anim.prefab, transform);
                thrustLine.transform.localPosition = Vector3.zero;
                AnimationObject animationObject = thrustLine.GetComponent<AnimationObject>();
                // The copy's AnimationObject is given the prefab's animation record directly,
                // before it is played.
                animationObject.anim = anim.prefab.GetComponent<AnimationObject>().anim;
                animationObject.PlayAnimation(true, false);
            }
            // Resetting the timer makes the first particle appear one full interval after
            // Initialize.
            particleTimer = 0f;
        }

        private void Update()
        {
            if (thrustLine == null || particleSprite == null || particleLayer == null)
            {
                return;
            }

            particleTimer += Time.deltaTime;
            // A long frame emits several particles to catch up: a timer at 0.05 plus a 0.25 s
            // frame reaches 0.3, so three particles are emitted and about 0 s is carried over.
            while (particleTimer >= particleInterval)
            {
                particleTimer -= particleInterval;
                EmitParticle();
            }
        }

        private void EmitParticle()
        {
            GameObject particle = new GameObject("ThrustParticle", typeof(RectTransform), typeof(Image));
            particle.transform.SetParent(particleLayer.transform, false);
            // The particle is parented without keeping its world position, so its world position
            // is set here to start it at the thruster.
            particle.transform.position = transform.position;
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(particle.GetComponent<Image>(), particleSprite, true, Image.Type.Simple, false);
            // The move lasts particleLifetime, the same time given to TimedLife, so the particle
            // is destroyed as its slide finishes.
            iTween.MoveBy(particle, iTween.Hash("x", -animationDist, "time", particleLifetime));
            particle.AddComponent<TimedLife>().lifetime = particleLifetime;
        }
    }
}
