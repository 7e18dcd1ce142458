using Microsoft.EntityFrameworkCore;
using VelteDor.Data;

namespace VelteDor.Auth.Services;

/// <summary>
/// Reads the Access Pass flag off <c>Accounts.HasAccessPass</c>.
///
/// An empty id, a missing row, or a failure to read the table all come back as
/// false rather than throwing, so a failed lookup never fails a login.
/// </summary>
public static class AccessPassLookup
{
    public static async Task<bool> HasAccessPassAsync(GameAuthDbContext db, Guid accountId)
    {
        // Guid.Empty never names a real row, so no query is sent for it.
        if (accountId == Guid.Empty)
        {
            return false;
        }

        try
        {
            var rows = await db.Database
                .SqlQuery<bool>($@"SELECT ""HasAccessPass"" FROM ""Accounts"" WHERE ""AccountId"" = {accountId}")
                .ToListAsync();

            // An unknown account returns no rows and reads as false; only the first row is used.
            return rows.Count > 0 && rows[0];
        }
        catch (Exception ex)
        {
            Console.WriteLine("[AccessPass] Could not read the Access Pass flag ("
                + ex.GetBaseException().Message + "). Treating it as absent.");
            return false;
        }
    }
}
