/*
 * Runs the daily reward box. A click sends a collect request through the user manager. On a
 * successful reply the box opens and its lid flies up, and the user's reward status and credits
 * are raised locally. Two chained coroutines then animate coins out of the box into the starbux
 * icon and lay out item rewards below the box, which are later shrunk away.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships
{
	public class DailyRewardBoxBehavior : MonoBehaviour
	{
		private void Start()
		{
			this.controlObject = new List<GameObject>();
			this.DetermineStartStats();
			this.dailyItem = new List<GameObject>();
		}

		private void DetermineStartStats()
		{
			int status = SingletonManager<UserManager>.Instance.user.DailyRewardStatus;
			PhaseAnimationDone();
		}

		private void Update()
		{

		}

		private void StepAnimationDone()
		{

		}

		private void PhaseAnimationDone()
		{
			// Once the box has been clicked, phase handling stops early.
			if(this.clicked)
				return;
			try
			{
				

			}
			catch (Exception e)
			{
			}
		}

		/// <summary>
		/// Handles a click: it marks the box clicked, halts any running iTween tween on the box,
		/// then starts collection.
		/// </summary>
		public void BoxClicked()
		{
			this.clicked = true;
			iTween.Stop(this.gameObject);
			this.Collect();
		}

		/// <summary>
		/// Spawns one coin per DailyRewardArgument at the box, one every 0.1 s, each tweened to a
		/// random spot while a label below the box counts them. The empty-list check means only the
		/// first run spawns anything.
		/// </summary>
		IEnumerator stickStarbux()
		{
			if (controlObject.Count == 0)
			{
				RectTransform rctf = this.GetComponent<RectTransform>();
				GameObject textPrefab = Resources.Load("GenericTextPrefab") as GameObject;
				GameObject counterLabel = Instantiate(textPrefab, this.transform.parent);
				counterLabel.name = "StarbuxLabel";
				// The counter label sits a third of the box height below the box centre.
				counterLabel.transform.localPosition = this.transform.localPosition + new Vector3(0, -rctf.rect.size.y / 3, 0);
				Text counterText = counterLabel.GetComponent<Text>();
				counterText.text = "0";
				counterText.color = Color.white;
				this.dailyItem.Add(counterLabel);

				GameObject prefab = Resources.Load("GenericCenterObject") as GameObject;

				for (int i = 0; i < SingletonManager<SystemManager>.Instance.settings.DailyRewardArgument; i++)
				{
					GameObject starbux = Instantiate(prefab, this.transform.parent);
					starbux.name = "Starbux" + i;
					starbux.transform.localPosition = rctf.localPosition;
					starbux.transform.localScale = Vector3.one;

					StableSpriteRenderScript strs = starbux.AddComponent<StableSpriteRenderScript>();
					strs.SetSpriteKey("iconCash", true, UnityEngine.UI.Image.Type.Simple);

					counterText.text = string.Empty + (i + 1);
					// Moves the label to the end of its siblings so it draws above the coins
					// spawned after it.
					counterText.transform.SetSiblingIndex(100);

					// Each offset falls between minus and plus the box size. For a 100-wide box, x
					// is 100 minus a value from 0 to 200, giving -100 to 100.
					Vector3 targetPosition = rctf.localPosition + new Vector3(rctf.rect.size.x - UnityEngine.Random.Range(0, rctf.rect.size.x * 2), 
						                      rctf.rect.size.y - UnityEngine.Random.Range(0, rctf.rect.size.y * 2), 0);
					Vector3 targetWorldPostion = this.transform.parent.TransformPoint(targetPosition);
					iTween.MoveTo(starbux, iTween.Hash("position", targetWorldPostion, "time", 0.1f));

					this.controlObject.Add(starbux);
					yield return new WaitForSeconds(0.1f);
					// The last coin, after its wait, starts itemJumpOut. If the argument is zero
					// the loop never runs, so no items appear.
					if (i == SingletonManager<SystemManager>.Instance.settings.DailyRewardArgument - 1)
					{
						StartCoroutine(itemJumpOut());
					}
				}
			}
		}

		/// <summary>
		/// All coins fade and fly to the starbux icon together over 0.5 s while the item rewards
		/// spawn one by one.
		/// </summary>
		IEnumerator itemJumpOut()
		{
			foreach(GameObject go in this.controlObject)
			{
				Singleton<SharedManager>.Instance.FadeImage(go, 0, 0.5f);
				iTween.MoveTo(go, iTween.Hash("time", 0.5f, "position", TempSingleton<MainSceneUIManager>.Instance.starbuxIcon.transform.position));
			}

			RectTransform rctf = this.GetComponent<RectTransform>();
			GameObject prefab = Resources.Load("GenericCenterObject") as GameObject;
			String[] rewardArrat = SingletonManager<SystemManager>.Instance.settings.DailyItemRewards.Split('|');

			for (int i = 0; i < rewardArrat.Length; i ++)
			{
				
				// Only the part before 'x' is used, as the item design id, so "12x3" gives id 12.
				// int.Parse throws on a non-numeric id.
				String[] thisReward = rewardArrat[i].Split('x');
				int itemDesignId = int.Parse(thisReward[0]);
				GameObject itemReward = Instantiate(prefab, this.transform.parent);
				itemReward.name = "Item" + i;
				itemReward.transform.localPosition = rctf.localPosition;
				itemReward.transform.localScale = Vector3.one;

				StableSpriteRenderScript strs = itemReward.AddComponent<StableSpriteRenderScript>();
				ItemDesign thisItemDesign = SingletonManager<ItemManager>.Instance.GetItemDesignByID(itemDesignId);
				strs.SetSprite(thisItemDesign.ImageSprite, true, UnityEngine.UI.Image.Type.Simple);
				this.dailyItem.Add(itemReward);
				// Items step a third of the box width apart, one box height below it. For a width
				// of 90, i = 0, 1, 2 give x offsets -45, -15, 15.
				Vector3 targetPosition = rctf.localPosition + new Vector3(-rctf.rect.size.x/2 + rctf.rect.size.x * i / 3, 
					- rctf.rect.size.y, 0);
				Vector3 targetWorldPostion = this.transform.parent.TransformPoint(targetPosition);
				iTween.MoveTo(itemReward, iTween.Hash("position", targetWorldPostion, "time", 0.1f));
				yield return new WaitForSeconds(0.1f);

			}
			// Two seconds after the last item is placed, the label and items shrink.
			Invoke("DeleteJumpedOutItem", 2.0f);

		}

		void DeleteJumpedOutItem()
		{
			// These objects are scaled to zero rather than destroyed.
			foreach(GameObject go in this.dailyItem)
			{
				iTween.ScaleTo(go, iTween.Hash("scale", Vector3.zero, "time", 0.5f));
			}
		}

		void Collect()
		{
			TempSingleton<MainSceneUIManager>.Instance.ShowWaitPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Please wait..."));
			// Runs when the server replies and closes the wait panel either way.
			Action<ServerMessage> postAction = delegate (ServerMessage error)
			{
				TempSingleton<MainSceneUIManager>.Instance.CloseWaitPanel();

				// A null error or an empty message counts as success.
				if (error == null || error.Message == null || error.Message.Length == 0)
				{
					Debug.LogWarning("Starbux Collect Success");
					this.GetComponent<StableSpriteRenderScript>().SetSpriteKey("DropshipBoxOpen");
					GameObject lid = Instantiate(new GameObject(), this.transform.parent);
					lid.AddComponent<RectTransform>();
					lid.transform.localPosition = new Vector3(this.transform.localPosition.x, this.transform.localPosition.y + this.GetComponent<RectTransform>().rect.size.y/2,
						this.transform.localPosition.z);
					lid.GetComponent<RectTransform>().sizeDelta = new Vector2(this.GetComponent<RectTransform>().rect.size.x, 
						this.GetComponent<RectTransform>().rect.size.y * 0.3f);
					lid.GetComponent<RectTransform>().localScale = Vector3.one;
					lid.AddComponent<Image>();
					StableSpriteRenderScript ssrs =  lid.AddComponent<StableSpriteRenderScript>();
					ssrs.SetSpriteKey("DropshipBoxLid");
					// The lid rises four box heights over 0.5 s.
					iTween.MoveBy(lid, iTween.Hash("time", 0.5f, "y", this.GetComponent<RectTransform>().rect.size.y * 4.0f));
					StartCoroutine(stickStarbux());
					// The status and credits are raised locally by the same argument sent in the
					// request, then the resource panels refresh.
					SingletonManager<UserManager>.Instance.user.DailyRewardStatus += 1;
					SingletonManager<UserManager>.Instance.user.Credits += SingletonManager<SystemManager>.Instance.settings.DailyRewardArgument;
					TempSingleton<MainSceneUIManager>.Instance.UpdateAllResourcePanels();


				}
				else
				{
					TempSingleton<MainSceneUIManager>.Instance.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), error.Message);
				}
			};
			
			SingletonManager<UserManager>.Instance.CollectDailyReward(DailyRewardStatus.Box, SingletonManager<SystemManager>.Instance.settings.DailyRewardArgument, postAction);


		}

		private Vector3 first;

		private Vector3 second;

		private bool clicked;

		/// <summary>
		/// Holds the spawned coins, which are later flown to the starbux icon.
		/// </summary>
		private List<GameObject> controlObject;

		/// <summary>
		/// Holds the counter label and the item icons, which are later shrunk away.
		/// </summary>
		private List<GameObject> dailyItem;

	}
}
