/*
 * Drives one body-part image of a character by swapping the part and border images between
 * characterPart's standard and action sprites, either once, on a timed loop or on demand, and by
 * showing or hiding them through alpha. ShowStandard, ShowWalk, ShowRun and ShowAction only set
 * the standard pair, animTime and the active flag. The looping coroutine reads active and animTime
 * again on every tick, so calling them while it runs changes the cycle without restarting it.
 * WieldItem and WearView attach an extra item image and, in WieldItem's case, put it away again
 * after a delay.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections.Generic;
using UnityEngine.UI;
using System;

namespace PixelStarships
{
	public class CharacterPartObject : MonoBehaviour
	{
		public CharacterEntity characterEntity;

		public CharacterPart characterPart;

		public GameObject border;

		public GameObject subPart;

		public GameObject subBorder;

		public GameObject wieldItem;

		public bool active;

		public float animTime;

		public CharacterPartBorderColor borderColor;

		/// <summary>
		/// Loop flag for AnimatePartForeverCoroutine; clearing it ends the loop when the coroutine
		/// next wakes, and the rest sprites are then applied.
		/// </summary>
		private bool animating;

		public void SetPartSprite(bool standard)
		{
			if (standard)
			{

				Singleton<SharedManager>.Instance.SetImageWithUnitySprite(GetComponent<Image>(), characterPart.StandardSprite);
				Singleton<SharedManager>.Instance.SetImageWithUnitySprite(border.GetComponent<Image>(), characterPart.StandardBorderSprite);
				active = false;
			}
			else
			{

				Singleton<SharedManager>.Instance.SetImageWithUnitySprite(GetComponent<Image>(), characterPart.ActionSprite);
				Singleton<SharedManager>.Instance.SetImageWithUnitySprite(border.GetComponent<Image>(), characterPart.ActionBorderSprite);
				active = true;
			}

			// Runs after both sprites and the active flag are set, so the entity resize sees the
			// new pair.
			characterEntity.ResizeGameObject();
		}

		public void StopAnimation()
		{
			animating = false;
			StopCoroutine("AnimatePartForeverCoroutine");
		}

		public void AnimatePartForever()
		{
			StartCoroutine(AnimatePartForeverCoroutine());
		}

		/// <summary>
		/// Alternates halves every animTime seconds, with the first half being the action sprites
		/// and the second the standard ones; animTime is read at each wait, so a new value applies
		/// from the next tick.
		/// </summary>
		public IEnumerator AnimatePartForeverCoroutine()
		{
			bool standard = true;
			animating = true;
			var partImage = GetComponent<Image>();
			var borderImage = border.GetComponent<Image>();
			while (animating)
			{
				yield return new WaitForSeconds(animTime);
				if (standard)
				{
					// With active false the action half is skipped but still waits, so the part
					// stays on its standard sprites while keeping time with the others.
					if (active)
					{
						Singleton<SharedManager>.Instance.SetImageWithUnitySprite(partImage, characterPart.ActionSprite, false);
						Singleton<SharedManager>.Instance.SetImageWithUnitySprite(borderImage, characterPart.ActionBorderSprite, false);
					}
					
					standard = false;
				}
				else
				{
					Singleton<SharedManager>.Instance.SetImageWithUnitySprite(partImage, characterPart.StandardSprite, false);
					Singleton<SharedManager>.Instance.SetImageWithUnitySprite(borderImage, characterPart.StandardBorderSprite, false);
					standard = true;
				}
			}

			// At rest, Body parts show their action sprites and every other part type shows its
			// standard sprites; AnimatePartOnce returns to the same pair.
			Singleton<SharedManager>.Instance.SetImageWithUnitySprite(partImage, characterPart.CharacterPartType != CharacterPartType.Body ? characterPart.StandardSprite : characterPart.ActionSprite, false);
			Singleton<SharedManager>.Instance.SetImageWithUnitySprite(borderImage, characterPart.CharacterPartType != CharacterPartType.Body ? characterPart.StandardBorderSprite : characterPart.ActionBorderSprite, false);
		}

		/// <summary>
		/// Flashes the opposite of the rest pair for animTime seconds and then restores it, so Body
		/// shows standard then action and other types show action then standard; it must be run
		/// through StartCoroutine.
		/// </summary>
		public IEnumerator AnimatePartOnce(int index)
		{
			Singleton<SharedManager>.Instance.SetImageWithUnitySprite(GetComponent<Image>(), characterPart.CharacterPartType != CharacterPartType.Body ? characterPart.ActionSprite : characterPart.StandardSprite, false);
			Singleton<SharedManager>.Instance.SetImageWithUnitySprite(border.GetComponent<Image>(), characterPart.CharacterPartType != CharacterPartType.Body ? characterPart.ActionBorderSprite : characterPart.StandardBorderSprite, false);

			yield return new WaitForSeconds(animTime);

			Singleton<SharedManager>.Instance.SetImageWithUnitySprite(GetComponent<Image>(), characterPart.CharacterPartType != CharacterPartType.Body ? characterPart.StandardSprite : characterPart.ActionSprite, false);
			Singleton<SharedManager>.Instance.SetImageWithUnitySprite(border.GetComponent<Image>(), characterPart.CharacterPartType != CharacterPartType.Body ? characterPart.StandardBorderSprite : characterPart.ActionBorderSprite, false);
		}

		/// <summary>
		/// Changes only alpha (1 or 0) on the part, the border and, when assigned, the sub part and
		/// sub border. Color is a struct, so each colour is copied, edited and written back.
		/// </summary>
		public void SetState(bool state)
		{
			Color c = GetComponent<Image>().color;
			c.a = state ? 1 : 0;
			GetComponent<Image>().color = c;

			c = border.GetComponent<Image>().color;
			c.a = state ? 1 : 0;
			border.GetComponent<Image>().color = c;

			if (subPart != null)
			{
				c = subPart.GetComponent<Image>().color;
				c.a = state ? 1 : 0;
				subPart.GetComponent<Image>().color = c;
			}

			if (subBorder != null)
			{
				c = subBorder.GetComponent<Image>().color;
				c.a = state ? 1 : 0;
				subBorder.GetComponent<Image>().color = c;
			}
		}

		public void ShowStandard()
		{
			this.ShowStandardSprite();
			this.active = false;
		}

		public void ShowWalk()
		{
			this.ShowStandardSprite();

			// Legs and body step every 0.3 s when walking. ShowRun uses the same parts at 0.1 s,
			// and ShowAction animates the body alone.
			if (characterPart.CharacterPartType == CharacterPartType.Leg || characterPart.CharacterPartType == CharacterPartType.Body)
			{
				this.animTime = 0.3f;
				this.active = true;
			}
			else
			{
				this.active = false;
			}
		}

		public void ShowRun()
		{
			this.ShowStandardSprite();

			if (characterPart.CharacterPartType == CharacterPartType.Leg || characterPart.CharacterPartType == CharacterPartType.Body)
			{
				this.animTime = 0.1f;
				this.active = true;
			}
			else
			{
				this.active = false;
			}
		}

		public void ShowAction()
		{
			this.ShowStandardSprite();

			if (characterPart.CharacterPartType == CharacterPartType.Body)
			{
				this.animTime = 0.3f;
				this.active = true;
			}
			else
			{
				this.active = false;
			}
		}

		public void ShowActionSprite()
		{
			Singleton<SharedManager>.Instance.SetImageWithUnitySprite(gameObject.GetComponent<Image>(), this.characterPart.ActionSprite, false);
			Singleton<SharedManager>.Instance.SetImageWithUnitySprite(this.border.GetComponent<Image>(), this.characterPart.ActionBorderSprite, false);
		}

		/// <summary>
		/// Also hides any wielded item, so every Show* mode and WieldItem's delayed reset put the
		/// item away.
		/// </summary>
		public void ShowStandardSprite()
		{
			if (wieldItem != null)
			{
				wieldItem.SetActive(false);
			}

			Singleton<SharedManager>.Instance.SetImageWithUnitySprite(gameObject.GetComponent<Image>(), this.characterPart.StandardSprite, false);
			Singleton<SharedManager>.Instance.SetImageWithUnitySprite(this.border.GetComponent<Image>(), this.characterPart.StandardBorderSprite, false);
		}

		public void WieldItem(string itemName)
		{
			ShowActionSprite();
			// The item object is created on first use and reused by later calls.
			if(wieldItem == null)
			{
				wieldItem = Instantiate(Resources.Load("GenericCenterObject"), gameObject.transform) as GameObject;
			}

			wieldItem.SetActive(true);
			Singleton<SharedManager>.Instance.SetImageWithUnitySprite(wieldItem.GetComponent<Image>(),
				SingletonManager<SpriteManager>.Instance.GetSpriteByKey(itemName), true, UnityEngine.UI.Image.Type.Sliced);
			wieldItem.name = itemName;
			wieldItem.transform.localScale = Vector3.one;
			// Places the item beside the part's upper area. For a 20×40 part and a 10-wide item, x
			// = 10 + 5 − 3 = 12 and y = 30 + 1 = 31.
			wieldItem.transform.localPosition = new Vector3(
				this.gameObject.GetComponent<RectTransform>().rect.width / 2 
                + wieldItem.GetComponent<RectTransform>().rect.width / 2 -3,
				this.gameObject.GetComponent<RectTransform>().rect.height * 3 / 4 + 1 , 0);
			Action postAction = delegate
			{
				ShowStandardSprite();
			};
			// After half a second ShowStandardSprite restores the standard sprites and deactivates
			// the item.
			SharedManager.Instance.DelayAction(postAction, 0.5f);
		}

		/// <summary>
		/// Unlike SetState, this needs subPart and subBorder to be assigned. It puts the worn
		/// sprite on subPart, hides the sub border through its CanvasGroup and names subPart after
		/// the sprite key; only weapons also switch the part to its action sprites.
		/// </summary>
		public void WearView(Sprite itemSprite, ItemSubType subType)
		{
			SharedManager.Instance.SetImageWithUnitySprite(subPart.GetComponent<Image>(), itemSprite);

			subBorder.GetComponent<CanvasGroup>().alpha = 0;
			subPart.name = itemSprite.SpriteKey;
			switch (subType)
			{
			case ItemSubType.EquipmentWeapon:
				{
					this.ShowActionSprite();
				}
				break;
			case ItemSubType.EquipmentHead:
				{
				}
				break;
			case ItemSubType.EquipmentBody:
				{
				}
				break;
			case ItemSubType.EquipmentLeg:
				{
				}
				break;
			default:
				break;
			}

		}

		public void GearButtonClicked(string itemSpriteKey)
		{
		}
	}
}
