using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// One drag for the whole client, so an ability can be lifted from a hotbar slot or a list
/// and dropped onto any hotbar slot; dropping a slot's ability elsewhere clears that slot.
/// </summary>
public static class AbilityDrag
{
    private static VisualElement _root;
    private static Label _ghost;
    private static string _id;
    private static int _fromSlot = -1;

    public static bool Active => _id != null;

    public static void Begin(VisualElement root, string abilityId, Vector2 position, int fromSlot = -1)
    {
        if (root == null || !AbilityCatalog.TryGet(abilityId, out AbilityCatalog.Ability ability)) return;
        // Ends any drag in progress so only one ghost and one set of handlers exist.
        End();
        _root = root;
        _id = abilityId;
        _fromSlot = fromSlot;
        // Ignoring picking keeps the ghost from being the target under the pointer, so slot lookup
        // sees what lies beneath it.
        _ghost = new Label(ability.Name) { pickingMode = PickingMode.Ignore };
        _ghost.AddToClassList("ability-drag");
        root.Add(_ghost);
        Move(position);
        // TrickleDown sees pointer events on the root before child elements handle them.
        root.RegisterCallback<PointerMoveEvent>(OnMove, TrickleDown.TrickleDown);
        root.RegisterCallback<PointerUpEvent>(OnUp, TrickleDown.TrickleDown);
    }

    private static void Move(Vector2 position)
    {
        if (_ghost == null) return;
        _ghost.style.left = position.x - 50;   // centered under the cursor
        _ghost.style.top = position.y - 18;
    }

    private static void OnMove(PointerMoveEvent e) => Move(e.position);

    private static void OnUp(PointerUpEvent e)
    {
        if (_id == null) return;
        int slot = AbilityBar.SlotAt(e.position);
        // Dropping outside the bar clears the source slot only when the drag came from a slot; a
        // drag from a list just ends.
        if (slot >= 0) HotbarLayout.Place(slot, _id, _fromSlot);
        else if (_fromSlot >= 0) HotbarLayout.Clear(_fromSlot);
        End();
        e.StopPropagation();   // a drop on a slot is never a click
    }

    private static void End()
    {
        if (_root != null)
        {
            // Removing must pass the same TrickleDown phase used when registering, or the handlers
            // stay attached.
            _root.UnregisterCallback<PointerMoveEvent>(OnMove, TrickleDown.TrickleDown);
            _root.UnregisterCallback<PointerUpEvent>(OnUp, TrickleDown.TrickleDown);
        }
        _ghost?.RemoveFromHierarchy();
        _ghost = null;
        _id = null;
        _fromSlot = -1;
    }
}
