/*
 * Persists entities injected by the GM in the WorldSpawnedEntities table through EF Core and maps
 * each row to and from a GmSpawnedEntityRecord. LoadAllAsync reads every row, then fetches the
 * matching entity templates in one extra query to fill in behaviour, combat style, ammo inventory
 * and display name, none of which the row stores. Every method opens its own context from the
 * factory and disposes it before returning, so no tracked entity survives between calls. ToRecord
 * and ApplyRecord mirror each other: each WorldPos is split into cell and offset columns, and
 * blank drop table or DNA strings become null in the database and come back as empty strings.
 */
using Microsoft.EntityFrameworkCore;
using VelteDor.Data;
using VelteDor.Data.Entities;
using VelteDor.Shared.World;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace VelteDor.Server.Services
{
    /// <summary>
    /// Persistance des entités injectées par le GM (vaisseaux, mines, …).
    /// Les entités sont rechargées au démarrage du serveur pour que les runs
    /// de test restent cohérents entre les redémarrages.
    /// </summary>
    public sealed class WorldSpawnedEntityRepository
    {
        /// <summary>
        /// Each method creates and disposes its own context from this factory, so no DbContext
        /// outlives a single call.
        /// </summary>
        private readonly IDbContextFactory<GameAuthDbContext> _dbFactory;

        // entity_id démarre toujours au-dessus de cette borne pour ne jamais
        // collisionner avec les entités marine (1) ou autres fixes.
        private const int EntityIdStart = 2_000_001;

        public WorldSpawnedEntityRepository(IDbContextFactory<GameAuthDbContext> dbFactory)
        {
            _dbFactory = dbFactory;
        }

        public async Task<List<GmSpawnedEntityRecord>> LoadAllAsync()
        {
            // The context lives only for this load; rows are read with AsNoTracking because they
            // are only mapped into records and never saved back.
            await using var db = await _dbFactory.CreateDbContextAsync();

            // Charger toutes les entités spawnées
            var rows = await db.WorldSpawnedEntities.AsNoTracking().ToListAsync();
            
            // Returns before building the template query when the table is empty.
            if (rows.Count == 0)
                return new List<GmSpawnedEntityRecord>();

            // Collecter tous les template_ids uniques depuis les entités chargées
            var templateIds = rows.Select(r => r.TemplateId).Distinct().ToList();
            
            // Charger en une seule fois les templates correspondants
            var templates = await db.EntityTemplates
                .AsNoTracking()
                .Where(t => templateIds.Contains(t.EntityId))
                .Select(t => new
                {
                    t.EntityId,
                    t.Name,
                    t.NpcBehaviorType,
                    t.CombatStyle,
                    t.AmmoInventoryJson,
                })
                .ToDictionaryAsync(t => t.EntityId);

            // Log: if any template no longer exists we still restore the NPC,
            // but it carries no ammo and keeps the default (peaceful/idle)
            // behaviour — flag the template_id so the admin can fix it.
            var missingTemplates = templateIds.Where(id => !templates.ContainsKey(id)).ToList();
            // A row whose TemplateId has no template is still restored; the missing ids are only
            // logged, once each, since templateIds is already distinct.
            if (missingTemplates.Count > 0)
            {
                Console.WriteLine($"[WorldSpawnedEntity] Template(s) {string.Join(", ", missingTemplates)} "
                    + "no longer exist: the NPCs restored from them carry no ammo and keep "
                    + "the default behaviour.");
            }

            // Mapper les résultats en mémoire avec les infos des templates
            return rows.Select(row =>
            {
                // When the template is missing, template stays null and every template?. access
                // below passes null.
                templates.TryGetValue(row.TemplateId, out var template);
                
                var record = ToRecord(
                    row, 
                    template?.NpcBehaviorType, 
                    template?.CombatStyle,
                    template?.AmmoInventoryJson);
                    
                // Utiliser le nom du template ou l'ID du template comme fallback
                if (!string.IsNullOrWhiteSpace(template?.Name))
                {
                    // The name is trimmed; a null, empty or whitespace-only name falls through to
                    // the raw TemplateId instead.
                    record.DisplayName = template.Name.Trim();
                }
                else
                {
                    record.DisplayName = row.TemplateId;
                }
                
                return record;
            }).ToList();
        }

        /// <summary>
        /// Returns the highest stored EntityId, or EntityIdStart - 1 (2,000,000) when the table is
        /// empty.
        /// </summary>
        public async Task<int> GetMaxEntityIdAsync()
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            // Casting to int? makes MaxAsync yield null on an empty table instead of throwing,
            // which the fallback below relies on.
            var max = await db.WorldSpawnedEntities.MaxAsync(s => (int?)s.EntityId);
            return max ?? (EntityIdStart - 1);
        }

        /// <summary>
        /// The EntityId is copied from the record by ApplyRecord, so the caller must have chosen a
        /// free id, for example one above GetMaxEntityIdAsync.
        /// </summary>
        public async Task InsertAsync(GmSpawnedEntityRecord record)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            db.WorldSpawnedEntities.Add(ToEntity(record));
            await db.SaveChangesAsync();
        }

        public async Task UpdateAsync(GmSpawnedEntityRecord record)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            // FindAsync looks the row up by its key, here EntityId.
            var existing = await db.WorldSpawnedEntities.FindAsync(record.EntityId);
            // An update for an id that is not stored does nothing: no row is inserted and no error
            // is raised.
            if (existing is null) return;

            // ApplyRecord overwrites every column from the record, including TemplateId and the
            // origin position, not only the fields that changed.
            ApplyRecord(existing, record);
            await db.SaveChangesAsync();
        }

        public async Task UpdateManyAsync(IEnumerable<GmSpawnedEntityRecord> records)
        {
            // The ids are gathered first so a single query loads every affected row; an empty
            // input returns without opening a context.
            var idList = records.Select(r => r.EntityId).ToList();
            if (idList.Count == 0) return;

            await using var db = await _dbFactory.CreateDbContextAsync();
            var rows = await db.WorldSpawnedEntities
                .Where(s => idList.Contains(s.EntityId))
                .ToListAsync();

            // ToDictionary throws if two records share an EntityId; records whose id has no stored
            // row are skipped, not inserted.
            var byId = records.ToDictionary(r => r.EntityId);
            foreach (var row in rows)
            {
                if (byId.TryGetValue(row.EntityId, out var rec))
                    ApplyRecord(row, rec);
            }

            // All changed rows are written in one SaveChangesAsync call.
            await db.SaveChangesAsync();
        }

        public async Task DeleteAsync(int entityId)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            var existing = await db.WorldSpawnedEntities.FindAsync(entityId);
            // Deleting an unknown id is a no-op.
            if (existing is null) return;
            db.WorldSpawnedEntities.Remove(existing);
            await db.SaveChangesAsync();
        }

        public async Task DeleteAllAsync()
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            // ExecuteDeleteAsync sends one bulk DELETE straight to the database without loading
            // the rows, so no SaveChangesAsync is needed.
            await db.WorldSpawnedEntities.ExecuteDeleteAsync();
        }

        /// <summary>
        /// Builds the in-memory record from a stored row plus the three template fields, which
        /// LoadAllAsync supplies or leaves null when the template is missing.
        /// </summary>
        private static GmSpawnedEntityRecord ToRecord(
            WorldSpawnedEntity row,
            string? behavior,
            string? combatStyle,
            string? ammoInventoryJson)
        {
            // Each WorldPos is rebuilt from its three cell columns and three offset columns, the
            // inverse of the Cx/Ox split in ApplyRecord.
            return new GmSpawnedEntityRecord
            {
                EntityId            = row.EntityId,
                TemplateId          = row.TemplateId,
                SectorId            = row.SectorId,
                SpawnedByPlayerId   = row.SpawnedByPlayerId,
                SpawnedAtUtc        = row.SpawnedAtUtc,
                DespawnAtUtc        = row.DespawnAtUtc,
                RespawnDelaySeconds = row.RespawnDelaySeconds,
                OriginPosition      = WorldPos.FromCell(
                    row.OriginCellX, row.OriginCellY, row.OriginCellZ,
                    row.OriginPosX,  row.OriginPosY,  row.OriginPosZ),
                Position            = WorldPos.FromCell(
                    row.CellX, row.CellY, row.CellZ,
                    row.PosX,  row.PosY,  row.PosZ),
                Velocity            = new Shared.Protocol.Vec3f
                {
                    X = row.VelX, Y = row.VelY, Z = row.VelZ
                },
                Rotation            = new Shared.Protocol.Quatf
                {
                    X = row.RotX, Y = row.RotY, Z = row.RotZ, W = row.RotW
                },
                StructureMax     = row.StructureMax,
                StructureCurrent = row.StructureCurrent,
                ShieldMax        = row.ShieldMax,
                ShieldCurrent    = row.ShieldCurrent,
                DropTableId      = row.DropTableId ?? string.Empty,
                ShipDna          = row.ShipDna ?? string.Empty,
                IsActive         = row.IsActive,
                RespawnAtUtc     = row.RespawnAtUtc,
                Behavior         = GmSpawnedEntityRegistry.ParseBehavior(behavior),
                CombatStyle      = GmSpawnedEntityRegistry.ParseCombatStyle(combatStyle),
                AmmoInventory    = GmDropDestructionAdminService.ParseAmmoInventory(ammoInventoryJson),
            };
        }

        /// <summary>
        /// A new entity receives every field through the same mapping that UpdateAsync uses, so
        /// inserts and updates store identical columns.
        /// </summary>
        private static WorldSpawnedEntity ToEntity(GmSpawnedEntityRecord record)
            => ApplyRecord(new WorldSpawnedEntity(), record);

        /// <summary>
        /// Returns the same entity it was given, which lets ToEntity stay a single expression.
        /// </summary>
        private static WorldSpawnedEntity ApplyRecord(
            WorldSpawnedEntity entity, GmSpawnedEntityRecord record)
        {
            entity.EntityId            = record.EntityId;
            entity.TemplateId          = record.TemplateId;
            entity.SectorId            = record.SectorId;
            entity.SpawnedByPlayerId   = record.SpawnedByPlayerId;
            entity.SpawnedAtUtc        = record.SpawnedAtUtc;
            entity.DespawnAtUtc        = record.DespawnAtUtc;
            entity.RespawnDelaySeconds = record.RespawnDelaySeconds;
            // Origin and current position are each stored as cell indices plus an offset inside
            // the cell, read from the WorldPos Cx..Cz and Ox..Oz members.
            entity.OriginCellX         = record.OriginPosition.Cx;
            entity.OriginCellY         = record.OriginPosition.Cy;
            entity.OriginCellZ         = record.OriginPosition.Cz;
            entity.OriginPosX          = record.OriginPosition.Ox;
            entity.OriginPosY          = record.OriginPosition.Oy;
            entity.OriginPosZ          = record.OriginPosition.Oz;
            entity.CellX               = record.Position.Cx;
            entity.CellY               = record.Position.Cy;
            entity.CellZ               = record.Position.Cz;
            entity.PosX                = record.Position.Ox;
            entity.PosY                = record.Position.Oy;
            entity.PosZ                = record.Position.Oz;
            entity.VelX                = record.Velocity.X;
            entity.VelY                = record.Velocity.Y;
            entity.VelZ                = record.Velocity.Z;
            entity.RotX                = record.Rotation.X;
            entity.RotY                = record.Rotation.Y;
            entity.RotZ                = record.Rotation.Z;
            entity.RotW                = record.Rotation.W;
            entity.StructureMax        = record.StructureMax;
            entity.StructureCurrent    = record.StructureCurrent;
            entity.ShieldMax           = record.ShieldMax;
            entity.ShieldCurrent       = record.ShieldCurrent;
            // A blank or whitespace-only DropTableId is stored as null; ToRecord turns null back
            // into an empty string, so "  " comes back as "".
            entity.DropTableId         = string.IsNullOrWhiteSpace(record.DropTableId)
                ? null : record.DropTableId;
            entity.ShipDna             = string.IsNullOrWhiteSpace(record.ShipDna)
                ? null : record.ShipDna;
            // IsActive and RespawnAtUtc are saved alongside position and health, so a record
            // written between despawn and respawn keeps its pending respawn time.
            entity.IsActive            = record.IsActive;
            entity.RespawnAtUtc        = record.RespawnAtUtc;
            return entity;
        }
    }
}
