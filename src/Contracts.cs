/*
 * Defines the public inputs of a remeshing core: settings with defaults and range checks, a
 * triangle mesh that checks its own shape, and point and curve constraint records. Each Validate
 * throws on the first bad value it finds, using ArgumentOutOfRangeException for settings and
 * ArgumentException for the mesh, and nothing here calls Validate automatically.
 */
using System.Numerics;

namespace InstantMeshPlus.Core;

public enum TargetMode
{
    AutomaticByCount = 0,
    ManualAbsoluteCount = 1,
    ManualRelativeCount = 2
}

public enum GuideMode
{
    Orientation = 0,
    Position = 1,
    Both = 2
}

public enum FieldKind
{
    Orientation = 0,
    Position = 1
}

public sealed record RemeshSettings
{
    public TargetMode TargetMode { get; init; } = TargetMode.AutomaticByCount;

    /// <summary>
    /// Validate rejects zero, negative, NaN and infinite values; the default of 1000 passes.
    /// </summary>
    public float TargetValue { get; init; } = 1000;

    public int OrientationSymmetry { get; init; } = 4;

    // Position lattice. Four accepts quads, six accepts triangles.
    public int PositionSymmetry { get; init; } = 4;

    public bool Extrinsic { get; init; } = true;

    public bool AlignBoundaries { get; init; } = true;

    // -1 disables sharp creases.
    public float CreaseAngleDegrees { get; init; } = 90;

    public int SmoothIterations { get; init; } = 2;

    public bool PureOutput { get; init; } = true;

    public bool Deterministic { get; init; } = true;

    // -1 chooses the thread count automatically.
    public int ThreadCount { get; init; } = -1;

    public float ProjectionTolerance { get; init; } = 0;

    public void Validate()
    {
        if (!float.IsFinite(TargetValue) || TargetValue <= 0)
            throw new ArgumentOutOfRangeException(nameof(TargetValue), "Target value must be finite and greater than zero.");
        if (OrientationSymmetry is not 2 and not 4 and not 6)
            throw new ArgumentOutOfRangeException(nameof(OrientationSymmetry), "Orientation symmetry must be 2, 4, or 6.");
        if (PositionSymmetry is not 4 and not 6)
            throw new ArgumentOutOfRangeException(nameof(PositionSymmetry), "Position symmetry must be 4 (quads) or 6 (triangles).");
        // Accepts any finite value from -1 through 180 inclusive, so -0.5 passes and 180.5 throws.
        if (!float.IsFinite(CreaseAngleDegrees) || CreaseAngleDegrees < -1 || CreaseAngleDegrees > 180)
            throw new ArgumentOutOfRangeException(nameof(CreaseAngleDegrees), "Crease angle must be -1 (disabled) or between 0 and 180 degrees.");
        if (SmoothIterations is < 0 or > 100)
            throw new ArgumentOutOfRangeException(nameof(SmoothIterations), "Smoothing iterations must be between 0 and 100.");
        // The pattern rejects values below -1 and exactly zero, so -2 and 0 throw while -1 and any
        // positive count pass.
        if (ThreadCount is < -1 or 0)
            throw new ArgumentOutOfRangeException(nameof(ThreadCount), "Thread count must be -1 (automatic) or greater than zero.");
        if (!float.IsFinite(ProjectionTolerance) || ProjectionTolerance < 0)
            throw new ArgumentOutOfRangeException(nameof(ProjectionTolerance), "Projection tolerance must be finite and non-negative.");
    }
}

public sealed record TriangleMesh(IReadOnlyList<Vector3> Vertices, IReadOnlyList<uint> TriangleIndices)
{
    /// <summary>
    /// Integer division drops a trailing partial triangle, so 7 indices give 2; once Validate has
    /// passed, the count is an exact multiple of three.
    /// </summary>
    public int TriangleCount => TriangleIndices.Count / 3;

    public void Validate()
    {
        if (Vertices.Count < 3) throw new ArgumentException("A mesh needs at least three vertices.", nameof(Vertices));
        if (TriangleIndices.Count == 0 || TriangleIndices.Count % 3 != 0)
            throw new ArgumentException("Triangle indices must contain complete triangles.", nameof(TriangleIndices));
        if (Vertices.Any(v => !IsFinite(v))) throw new ArgumentException("Mesh vertices must be finite.", nameof(Vertices));
        // Indices are unsigned, so this single comparison covers both ends of the valid range.
        if (TriangleIndices.Any(i => i >= Vertices.Count))
            throw new ArgumentException("A triangle index is outside the vertex array.", nameof(TriangleIndices));
        // The earlier multiple-of-three check guarantees that i + 2 stays in range. Only repeated
        // indices count as degenerate here, so three distinct but collinear points pass.
        for (int i = 0; i < TriangleIndices.Count; i += 3)
        {
            var a = TriangleIndices[i]; var b = TriangleIndices[i + 1]; var c = TriangleIndices[i + 2];
            if (a == b || b == c || c == a) throw new ArgumentException("A triangle contains repeated vertex indices.", nameof(TriangleIndices));
        }
    }

    /// <summary>
    /// A NaN or infinity in any one component makes the whole vector fail.
    /// </summary>
    internal static bool IsFinite(Vector3 value) =>
        float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z);
}

/// <summary>
/// None of the Weight values in these records is checked in this file.
/// </summary>
public sealed record OrientationConstraint(Vector3 Point, Vector3 Direction, float Weight = 1);
public sealed record PositionConstraint(Vector3 Point, Vector3 Anchor, float Weight = 1);

public sealed record CurveGuide(
    IReadOnlyList<Vector3> Points,
    GuideMode Mode = GuideMode.Orientation,
    float Weight = 1);

public sealed record SingularityPath(
    IReadOnlyList<Vector3> Points,
    FieldKind Field = FieldKind.Orientation);
