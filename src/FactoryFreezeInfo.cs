/*
 * Plain mutable record of one factory's freeze state, counters and last measured statistics. Every
 * field is public and filled in by other code, and the collections start empty rather than null,
 * so readers can enumerate them at once.
 */
namespace PlanetFreeze;

using System.Collections.Generic;

public sealed class FactoryFreezeInfo
{
    public int FactoryIndex;
    public int PlanetId;
    public string? PlanetName;

    public string? Mode;
    /// <summary>
    /// Running tick totals for each state, while Mode holds the current state as text rather than
    /// as an enum.
    /// </summary>
    public long TicksNormal, TicksMeasuring, TicksFrozen;
    public long ModeSince;

    public int Freezes, MeasureRestarts, QuickFreezes;
    public string? LastWake;
    public Dictionary<string, int> Wakes = new();

    public int WindowIndex, TickInWindow;
    public string? LastUnstable;

    public int Slots, EntityCount, InserterCount, WindowTicks, FailStreak;

    public List<KeyValuePair<int, double>> TopItemsPerMinute = new();
    public long FrozenHashPerMinute;

    public bool MatrixLimited, HasReceivers, HasEjectors, HasSilos;
    public string Launches = "";
    public long SailsReplayed, RocketsReplayed;
    public int RestoredFromFile;
    public int QuickTried, QuickFailed, NoisyFreezes;
    public string? LastQuickFail;

    /// <summary>
    /// These text fields default to empty strings, not null.
    /// </summary>
    public string ActiveReason = "";
    /// <summary>
    /// Starts at 1, and BalanceOk starts true, until other code writes a value.
    /// </summary>
    public int MaxTicksMult = 1;
    public string BlockedPools = "";
    public string BalanceWorst = "";
    public bool BalanceOk = true;

    public bool LowFlowFreeze;
    public string ThrottleFlows = "";
    public double ThrottleB, ThrottleS, ThrottleAvgLoss;
    public string ThrottleTop = "";
    public int SlowPeriod;
    public List<string> WorstItems = new();
    public List<string> LastWakes = new();
    public int UnstableFails;
}
