using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships
{
    /// <summary>
    /// Plays a design's animation on its object's image: one sprite of anim.AnimationSprites after the other,
    /// once or over and over, and afterwards runs the end action and, if asked, destroys the object.
    /// </summary>
    public class AnimationObject : MonoBehaviour
    {
        public Animation anim;

        private const float frameTime = 0.1f;

        private Coroutine playing;

        public void PlayAnimation(bool loop = false, bool destroy = false, Action endAction = null)
        {
            StopAnimation();
            playing = StartCoroutine(PlayFrames(loop, destroy, endAction));
        }

        public void StopAnimation()
        {
            if (playing != null)
            {
                StopCoroutine(playing);
                playing = null;
            }
        }

        private IEnumerator PlayFrames(bool loop, bool destroy, Action endAction)
        {
            Image image = GetComponent<Image>();
            Sprite[] frames = anim.AnimationSprites.ToArray();
            do
            {
                foreach (Sprite frame in frames)
                {
                    Singleton<SharedManager>.Instance.SetImageWithUnitySprite(image, frame, false, Image.Type.Simple, false);
                    yield return new WaitForSeconds(frameTime);
                }
            }
            while (loop && frames.Length > 0);

            playing = null;
            if (endAction != null)
            {
                endAction();
            }
            if (destroy)
            {
                Destroy(gameObject);
            }
        }
    }
}
