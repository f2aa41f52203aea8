/*
 * State of one farm plot: the crop, its growth in seconds, and UTC timestamps.
 */
using System;
using FishNet;
using UnityEngine;

public class FarmPlotRecord
{
    public int Plot;
    public string Crop = "";
    public double GrowthSeconds;
    public DateTime UpdatedUtc;
    public DateTime WateredUntilUtc;
}
