/*
 * Splits heat generation in the schema: Up renames the existing rate column to a passive column in
 * ship_stats and frame_definitions and adds an active rate column to ship_stats only, and Down
 * undoes these steps in reverse order.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace VelteDor.Data.Migrations
{
    /// <inheritdoc />
    public class SplitHeatGenerationRate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Renaming instead of dropping keeps each row's stored rate, which now serves as its
            // passive value.
            migrationBuilder.RenameColumn(
                name: "Heat_Generation_Rate",
                table: "ship_stats",
                newName: "Heat_Generation_Passive");

            migrationBuilder.RenameColumn(
                name: "Heat_Generation_Rate",
                table: "frame_definitions",
                newName: "Heat_Generation_Passive");

            // Non-nullable with default 0, so existing ship_stats rows get a value when the column
            // is added.
            migrationBuilder.AddColumn<float>(
                name: "Active_Heat_Generation_Rate",
                table: "ship_stats",
                type: "real",
                nullable: false,
                defaultValue: 0f);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Any active rates stored after Up are lost here.
            migrationBuilder.DropColumn(
                name: "Active_Heat_Generation_Rate",
                table: "ship_stats");

            // Restores the old name with its values intact.
            migrationBuilder.RenameColumn(
                name: "Heat_Generation_Passive",
                table: "ship_stats",
                newName: "Heat_Generation_Rate");

            migrationBuilder.RenameColumn(
                name: "Heat_Generation_Passive",
                table: "frame_definitions",
                newName: "Heat_Generation_Rate");
        }
    }
}
