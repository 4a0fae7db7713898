/*
 * Declares the factory modes Normal, Measuring, Frozen and Shadow, numbered from zero.
 */
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace PlanetFreeze
{
    public enum FactoryMode { Normal = 0, Measuring, Frozen, Shadow }
}
