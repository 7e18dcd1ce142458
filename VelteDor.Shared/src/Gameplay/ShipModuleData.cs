namespace VelteDor.Shared.Gameplay;

using System;
using System.Text.Json.Serialization;
using MessagePack;
using VelteDor.Shared;
using VelteDor.Shared.Items;

[Serializable]
public class ShipModuleData
{
    public ShipModuleData()
    {
    }

    /// <summary>
    /// Name of the module part.
    /// </summary>
    [Key(0)]
    public string PrefabName { get; set; } = string.Empty;

    /// <summary>Position and rotation of the module on the ship.</summary>
    [Key(1)]
    public float PosX;
    /// <summary>
    /// PosX, PosY and PosZ all carry the same key index.
    /// </summary>
    [Key(1)]
    public float PosY;
    [Key(1)]
    public float PosZ;
    /// <summary>
    /// Rotation is in the layout used for paint matching, volume and the scale cache key.
    /// </summary>
    public float RotX;
    public float RotY;
    public float RotZ;

    /// <summary>The module's size step (see ModuleSizeSteps).</summary>
    [Key(2)]
    public int Size { get; set; } = 1;

    /// <summary>
    /// Every colour channel starts at −1; a change in any of the five counts as a repaint.
    /// </summary>
    [Key(3)]
    public int ColorPrimary { get; set; } = -1;
    [Key(4)]
    public int ColorSecondary { get; set; } = -1;
    [Key(5)]
    public int ColorAccent { get; set; } = -1;
    [Key(6)]
    public int ColorFourth { get; set; } = -1;
    [Key(7)]
    public int ColorFifth { get; set; } = -1;

    public int SlotIndex { get; set; } = -1;

    public ShipModuleData Host { get; set; } = null;
}
