/*
 * Holds animation definitions in a stack. The stack is filled from an animation list that is
 * either fetched from the server or read from a copy saved under "Animations.txt". A download
 * passes its raw text to SaveXml before parsing, so a later LoadAnimations call can rebuild the
 * stack from that copy. Parsing pushes each listed animation, then queues a main-thread task that
 * stores the animation version in PlayerPrefs. Lookups scan the stack by ID or key, and two
 * helpers spawn or attach an AnimationObject for an animation.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace PixelStarships
{
    public class AnimationManager : SingletonManager<AnimationManager>
    {
        public System.Collections.Stack animationStack = new System.Collections.Stack();

        protected AnimationManager()
        {
        }

        void Awake()
        {
            // Outside the loading scene, the saved copy is parsed at startup with no callback; in
            // LoadingScene nothing is loaded here.
            if (SceneManager.GetActiveScene().name != "LoadingScene"){
                this.LoadAnimations(null);
            }
        }

        public void DownloadAnimations(SimpleManager.DownloadDelegate del, System.Action failAction = null)
        {
            this.StartCoroutine(DownloadAnimations(SingletonManager<Configuration>.Instance.ServerUrl + "/AnimationService/ListAnimations", del, failAction));
        }

        private IEnumerator DownloadAnimations(string url, SimpleManager.DownloadDelegate del, System.Action failAction = null)
        {
            WWW w = new WWW(url);
            Debug.LogWarning(url);
            yield return w;
            if (!string.IsNullOrEmpty(w.error))
            {
                Debug.Log("Error .. " + w.error + "12345");
                // On a request error the callback gets the error text and false, and the stack
                // keeps whatever it already held.
                del(w.url, w.error, false, failAction);
            }else{
                SaveXml("Animations.txt", w.text);
                // Parsing only pushes, so without this clear, entries from an earlier load would
                // stay alongside the new ones.
                animationStack.Clear();                
                ReadXML(url, del, w.text, "Animations", ParseAnimations, failAction);
            }
            
        }

        private void ParseAnimation(string xml)
        {
            Animation anim = PSObject.Deserialize<Animation>(xml);
            animationStack.Push(anim);
        }
        
        private void ParseAnimations(string xml)
        {
            AnimationContainer container = AnimationContainer.LoadFromText(xml);
            foreach(Animation anim in container.animations)
            {
                animationStack.Push(anim);
            }        
            // Unity's PlayerPrefs may only be used on the main thread, so the version write is
            // queued there instead of being done inline.
            Singleton<SharedManager>.Instance.SendTaskToMainThread(() =>
            {
                PlayerPrefs.SetFloat("AnimationVersion", SingletonManager<SystemManager>.Instance.settings.AnimationVersion);
            }, false);
        }

        public void LoadAnimations(SimpleManager.DownloadDelegate del)
        {
            animationStack.Clear();
            ReadXML(SingletonManager<Configuration>.Instance.ServerUrl + "/AnimationService/ListAnimations", del, LoadXML("Animations.txt"), "Animations", ParseAnimations, null);
        }

        public Animation GetAnimationByID(int animationID)
        {
            // A stack enumerates from the most recently pushed item, so if two animations share an
            // ID, the one later in the list wins; null is returned when none match.
            var list = animationStack.ToArray();
            foreach(Animation obj in list)
            {
                if(obj.AnimationId == animationID)
                    return obj;
            }
            return null;
        }

        public Animation GetAnimationByKey(string animationKey)
        {
            var list = animationStack.ToArray();
            foreach(Animation obj in list)
            {
                if(obj.Key == animationKey)
                    return obj;
            }
            return null;
        }

        public GameObject CreateAnimationObject(Animation anim, string prefabPath, Vector3 pos, Transform layer, bool loop = false, bool destroy = true, System.Action endAction = null, float scale = 1.0f)
        {
            // The prefab at prefabPath is loaded only when the animation has no prefab yet;
            // otherwise CreatePrefab receives null.
            anim.CreatePrefab(anim.prefab == null ? Resources.Load(prefabPath) as GameObject : null, null);
            var img = GameObject.Instantiate<GameObject>(anim.prefab, layer as Transform);
            img.transform.localScale = new Vector3(scale, scale, 1);
            img.transform.position = pos;
            // The clone's AnimationObject is given the prefab's anim before playback starts.
            img.GetComponent<AnimationObject>().anim = anim.prefab.GetComponent<AnimationObject>().anim;
            img.GetComponent<AnimationObject>().PlayAnimation(loop, destroy, endAction);
            return img;
                
        }

        public AnimationObject AddAnimationToObject(GameObject obj, Animation anim, bool nativeSize = true)
        {
            AnimationObject animObj = obj.GetComponent<AnimationObject>();
            // An existing AnimationObject is reused, so repeated calls add no extra components.
            if (animObj == null)
            {
                animObj = obj.AddComponent<AnimationObject>();                
            }
            // The first sprite is shown, so the animation needs at least one sprite, and obj is
            // expected to carry an Image.
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(obj.GetComponent<Image>(), anim.AnimationSprites[0], nativeSize, Image.Type.Simple, false);
            animObj.anim = anim;
            return animObj;

        }
    }
}
