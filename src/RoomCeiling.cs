using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A room's ceiling renderer, registered while enabled so it can be found
/// and hidden.
/// </summary>
public class RoomCeiling : MonoBehaviour
{
    public static readonly List<Renderer> All = new();

    private Renderer _renderer;

    private void OnEnable()
    {
        // Only objects with a Renderer are listed; others are skipped.
        if (TryGetComponent(out _renderer)) All.Add(_renderer);
    }

    private void OnDisable()
    {
        // Removing a null or absent renderer is harmless, so disabling without a Renderer is fine.
        All.Remove(_renderer);
    }
}
