/*
 * Enabled coops register in a static list, and Near returns the first listed coop within range, or
 * null.
 */
using System.Collections.Generic;
using UnityEngine;

public class HenCoop : MonoBehaviour
{
    [SerializeField]
    float _radius = 1.6f;

    public float Radius => this._radius;

    static readonly List<HenCoop> Coops = new List<HenCoop>();

    void OnEnable() => Coops.Add(this);

    void OnDisable() => Coops.Remove(this);

    public static HenCoop Near(Vector3 position, float range)
    {
        foreach (HenCoop coop in Coops)
        {
            // Compares squared lengths, so no square root: a range of 2 accepts up to 4.
            if (coop != null && (coop.transform.position - position).sqrMagnitude <= range * range)
            {
                return coop;
            }
        }
        return null;
    }
}
