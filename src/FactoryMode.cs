/*
 * Declares the factory modes Normal, Measuring, Frozen and Shadow, numbered from zero.
 */

namespace PlanetFreeze
{
    public enum FactoryMode { Normal = 0, Measuring, Frozen, Shadow }
}
