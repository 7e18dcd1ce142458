/*
 * Maps ship DNA strings to integer blueprint ids in the ShipBlueprintRegistry table and looks DNA
 * back up by id. Each call opens its own short-lived context from the factory. Grant data for a
 * blueprint template is built by registering the template DNA and wrapping the resulting id into
 * custom-data JSON.
 */
using System;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using VelteDor.Data;
using VelteDor.Data.Entities;
using VelteDor.Shared.Items;

namespace VelteDor.Server.Services;

/// <summary>
/// Registers DNA strings server-side and issues stable BlueprintIds.
/// Same DNA always returns the same BlueprintId (row is deduplicated by exact string).
/// </summary>
public class BlueprintRegistryService
{
    private readonly IDbContextFactory<GameAuthDbContext> _dbFactory;

    public BlueprintRegistryService(IDbContextFactory<GameAuthDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<int> RegisterOrGetAsync(string dna)
    {
        if (string.IsNullOrWhiteSpace(dna))
            throw new ArgumentException("DNA is required.", nameof(dna));

        await using var db = await _dbFactory.CreateDbContextAsync();

        // The lookup matches the exact DNA string. Any difference, even whitespace, produces a
        // separate row and id.
        var existing = await db.ShipBlueprintRegistry.AsNoTracking()
            .FirstOrDefaultAsync(b => b.DnaString == dna);
        if (existing != null)
            return existing.BlueprintId;

        var row = new ShipBlueprintRegistry { DnaString = dna };
        db.ShipBlueprintRegistry.Add(row);
        await db.SaveChangesAsync();
        // BlueprintId is read after SaveChangesAsync, once Entity Framework has filled in the key
        // the database generated.
        return row.BlueprintId;
    }

    public async Task<string?> GetDnaAsync(int blueprintId)
    {
        // Non-positive ids return null without opening a database context.
        if (blueprintId <= 0)
            return null;

        await using var db = await _dbFactory.CreateDbContextAsync();
        var row = await db.ShipBlueprintRegistry.AsNoTracking()
            .FirstOrDefaultAsync(b => b.BlueprintId == blueprintId);
        return row?.DnaString;
    }

    /// <summary>Registers BP template DNA and returns placed JSON with BlueprintId.</summary>
    public async Task<string?> TryCreateGrantCustomDataAsync(int definitionId)
    {
        var templateDna = BlueprintTemplates.GetTemplateDna(definitionId);
        // Definitions with no template DNA return null and register nothing.
        if (string.IsNullOrEmpty(templateDna))
            return null;

        var blueprintId = await RegisterOrGetAsync(templateDna);
        return BlueprintRegistryKeys.BuildCustomDataJson(blueprintId, templateDna);
    }
}
