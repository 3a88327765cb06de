/*
 * Enumerates two lighting backends, Custom and Native, by fixed integer values.
 */
namespace TSDynamicLights.Rendering
{
    internal enum LightingBackend
    {
        Custom = 0,
        Native = 1
    }
}
