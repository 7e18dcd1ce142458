/*
 * Adds a MetaTag column to inventory stacks, fills it from the BlueprintId field of each stack's
 * JSON CustomData, and widens the unique key so one storage can hold several stacks of the same
 * definition with different tags. The backfill runs between adding the column and rebuilding the
 * index. Down restores the two-column unique key and drops the column.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace VelteDor.Data.Migrations
{
    /// <inheritdoc />
    public class AddInventoryStackMetaTag : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable with an empty-string default, so every existing row
            // starts with '' and the backfill below only replaces that value.
            migrationBuilder.AddColumn<string>(
                name: "MetaTag",
                table: "InventoryStacks",
                type: "character varying(128)",
                maxLength: 128,
                nullable: false,
                defaultValue: "");

            // The PostgreSQL SQL casts CustomData to jsonb and copies BlueprintId as text; rows
            // with null CustomData or a missing or empty BlueprintId keep ''.
            migrationBuilder.Sql(
                "UPDATE \"InventoryStacks\"\r\n"
                + "SET \"MetaTag\" = (\"CustomData\"::jsonb ->> 'BlueprintId')\r\n"
                + "WHERE COALESCE(\"MetaTag\", '') = ''\r\n"
                + "  AND \"CustomData\" IS NOT NULL\r\n"
                + "  AND (\"CustomData\"::jsonb ->> 'BlueprintId') IS NOT NULL\r\n"
                + "  AND (\"CustomData\"::jsonb ->> 'BlueprintId') <> '';");

            migrationBuilder.DropIndex(
                name: "IX_InventoryStacks_StorageId_DefinitionId",
                table: "InventoryStacks");

            // With MetaTag in the key, two stacks may share StorageId and DefinitionId as long as
            // their tags differ.
            migrationBuilder.CreateIndex(
                name: "IX_InventoryStacks_StorageId_DefinitionId_MetaTag",
                table: "InventoryStacks",
                columns: new[] { "StorageId", "DefinitionId", "MetaTag" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_InventoryStacks_StorageId_DefinitionId_MetaTag",
                table: "InventoryStacks");

            // Recreating this stricter unique index fails if rows share StorageId and DefinitionId
            // and differ only by MetaTag.
            migrationBuilder.CreateIndex(
                name: "IX_InventoryStacks_StorageId_DefinitionId",
                table: "InventoryStacks",
                columns: new[] { "StorageId", "DefinitionId" },
                unique: true);

            migrationBuilder.DropColumn(
                name: "MetaTag",
                table: "InventoryStacks");
        }
    }
}
