namespace VariantWeaver.Core;

public static class ScoreboardFacing
{
    // The screen is 0.26 m from the local viewpoint on -Z and the board front is at -0.12 m.
    public const float TextPlaneZ = -0.19f;

    /// <summary>
    /// Text shows only from in front of the plane; NaN or infinite positions hide it.
    /// </summary>
    public static bool ShowText(float cameraLocalZ) => float.IsFinite(cameraLocalZ) && cameraLocalZ < TextPlaneZ;
}
