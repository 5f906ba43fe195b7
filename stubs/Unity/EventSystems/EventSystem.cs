// Stand-in for UnityEngine.EventSystems (com.unity.ugui): the event system with its selection,
// pointer event data, handler interfaces and ExecuteEvents, which calls a handler interface on the
// target's components. RaycastAll finds the UI graphics under a screen point the way a
// GraphicRaycaster does (raycast targets of active canvases whose rect holds the point).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }

    public class UIBehaviour : MonoBehaviour
    {
        public UIBehaviour() { }
        public UIBehaviour(IntPtr pointer) : base(pointer) { }
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class BaseEventData : Il2CppSystem.Object
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position { get; set; }
        public InputButton button { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
        public BaseRaycaster module;
        public int index;
        public int depth;
        public int sortingOrder;
    }

    public abstract class BaseRaycaster : UIBehaviour
    {
        protected BaseRaycaster() { }
        protected BaseRaycaster(IntPtr pointer) : base(pointer) { }
        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);
    }

    public abstract class BaseInputModule : UIBehaviour
    {
        protected BaseInputModule() { }
        protected BaseInputModule(IntPtr pointer) : base(pointer) { }
    }

    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> _systems = new();
        private GameObject _selected;

        public EventSystem() { }
        public EventSystem(IntPtr pointer) : base(pointer) { }

        /// <summary>The event system enabled most recently that is still enabled.</summary>
        public static EventSystem current
        {
            // Unity's EventSystem.current is the first system in its list: the earliest enabled
            // one, or the one last assigned. This stub returns the latest one instead.
            get => _systems.LastOrDefault(s => s != null);
            set { if (value == null) return; _systems.Remove(value); _systems.Add(value); }
        }

        protected virtual void OnEnable() { if (!_systems.Contains(this)) _systems.Add(this); }
        protected virtual void OnDisable() => _systems.Remove(this);

        public GameObject currentSelectedGameObject => _selected;
        public bool alreadySelecting { get; private set; }
        public BaseInputModule currentInputModule =>
            gameObject == null ? null : gameObject.GetComponents<BaseInputModule>().FirstOrDefault(m => m.enabled);

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));

        /// <summary>Deselects the old object and selects the new one, telling both.</summary>
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            // This returns quietly, where Unity logs an error about selecting while a selection is
            // already in progress.
            if (alreadySelecting) return;
            if (selected == _selected) return;
            alreadySelecting = true;
            try
            {
                var old = _selected;
                if (old != null) ExecuteEvents.Execute(old, pointer, ExecuteEvents.deselectHandler);
                _selected = selected;
                if (selected != null) ExecuteEvents.Execute(selected, pointer, ExecuteEvents.selectHandler);
            }
            finally { alreadySelecting = false; }
        }

        /// <summary>Every raycaster's hits at the pointer's position, frontmost first.</summary>
        public void RaycastAll(PointerEventData eventData, Il2CppSystem.Collections.Generic.List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            var hits = new List<RaycastResult>();
            foreach (var r in Object.FindObjectsOfType<BaseRaycaster>()) r.Raycast(eventData, hits);
            // Hits are ordered only by sortingOrder, then depth. Unity's ordering also weighs the
            // raycasters' cameras and sort priorities, the sorting layer and the distance.
            foreach (var h in hits.OrderByDescending(h => h.sortingOrder).ThenByDescending(h => h.depth)) raycastResults.Add(h);
        }
    }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static EventFunction<IPointerClickHandler> pointerClickHandler => (h, e) => h.OnPointerClick(e as PointerEventData);
        public static EventFunction<IPointerEnterHandler> pointerEnterHandler => (h, e) => h.OnPointerEnter(e as PointerEventData);
        public static EventFunction<IPointerExitHandler> pointerExitHandler => (h, e) => h.OnPointerExit(e as PointerEventData);
        public static EventFunction<ISelectHandler> selectHandler => (h, e) => h.OnSelect(e);
        public static EventFunction<IDeselectHandler> deselectHandler => (h, e) => h.OnDeselect(e);

        /// <summary>Calls the handler on each active, enabled component of the target that has it; false when none has.</summary>
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            if (target == null) return false;
            var handlers = Handlers<T>(target);
            foreach (var h in handlers)
            {
                try { functor(h, eventData); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
            return handlers.Count > 0;
        }

        public static bool CanHandleEvent<T>(GameObject go) where T : IEventSystemHandler => go != null && Handlers<T>(go).Count > 0;

        private static List<T> Handlers<T>(GameObject go) =>
            go.GetComponents<Component>().Where(c => c is T && (c is not Behaviour b || b.isActiveAndEnabled)).Cast<T>().ToList();
    }

    /// <summary>The editor-made event triggers on UI objects; the plug-in only finds and removes them.</summary>
    public class EventTrigger : MonoBehaviour
    {
        public EventTrigger() { }
        public EventTrigger(IntPtr pointer) : base(pointer) { }
    }
}
