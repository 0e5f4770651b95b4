using UnityEngine;

namespace PixelStarships
{
    /// <summary>
    /// Draws the eye to an icon: punches its scale up and back over the given time, again and again,
    /// until the component is disabled (which puts the scale back).
    /// </summary>
    public class PunchAnimator : MonoBehaviour
    {
        private const float punchAmount = 0.2f;

        private Vector3 restScale;
        private float punchTime;
        private float elapsed;
        private bool animating;

        public void StartAnimation(float time)
        {
            // Keeps the first rest scale when restarted mid-punch, so an enlarged scale is never
            // recorded as the rest.
            if (!animating)
            {
                restScale = transform.localScale;
            }
            punchTime = time;
            elapsed = 0f;
            animating = true;
            enabled = true;
        }

        private void Update()
        {
            if (!animating || punchTime <= 0f)
            {
                return;
            }
            // Wraps every punchTime, so each cycle runs from rest to peak and back. With time 0.5
            // the peak, 1.2 times rest, falls at 0.25 s.
            elapsed = (elapsed + Time.deltaTime) % punchTime;
            transform.localScale = restScale * (1f + punchAmount * Mathf.Sin(Mathf.PI * elapsed / punchTime));
        }

        private void OnDisable()
        {
            if (animating)
            {
                // Restores the rest scale so disabling never leaves the icon enlarged.
                transform.localScale = restScale;
                animating = false;
            }
        }
    }
}
