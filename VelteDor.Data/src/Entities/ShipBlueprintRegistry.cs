/*
 * Blueprint row that pairs an integer id with a DNA string.
 */
namespace VelteDor.Data.Entities;

public class ShipBlueprintRegistry
{
    public int BlueprintId { get; set; }
    public string DnaString { get; set; } = string.Empty;
}
