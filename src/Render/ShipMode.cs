/*
 * Which interstellar ships the render part draws: View (GatherView), Near (Gather) or All (the
 * game's own selection).
 */
namespace PlanetFreeze.Render
{
    public enum ShipMode { View, Near, All }
}
