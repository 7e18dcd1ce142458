using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace VelteDor.Server.Net;

/// <summary>
/// Timing and diagnostics for the simulation tick, built so a hitch can be explained after the fact.
///
/// A tick can go wrong in two different ways that look the same to every client:
///
/// - the tick's own work is slow;
/// - the loop is delayed although its work is small - the runtime pauses it (a garbage collection), the host
///   does not run it, or the thread pool is starved.
///
/// The profiler separates the two and reports them apart, with the facts about the runtime attached.
/// </summary>
public sealed class TickProfiler
{
    /// <summary>A tick whose own work takes at least this long is slow in its own right.</summary>
    public const double SlowWorkMs = 100;

    /// <summary>A tick whose loop started at least this late is reported: the loop is not keeping its pace.</summary>
    public const double SlowLateMs = 250;

    /// <summary>A run of late ticks ends once one starts at most this many milliseconds late.</summary>
    public const double CaughtUpLateMs = 50;

    /// <summary>Work below this much time is never reported as a phase on its own.</summary>
    public const double NamedPhaseMs = 10;
    private const int MaxPhases = 32;
    private const int MaxNamedPhases = 4;

    // Report lines are spaced at least this far apart; the ticks held back in between are counted.
    private const double MinSecondsBetweenReports = 2.0;

    private readonly Func<long> _clock;
    private readonly double _ticksToMs;
    private readonly string[] _names = new string[MaxPhases];
    private readonly double[] _phaseMs = new double[MaxPhases];
    private int _phaseCount;
    private long _tickStart;
    private long _lastMark;
    private double _lateMs;
    private TimeSpan _gcPauseAtBegin;
    private int _gen2AtBegin;

    // A run of late ticks: how late it got, and the stretch over which they ran back to back.
    private bool _inLateRun;
    private long _lateRunStart;
    private double _peakLateMs;
    private int _lateRunTicks;
    private bool _reportWokeLate;
    private string _caughtUpLine;
    private bool _previousTickSlow;
    private double _previousWorkMs;
    private long _lastReportAt;
    private bool _hasReported;

    private int _held;
    private int _intervalTicks;
    private int _intervalSlow;
    private double _intervalWorkSum;
    private double _intervalWorkMax;
    private double _intervalLateMax;

    public TickProfiler()
        : this(Stopwatch.GetTimestamp, Stopwatch.Frequency)
    {
    }

    // A clock and a frequency, so the bookkeeping can be tested against a scripted clock.
    public TickProfiler(Func<long> clock, long ticksPerSecond)
    {
        _clock = clock;
        _ticksToMs = 1000.0 / ticksPerSecond;
    }

    /// <summary>Start a tick. <paramref name="lateMs"/> is how late the loop woke for it.</summary>
    public void Begin(double lateMs)
    {
        if (lateMs < 0)
        {
            // A negative late time means the tick started on time.
            lateMs = 0;
        }

        var now = _clock();
        _tickStart = now;
        _lastMark = now;
        _lateMs = lateMs;
        // Only the slots used last tick are cleared; names stay registered so a repeated phase
        // reuses its slot.
        Array.Clear(_phaseMs, 0, _phaseCount);
        _gcPauseAtBegin = GC.GetTotalPauseDuration();
        _gen2AtBegin = GC.CollectionCount(2);

        // A run opens on the first tick at least SlowLateMs late; later ticks extend it until one
        // is under CaughtUpLateMs.
        if (lateMs >= SlowLateMs && !_inLateRun)
        {
            _inLateRun = true;
            _lateRunStart = now;
            _peakLateMs = lateMs;
            _lateRunTicks = 0;
            // Lateness after a slow tick is explained by that tick's work, so the woke-late line
            // is only wanted after a quick one.
            _reportWokeLate = !_previousTickSlow;
        }

        if (_inLateRun)
        {
            _lateRunTicks++;
            if (lateMs > _peakLateMs)
            {
                _peakLateMs = lateMs;
            }

            // Example: ticks 300, 280, 40 ms late give a run of 3 ticks with peak 300, closed on
            // the third.
            if (lateMs < CaughtUpLateMs)
            {
                // The run is over; the line is returned together with this tick's result in End.
                var ranMs = (now - _lateRunStart) * _ticksToMs;
                _caughtUpLine = string.Create(CultureInfo.InvariantCulture,
                    $"[Lag] tick loop caught up: it was up to {_peakLateMs:F0} ms behind its schedule and ran {_lateRunTicks} ticks back to back over {ranMs:F0} ms (clients receive the snapshots of that time as one burst).");
                _inLateRun = false;
            }
        }

        if (lateMs > _intervalLateMax)
        {
            _intervalLateMax = lateMs;
        }
    }

    /// <summary>Charge the time since the last mark (or the tick start) to a phase.</summary>
    public void Mark(string phase)
    {
        var now = _clock();
        var ms = (now - _lastMark) * _ticksToMs;
        _lastMark = now;

        var slot = -1;
        for (var i = 0; i < _phaseCount; i++)
        {
            // Reference comparison first lets the usual literal phase names match without a string
            // compare.
            if (ReferenceEquals(_names[i], phase) || _names[i] == phase)
            {
                slot = i;
                break;
            }
        }

        if (slot < 0)
        {
            if (_phaseCount >= MaxPhases)
            {
                // Beyond MaxPhases distinct names, time is charged to the last slot, which keeps
                // its first name.
                slot = MaxPhases - 1;
            }
            else
            {
                slot = _phaseCount++;
                _names[slot] = phase;
            }
        }

        _phaseMs[slot] += ms;
    }

    /// <summary>
    /// Finish a tick: count it and decide whether it needs saying.
    ///
    /// Returns a line about it, or null. A tick that did a lot of work is reported with what it spent it on.
    /// A tick the loop started late after a quick one is reported with the runtime facts instead. And once a
    /// late run is over, the caught-up line is returned as well.
    /// </summary>
    public string End(long serverTick)
    {
        var now = _clock();
        // Work is measured from Begin, so time outside marked phases still counts toward the slow
        // threshold.
        var workMs = (now - _tickStart) * _ticksToMs;

        _intervalTicks++;
        _intervalWorkSum += workMs;
        if (workMs > _intervalWorkMax)
        {
            _intervalWorkMax = workMs;
        }

        var isSlow = workMs >= SlowWorkMs;
        if (isSlow)
        {
            _intervalSlow++;
        }

        string report = null;
        if (isSlow)
        {
            report = Throttled(now, string.Create(CultureInfo.InvariantCulture,
                $"[Lag] tick {serverTick}: work {workMs:F0} ms (started {_lateMs:F0} ms late) | {DescribePhases()} | {DescribeRuntime()}"));
        }
        else if (_reportWokeLate)
        {
            report = Throttled(now, string.Create(CultureInfo.InvariantCulture,
                $"[Lag] tick {serverTick}: the loop woke up {_lateMs:F0} ms late although the tick before it took only {_previousWorkMs:F0} ms - the runtime or the machine did not run it (GC pause, thread-pool starvation or a stalled host) | {DescribeRuntime()}"));
        }
        // Cleared every tick so one late run yields at most one woke-late line, even if it was
        // throttled or superseded by a slow report.
        _reportWokeLate = false;

        if (_caughtUpLine != null)
        {
            // The caught-up line always describes an earlier late run; it rides along with this tick's line.
            report = report == null ? _caughtUpLine : report + "\n" + _caughtUpLine;
            _caughtUpLine = null;
        }

        _previousTickSlow = isSlow;
        _previousWorkMs = workMs;
        return report;
    }

    /// <summary>
    /// What happened since the last call: ticks, the average and worst work, the worst late time, and how many
    /// ticks were slow outright.
    /// </summary>
    public void TakeInterval(out int ticks, out double avgWorkMs, out double maxWorkMs, out double maxLateMs, out int slowTicks)
    {
        ticks = _intervalTicks;
        // An empty interval reports an average of zero rather than dividing by zero.
        avgWorkMs = _intervalTicks > 0 ? _intervalWorkSum / _intervalTicks : 0;
        maxWorkMs = _intervalWorkMax;
        maxLateMs = _intervalLateMax;
        slowTicks = _intervalSlow;
        _intervalTicks = 0;
        _intervalSlow = 0;
        _intervalWorkSum = 0;
        _intervalWorkMax = 0;
        _intervalLateMax = 0;
    }

    // Lets a line through at most once per MinSecondsBetweenReports; the lines held back are counted and
    // mentioned in the next one that passes.
    private string Throttled(long now, string line)
    {
        // The first line always passes; after that, example: with a 2 s gap, a line 1.5 s after
        // the last is held and counted.
        var cadenceExpired = !_hasReported || (now - _lastReportAt) * _ticksToMs >= MinSecondsBetweenReports * 1000;
        if (!cadenceExpired)
        {
            _held++;
            return null;
        }

        _hasReported = true;
        _lastReportAt = now;
        if (_held > 0)
        {
            line += string.Create(CultureInfo.InvariantCulture,
                $" (+{_held} more such ticks since the previous [Lag] line)");
            _held = 0;
        }
        return line;
    }

    private string DescribePhases()
    {
        // Keep the few phases that were actually expensive, biggest first; phases under NamedPhaseMs are left out.
        var best = new int[MaxNamedPhases];
        var have = 0;
        for (var i = 0; i < _phaseCount; i++)
        {
            if (_phaseMs[i] < NamedPhaseMs)
            {
                continue;
            }

            var p = have;
            // Insertion sort into a top-MaxNamedPhases list, largest first; ties keep the earlier
            // phase ahead.
            while (p > 0 && _phaseMs[best[p - 1]] < _phaseMs[i])
            {
                p--;
            }
            // Smaller than all kept entries with the list full, so it is dropped.
            if (p >= MaxNamedPhases)
            {
                continue;
            }
            // Shifting starts at the last slot when full, so the smallest kept phase falls off.
            for (var j = Math.Min(have, MaxNamedPhases - 1); j > p; j--)
            {
                best[j] = best[j - 1];
            }
            best[p] = i;
            if (have < MaxNamedPhases)
            {
                have++;
            }
        }

        if (have == 0)
        {
            return "no single phase reached " + NamedPhaseMs.ToString("F0") + " ms (many small ones)";
        }

        var sb = new StringBuilder();
        for (var i = 0; i < have; i++)
        {
            if (i > 0)
            {
                sb.Append(", ");
            }
            sb.Append(_names[best[i]]).Append(' ').Append(_phaseMs[best[i]].ToString("F0", CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    private string DescribeRuntime()
    {
        // Differences from the Begin snapshot cover only GC activity during this tick, not the
        // earlier wait that made it late.
        var gcPauseMs = (GC.GetTotalPauseDuration() - _gcPauseAtBegin).TotalMilliseconds;
        var gen2 = GC.CollectionCount(2) - _gen2AtBegin;
        return string.Create(CultureInfo.InvariantCulture,
            $"gc pause {gcPauseMs:F0} ms, gen2 +{gen2} | pool threads {ThreadPool.ThreadCount} queued {ThreadPool.PendingWorkItemCount}");
    }
}
