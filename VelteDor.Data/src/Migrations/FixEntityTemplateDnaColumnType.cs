/*
 * Changes the storage type of entity_templates.DnaTemplateJson from jsonb to text while keeping it
 * nullable, and Down converts it back.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace VelteDor.Data.Migrations
{
    /// <inheritdoc />
    public class FixEntityTemplateDnaColumnType : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only the column type changes; the CLR type stays string and nulls remain allowed.
            migrationBuilder.AlterColumn<string>(
                name: "DnaTemplateJson",
                table: "entity_templates",
                type: "text",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "jsonb",
                oldNullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // PostgreSQL converts text to jsonb only when every stored value is valid JSON.
            migrationBuilder.AlterColumn<string>(
                name: "DnaTemplateJson",
                table: "entity_templates",
                type: "jsonb",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "text",
                oldNullable: true);
        }
    }
}
