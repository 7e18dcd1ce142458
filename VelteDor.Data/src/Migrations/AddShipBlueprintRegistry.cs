/*
 * Creates a registry table that pairs a generated integer BlueprintId with a text DnaString that
 * must be unique, then seeds one row. Down drops the table, which also removes the seeded row and
 * any rows added later.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace VelteDor.Data.Migrations
{
    public class AddShipBlueprintRegistry : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "ShipBlueprintRegistry",
                columns: table => new
                {
                    BlueprintId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", Npgsql.EntityFrameworkCore.PostgreSQL.Metadata.NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    DnaString = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ShipBlueprintRegistry", x => x.BlueprintId);
                });

            // This unique index must exist before the seed insert below, because ON CONFLICT
            // (DnaString) needs a unique index or constraint on that column to match against. With
            // the index in place, running the insert again adds no duplicate row.
            migrationBuilder.CreateIndex(
                name: "IX_ShipBlueprintRegistry_DnaString",
                table: "ShipBlueprintRegistry",
                column: "DnaString",
                unique: true);

            // Seed the original 3-component Shuttle One DNA
            migrationBuilder.Sql("INSERT INTO \"ShipBlueprintRegistry\" (\"DnaString\") VALUES ('Shuttle One|Basic Blaster,1,-0.5,0,0,0,-90|Basic Engine,0,0,-1.1,0,0,0') ON CONFLICT (\"DnaString\") DO NOTHING;");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(name: "ShipBlueprintRegistry");
        }
    }
}
