/*
 * Plain serializable holders for the landmark values read from JSON. Rear joins the three
 * threshold coordinates into one vector.
 */
using System;
using UnityEngine;

namespace EvdaVan;

[Serializable]
internal sealed class TrackLandmark
{
    public string name;
    public int unit;
    public float uPerSourceMeter;
}

[Serializable]
internal sealed class ElephantLandmarks
{
    public float rearThresholdX;
    public float rearThresholdY;
    public float rearThresholdZ;
    public float cargoFloorY;
    public float rearOpeningWidth;
    public float rearOpeningHeight;
    public float bodyWidth;
    public float frontZ;
    public float trackGroundY;
    public float rampHeight;
    public float rampWidth;
    public float rampDuration;
    public float rampOpenAngle;
    public float upperDeckY;
    /// <summary>
    /// Awake rejects the data unless this array holds exactly eight entries.
    /// </summary>
    public TrackLandmark[] tracks;

    internal Vector3 Rear => new Vector3(rearThresholdX, rearThresholdY, rearThresholdZ);
}
