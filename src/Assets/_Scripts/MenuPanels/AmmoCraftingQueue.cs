/*
 * Shows one slot of the crafting queue. The slot's index in its parent AmmoCraftingMenuPanel picks
 * a distinct queued item design. The first slot also fills its bar each frame and calls
 * finishAction once when the item in manufacture runs out of time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships
{
	/// <summary>
	/// A slot of the crafting menu's queue: slot i shows the i-th item design queued in the room, with how many
	/// are queued; the first slot's bar shows the progress of the item being made, and its finish calls finishAction.
	/// </summary>
	public class AmmoCraftingQueue : MonoBehaviour
	{
		public Image itemImage;
		public Text quantityText;
		public Image progressBar;

		public Room room;
		public Action finishAction;

		private bool finishReported;

		public void UpdateUI()
		{
			int itemDesignId = QueuedItemDesignId();
			// An empty slot returns early, keeping whatever image and count it showed before.
			if (itemDesignId == 0)
			{
				return;
			}

			ItemDesign itemDesign = SingletonManager<ItemManager>.Instance.GetItemDesignByID(itemDesignId);
			Singleton<SharedManager>.Instance.SetImageWithUnitySprite(itemImage, itemDesign.ImageSprite, false, Image.Type.Simple, false);
			quantityText.text = room.GetManufactureItemCount(itemDesignId).ToString();
			finishReported = false;
		}

		public void UpdateBar()
		{
			float progress = 0f;
			if (IsMakingItem())
			{
				double buildTime = room.ManufactureItem.ItemDesign.BuildTime;
				// Progress is the used share of the build time: BuildTime 60 with 15 remaining
				// gives 0.75; a zero build time shows the bar full.
				progress = buildTime > 0 ? Mathf.Clamp01((float)(1.0 - room.ManufactureTimeRemaining / buildTime)) : 1f;
			}
			progressBar.fillAmount = progress;
		}

		private void Update()
		{
			if (room == null)
			{
				return;
			}

			UpdateBar();
			// finishReported lets the callback fire once per finished item; UpdateUI clears it for
			// the next one.
			if (!finishReported && IsMakingItem() && room.ManufactureTimeRemaining <= 0)
			{
				finishReported = true;
				if (finishAction != null)
				{
					finishAction();
				}
			}
		}

		private bool IsMakingItem()
		{
			return room != null && SlotIndex() == 0 && room.ManufactureItem != null;
		}

		private int SlotIndex()
		{
			AmmoCraftingMenuPanel panel = GetComponentInParent<AmmoCraftingMenuPanel>();
			// A slot not found in the panel's list gets -1, which shows nothing; without a panel
			// the slot counts as the first.
			return panel != null ? Array.IndexOf(panel.ammoCraftingMenuBuildItems, gameObject) : 0;
		}

		private int QueuedItemDesignId()
		{
			if (room == null)
			{
				return 0;
			}

			// Keeps each design id once, in queue order: a queue of 5, 5, 7 gives slot 0 design 5
			// and slot 1 design 7.
			List<int> itemDesignIds = new List<int>();
			foreach (int itemDesignId in room.ManufactureItemDesignIdQueue.ToArray())
			{
				if (!itemDesignIds.Contains(itemDesignId))
				{
					itemDesignIds.Add(itemDesignId);
				}
			}
			int slot = SlotIndex();
			return slot >= 0 && slot < itemDesignIds.Count ? itemDesignIds[slot] : 0;
		}
	}
}
