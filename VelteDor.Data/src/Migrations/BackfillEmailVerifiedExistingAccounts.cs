/*
 * A one-way data backfill: Down is empty, so rolling back leaves the flags set.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace VelteDor.Data.Migrations
{
    /// <inheritdoc />
    /// <remarks>
    /// Marks all existing rows in <c>Accounts</c> as email-verified.
    /// </remarks>
    public class BackfillEmailVerifiedExistingAccounts : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only rows that are currently FALSE are written, and a NULL value fails "= FALSE", so
            // it stays NULL.
            migrationBuilder.Sql(
                """
                UPDATE "Accounts"
                SET "EmailVerified" = TRUE
                WHERE "EmailVerified" = FALSE;
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
