/*
 * Maps ship scale classes to and from short uppercase codes and to visual size multipliers. S is
 * the fallback for values outside the enum and for text that cannot be parsed.
 */
namespace VelteDor.Shared.Gameplay;

public static class ShipScaleUtility
{
    public const string MetaPrefix = "~s:";

    public static ShipScaleClass DefaultScale => ShipScaleClass.S;

    public static string ToCode(ShipScaleClass scale) => scale switch
    {
        ShipScaleClass.S => "S",
        ShipScaleClass.M => "M",
        ShipScaleClass.L => "L",
        ShipScaleClass.XL => "XL",
        ShipScaleClass.XXL => "XXL",
        _ => "S"
    };

    /// <summary>
    /// Trims and upper-cases the input invariantly, so " xl " parses as XL. On null, blank or
    /// unknown text it returns false and leaves scale at S.
    /// </summary>
    public static bool TryParse(string? code, out ShipScaleClass scale)
    {
        scale = DefaultScale;
        if (string.IsNullOrWhiteSpace(code))
            return false;

        switch (code.Trim().ToUpperInvariant())
        {
            case "S":
                scale = ShipScaleClass.S;
                return true;
            case "M":
                scale = ShipScaleClass.M;
                return true;
            case "L":
                scale = ShipScaleClass.L;
                return true;
            case "XL":
                scale = ShipScaleClass.XL;
                return true;
            case "XXL":
                scale = ShipScaleClass.XXL;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Only the trimmed name "Shuttle One", matched exactly and case-sensitively, yields S. Every
    /// other name, including null, yields M.
    /// </summary>
    public static ShipScaleClass GetDefaultForFrame(string? frameName)
    {
        if (string.Equals(frameName?.Trim(), "Shuttle One", StringComparison.Ordinal))
            return ShipScaleClass.S;
        return ShipScaleClass.M;
    }

    /// <summary>
    /// Multipliers grow with the class, so XL gives 2.0 and XXL gives 2.5. Values outside the enum
    /// fall back to 1.0.
    /// </summary>
    public static float GetVisualMultiplier(ShipScaleClass scale) => scale switch
    {
        ShipScaleClass.S => 1.0f,
        ShipScaleClass.M => 1.25f,
        ShipScaleClass.L => 1.5f,
        ShipScaleClass.XL => 2.0f,
        ShipScaleClass.XXL => 2.5f,
        _ => 1.0f
    };
}
