// Stand-in for Unity (UnityEngine.EventSystems): event triggers keep their entries; the one pointer (Input) sends its
// events to the EventTrigger of the object it was pressed on (no raycasting here: the press names that object).
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
	public class UIBehaviour : MonoBehaviour
	{
	}

	public enum EventTriggerType
	{
		PointerEnter = 0,
		PointerExit = 1,
		PointerDown = 2,
		PointerUp = 3,
		PointerClick = 4,
		Drag = 5,
		Drop = 6,
		Scroll = 7,
		UpdateSelected = 8,
		Select = 9,
		Deselect = 10,
		Move = 11,
		InitializePotentialDrag = 12,
		BeginDrag = 13,
		EndDrag = 14,
		Submit = 15,
		Cancel = 16
	}

	public class BaseEventData
	{
		public BaseEventData(EventSystem eventSystem) { }
	}

	public class PointerEventData : BaseEventData
	{
		public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
		public Vector2 position { get; set; }
		public bool dragging { get; set; }
	}

	public class EventSystem : UIBehaviour
	{
		public static EventSystem current { get; set; }

		static EventTrigger pressed;
		static PointerEventData pointer;

		/// <summary>
		/// After the pointer changed (Input): a press runs PointerDown on the pressed object's trigger; a move of the held
		/// pointer BeginDrag once, then Drag; the release PointerUp, then PointerClick if it wasn't dragged, or EndDrag.
		/// </summary>
		internal static void ProcessPointer(GameObject pressedObject)
		{
			if (Input.GetMouseButtonDown(0))
			{
				pressed = pressedObject == null ? null : pressedObject.GetComponent<EventTrigger>();
				pointer = new PointerEventData(current) { position = Input.mousePosition };
				Send(EventTriggerType.PointerDown);
				return;
			}
			pointer.position = Input.mousePosition;
			if (Input.GetMouseButton(0))
			{
				if (!pointer.dragging)
				{
					Send(EventTriggerType.BeginDrag);
					pointer.dragging = true;
				}
				Send(EventTriggerType.Drag);
				return;
			}
			Send(EventTriggerType.PointerUp);
			Send(pointer.dragging ? EventTriggerType.EndDrag : EventTriggerType.PointerClick);
			pointer.dragging = false;
			pressed = null;
		}

		static void Send(EventTriggerType id)
		{
			if (pressed != null)
				pressed.Execute(id, pointer);
		}
	}

	public class EventTrigger : MonoBehaviour
	{
		[Serializable]
		public class TriggerEvent : UnityEvent<BaseEventData>
		{
		}

		[Serializable]
		public class Entry
		{
			public EventTriggerType eventID = EventTriggerType.PointerClick;
			public TriggerEvent callback = new TriggerEvent();
		}

		public List<Entry> triggers = new List<Entry>();

		/// <summary>Runs the entries for an event, as the event system would when the pointer does it (an exception is logged).</summary>
		public void Execute(EventTriggerType id, BaseEventData eventData)
		{
			if (!isActiveAndEnabled)
				return;
			try
			{
				foreach (Entry entry in triggers.ToArray())
					if (entry.eventID == id)
						entry.callback.Invoke(eventData);
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}
	}
}
