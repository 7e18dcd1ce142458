/*
 * EF Core migration whose Up and Down mirror each other: Up adds the column and then its index,
 * and Down removes the index and then the column. A rollback therefore restores the earlier
 * Accounts schema, but any expiry values stored in the column are lost.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

namespace VelteDor.Data.Migrations
{
    /// <summary>
    /// Adds the nullable <c>RoleExpiresAt</c> column to <c>Accounts</c>
    /// together with an index on it.
    /// </summary>
    public class AddAccountRoleExpiresAt : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so existing Accounts rows need no default and read as null
            // until a value is written.
            migrationBuilder.AddColumn<DateTime>(
                name: "RoleExpiresAt",
                table: "Accounts",
                type: "timestamp with time zone",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_Accounts_RoleExpiresAt",
                table: "Accounts",
                column: "RoleExpiresAt");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(name: "IX_Accounts_RoleExpiresAt", table: "Accounts");
            migrationBuilder.DropColumn(name: "RoleExpiresAt", table: "Accounts");
        }
    }
}
