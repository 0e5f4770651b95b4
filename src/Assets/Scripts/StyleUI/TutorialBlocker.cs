/*
 * Shows a guided tutorial overlay that dims the screen except for one UI object and shows a
 * character panel with typed-out text. RevealObject is the entry point: it stores the target and
 * an optional reference object, slides the story panel up or moves it to the other side, and sets
 * up the guiding symbol. Update then calls exposeObject every frame, so four blocking panels keep
 * framing the target if it moves. Object positions are mapped from the object's canvas camera
 * through screen space into currentCamera's world space. Text flows from ShowAndAnimateText into
 * the AnimateText coroutine, and SkipTextAnimation ends it through a shared flag.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;
using System.Collections.Generic;
using System;

namespace PixelStarships
{
    public class TutorialBlocker : MonoBehaviour
    {
        /// <summary>
        /// Together the four blocks frame the exposed object: north sits above it, south below it,
        /// and west and east fill the band between them. When no object is exposed, north alone is
        /// stretched over the whole parent.
        /// </summary>
        public GameObject northBlock;
        public GameObject southBlock;
        public GameObject westBlock;
        public GameObject eastBlock;
        /// <summary>
        /// The sliding panel that holds the character. An anchored x or y below -999 is treated as
        /// off-screen, and the panel is then placed again with PutPanelLeft.
        /// </summary>
        public GameObject tutorialStoryPanel;
        public GameObject tutorialDialogPanel;
        public GameObject tutorialDialogArrow;
        public GameObject tutorialStorySkipButton;
        public GameObject tutorialCharacter;
        /// <summary>
        /// The object being framed. exposeObject reads this field on every frame, so changing it
        /// moves the cut-out on the next Update.
        /// </summary>
        public GameObject currentObject;
        public GameObject tutorialDialogText;
        public GameObject guidingSymbol;
        /// <summary>
        /// The camera of this overlay's canvas. Every computed position ends up in its world space.
        /// </summary>
        public Camera currentCamera;
        /// <summary>
        /// When set, the guiding symbol is tweened from the target toward this object instead of
        /// resting on the target. It stays set until the next public RevealObject call replaces it.
        /// </summary>
        public GameObject referenceObject;
        /// <summary>
        /// Reverses the vertical sweep used when referenceObject is the target itself.
        /// </summary>
        bool dragR = false;

        /// <summary>
        /// The side the story panel is anchored to. It lets RevealObject run the side-swap
        /// animation only when the side really changes.
        /// </summary>
        bool characterIsLeft;
        /// <summary>
        /// Set by AnimateUp and cleared by AnimateDown. While false, the next description brings
        /// the panel up through PutPanelLeft.
        /// </summary>
        public bool characterIsUp = false;
        bool textIsAnimating;
        /// <summary>
        /// Set by SkipTextAnimation. The typing loop checks it on every frame and stops early when
        /// it is true.
        /// </summary>
        bool skipAnimatingText;
        /// <summary>
        /// Kept so a running typewriter can be stopped before a new one starts, so two coroutines
        /// never write into the same Text.
        /// </summary>
        Coroutine animateTextRoutine;

        public delegate void BlackTouched();
        /// <summary>
        /// Invoked directly by ChildTouched, so it must be assigned before any child reports a
        /// touch.
        /// </summary>
        public BlackTouched blackTouched;

        // Use this for initialization
        void Start()
        {
        }

        /// <summary>
        /// Reached from child mask components through their parent's TutorialBlocker, and forwards
        /// the touch to whoever set blackTouched.
        /// </summary>
        public void ChildTouched()
        {
            Debug.Log("Child Touched");
            blackTouched();
        }
        /// <summary>
        /// Hides the blocks, the character and the dialog text in one call. The story panel and the
        /// guiding symbol are left as they are.
        /// </summary>
        public void fadeOutTutorialGirl()
        {
            iTween.MoveTo(tutorialCharacter, iTween.Hash("position", -(transform.parent.GetComponent<RectTransform>().sizeDelta.y), "time", 0.6f));
            northBlock.SetActive(false);
            southBlock.SetActive(false);
            westBlock.SetActive(false);
            eastBlock.SetActive(false);
            tutorialCharacter.SetActive(false);
            tutorialDialogText.SetActive(false);
        }

        /// <summary>
        /// Stores the reference object and the reverse flag first, since exposeObject reuses them
        /// on every frame. Passing no reference clears any earlier one. The two-argument call
        /// inside binds to the private overload, because C# prefers the candidate that needs no
        /// default arguments, so this is not recursion.
        /// </summary>
        public void RevealObject(GameObject obj, string description, GameObject reference = null, bool reverse = false)
        {
            referenceObject = reference;
            dragR = reverse;
            RevealObject(obj, description);
        }

        /// <summary>
        /// Handles the description first and then the object. Text may start here, in PutPanelLeft,
        /// or at the end of a side-swap animation, and panelPut makes sure it starts only once.
        /// </summary>
        void RevealObject(GameObject obj, string description)
        {
            // Stops the symbol and any running tween before it is placed again, so an old sweep
            // cannot keep moving it.
            guidingSymbol.SetActive(false);
            iTween.Stop(guidingSymbol);
            bool panelPut = false;
            if (description != null)
            {

                tutorialDialogText.SetActive(true);
                // The panel is (re)entered from the left when the character is down or parked
                // off-screen. If it is already up and no object is given, the text starts at once.
                // If an object is given, the text waits for the side logic below.
                if (!characterIsUp || tutorialStoryPanel.GetComponent<RectTransform>().anchoredPosition.x < -999f || tutorialStoryPanel.GetComponent<RectTransform>().anchoredPosition.y < -999f)
                {
                    PutPanelLeft(description);
                    panelPut = true;
                }
                else if (obj == null)
                    ShowAndAnimateText(description);
            }
            // Assigned before exposeObject, which reads the field rather than taking a parameter.
            currentObject = obj;

            if (obj != null)
            {
                guidingSymbol.SetActive(true);

                // Frames the object right away instead of waiting for the next Update.
                exposeObject();

                // The object must sit under a Canvas with a worldCamera, have a RectTransform and
                // a parent. Its centre is found in that canvas's space and then carried over to
                // currentCamera.
                Camera oldCam = obj.GetComponentInParent<Canvas>().worldCamera;
                RectTransform objRect = obj.GetComponent<RectTransform>();
                Vector3 pos = obj.transform.localPosition;
                // Offset from the pivot to the rect centre, scaled. For example, pivot (0,1), size
                // 100x40 and scale 1 give (50,-20,0), which moves a top-left pivot to the middle.
                Vector3 movement = new Vector3((0.5f - objRect.pivot.x) * objRect.rect.width * objRect.localScale.x, (0.5f - objRect.pivot.y) * objRect.rect.height * objRect.localScale.y, 0);
                pos += movement;

                float xTmp = pos.x;
                float yTmp = pos.y;
                // z becomes the depth gap between this canvas and the object's canvas, in the
                // object's canvas scale, so the mapped point gets that depth.
                float zTmp = GetComponentInParent<Canvas>().transform.position.z - obj.GetComponentInParent<Canvas>().transform.position.z;
                zTmp = zTmp / obj.GetComponentInParent<Canvas>().transform.localScale.z;
                pos = new Vector3(xTmp, yTmp, zTmp);

                Vector3 worldPos = obj.transform.parent.TransformPoint(pos);
                // The screen-space depth from the object's camera is kept and fed to
                // ScreenToWorldPoint on currentCamera.
                Vector3 normPos = oldCam.WorldToScreenPoint(worldPos);
                worldPos = currentCamera.ScreenToWorldPoint(normPos);

                // The current anchor and pivot are the defaults. Only x is replaced when the side
                // changes, and y is always kept.
                RectTransform tutorialStoryRect = tutorialStoryPanel.GetComponent<RectTransform>();
                float xAnchor = tutorialStoryRect.anchorMin.x;
                float yAnchor = tutorialStoryRect.anchorMin.y;
                float xPivot = tutorialStoryRect.pivot.x;
                float yPivot = tutorialStoryRect.pivot.y;
                bool shouldAnimate = false;
                // Filled with animation steps and handed to SharedManager.RunActionSequence only
                // when a side swap is needed. Each step passes the queue on to its SharedManager
                // call.
                Queue<Action> actionQueue = new Queue<Action>();

                if (referenceObject == null)
                {
                    guidingSymbol.transform.position = worldPos;
                    // Local z is zeroed so the symbol lies flat in this canvas.
                    guidingSymbol.transform.localPosition = new Vector3(guidingSymbol.transform.localPosition.x, guidingSymbol.transform.localPosition.y, 0);
                }
                else
                {
                    guidingSymbol.transform.position = worldPos;
                    guidingSymbol.transform.localPosition = new Vector3(guidingSymbol.transform.localPosition.x, guidingSymbol.transform.localPosition.y, 0);

                    Camera refCam = referenceObject.GetComponentInParent<Canvas>().worldCamera;
                    RectTransform refRect = referenceObject.GetComponent<RectTransform>();
                    Vector3 refPos = referenceObject.transform.localPosition;
                    Vector3 refMovement = new Vector3((0.5f - refRect.pivot.x) * refRect.rect.width * refRect.localScale.x, (0.5f - refRect.pivot.y) * refRect.rect.height * refRect.localScale.y, 0);
                    refPos += refMovement;
                    float refxTmp = refPos.x;
                    float refyTmp = refPos.y;
                    float refzTmp = GetComponentInParent<Canvas>().transform.position.z - referenceObject.GetComponentInParent<Canvas>().transform.position.z;
                    refzTmp = refzTmp / referenceObject.GetComponentInParent<Canvas>().transform.localScale.z;
                    refPos = new Vector3(refxTmp, refyTmp, refzTmp);
                    Vector3 refWorldPos = referenceObject.transform.parent.TransformPoint(refPos);
                    Vector3 refNormPos = refCam.WorldToScreenPoint(refWorldPos);
                    refWorldPos = currentCamera.ScreenToWorldPoint(refNormPos);


                    Vector3 end = refWorldPos;
                    // When the reference is the target itself, the symbol sweeps from the south
                    // block's top edge to the north block's bottom edge. These are the target's
                    // lower and upper edges, so it sweeps upward across the target, and dragR
                    // turns it downward.
                    if (referenceObject == currentObject)
                    {
                        guidingSymbol.transform.position = southBlock.transform.position;
                        end = northBlock.transform.position;
                        if (dragR)
                        {
                            end = guidingSymbol.transform.position;
                            guidingSymbol.transform.position = northBlock.transform.position;
                        }
                    }
                    // A one-second tween toward the computed end point.
                    iTween.MoveTo(guidingSymbol, iTween.Hash("position", end, "time", 1));
                }

                Vector3 normalizedPos = currentCamera.WorldToScreenPoint(worldPos);
                // Targets on the right half, or any target on tutorial step 4, push the panel
                // left. Screen.width / 2 is integer division: at width 1080, a target at x 800
                // passes 800 >= 540 and goes left.
                if (normalizedPos.x >= Screen.width / 2 || SingletonManager<TutorialManager>.Instance.currentStep == 4)
                {
                    Debug.Log("x bigger " + normalizedPos.x + " > " + Screen.width / 2);
                    // No animation runs if the panel is already on the chosen side.
                    if (!characterIsLeft)
                    {
                        characterIsLeft = true;
                        shouldAnimate = true;
                        // change to the left
                        xAnchor = .1f;
                        // Anchor x 0.1 with pivot x 0 puts the panel's left edge at 10% of the
                        // parent width.
                        xPivot = 0f;

                        #region set queue animation

                        // Step one hides the dialog bubble and its arrow before the panel moves.
                        actionQueue.Enqueue(() =>
                        {
                            SharedManager.Instance.RunActionSequenceAction(actionQueue, () =>
                            {
                                tutorialDialogPanel.SetActive(false);
                                tutorialDialogArrow.SetActive(false);
                            });
                        });

                        actionQueue.Enqueue(() =>
                        {
                            // Step two slides the panel down by its own height below its resting
                            // y, linearly over 0.5 seconds in local space, which takes it out of
                            // view.
                            SharedManager.Instance.MoveToAction(actionQueue, tutorialStoryPanel, new Vector3(tutorialStoryPanel.transform.localPosition.x, SharedManager.Instance.GetRectPositionY(-50, tutorialStoryPanel.transform.parent.GetComponent<RectTransform>().rect) - tutorialStoryPanel.GetComponent<RectTransform>().sizeDelta.y, 0), 0.5f, "time", "linear", true);
                        });

                        actionQueue.Enqueue(() =>
                        {
                            // Step three, while the panel is hidden, pins the arrow to the
                            // top-left corner at +40 and anchors the character bottom-left.
                            SharedManager.Instance.RunActionSequenceAction(actionQueue, () =>
                            {
                                Vector2 anchor = new Vector2(0, 1);
                                tutorialDialogArrow.GetComponent<RectTransform>().anchorMin = anchor;
                                tutorialDialogArrow.GetComponent<RectTransform>().anchorMax = anchor;
                                tutorialDialogArrow.GetComponent<RectTransform>().anchoredPosition3D = new Vector3(40, 0, 0);

                                anchor = new Vector2(0, 0);
                                tutorialCharacter.GetComponent<RectTransform>().anchorMin = anchor;
                                tutorialCharacter.GetComponent<RectTransform>().anchorMax = anchor;
                            });
                        });
                        #endregion
                    }
                }
                else
                {
                    Debug.Log("x smaller " + normalizedPos.x + " < " + Screen.width / 2);
                    if (characterIsLeft)
                    {
                        characterIsLeft = false;
                        shouldAnimate = true;
                        // change to the right
                        xAnchor = .9f;
                        // Anchor x 0.9 with pivot x 1 puts the panel's right edge at 90% of the
                        // parent width, mirroring the left case.
                        xPivot = 1f;

                        #region set queue animation
                        actionQueue.Enqueue(() =>
                        {
                            SharedManager.Instance.RunActionSequenceAction(actionQueue, () =>
                            {
                                tutorialDialogPanel.SetActive(false);
                                tutorialDialogArrow.SetActive(false);
                            });
                        });

                        actionQueue.Enqueue(() =>
                        {
                            SharedManager.Instance.MoveToAction(actionQueue, tutorialStoryPanel, new Vector3(tutorialStoryPanel.transform.localPosition.x, SharedManager.Instance.GetRectPositionY(-50, tutorialStoryPanel.transform.parent.GetComponent<RectTransform>().rect) - tutorialStoryPanel.GetComponent<RectTransform>().sizeDelta.y, 0), 0.5f, "time", "linear", true);
                        });

                        actionQueue.Enqueue(() =>
                        {
                            SharedManager.Instance.RunActionSequenceAction(actionQueue, () =>
                            {
                                Vector2 anchor = new Vector2(1, 1);
                                tutorialDialogArrow.GetComponent<RectTransform>().anchorMin = anchor;
                                tutorialDialogArrow.GetComponent<RectTransform>().anchorMax = anchor;
                                // Mirrored arrow placement: top-right corner at -40.
                                tutorialDialogArrow.GetComponent<RectTransform>().anchoredPosition3D = new Vector3(-40, 0, 0);

                                anchor = new Vector2(1, 0);
                                tutorialCharacter.GetComponent<RectTransform>().anchorMin = anchor;
                                tutorialCharacter.GetComponent<RectTransform>().anchorMax = anchor;
                            });
                        });
                        #endregion
                    }
                }

                if (shouldAnimate)
                {
                    #region set queue animation
                    // The last step runs only after a side change. It resets the character,
                    // applies the new pivots and anchors, then slides the panel back up with
                    // AnimateUp, which starts the text once the tween completes.
                    actionQueue.Enqueue(delegate
                    {
                        SharedManager.Instance.RunActionSequenceAction(actionQueue, () =>
                        {
                            tutorialCharacter.GetComponent<RectTransform>().anchoredPosition3D = Vector3.zero;

                            Vector2 tutorialStoryAnchor = new Vector2(xAnchor, yAnchor);
                            tutorialCharacter.GetComponent<RectTransform>().pivot = new Vector2(xPivot, 0);

                            tutorialDialogArrow.GetComponent<RectTransform>().pivot = new Vector2(xPivot, 1);

                            tutorialStoryRect.pivot = new Vector2(xPivot, yPivot);

                            tutorialStoryRect.anchorMin = tutorialStoryAnchor;
                            tutorialStoryRect.anchorMax = tutorialStoryAnchor;

                            AnimateUp(description, 0);
                        });
                    });
                    SharedManager.Instance.RunActionSequence(actionQueue);
                    #endregion
                }
                else if (!panelPut)
                {
                    // The side is unchanged and PutPanelLeft has not already started the text, so
                    // the text starts now.
                    ShowAndAnimateText(description);
                }
            }
            else
            {

                // With no object, the north block takes the parent's size and position to dim
                // everything. The other blocks and the symbol are turned off, and the canvas
                // camera is pointed at currentCamera.
                northBlock.GetComponent<RectTransform>().pivot = new Vector2(.5f, .5f);
                northBlock.GetComponent<RectTransform>().sizeDelta = transform.parent.GetComponent<RectTransform>().sizeDelta;
                northBlock.transform.position = transform.parent.transform.position;
                northBlock.transform.localPosition = new Vector3(northBlock.transform.localPosition.x, northBlock.transform.localPosition.y, 0);
                northBlock.SetActive(true);
                southBlock.SetActive(false);
                westBlock.SetActive(false);
                eastBlock.SetActive(false);
                guidingSymbol.SetActive(false);
                iTween.Stop(guidingSymbol);
                GetComponentInParent<Canvas>().worldCamera = currentCamera;
            }
        }
        /// <summary>
        /// Snaps the panel to the left anchor, one panel height below its anchored spot. If the
        /// character is up and already left, only the text restarts. Otherwise it is marked left
        /// and slides up after 0.5 seconds. The arrow and character anchors are not changed here.
        /// </summary>
        void PutPanelLeft(string description)
        {
            // if the character is down then it will be moved to the left
            RectTransform tutorialStoryRect = tutorialStoryPanel.GetComponent<RectTransform>();
            float xAnchor = tutorialStoryRect.anchorMin.x;
            float yAnchor = tutorialStoryRect.anchorMin.y;
            float xPivot = tutorialStoryRect.pivot.x;
            float yPivot = tutorialStoryRect.pivot.y;
            xAnchor = .1f;
            xPivot = 0f;
            Vector2 tutorialStoryAnchor = new Vector2(xAnchor, yAnchor);
            tutorialStoryRect.pivot = new Vector2(xPivot, yPivot);
            tutorialStoryRect.anchorMin = tutorialStoryAnchor;
            tutorialStoryRect.anchorMax = tutorialStoryAnchor;
            tutorialStoryRect.anchoredPosition3D = new Vector3(0, -tutorialStoryRect.sizeDelta.y, 0);

            if (characterIsLeft && characterIsUp)
            {
                ShowAndAnimateText(description);
            }
            else
            {
                characterIsLeft = true;
                AnimateUp(description, .5f);
            }
        }

        /// <summary>
        /// Hides the bubble and tweens the panel down to its hidden y over 0.5 seconds.
        /// </summary>
        public void AnimateDown()
        {
            characterIsUp = false;
            tutorialDialogPanel.SetActive(false);
            tutorialDialogArrow.SetActive(false);
            // The hidden y is the resting y from GetRectPositionY(-50, parent rect) minus the
            // panel height.
            iTween.MoveTo(tutorialStoryPanel, iTween.Hash("y", SharedManager.Instance.GetRectPositionY(-50, tutorialStoryPanel.transform.parent.GetComponent<RectTransform>().rect) - tutorialStoryPanel.GetComponent<RectTransform>().sizeDelta.y, "time", .5f, "islocal", true));
        }

        /// <summary>
        /// Clears the text, drops the panel one height below its anchor, then tweens it up to the
        /// resting y after the given delay. iTween calls ShowAndAnimateText by name on this
        /// GameObject when the tween completes, passing the description, so that method name must
        /// not change.
        /// </summary>
        public void AnimateUp(string description, float delay = 0)
        {
            characterIsUp = true;
            tutorialDialogText.GetComponent<Text>().text = string.Empty;
            // The Vector3 is converted to a Vector2, so x is also reset to 0 here.
            tutorialStoryPanel.GetComponent<RectTransform>().anchoredPosition = new Vector3(0, -tutorialStoryPanel.GetComponent<RectTransform>().sizeDelta.y, 0);

            iTween.MoveTo(tutorialStoryPanel, iTween.Hash("y", SharedManager.Instance.GetRectPositionY(-50, tutorialStoryPanel.transform.parent.GetComponent<RectTransform>().rect), "time", .5f, "delay", delay, "islocal", true, "oncomplete", "ShowAndAnimateText", "oncompleteparams", description, "oncompletetarget", gameObject));
        }
        /// <summary>
        /// Zeroes the horizontal anchored offset and keeps y, so the panel sits exactly on its
        /// anchor before the text appears.
        /// </summary>
        public void FixAnimateX()
        {
            tutorialStoryPanel.GetComponent<RectTransform>().anchoredPosition = new Vector3(0, tutorialStoryPanel.GetComponent<RectTransform>().anchoredPosition.y);
        }

        public void ShowAndAnimateText(string description)
        {
            FixAnimateX();
            tutorialDialogPanel.SetActive(true);
            tutorialDialogArrow.SetActive(true);
            // The description is a localization key and is translated before typing.
            string text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(description);
            if (animateTextRoutine != null)
                StopCoroutine(animateTextRoutine);
            // Cleared before starting, so a skip left over from before cannot end the new text at
            // once.
            skipAnimatingText = false;
            animateTextRoutine = StartCoroutine(AnimateText(text));
        }

        /// <summary>
        /// Reveals one more character per frame, so 12 characters take 12 frames, and speaks the
        /// whole text at the volume saved under "SoundVolume", or 1 if none is saved. The full text
        /// is always written at the end, whether typing finished or was skipped. Empty text skips
        /// the loop entirely.
        /// </summary>
        public IEnumerator AnimateText(string text)
        {
            textIsAnimating = true;
            tutorialDialogText.GetComponent<Text>().text = string.Empty;
            tutorialStorySkipButton.SetActive(true);
            int charCount = 0;
            EasyTTSUtil.StopSpeech();
            EasyTTSUtil.SpeechFlush(text, PlayerPrefs.GetFloat("SoundVolume", 1), 1, 1);
            while (charCount < text.Length && !skipAnimatingText)
            {
                charCount++;
                tutorialDialogText.GetComponent<Text>().text = text.Substring(0, charCount);
                yield return null;
            }
            tutorialStorySkipButton.SetActive(false);
            tutorialDialogText.GetComponent<Text>().text = text;
            skipAnimatingText = false;
            textIsAnimating = false;
        }
        /// <summary>
        /// Acts only while typing runs. The loop sees the flag on its next frame, and speech is
        /// stopped right away.
        /// </summary>
        public void SkipTextAnimation()
        {
            if (textIsAnimating)
            {
                skipAnimatingText = true;
                EasyTTSUtil.StopSpeech();
            }
        }
        /// <summary>
        /// Text-only step with nothing exposed. north is stretched through full anchors and zero
        /// offsets to cover the parent, the other blocks and the symbol are hidden, and
        /// referenceObject is left unchanged.
        /// </summary>
        public void RevealObject(string description)
        {
            currentObject = null;

            if (description != null)
            {

                tutorialDialogText.SetActive(true);
                if (!characterIsUp || tutorialStoryPanel.GetComponent<RectTransform>().anchoredPosition.x < -999f || tutorialStoryPanel.GetComponent<RectTransform>().anchoredPosition.y < -999f)
                    PutPanelLeft(description);
                else
                    ShowAndAnimateText(description);
            }

            RectTransform rectTransform = northBlock.GetComponent<RectTransform>();
            rectTransform.pivot = new Vector2(.5f, .5f);
            rectTransform.anchorMin = Vector2.zero;
            rectTransform.anchorMax = Vector2.one;
            rectTransform.offsetMin = Vector2.zero;
            rectTransform.offsetMax = Vector2.zero;

            northBlock.transform.localPosition = Vector3.zero;

            northBlock.SetActive(true);
            southBlock.SetActive(false);
            westBlock.SetActive(false);
            eastBlock.SetActive(false);
            guidingSymbol.SetActive(false);
            iTween.Stop(guidingSymbol);
            GetComponentInParent<Canvas>().worldCamera = currentCamera;
        }

        /// <summary>
        /// Runs on every frame from Update and once from RevealObject. It maps the target's centre
        /// and the midpoints of its four edges into currentCamera's world, then places the blocks
        /// at those points.
        /// </summary>
        void exposeObject()
        {
            GameObject obj = currentObject;
            if (obj != null)
            {
                northBlock.SetActive(true);
                southBlock.SetActive(true);
                westBlock.SetActive(true);
                eastBlock.SetActive(true);

                Camera oldCam = obj.GetComponentInParent<Canvas>().worldCamera;
                RectTransform objRect = obj.GetComponent<RectTransform>();
                Vector3 pos = obj.transform.localPosition;
                Vector3 movement = new Vector3((0.5f - objRect.pivot.x) * objRect.rect.width * objRect.localScale.x, (0.5f - objRect.pivot.y) * objRect.rect.height * objRect.localScale.y, 0);
                pos += movement;

                float xTmp = pos.x;
                float yTmp = pos.y;
                float zTmp = GetComponentInParent<Canvas>().transform.position.z - obj.GetComponentInParent<Canvas>().transform.position.z;
                zTmp = zTmp / obj.GetComponentInParent<Canvas>().transform.localScale.z;
                pos = new Vector3(xTmp, yTmp, zTmp);

                Vector3 worldPos = obj.transform.parent.TransformPoint(pos);
                Vector3 normPos = oldCam.WorldToScreenPoint(worldPos);
                worldPos = currentCamera.ScreenToWorldPoint(normPos);

                Vector3 newWP = pos;
                // The edge points lie half the rect height above and below the centre, and half
                // the width left and right, in the parent's local space before mapping.
                Vector3 newWP2 = newWP + new Vector3(0, Mathf.Abs(objRect.rect.height) / 2, 0);
                newWP2 = obj.transform.parent.TransformPoint(newWP2);
                Vector3 higherY = oldCam.WorldToScreenPoint(newWP2);
                higherY = currentCamera.ScreenToWorldPoint(higherY);
                Vector3 newWP3 = pos + new Vector3(0, -Mathf.Abs(objRect.rect.height) / 2, 0);
                newWP3 = obj.transform.parent.TransformPoint(newWP3);
                Vector3 lowerY = oldCam.WorldToScreenPoint(newWP3);
                lowerY = currentCamera.ScreenToWorldPoint(lowerY);
                Vector3 newWP4 = pos + new Vector3(-Mathf.Abs(objRect.rect.width) / 2, 0, 0);
                newWP4 = obj.transform.parent.TransformPoint(newWP4);
                Vector3 left = oldCam.WorldToScreenPoint(newWP4);
                left = currentCamera.ScreenToWorldPoint(left);
                Vector3 newWP5 = pos + new Vector3(Mathf.Abs(objRect.rect.width) / 2, 0, 0);
                newWP5 = obj.transform.parent.TransformPoint(newWP5);
                Vector3 right = oldCam.WorldToScreenPoint(newWP5);
                right = currentCamera.ScreenToWorldPoint(right);

                // Bottom-centre pivot at the upper edge, twice the parent's width and its full
                // height, so everything above the target is covered.
                northBlock.GetComponent<RectTransform>().pivot = new Vector2(0.5f, 0);
                northBlock.GetComponent<RectTransform>().sizeDelta = new Vector2(transform.parent.GetComponent<RectTransform>().sizeDelta.x * 2, transform.parent.GetComponent<RectTransform>().sizeDelta.y);
                northBlock.transform.position = higherY;

                // Top-centre pivot at the lower edge, the mirror of north, covering everything
                // below.
                southBlock.GetComponent<RectTransform>().pivot = new Vector2(0.5f, 1);
                southBlock.GetComponent<RectTransform>().sizeDelta = new Vector2(transform.parent.GetComponent<RectTransform>().sizeDelta.x * 2, transform.parent.GetComponent<RectTransform>().sizeDelta.y);
                southBlock.transform.position = lowerY;

                westBlock.GetComponent<RectTransform>().pivot = new Vector2(1, 0.5f);
                // The height is the gap between north and south in local y. With north at 120 and
                // south at 40, the side blocks are 80 high, which exactly fills the target's band.
                westBlock.GetComponent<RectTransform>().sizeDelta = new Vector2(transform.parent.GetComponent<RectTransform>().sizeDelta.x, northBlock.transform.localPosition.y - southBlock.transform.localPosition.y);
                westBlock.GetComponent<RectTransform>().position = left;

                eastBlock.GetComponent<RectTransform>().pivot = new Vector2(0, 0.5f);
                eastBlock.GetComponent<RectTransform>().sizeDelta = new Vector2(transform.parent.GetComponent<RectTransform>().sizeDelta.x, northBlock.transform.localPosition.y - southBlock.transform.localPosition.y);
                eastBlock.GetComponent<RectTransform>().position = right;

                if (referenceObject == null)
                {
                    // Without a reference, the symbol simply follows the target's centre on every
                    // frame.
                    guidingSymbol.GetComponent<RectTransform>().position = worldPos;
                }
                else
                {
                    guidingSymbol.transform.position = worldPos;
                    guidingSymbol.transform.localPosition = new Vector3(guidingSymbol.transform.localPosition.x, guidingSymbol.transform.localPosition.y, 0);

                    Camera refCam = referenceObject.GetComponentInParent<Canvas>().worldCamera;
                    RectTransform refRect = referenceObject.GetComponent<RectTransform>();
                    Vector3 refPos = referenceObject.transform.localPosition;
                    Vector3 refMovement = new Vector3((0.5f - refRect.pivot.x) * refRect.rect.width * refRect.localScale.x, (0.5f - refRect.pivot.y) * refRect.rect.height * refRect.localScale.y, 0);
                    refPos += refMovement;
                    float refxTmp = refPos.x;
                    float refyTmp = refPos.y;
                    float refzTmp = GetComponentInParent<Canvas>().transform.position.z - referenceObject.GetComponentInParent<Canvas>().transform.position.z;
                    refzTmp = refzTmp / referenceObject.GetComponentInParent<Canvas>().transform.localScale.z;
                    refPos = new Vector3(refxTmp, refyTmp, refzTmp);
                    Vector3 refWorldPos = referenceObject.transform.parent.TransformPoint(refPos);
                    Vector3 refNormPos = refCam.WorldToScreenPoint(refWorldPos);
                    refWorldPos = currentCamera.ScreenToWorldPoint(refNormPos);


                    Vector3 end = refWorldPos;
                    if (referenceObject == currentObject)
                    {
                        guidingSymbol.transform.position = southBlock.transform.position;
                        end = northBlock.transform.position;
                        if (dragR)
                        {
                            end = guidingSymbol.transform.position;
                            guidingSymbol.transform.position = northBlock.transform.position;
                        }
                    }
                    iTween iTweenP = guidingSymbol.GetComponent<iTween>();
                    // A new sweep starts only when no iTween is running on the symbol, so the
                    // one-second move repeats after each one ends instead of restarting on every
                    // frame.
                    if (iTweenP == null || !iTweenP.isRunning)
                    {
                        iTween.MoveTo(guidingSymbol, iTween.Hash("position", end, "time", 1));
                    }
                }
            }
        }

        /// <summary>
        /// Switches the framed object without touching the panel, the text or the reference. The
        /// blocks move on the next Update.
        /// </summary>
        public void UpdateFocusObjectOfPhase(GameObject obj)
        {
            currentObject = obj;
        }

        // Update is called once per frame
        void Update()
        {
            // Framing again on every frame keeps the cut-out on targets that move or scroll.
            exposeObject();
        }

        /// <summary>
        /// Toggles the blocks, the character, the text and the symbol together. The story panel and
        /// the dialog bubble are not affected.
        /// </summary>
        public void Visible(bool visi)
        {
            northBlock.SetActive(visi);
            southBlock.SetActive(visi);
            westBlock.SetActive(visi);
            eastBlock.SetActive(visi);
            tutorialCharacter.SetActive(visi);
            tutorialDialogText.SetActive(visi);
            guidingSymbol.SetActive(visi);
        }
    }
}
