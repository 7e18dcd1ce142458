/*
 * Stores accumulated wear for one installed part on an account's ship slot; the three-column
 * composite key allows one row for each account, slot and part combination.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace VelteDor.Data.Entities;

[Table("ship_part_wear")]
[PrimaryKey(nameof(AccountId), nameof(ShipSlotId), nameof(PartKey))]
public class ShipPartWear
{
    public Guid AccountId { get; set; }
    public int ShipSlotId { get; set; }

    /// <summary>
    /// Identity of the installed fixture or module.
    /// </summary>
    [MaxLength(120)]
    public string PartKey { get; set; } = string.Empty;

    public double WornMinutes { get; set; }
}
