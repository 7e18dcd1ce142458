/*
 * Adds an optional Subtype column of at most 32 characters to ItemDefinitions, and existing rows
 * get null; Down drops the column along with any values stored in it.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace VelteDor.Data.Migrations
{
	public class AddItemSubtype : Migration
	{
		protected override void Up(MigrationBuilder migrationBuilder)
		{
			migrationBuilder.AddColumn<string>(
				name: "Subtype",
				table: "ItemDefinitions",
				type: "character varying(32)",
				maxLength: 32,
				nullable: true);
		}

		protected override void Down(MigrationBuilder migrationBuilder)
		{
			migrationBuilder.DropColumn(
				name: "Subtype",
				table: "ItemDefinitions");
		}
	}
}
