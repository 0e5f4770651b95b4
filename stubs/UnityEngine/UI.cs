// Stand-in for Unity (UnityEngine.UI): the UI components keep what the game sets on them (texts, sprites, colours,
// values) and a Button's onClick runs its listeners when clicked. Nothing is drawn; Engine.ScreenTexts lists the texts.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public abstract class Graphic : UIBehaviour
	{
		public Color color = Color.white;
		public bool raycastTarget = true;
		public Material material;
	}

	public abstract class MaskableGraphic : Graphic
	{
	}

	public class Text : MaskableGraphic
	{
		public string text = "";
		public int fontSize = 14;
	}

	public class Image : MaskableGraphic
	{
		public enum Type
		{
			Simple,
			Sliced,
			Tiled,
			Filled
		}

		public enum FillMethod
		{
			Horizontal,
			Vertical,
			Radial90,
			Radial180,
			Radial360
		}

		public Sprite sprite;
		public Type type;
		public FillMethod fillMethod;
		public float fillAmount = 1f;
		public bool preserveAspect;

		public void SetNativeSize()
		{
			if (sprite != null && transform is RectTransform rect)
				rect.sizeDelta = sprite.rect.size;
		}
	}

	public struct SpriteState
	{
		public Sprite highlightedSprite { get; set; }
		public Sprite pressedSprite { get; set; }
		public Sprite disabledSprite { get; set; }
	}

	public class Selectable : UIBehaviour
	{
		public bool interactable = true;
		public SpriteState spriteState;
	}

	public class Button : Selectable
	{
		[Serializable]
		public class ButtonClickedEvent : UnityEvent
		{
		}

		public ButtonClickedEvent onClick = new ButtonClickedEvent();

		/// <summary>What a tap on the button does: its listeners run if it is active and interactable.</summary>
		public void Click()
		{
			if (isActiveAndEnabled && interactable)
				onClick.Invoke();
		}
	}

	public class InputField : Selectable
	{
		public string text = "";
		public void ActivateInputField() { }
	}

	public class Slider : Selectable
	{
		float current;
		public float minValue;
		public float maxValue = 1f;

		public float value
		{
			get { return current; }
			set { current = Mathf.Clamp(value, minValue, maxValue); }
		}
	}

	public class ScrollRect : UIBehaviour
	{
		float vertical = 1f;
		float dragStartPosition;
		Vector2 dragStart;
		public float verticalNormalizedPosition { get { return vertical; } set { vertical = Mathf.Clamp01(value); } }

		// The finger's drag scrolls the content: a drag up by the view's height goes from its top to its bottom.
		public void OnBeginDrag(PointerEventData eventData)
		{
			dragStart = eventData.position;
			dragStartPosition = vertical;
		}

		public void OnDrag(PointerEventData eventData)
		{
			float height = transform is RectTransform rect ? rect.rect.height : 0f;
			if (height > 0f)
				verticalNormalizedPosition = dragStartPosition - (eventData.position.y - dragStart.y) / height;
		}

		public void OnEndDrag(PointerEventData eventData) { }
		public void OnScroll(PointerEventData eventData) { }
	}

	public class LayoutElement : UIBehaviour
	{
		public bool ignoreLayout;
		public float minHeight = -1f;
		public float preferredWidth = -1f;
		public float preferredHeight = -1f;
	}

	public class CanvasScaler : UIBehaviour
	{
		public Vector2 referenceResolution = new Vector2(800f, 600f);
	}

	public class AspectRatioFitter : UIBehaviour
	{
		public float aspectRatio = 1f;
	}
}
