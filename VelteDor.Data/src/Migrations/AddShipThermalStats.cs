/*
 * Adds non-null real columns for heat tracking to ship_stats and frame_definitions. Because each
 * new column has a default, existing rows are filled with that value instead of failing the NOT
 * NULL rule. ship_stats gets five columns, including Current_Heat and Net_Heat_Rate, while
 * frame_definitions gets only three. Down drops the same eight columns and their values.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace VelteDor.Data.Migrations
{
	public class AddShipThermalStats : Migration
	{
		protected override void Up(MigrationBuilder migrationBuilder)
		{
			// ShipStats Table Updates
			migrationBuilder.AddColumn<float>(
				name: "Thermal_Capacity",
				table: "ship_stats",
				type: "real",
				nullable: false,
				defaultValue: 1000f);

			migrationBuilder.AddColumn<float>(
				name: "Current_Heat",
				table: "ship_stats",
				type: "real",
				nullable: false,
				defaultValue: 0f);

			migrationBuilder.AddColumn<float>(
				name: "Heat_Generation_Rate",
				table: "ship_stats",
				type: "real",
				nullable: false,
				defaultValue: 0f);

			migrationBuilder.AddColumn<float>(
				name: "Cooling_Capacity_Rate",
				table: "ship_stats",
				type: "real",
				nullable: false,
				defaultValue: 20f);

			// The -20 default equals the Heat_Generation_Rate default of 0 minus the
			// Cooling_Capacity_Rate default of 20, so existing ship rows start with those three
			// defaults matching that difference.
			migrationBuilder.AddColumn<float>(
				name: "Net_Heat_Rate",
				table: "ship_stats",
				type: "real",
				nullable: false,
				defaultValue: -20f);

			// FrameDefinition Table Updates
			migrationBuilder.AddColumn<float>(
				name: "Thermal_Capacity",
				table: "frame_definitions",
				type: "real",
				nullable: false,
				defaultValue: 1000f);

			// The frame columns use the same defaults as the matching ship_stats columns (1000, 0
			// and 20), and frames get no Current_Heat or Net_Heat_Rate column.
			migrationBuilder.AddColumn<float>(
				name: "Heat_Generation_Rate",
				table: "frame_definitions",
				type: "real",
				nullable: false,
				defaultValue: 0f);

			migrationBuilder.AddColumn<float>(
				name: "Cooling_Capacity_Rate",
				table: "frame_definitions",
				type: "real",
				nullable: false,
				defaultValue: 20f);
		}

		protected override void Down(MigrationBuilder migrationBuilder)
		{
			// The columns are dropped one at a time in the order Up added them, and dropping them
			// discards any heat values written since Up ran.
			migrationBuilder.DropColumn(name: "Thermal_Capacity", table: "ship_stats");
			migrationBuilder.DropColumn(name: "Current_Heat", table: "ship_stats");
			migrationBuilder.DropColumn(name: "Heat_Generation_Rate", table: "ship_stats");
			migrationBuilder.DropColumn(name: "Cooling_Capacity_Rate", table: "ship_stats");
			migrationBuilder.DropColumn(name: "Net_Heat_Rate", table: "ship_stats");

			migrationBuilder.DropColumn(name: "Thermal_Capacity", table: "frame_definitions");
			migrationBuilder.DropColumn(name: "Heat_Generation_Rate", table: "frame_definitions");
			migrationBuilder.DropColumn(name: "Cooling_Capacity_Rate", table: "frame_definitions");
		}
	}
}
