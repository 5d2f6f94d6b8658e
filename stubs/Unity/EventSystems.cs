// Stand-in for UnityEngine.EventSystems: the UI components' base (UIBehaviour) and EventTrigger with
// its list of (event type, callback) entries. Not the real Unity engine.
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems;

/// <summary>Base of the UI components; they sit on a RectTransform.</summary>
public abstract class UIBehaviour : MonoBehaviour
{
}

/// <summary>Data passed to an EventTrigger callback.</summary>
public class BaseEventData
{
}

/// <summary>UI events an EventTrigger entry reacts to.</summary>
public enum EventTriggerType
{
    PointerEnter = 0,
    PointerExit = 1,
    PointerClick = 4,
    Submit = 15,
}

/// <summary>Calls listeners for pointer and submit events.</summary>
public class EventTrigger : MonoBehaviour
{
    List<Entry> _triggers = new List<Entry>();

    public List<Entry> triggers
    {
        get => _triggers;
        set => _triggers = value;
    }

    /// <summary>One event type and what it calls.</summary>
    [Serializable]
    public class Entry
    {
        public EventTriggerType eventID = EventTriggerType.PointerClick;
        public TriggerEvent callback = new TriggerEvent();
    }

    /// <summary>The callback list of an entry.</summary>
    [Serializable]
    public class TriggerEvent : UnityEvent<BaseEventData>
    {
    }
}
