/*
 * Adds a non-nullable real RadiationCapacity column to both ship_stats and frame_definitions, and
 * Down removes both columns.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace VelteDor.Data.Migrations
{
    /// <inheritdoc />
    public class AddRadiationCapacity : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows get 0 because the column is non-nullable with default 0f.
            migrationBuilder.AddColumn<float>(
                name: "RadiationCapacity",
                table: "ship_stats",
                type: "real",
                nullable: false,
                defaultValue: 0f);

            migrationBuilder.AddColumn<float>(
                name: "RadiationCapacity",
                table: "frame_definitions",
                type: "real",
                nullable: false,
                defaultValue: 0f);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the columns discards any stored capacities; a later Up restores them only
            // as 0.
            migrationBuilder.DropColumn(
                name: "RadiationCapacity",
                table: "ship_stats");

            migrationBuilder.DropColumn(
                name: "RadiationCapacity",
                table: "frame_definitions");
        }
    }
}
