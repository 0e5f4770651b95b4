// Stand-in for Unity (UnityEngine.EventSystems): event triggers keep their entries; the one pointer (Input) sends its
// events to the EventTrigger of the object it was pressed on, and enters and leaves the objects it is put or moved onto
// (no raycasting here: the press or move names that object).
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

		static EventTrigger pressed, entered;
		static PointerEventData pointer;

		/// <summary>
		/// After the pointer changed (Input): a press enters the pressed object (leaving the one it was over), then runs
		/// PointerDown on its trigger; a move of the held pointer onto an object leaves the one it was over and enters that
		/// one (a move to a bare point leaves that as it was), then runs BeginDrag once, then Drag on the pressed trigger;
		/// the release PointerUp, then PointerClick if it wasn't dragged, or EndDrag; then the lifted finger leaves the object.
		/// </summary>
		internal static void ProcessPointer(GameObject target)
		{
			EventTrigger targetTrigger = target == null ? null : target.GetComponent<EventTrigger>();
			if (Input.GetMouseButtonDown(0))
			{
				pointer = new PointerEventData(current) { position = Input.mousePosition };
				Enter(targetTrigger);
				pressed = targetTrigger;
				Send(pressed, EventTriggerType.PointerDown);
				return;
			}
			pointer.position = Input.mousePosition;
			if (Input.GetMouseButton(0))
			{
				if (target != null)
					Enter(targetTrigger);
				if (!pointer.dragging)
				{
					Send(pressed, EventTriggerType.BeginDrag);
					pointer.dragging = true;
				}
				Send(pressed, EventTriggerType.Drag);
				return;
			}
			Send(pressed, EventTriggerType.PointerUp);
			Send(pressed, pointer.dragging ? EventTriggerType.EndDrag : EventTriggerType.PointerClick);
			pointer.dragging = false;
			pressed = null;
			Enter(null);
		}

		static void Enter(EventTrigger trigger)
		{
			if (trigger == entered)
				return;
			Send(entered, EventTriggerType.PointerExit);
			entered = trigger;
			Send(entered, EventTriggerType.PointerEnter);
		}

		static void Send(EventTrigger trigger, EventTriggerType id)
		{
			if (trigger != null)
				trigger.Execute(id, pointer);
		}

		internal static void Reset() { pressed = entered = null; }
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
