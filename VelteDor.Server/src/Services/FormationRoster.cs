using System;
using System.Collections.Generic;
using System.Linq;

namespace VelteDor.Server.Services;

/// <summary>
/// One formation bay: the key it is meant to hold, how many ships it wants, the entity ids of
/// its live members and the replacements it is still owed.
/// </summary>
internal sealed class FormationRoster
{
    private readonly HashSet<int> _members = new();

    /// <summary>
    /// Replacements still owed to this bay, each stamped with the deadline after which
    /// <see cref="DueCount"/> reports it due.
    /// </summary>
    private readonly List<DateTime> _owed = new();

    public FormationRoster(string key, int want)
    {
        Key = key;
        Want = want;
    }

    public string Key { get; }
    public int Want { get; }
    public int MemberCount => _members.Count;
    public int OwedCount => _owed.Count;

    /// <summary>
    /// Register a member this bay's spawn created. Unlike <see cref="Reconcile"/> this never
    /// touches <see cref="_owed"/>.
    /// </summary>
    public void Adopt(int entityId)
    {
        _members.Add(entityId);
    }

    /// <summary>
    /// Owe, due at <paramref name="nowUtc"/>, every slot not covered by a live member or an
    /// already owed replacement.
    /// </summary>
    public void OweMissingNow(DateTime nowUtc)
    {
        // Negative or zero when members plus owed already meet Want, so nothing is added; e.g.
        // Want 5, 2 members, 1 owed owes 2 more.
        int missing = Want - _members.Count - _owed.Count;
        for (int i = 0; i < missing; i++)
            _owed.Add(nowUtc);
    }

    /// <summary>
    /// Drop the earliest-stamped (most overdue) owed entry, if any, and register the newly
    /// spawned entity as a live member.
    /// </summary>
    public void Settle(int entityId)
    {
        if (_owed.Count > 0)
        {
            // Linear scan rather than sorting, so the remaining entries keep their order; ties
            // keep the first found.
            int earliest = 0;
            for (int i = 1; i < _owed.Count; i++)
                if (_owed[i] < _owed[earliest])
                    earliest = i;
            _owed.RemoveAt(earliest);
        }

        // The entity becomes a member even when nothing was owed, so a bay can exceed Want.
        _members.Add(entityId);
    }

    /// <summary>
    /// Push every owed entry that is already due at <paramref name="nowUtc"/> back to
    /// <paramref name="nowUtc"/> + <paramref name="retryDelay"/>.
    /// </summary>
    public void PostponeDue(DateTime nowUtc, TimeSpan retryDelay)
    {
        for (int i = 0; i < _owed.Count; i++)
        {
            // Entries not yet due keep their own later deadline.
            if (_owed[i] <= nowUtc)
                _owed[i] = nowUtc + retryDelay;
        }
    }

    /// <summary>
    /// Sweep dead members, schedule their replacements after <paramref name="delay"/>, keep at
    /// most <see cref="Want"/> pending-plus-live replacements, and report how many
    /// replacements are due right now.
    /// </summary>
    /// <param name="nowUtc">
    /// The clock reading the losses are stamped and aged against.
    /// </param>
    public int Reconcile(Func<int, bool> isAlive, DateTime nowUtc, TimeSpan delay, out int lost)
    {
        // A set ignores duplicate adoptions, so each dead entity is counted as lost once.
        lost = _members.RemoveWhere(id => !isAlive(id));
        for (int i = 0; i < lost; i++)
            _owed.Add(nowUtc + delay);

        // Clamped at zero so an overfilled bay owes nothing instead of giving RemoveRange a
        // negative index.
        int allow = Math.Max(0, Want - _members.Count);
        if (_owed.Count > allow)
        {
            // Sorting ascending keeps the soonest deadlines and drops the latest; e.g. Want 3, 1
            // member, owed [t+9, t+2, t+5] keeps [t+2, t+5].
            _owed.Sort();
            _owed.RemoveRange(allow, _owed.Count - allow);
        }

        return DueCount(nowUtc);
    }

    /// <summary>
    /// How many owed slots are due at <paramref name="nowUtc"/>.
    /// </summary>
    public int DueCount(DateTime nowUtc)
    {
        int n = 0;
        foreach (var due in _owed)
            if (due <= nowUtc)
                n++;
        return n;
    }
}
