/*
 * Tests LightEntry alone, with no host: entries are built with initialisers, passed through
 * Normalize, the shadow setters, SetRotation or Aim, and their fields checked. Vectors are
 * compared with Near, which allows rounding error in rotations.
 */
using UnityEngine;
using Xunit;

namespace TSDynamicLights.Tests;

public class LightEntryTests
{
    /// <summary>
    /// Passes when the two vectors are less than 0.001 apart.
    /// </summary>
    static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-3f, $"expected {expected}, got {actual}");

    // Catches wrong limits, kind-based defaults for NaN/infinity, vector repairs, name and kind/torch rules in Normalize.
    [Fact]
    public void LightEntryNormalizeRepairsNumbersVectorsNamesAndKind()
    {
        // Every field here is out of range, so one Normalize call tests all the spotlight repairs.
        var spot = new LightEntry { Kind = LightKind.Spot, Torch = true, Name = " ", Range = float.NaN, Intensity = 100f, Height = float.PositiveInfinity,
            Angle = 5f, EmitterRadius = 2f, Anchor = new Vector3(1f, 2e5f, 3f), Direction = Vector3.zero, Up = new Vector3(0f, 5f, 0f),
            Color = new Color(2f, -1f, float.NaN, 0.2f) };
        spot.Normalize();
        Assert.False(string.IsNullOrEmpty(spot.Id));
        Assert.Equal("Прожектор", spot.Name);
        Assert.False(spot.Torch);
        // NaN range takes the spot default 15, infinite height 3; angle 5 rises to 12, and emitter
        // radius 2 drops to 0.9.
        Assert.Equal((15f, 100f, 3f, 12f, 0.9f), (spot.Range, spot.Intensity, spot.Height, spot.Angle, spot.EmitterRadius));
        // A zero direction becomes down; an Up parallel to it cannot give a roll and is cleared to
        // zero.
        Near(Vector3.zero, spot.Anchor); Near(Vector3.down, spot.Direction); Near(Vector3.zero, spot.Up);
        // Channels are clamped (2 to 1, -1 to 0), NaN blue becomes 1 and alpha is forced to 1.
        Assert.Equal((1f, 0f, 1f, 1f), (spot.Color.r, spot.Color.g, spot.Color.b, spot.Color.a));

        // Kind 7 is undefined and falls back to Point, which keeps Torch and the given Id.
        var point = new LightEntry { Id = "keep", Kind = (LightKind)7, Torch = true, Name = new string('x', 60), Range = 60f, Intensity = 100f,
            Height = -9f, Direction = new Vector3(0f, 0f, 2f), Up = new Vector3(1f, 0f, 1f) };
        point.Normalize();
        Assert.Equal(("keep", LightKind.Point, true, 48), (point.Id, point.Kind, point.Torch, point.Name.Length));
        // For a point light, range 60 is capped at 48, intensity at 32 and height -9 at -3.
        Assert.Equal((48f, 32f, -3f), (point.Range, point.Intensity, point.Height));
        // Direction (0,0,2) is scaled to unit length; Up (1,0,1) loses its part along the
        // direction, leaving right.
        Near(Vector3.forward, point.Direction); Near(Vector3.right, point.Up);
    }

    // Catches a bad repair of unknown shadow values or of the remembered variant.
    [Theory]
    [InlineData(5, 2, 1, 1)]
    [InlineData(2, 1, 2, 2)]
    [InlineData(0, 1, 0, 1)]
    [InlineData(0, 9, 0, 2)]
    public void LightEntryNormalizeRepairsShadowModes(int shadows, int preferred, int expectShadows, int expectPreferred)
    {
        var light = new LightEntry { Shadows = (ShadowMode)shadows, PreferredShadowMode = (ShadowMode)preferred };
        light.Normalize();
        // Cases: unknown shadows 5 gives 1, and the variant follows it; an active variant 2
        // overrides the remembered 1; Off keeps the remembered 1; an unknown remembered value 9
        // becomes 2.
        Assert.Equal(((ShadowMode)expectShadows, (ShadowMode)expectPreferred), (light.Shadows, light.PreferredShadowMode));
    }

    // Catches the shadow toggle forgetting the chosen variant (also after a second "off").
    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    public void LightEntryShadowToggleRestoresTheChosenVariant(int mode)
    {
        var light = new LightEntry();
        light.SetShadowMode((ShadowMode)mode);
        light.SetShadowCasting(false);
        Assert.Equal(ShadowMode.Off, light.Shadows);
        // A second "off" must not overwrite the remembered variant with Off.
        light.SetShadowCasting(false);
        light.SetShadowCasting(true);
        Assert.Equal((ShadowMode)mode, light.Shadows);
    }

    // Catches a wrong roll: Up across Direction wins, else world up, else forward/back for vertical beams.
    [Theory]
    [InlineData(0f, -1f, 0f, 0f, 0f, 0f, 0f, 0f, 1f)]
    [InlineData(0f, 1f, 0f, 0f, 0f, 0f, 0f, 0f, -1f)]
    [InlineData(1f, 0f, 0f, 0f, 0f, 0f, 0f, 1f, 0f)]
    [InlineData(0f, -1f, 0f, 1f, 0f, 0f, 1f, 0f, 0f)]
    public void LightEntryRotationTakesItsRollFromUp(float dx, float dy, float dz, float ux, float uy, float uz, float ex, float ey, float ez)
    {
        var light = new LightEntry { Direction = new Vector3(dx, dy, dz), Up = new Vector3(ux, uy, uz) };
        Near(light.Direction, light.Rotation * Vector3.forward);
        // Cases: a down beam with no Up rolls to forward, an up beam to back, a beam along x to
        // world up, and an explicit Up of right is used.
        Near(new Vector3(ex, ey, ez), light.Rotation * Vector3.up);
    }

    // Catches SetRotation losing the roll and Aim re-deriving the roll instead of carrying Up along the shortest arc.
    [Fact]
    public void LightEntrySetRotationAndAimKeepTheRoll()
    {
        var light = new LightEntry();
        var q = Quaternion.Euler(30f, 40f, 20f);
        light.SetRotation(q);
        Near(q * Vector3.forward, light.Rotation * Vector3.forward);
        Near(q * Vector3.up, light.Rotation * Vector3.up);

        light = new LightEntry { Direction = Vector3.down, Up = Vector3.right };
        var aim = new Vector3(0f, -0.6f, 0.8f);
        light.Aim(aim);
        Near(aim, light.Direction);
        // The arc from down to (0,-0.6,0.8) turns about the x axis, so Up stays right.
        Near(Vector3.right, light.Rotation * Vector3.up);
    }
}
