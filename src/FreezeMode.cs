/*
 * Declares the global freeze mode, the equilibrium model variants A to H, the reasons a frozen
 * factory wakes, and the level class of a station slot (stored as a byte in the state file).
 */
namespace PlanetFreeze
{
    public enum FreezeMode { Off, Listed, Auto }

    public enum FreezeModel { A, B, C, D, E, F, G, H }

    public enum WakeReason { Config, Tech, MaxTicks, Layout, Candidate, Local, Combat, Bounds, Regime, Bank, Throttle, Dyson }

    public enum SlotClass : byte { Low, Mid, High }
}
