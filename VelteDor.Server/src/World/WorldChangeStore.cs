using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using VelteDor.Data;
using VelteDor.Data.Entities;
using VelteDor.Shared.World;

namespace VelteDor.Server.World;

/// <summary>
/// Persistent world edits - anything that changes an indexed address after
/// generation.
///
/// Loaded once at startup into per-cell lists, so an edited cell comes back as
/// it was left rather than regenerating from the seed.
///
/// <b>Why a revision counter, not a timestamp.</b> Clients ask "what changed
/// since cell X revision N" and receive only the newer rows. Bumping the cell's
/// revision on every write - including a removal - means a client still picks
/// the removal up on its next request.
/// </summary>
public sealed class WorldChangeStore
{
    private readonly IDbContextFactory<GameAuthDbContext> _dbFactory;
    /// <summary>
    /// Started once by LoadAsync; writes queued before that wait in the queue until it runs.
    /// </summary>
    private Task? _writer;
    private volatile bool _loaded;
    private volatile bool _writeInFlight;
    private volatile bool _flushTimeoutAnnounced;

    /// <summary>
    /// Raised when a change is applied, with the cell key and the change
    /// carrying its new revision.
    /// </summary>
    public event Action<string, WorldChange>? Changed;

    /// <summary>
    /// Raised when a cell's change list is cleared - by a wipe or by expiry -
    /// with the revision to tell clients it is now at, so a connection that is
    /// still streaming that cell can regenerate it rather than hold an edit the
    /// server has forgotten.
    /// </summary>
    public event Action<string, long>? CellReset;

    // Guards the dictionaries that serve the reader threads. The pending queue
    // below is a separate structure with its own synchronisation.
    private readonly object _lock = new object();
    private readonly Dictionary<string, List<WorldChange>> _byCell =
        new Dictionary<string, List<WorldChange>>();
    private readonly Dictionary<string, long> _revisions =
        new Dictionary<string, long>();

    // Database writes go through a single background drain rather than
    // fire-and-forget per edit. Two reasons:
    //   1. Ordering. An edit and a later removal on the same cell must reach
    //      the database in the order they happened, or a restart can bring
    //      back a change that was removed.
    //   2. Visibility. A fire-and-forget task that fails does so unobserved;
    //      the drain logs every failure.
    private readonly BlockingCollection<PendingWrite> _pending =
        new BlockingCollection<PendingWrite>(new ConcurrentQueue<PendingWrite>());

    public WorldChangeStore(IDbContextFactory<GameAuthDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// Replaces the in-memory state wholesale, so edits applied before loading are dropped from
    /// memory though still queued for the database.
    /// </summary>
    public async Task LoadAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        if (_writer == null)
            _writer = Task.Run(DrainAsync);

        using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        // Ordered by id so each cell's list comes back in insertion order, which GetCell promises.
        var changes = await db.WorldChanges
            .OrderBy(c => c.Id)
            .ToListAsync(cancellationToken);
        var revisions = await db.WorldCellRevisions.ToListAsync(cancellationToken);

        lock (_lock)
        {
            _byCell.Clear();
            _revisions.Clear();

            foreach (var c in changes)
            {
                if (!_byCell.TryGetValue(c.CellKey, out var list))
                {
                    list = new List<WorldChange>();
                    _byCell[c.CellKey] = list;
                }
                list.Add(c);
            }
            // Revisions come from their own table, not the change rows, so a cell whose changes
            // all expired still keeps its bumped revision.
            foreach (var r in revisions) _revisions[r.CellKey] = r.Revision;

            _loaded = true;
        }

        Console.WriteLine($"[WorldChangeStore] Loaded {changes.Count} change(s) across {_byCell.Count} cell(s)" +
                          $", {revisions.Count} revision row(s)");
    }

    public bool IsLoaded { get { lock (_lock) return _loaded; } }

    /// <summary>Applies a change to memory, bumps the cell revision, and queues
    /// the database write behind any earlier ones. Returns the new revision.
    /// Safe from any thread.</summary>
    public long Apply(string cellKey, string addressKey, WorldChangeKind kind,
                      string payloadJson, DateTime? expiresUtc = null)
    {
        if (string.IsNullOrWhiteSpace(cellKey))
            throw new ArgumentException("cellKey is required", nameof(cellKey));
        if (string.IsNullOrWhiteSpace(addressKey))
            throw new ArgumentException("addressKey is required", nameof(addressKey));
        WarnIfNotLoaded();

        // A blank payload is stored as an empty JSON object, not the empty
        // string, so it is still valid JSON.
        var change = new WorldChange
        {
            CellKey = cellKey,
            AddressKey = addressKey,
            Kind = (int)kind,
            Payload = string.IsNullOrWhiteSpace(payloadJson) ? "{}" : payloadJson,
            ExpiresUtc = expiresUtc,
            CreatedUtc = DateTime.UtcNow
        };

        long revision;
        lock (_lock)
        {
            // The revision is taken and the change added under one lock, so revisions within a
            // cell are strictly increasing in list order.
            revision = NextRevisionLocked(cellKey);
            change.Revision = revision;

            if (!_byCell.TryGetValue(cellKey, out var list))
            {
                list = new List<WorldChange>();
                _byCell[cellKey] = list;
            }
            list.Add(change);

            // Queued under the same lock as the revision, so the single drain writes a cell's
            // revisions in increasing order.
            _pending.Add(new PendingWrite { Insert = change, CellKey = cellKey, Revision = revision });
        }

        // Raised on the calling thread after the lock is released, so handlers may call back into
        // this store.
        Changed?.Invoke(cellKey, change);
        return revision;
    }

    /// <summary>All changes for a cell, in application order. Empty when the
    /// cell is unchanged from a pure seed build.</summary>
    public IReadOnlyList<WorldChange> GetCell(string cellKey)
    {
        WarnIfNotLoaded();
        lock (_lock)
        {
            // A copy is returned so the caller can iterate while other threads apply changes.
            return _byCell.TryGetValue(cellKey, out var list)
                ? list.ToArray()
                : Array.Empty<WorldChange>();
        }
    }

    /// <summary>Changes newer than <paramref name="sinceRevision"/>. This is the
    /// client's streaming path; <c>-1</c> means "give me everything".</summary>
    public IReadOnlyList<WorldChange> GetCellSince(string cellKey, long sinceRevision)
    {
        WarnIfNotLoaded();
        lock (_lock)
        {
            if (!_byCell.TryGetValue(cellKey, out var list))
                return Array.Empty<WorldChange>();

            var delta = new List<WorldChange>();
            for (int i = 0; i < list.Count; i++)
                if (list[i].Revision > sinceRevision) delta.Add(list[i]);
            return delta;
        }
    }

    /// <summary>0 for a cell that has never been edited.</summary>
    public long GetRevision(string cellKey)
    {
        lock (_lock)
        {
            return _revisions.TryGetValue(cellKey, out var r) ? r : 0L;
        }
    }

    /// <summary>True when the cell carries a change of this kind for this
    /// address.</summary>
    public bool Has(string cellKey, string addressKey, WorldChangeKind kind)
    {
        lock (_lock)
        {
            if (!_byCell.TryGetValue(cellKey, out var list)) return false;
            for (int i = 0; i < list.Count; i++)
                if (list[i].Kind == (int)kind &&
                    string.Equals(list[i].AddressKey, addressKey, StringComparison.Ordinal))
                    return true;
            return false;
        }
    }

    /// <summary>
    /// Deletes changes whose life has ended.
    ///
    /// Capped per call, so a backlog drains over successive calls instead of
    /// stalling the caller.
    /// </summary>
    public int ExpireDue(DateTime nowUtc, int maxPerTick = DefaultMaxExpiryPerTick)
    {
        // A cap of zero or less removes nothing.
        if (maxPerTick <= 0) return 0;

        var removedIds = new List<long>();
        var touchedCells = new List<(string cell, long revision)>();

        lock (_lock)
        {
            foreach (var kv in _byCell)
            {
                var list = kv.Value;
                // Walks backwards so RemoveAt does not shift the items still to be visited.
                for (int i = list.Count - 1; i >= 0 && removedIds.Count < maxPerTick; i--)
                {
                    var c = list[i];
                    if (!c.ExpiresUtc.HasValue || c.ExpiresUtc > nowUtc) continue;

                    list.RemoveAt(i);
                    removedIds.Add(c.Id);
                    // Each removal bumps the revision again, so two expiries in one cell give two
                    // entries for it with increasing revisions.
                    touchedCells.Add((kv.Key, NextRevisionLocked(kv.Key)));
                }

                if (removedIds.Count >= maxPerTick) break;
            }

            if (removedIds.Count == 0) return 0;

            // Bump the cell revisions in the database too, so a client asking
            // "anything since N" still learns of the removal. Queued under the lock that took
            // the revisions, as Apply does.
            // A change whose insert has not been saved yet has no id, so there is
            // no row to delete for it.
            var realIds = removedIds.FindAll(id => id != 0);

            foreach (var (cell, revision) in touchedCells)
                _pending.Add(new PendingWrite { CellKey = cell, Revision = revision });
            // Queued after the revision writes, so the drain keeps that order.
            if (realIds.Count > 0)
                _pending.Add(new PendingWrite { DeleteIds = realIds });
        }

        // Tell the clients too. Without this the database forgets the change but
        // every connection still holding that cell keeps it.
        foreach (var (cell, revision) in touchedCells)
            CellReset?.Invoke(cell, revision);

        return removedIds.Count;
    }

    /// <summary>
    /// Truncates every persisted change, so the next restart regenerates the
    /// world from its seed instead of bringing the edits back. Returns the
    /// number of cells that were cleared.
    /// </summary>
    public Task<int> DeleteAllAsync()
    {
        List<string> cells;

        lock (_lock)
        {
            cells = new List<string>(_byCell.Keys);

            // Revisions restart at 0, so a client that still holds an older, higher revision asks
            // for nothing newer and misses fresh edits until it resets.
            _byCell.Clear();
            _revisions.Clear();
        }

        _pending.Add(new PendingWrite { ClearAll = true });

        // Every connection still streaming those cells now holds edits the
        // server just forgot. Telling them to regenerate puts the world back.
        foreach (var cell in cells)
            CellReset?.Invoke(cell, 0L);

        // Returns before the database is cleared; call FlushAsync to wait for it.
        return Task.FromResult(cells.Count);
    }

    // Waits for every queued write to reach the database. For clean shutdown
    // and tests; the game never needs to block on persistence.
    public Task FlushAsync(TimeSpan timeout)
    {
        return FlushAsync(timeout, announceTimeout: true);
    }

    /// <summary>
    /// With <paramref name="announceTimeout"/> false, a timeout is reported only
    /// once until a flush completes again; later ones stay silent so the console
    /// is not flooded with a warning every interval.
    /// </summary>
    public async Task FlushAsync(TimeSpan timeout, bool announceTimeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        // Polls every 10 ms; the count alone is not enough because the drain takes an item off the
        // queue before writing it.
        while ((_pending.Count > 0 || _writeInFlight) && DateTime.UtcNow < deadline)
            await Task.Delay(10);

        if (_pending.Count > 0 || _writeInFlight)
        {
            if (announceTimeout || !_flushTimeoutAnnounced)
            {
                _flushTimeoutAnnounced = true;
                Console.WriteLine($"[WorldChangeStore] Flush timed out with {_pending.Count} write(s) still queued - " +
                                  "those changes are in memory only." +
                                  (announceTimeout ? string.Empty : " (further periodic warnings suppressed)"));
            }
            return;
        }

        // A completed flush re-arms the one-time timeout warning.
        _flushTimeoutAnnounced = false;
    }

    // ----- internals --------------------------------------------------------

    private long NextRevisionLocked(string cellKey)
    {
        // The first edit to a cell gets revision 1, leaving 0 to mean never edited.
        var next = (_revisions.TryGetValue(cellKey, out var current) ? current : 0L) + 1;
        _revisions[cellKey] = next;
        return next;
    }

    private void WarnIfNotLoaded()
    {
        if (_loaded) return;
        Console.WriteLine("[WorldChangeStore] WARNING: used before LoadAsync completed - " +
                          "treating the world as unchanged.");
    }

    // Single consumer, which is what serialises the writes. Each item gets
    // its own database context.
    private async Task DrainAsync()
    {
        // Blocks forever waiting for work; nothing completes the queue, so this task runs for the
        // process lifetime.
        foreach (var work in _pending.GetConsumingEnumerable())
        {
            _writeInFlight = true;
            try
            {
                // A fresh context per item means a failed save leaves no tracked state to poison
                // later writes.
                using var db = await _dbFactory.CreateDbContextAsync();

                if (work.ClearAll)
                {
                    db.WorldChanges.RemoveRange(db.WorldChanges);
                    db.WorldCellRevisions.RemoveRange(db.WorldCellRevisions);
                    await db.SaveChangesAsync();
                    // A clear-all item carries no other work, so skipping the rest is safe.
                    continue;
                }

                if (work.Insert != null)
                    db.WorldChanges.Add(work.Insert);

                if (work.DeleteIds != null && work.DeleteIds.Count > 0)
                {
                    // The rows are loaded first because removal needs tracked entities.
                    var doomed = await db.WorldChanges
                        .Where(c => work.DeleteIds.Contains(c.Id))
                        .ToListAsync();
                    db.WorldChanges.RemoveRange(doomed);
                }

                if (work.CellKey != null)
                {
                    var rev = await db.WorldCellRevisions
                        .FirstOrDefaultAsync(r => r.CellKey == work.CellKey!);
                    if (rev == null)
                    {
                        db.WorldCellRevisions.Add(new WorldCellRevision
                        {
                            CellKey = work.CellKey!,
                            Revision = work.Revision,
                            UpdatedUtc = DateTime.UtcNow
                        });
                    }
                    else
                    {
                        rev.Revision = work.Revision;
                        rev.UpdatedUtc = DateTime.UtcNow;
                    }
                }

                // Insert, deletes and revision go in one save, so each item lands whole or not at
                // all.
                await db.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                // In-memory state is already correct, so live traffic is
                // unaffected; the cost is that this one write is lost on the
                // next restart. Log it rather than letting the drain die and
                // strand every write after it.
                Console.WriteLine("[WorldChangeStore] Persist FAILED (in memory only): " + ex.Message);
            }
            finally
            {
                _writeInFlight = false;
            }
        }
    }

    // A unit of database work.
    private sealed class PendingWrite
    {
        public WorldChange? Insert;
        public string? CellKey;
        public long Revision;
        public List<long>? DeleteIds;
        public bool ClearAll;
    }

    /// <summary>Default cap on rows removed per <see cref="ExpireDue"/> call.</summary>
    public const int DefaultMaxExpiryPerTick = 20;
}
