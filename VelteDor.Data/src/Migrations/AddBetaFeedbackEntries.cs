/*
 * Migration that creates a PostgreSQL table of feedback entries keyed by a database-generated
 * integer, plus separate indexes on the creation timestamp and the read flag. Down drops the
 * table, which removes both indexes and every stored entry with it.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

namespace VelteDor.Data.Migrations
{
    /// <summary>
    /// Creates the <c>BetaFeedbackEntries</c> table that holds player feedback.
    /// </summary>
    public class AddBetaFeedbackEntries : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // FeedbackId is an identity-by-default column, so an insert that omits it gets the
            // next generated value, while an explicit value is still accepted. CreatedAtUtc falls
            // back to now() and IsRead to false when an insert leaves them out. AccountID is a
            // uuid, and no foreign key is declared on it here.
            migrationBuilder.CreateTable(
                name: "BetaFeedbackEntries",
                columns: table => new
                {
                    FeedbackId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", Npgsql.EntityFrameworkCore.PostgreSQL.Metadata.NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    AccountID = table.Column<Guid>(type: "uuid", nullable: false),
                    Username = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    Email = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    Message = table.Column<string>(type: "text", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, defaultValueSql: "now()"),
                    IsRead = table.Column<bool>(type: "boolean", nullable: false, defaultValue: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BetaFeedbackEntries", x => x.FeedbackId);
                });

            migrationBuilder.CreateIndex(
                name: "IX_BetaFeedbackEntries_CreatedAtUtc",
                table: "BetaFeedbackEntries",
                column: "CreatedAtUtc");

            migrationBuilder.CreateIndex(
                name: "IX_BetaFeedbackEntries_IsRead",
                table: "BetaFeedbackEntries",
                column: "IsRead");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(name: "BetaFeedbackEntries");
        }
    }
}
