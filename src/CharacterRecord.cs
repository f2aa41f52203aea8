/*
 * Serializable data for one character of an account. Position is only meaningful when HasPosition
 * is true.
 */
using System;
using UnityEngine;

[Serializable]
public class CharacterRecord
{
    public string Id;
    public string AccountName;
    public string CharacterName;
    public int ClassIndex;
    public int ColorIndex;
    public bool HasPosition;
    public Vector3 Position;
    public string Appearance = string.Empty;
    public string CreatedUtc;

    public string ChickenName = string.Empty;
}
