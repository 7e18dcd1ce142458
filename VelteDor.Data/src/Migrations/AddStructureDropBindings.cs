/*
 * Creates a structure_drop_bindings table that maps a prefab name to a drop table, copies the
 * structure-related drop table links out of entity_templates into it, and then deletes those
 * template rows. The copy has to run before the delete, because the delete removes the rows it
 * reads from. Down drops the new table only and does not recreate the deleted entity_templates
 * rows.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace VelteDor.Data.Migrations
{
    /// <inheritdoc />
    public class AddStructureDropBindings : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each binding's DropTableId must match an existing drop_tables row, so a template
            // pointing at an unknown id makes the copy below fail, and the migration fails with
            // it.
            migrationBuilder.CreateTable(
                name: "structure_drop_bindings",
                columns: table => new
                {
                    PrefabName = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    DropTableId = table.Column<string>(type: "character varying(9)", maxLength: 9, nullable: false)
                },
                constraints: table =>
                {
                    // Keying on PrefabName allows one drop table per prefab, which is why the copy
                    // below keeps one row per name when several template rows share a name.
                    table.PrimaryKey("PK_structure_drop_bindings", x => x.PrefabName);
                    // With cascade, deleting a drop table also deletes every prefab binding that
                    // points at it.
                    table.ForeignKey(
                        name: "FK_structure_drop_bindings_drop_tables_DropTableId",
                        column: x => x.DropTableId,
                        principalTable: "drop_tables",
                        principalColumn: "DropTableId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Indexes the foreign key column so that lookups and cascade deletes from drop_tables
            // don't scan the whole bindings table.
            migrationBuilder.CreateIndex(
                name: "IX_structure_drop_bindings_DropTableId",
                table: "structure_drop_bindings",
                column: "DropTableId");

            // Move all structure-to-drop-table mappings out of entity_templates into
            // structure_drop_bindings, then remove those structure rows from entity_templates.
            migrationBuilder.Sql(@"INSERT INTO structure_drop_bindings (""PrefabName"", ""DropTableId"")
SELECT DISTINCT ON (""Name"") ""Name"", ""DropTableId""
FROM entity_templates
WHERE ""DropTableId"" IS NOT NULL
  AND TRIM(""DropTableId"") <> ''
  AND (
    ""Description"" LIKE 'Structure:%'
    OR ""Name"" ILIKE 'Practice Target%'
  )
ORDER BY ""Name""
ON CONFLICT (""PrefabName"") DO UPDATE
SET ""DropTableId"" = EXCLUDED.""DropTableId"";", suppressTransaction: false);

            // Uses the same name and description filter as the copy, but also deletes matching
            // rows that have a null or blank DropTableId, which were never copied. LIKE is
            // case-sensitive and ILIKE is not, so "practice target 2" is removed but a description
            // of "structure: wall" is kept.
            migrationBuilder.Sql(@"DELETE FROM entity_templates
WHERE ""Description"" LIKE 'Structure:%'
   OR ""Name"" ILIKE 'Practice Target%';", suppressTransaction: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops the bindings along with their index and foreign key.
            migrationBuilder.DropTable(
                name: "structure_drop_bindings");
        }
    }
}
