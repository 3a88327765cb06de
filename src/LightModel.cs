/*
 * Enumerations selecting a light's shape and its shadow mode.
 */
namespace TSDynamicLights
{
    internal enum LightKind
    {
        Point = 0,
        Spot = 1
    }

    internal enum ShadowMode
    {
        Off = 0,
        Hard = 1,
        Pcss = 2
    }
}
