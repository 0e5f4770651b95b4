/*
 * Runs an NPC ship that drifts across the main scene and can be opened into a centred view.
 * ExteriorClicked saves the ship's position and scale, dims the UI and moves it to the middle of
 * targetLayer. Return moves it back to originLayer and ResumeTravel restarts the drift.
 * DismissButtonClicked instead flies it off to the side and destroys it. The lockClick and
 * animating flags gate each entry point so that a transition cannot start while another is
 * running.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships
{
	public class DropShipBehavior : MonoBehaviour
	{
		public GameObject exterior;

		public GameObject dismissButton;

		public GameObject greyScreen;

		public NPCShipType shipType;

		public GameObject targetLayer;

		public GameObject originLayer;

		/// <summary>
		/// Set only for DailyShip (1) and CargoShip (2); any other type keeps 0.
		/// </summary>
		float shipSpeed;

		private Vector3 returnPosition;

		private Vector3 returnScale;

		private bool lockClick;

		private bool animating;

		private void Start()
		{
			if(this.shipType == NPCShipType.DailyShip)
			{
				shipSpeed = 1.0f;
			}
			else if(this.shipType == NPCShipType.CargoShip)
			{
				shipSpeed = 2.0f;
			}

			// The ship is hidden only while both the tutorial status is below 59 and the player
			// ship level is below 3.
			if (SingletonManager<UserManager>.Instance.user.TutorialStatus < 59
				&& SingletonManager<ShipManager>.Instance.playerShip.ShipDesign.ShipLevel < 3)
			{
				this.gameObject.SetActive(false);
				return;
			}

			this.DetermineStates();

			// An x offset of 9999 at this speed keeps the ship drifting across the scene for a
			// long time.
			iTween.MoveBy(this.gameObject, iTween.Hash("x", 9999f, "speed", shipSpeed));
		}

		private void OnEnable()
		{
			SingletonManager<SoundManager>.Instance.PlaySound("engine.wav");
		}

		public void DetermineStates()
		{
			if(this.shipType == NPCShipType.DailyShip)
			{
				// Bit 0 of DailyRewardStatus marks the daily reward as already opened.
				int isOpened = SingletonManager<UserManager>.Instance.user.DailyRewardStatus & 1;
				if(isOpened > 0)
				{
					// In screen coordinates (origin at the bottom left, y up) this lies outside
					// the visible area. On a 1080×1920 screen the point is (−540, 2880).
					Vector3 OffsetBelowBottomLeft = new Vector3(-Screen.width / 2, Screen.height * 1.5f, 0.0f);
					Vector3 WorldPosition = this.originLayer.transform.parent.GetComponentInParent<Canvas>().worldCamera.ScreenToWorldPoint(OffsetBelowBottomLeft);
					WorldPosition.z = 0;
					this.gameObject.transform.position = WorldPosition;
				}
			}
			else if(this.shipType == NPCShipType.CargoShip)
			{
				
			}
			
		}
		public void ExteriorClicked()
		{
			// lockClick stays set until ResumeTravel, and DismissButtonClicked never clears it, so
			// a ship that has been opened ignores further clicks until it is travelling again.
			if (lockClick || animating)
			{
				return;
			}

			SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");

			lockClick = true;
			MainSceneController.subMenuOpened = true;
			// Captured before reparenting, because AnimateToOrigin and AnimateToMiddle rely on
			// these values.
			this.returnPosition = this.transform.position;
			this.returnScale = this.transform.localScale;

			SetDismissButtonsState(false);

			SharedManager.Instance.FadeImage(this.greyScreen, 0.5f, 0.5f);
			SharedManager.Instance.FadePanel(TempSingleton<MainSceneUIManager>.Instance.uiLayer, 0.5f, 0.5f);
			TempSingleton<MainSceneUIManager>.Instance.SetUILayerState(false);

			// Stops the travel tween so that it does not fight the move to the middle.
			iTween.Stop(this.gameObject);
			AnimateToMiddle();
		}

		public void AnimateToMiddle()
		{
			animating = true;

			this.transform.SetParent(this.targetLayer.transform);
			// Keeps x and y under the new parent but zeroes z.
			this.transform.localPosition = new Vector3(this.transform.localPosition.x, this.transform.localPosition.y ,0);

			iTween.MoveTo(this.gameObject, iTween.Hash("position", Vector3.zero, "time", 0.7f, "islocal", true));
			// Reparenting can change the local scale, so the ship is tweened back to its saved
			// local scale.
			iTween.ScaleTo(this.gameObject, iTween.Hash("scale", this.returnScale, "time", 0.7f));
			SharedManager.Instance.FadeImage(this.exterior, 0, 1.0f);
			// Dismiss controls stay disabled until the one-second move and fade have finished.
			SharedManager.Instance.DelayAction(delegate{
				SetDismissButtonsState(true);
				animating = false;
			}, 1);
		}

		public void SetDismissButtonsState(bool state)
		{
			this.greyScreen.GetComponent<Button>().interactable = state;
			this.dismissButton.SetActive(state);
		}

		public void Return()
		{
			if (!this.gameObject.activeSelf || animating)
			{
				return;
			}

			SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");

			SharedManager.Instance.FadeImage(this.greyScreen, 0, 0.5f);
			SharedManager.Instance.FadePanel(TempSingleton<MainSceneUIManager>.Instance.uiLayer, 1, 0.5f);
			TempSingleton<MainSceneUIManager>.Instance.SetUILayerState(true);
			TempSingleton<MainSceneUIManager>.Instance.AllowMainSceneUpdate();

			SetDismissButtonsState(false);

			SharedManager.Instance.FadeImage(this.exterior, 1, 0.2f);
			AnimateToOrigin();
		}

		public void AnimateToOrigin()
		{
			animating = true;

			this.transform.SetParent(this.originLayer.transform);
			this.transform.localPosition = new Vector3(this.transform.localPosition.x, this.transform.localPosition.y, 0);
			// First sibling puts the ship behind everything else in originLayer.
			this.transform.SetAsFirstSibling();

			// No islocal flag is passed, so the ship returns to its saved world position and then
			// ResumeTravel restarts the drift.
			iTween.MoveTo(this.gameObject, iTween.Hash("position", this.returnPosition, "time", 0.7f, "oncomplete", "ResumeTravel", "oncompletetarget", this.gameObject));
			iTween.ScaleTo(this.gameObject, iTween.Hash("scale", this.returnScale, "time", 0.7f));
		}

		public void ResumeTravel()
		{
			lockClick = false;
			animating = false;
			// Travel resumes at speed 1 whatever the ship type.
			iTween.MoveBy(this.gameObject, iTween.Hash("x", 99999f, "speed", 1));
		}

		public void DismissButtonClicked()
		{
			if (animating)
			{
				return;
			}

			// Never cleared, because the object is destroyed when the exit tween completes.
			animating = true;

			SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");

			SetDismissButtonsState(false);
			iTween.Stop(this.gameObject);

			this.transform.SetParent(this.originLayer.transform);
			this.transform.localPosition = new Vector3(this.transform.localPosition.x, this.transform.localPosition.y, 0);
			this.transform.SetAsFirstSibling();

			SharedManager.Instance.FadeImage(this.exterior, 1, 0.2f);
			SharedManager.Instance.FadeImage(this.greyScreen, 0, 0.5f);
			SharedManager.Instance.FadePanel(TempSingleton<MainSceneUIManager>.Instance.uiLayer, 1, 0.5f);
			TempSingleton<MainSceneUIManager>.Instance.SetUILayerState(true);
			TempSingleton<MainSceneUIManager>.Instance.AllowMainSceneUpdate();


			SingletonManager<SoundManager>.Instance.PlaySound("warp_transition.ogg", this.gameObject.transform.position);
			// Flies the ship to UI x position 200 with an accelerating ease, then DestroyDropShip
			// removes it.
			iTween.MoveTo(this.gameObject, iTween.Hash("x", SharedManager.Instance.GetUIPositionX(200), "time", 1.0f, "easetype", "easeInExpo", "oncomplete", "DestroyDropShip", "oncompletetarget", this.gameObject));
		}

		public void DestroyDropShip()
		{
			UnityEngine.Object.Destroy(this.gameObject);
		}
	}
}
