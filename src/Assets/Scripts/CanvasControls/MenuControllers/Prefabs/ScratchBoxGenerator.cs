/*
 * Builds a scratch-card surface over a UI container. Start tiles the panel with one block per 4x4
 * area and wires pointer events, so pressing or dragging across a block makes it transparent.
 * ScratchBlock counts scratches and sets revealed once half the block count is reached.
 * AutoScratch clears a band of the grid in a zigzag over several frames and then sets revealed
 * outright. A separate looping coroutine sweeps a ShineEffector's vertical offset back and forth.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using System.Collections;
using System.Collections.Generic;
using System;
using SmartLocalization;
using System.Linq;
using UnityEngine.EventSystems;

namespace PixelStarships
{
public class ScratchBoxGenerator : MonoBehaviour
{
	public GameObject container;
	public GameObject itemIcon;
	public Text itemText;

	private GameObject prefab;
	private int scratched;
	private int blocksX;
	private int blocksY;
	private GameObject[,] blocks;
	public bool revealed;
	public int totalBlocks;

	void Start()
	{
		prefab = Resources.Load ("LotteryScratchBlock") as GameObject;

		Rect rect = container.GetComponent<RectTransform> ().rect;

		// There is one block per 4 units of the container's size, truncated, so a 200x100 rect
		// gives a 50x25 grid of 1250 blocks.
		blocksX = (int)(rect.width / 4);
		blocksY = (int)(rect.height / 4);

		blocks = new GameObject[blocksX, blocksY];

		for (int i = 0; i < blocksX; i++) {
			for (int j = 0; j < blocksY; j++) {
				// Blocks are parented to this object rather than to container, and each lambda
				// captures its own newBlock so a trigger scratches only that block.
				GameObject newBlock = Instantiate (prefab, this.transform);
				newBlock.name = this.gameObject.name + "Block(" + i + "," + j + ")";
				newBlock.transform.localScale = Vector3.one;
				Singleton<SharedManager>.Instance.SetEventTrigger (
					newBlock,
					EventTriggerType.PointerDown,
					(data) => { ScratchEvent (newBlock, EventTriggerType.PointerDown, (PointerEventData)data); });
				Singleton<SharedManager>.Instance.SetEventTrigger (
					newBlock,
					EventTriggerType.PointerEnter,
					(data) => { ScratchEvent (newBlock, EventTriggerType.PointerEnter, (PointerEventData)data); });
				blocks [i, j] = newBlock;
				totalBlocks++;
			}
		}
	}

	public void ScratchEvent(GameObject scratchedBlock, EventTriggerType type, PointerEventData data){
		switch (type) {
		case EventTriggerType.PointerDown:
			ScratchBlock (scratchedBlock);
			break;
		case EventTriggerType.PointerEnter:
			// Entering a block scratches it only while a drag, a held left mouse button or any
			// touch is in progress, so hovering alone leaves it covered.
			if (data.dragging || (Input.mousePresent && Input.GetMouseButton (0)) || Input.touchCount > 0) {
				ScratchBlock (scratchedBlock);
			}
			break;
		}
	}

	public void ScratchBlock(GameObject block){
		Image buttonImage = block.GetComponent<Image> ();
		// With raycastTarget off, the block takes no further pointer events.
		buttonImage.raycastTarget = false;
		buttonImage.color = Color.clear;
		scratched++;
		// This uses integer division, so with 1250 blocks the card counts as revealed at 625
		// scratches.
		if (scratched >= totalBlocks / 2) {
			revealed = true;
		}
	}

	public void AutoScratch(){
		StartCoroutine (AutoScratchCoroutine ());
	}

	public IEnumerator AutoScratchCoroutine(){
		int margin = 4;
		// The band is sized at a quarter of the grid height, at least 1. With blocksY 25,
		// rowMargin is 6, minRange falls in 0..5 and maxRange in 19..24, because the int overload
		// of Random.Range excludes its upper bound.
		int rowMargin = Mathf.FloorToInt(Mathf.Max (1, blocksY / margin));
		int minRange = UnityEngine.Random.Range (0, rowMargin);
		int maxRange = UnityEngine.Random.Range (blocksY - rowMargin, blocksY);
		int startRange = UnityEngine.Random.Range (minRange, minRange + rowMargin);
		int endRange = UnityEngine.Random.Range (maxRange - rowMargin, maxRange + 1);

		int currentRange = startRange;
		bool returning = false;

		int randMin = UnityEngine.Random.Range (minRange, startRange + 1);
		int randMax = UnityEngine.Random.Range (endRange, maxRange + 1);
		int currentRow = currentRange;
		int currentColumn = randMin;
		bool wait = false;
		// Walks diagonals one after another, alternating up-right and down-left strokes. Each turn
		// advances currentRange and picks fresh random limits, so the strokes end unevenly.
		while (currentRange <= endRange) {
			// The row is clamped into minRange..maxRange, and the column into that range and to
			// blocksX - 1, to keep both indices inside the grid.
			ScratchBlock (blocks [Mathf.Min(blocksX - 1, Mathf.Max(minRange, Mathf.Min(maxRange, currentColumn))),Mathf.Max(minRange, Mathf.Min(maxRange, currentRow))]);
			if (returning == false) {
				if (currentRow > randMin && currentColumn < randMax) {
					currentColumn++;
					currentRow--;
				} else {
					returning = true;
					currentRange++;
					randMin = UnityEngine.Random.Range (minRange, startRange + 1);
					randMax = UnityEngine.Random.Range (endRange, maxRange + 1);
					currentColumn++;
				}
			} else {
				if (currentRow < randMax && currentColumn > randMin) {
					currentRow++;
					currentColumn--;
				} else {
					returning = false;
					currentRange++;
					randMin = UnityEngine.Random.Range (minRange, startRange + 1);
					randMax = UnityEngine.Random.Range (endRange, maxRange + 1);
					currentRow++;
				}
			}
			// The wait toggle yields on every second block, so two blocks are cleared per frame.
			if (wait) {
				wait = false;
				yield return null;
			} else {
				wait = true;
			}

		}

		randMin = UnityEngine.Random.Range (minRange, startRange + 1);
		randMax = UnityEngine.Random.Range (endRange, maxRange + 1);
		// The second pass starts at endRange and steps currentRange back down to startRange,
		// retracing the band in reverse.
		currentRange = endRange;
		if (returning == false) {
			currentColumn = Mathf.Min(maxRange, currentColumn + 1);
			currentRow = currentRange;
		} else {
			currentRow = Mathf.Max(minRange, currentRow + 1);
			currentColumn = currentRange;
		}
		while (currentRange >= startRange) {
			ScratchBlock (blocks [Mathf.Min(blocksX - 1, Mathf.Max(minRange, Mathf.Min(maxRange, currentColumn))),Mathf.Max(minRange, Mathf.Min(maxRange, currentRow))]);
			if (returning == false) {
				if (currentRow > randMin && currentColumn < randMax) {
					currentColumn++;
					currentRow--;
				} else {
					returning = true;
					currentRange--;
					randMin = UnityEngine.Random.Range (minRange, startRange + 1);
					randMax = UnityEngine.Random.Range (endRange, maxRange + 1);
					currentColumn++;
				}
			} else {
				if (currentRow < randMax && currentColumn > randMin) {
					currentRow++;
					currentColumn--;
				} else {
					returning = false;
					currentRange--;
					randMin = UnityEngine.Random.Range (minRange, startRange + 1);
					randMax = UnityEngine.Random.Range (endRange, maxRange + 1);
					currentRow++;
				}
			}
			if (wait) {
				wait = false;
				yield return null;
			} else {
				wait = true;
			}

		}

		// This is set outright, however many blocks were actually cleared.
		revealed = true;
	}

	public void AnimateShineEffect(){
		StartCoroutine (ShineAnimation(0.5f));
	}


	public IEnumerator ShineAnimation(float animTime){
		ShineEffector effect = container.GetComponent<ShineEffector> ();
		effect.YOffset = -1;
		// YOffset moves between -1 and 1 at 1/animTime per second. With 0.5 that is 2 per second,
		// so each leg takes about one second, and there is a pause of animTime after each return.
		float speed = 1 / animTime;
		bool returning = false;
		while (gameObject != null) {
			yield return new WaitForFixedUpdate ();
			if (returning == false) {
				if (effect.YOffset < 1) {
					effect.YOffset += speed * Time.fixedDeltaTime;
				} else {
					returning = true;
				}
			} else {
				if (effect.YOffset > -1) {
					effect.YOffset -= speed * Time.fixedDeltaTime;
				} else {
					returning = false;
					yield return new WaitForSeconds (animTime);
				}
			}
		}
	}
}
}
