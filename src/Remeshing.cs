/*
 * Describes one remeshing job and what comes back from it. RemeshRequest bundles the input mesh,
 * the settings and optional lists of constraints, guides and singularity paths, and its Validate
 * method checks them before use. The other records make up the result: per-sample field data,
 * singularity markers and diagnostics.
 */
using System.Numerics;

namespace InstantMeshPlus.Core;

/// <summary>
/// Every list defaults to empty, so only Mesh must be set; an empty list simply skips its loop in
/// Validate.
/// </summary>
public sealed record RemeshRequest
{
    public required TriangleMesh Mesh { get; init; }
    public RemeshSettings Settings { get; init; } = new();
    public IReadOnlyList<OrientationConstraint> OrientationConstraints { get; init; } = [];
    public IReadOnlyList<PositionConstraint> PositionConstraints { get; init; } = [];
    public IReadOnlyList<CurveGuide> Guides { get; init; } = [];
    public IReadOnlyList<SingularityPath> SingularityPaths { get; init; } = [];

    /// <summary>
    /// Checks run in a fixed order (mesh, settings, orientation constraints, position constraints,
    /// guides, then singularity paths) and stop at the first failure by throwing, so later items
    /// are never reached.
    /// </summary>
    public void Validate()
    {
        Mesh.Validate();
        Settings.Validate();

        foreach (var constraint in OrientationConstraints)
        {
            ValidatePoint(constraint.Point, "Orientation constraint point");
            ValidatePoint(constraint.Direction, "Orientation constraint direction");
            ValidateWeight(constraint.Weight, "Orientation constraint weight");
        }

        foreach (var constraint in PositionConstraints)
        {
            ValidatePoint(constraint.Point, "Position constraint point");
            ValidatePoint(constraint.Anchor, "Position constraint anchor");
            ValidateWeight(constraint.Weight, "Position constraint weight");
        }

        foreach (var guide in Guides)
        {
            // A guide needs at least two samples, so a single point or an empty list throws before
            // its points or weight are checked.
            if (guide.Points.Count < 2)
            {
                throw new ArgumentException("Curve guides require at least two sample points.", nameof(Guides));
            }

            if (guide.Points.Any(p => !TriangleMesh.IsFinite(p)))
            {
                throw new ArgumentException("Curve guide points must be finite.", nameof(Guides));
            }

            ValidateWeight(guide.Weight, "Curve guide weight");
        }

        // Paths get the same sample-count and finiteness checks as guides, but no weight check.
        foreach (var path in SingularityPaths)
        {
            if (path.Points.Count < 2)
            {
                throw new ArgumentException("Singularity paths require at least two sample points.", nameof(SingularityPaths));
            }

            if (path.Points.Any(p => !TriangleMesh.IsFinite(p)))
            {
                throw new ArgumentException("Singularity path points must be finite.", nameof(SingularityPaths));
            }
        }
    }

    /// <summary>
    /// Only finiteness is tested, so any finite vector passes whatever its length; the error
    /// message is built from the caller's label.
    /// </summary>
    private static void ValidatePoint(Vector3 point, string label)
    {
        if (!TriangleMesh.IsFinite(point))
        {
            throw new ArgumentException($"{label} must be finite.");
        }
    }

    private static void ValidateWeight(float weight, string label)
    {
        // The range is inclusive, so 0 and 1 pass while 1.5 or -0.1 throw; NaN and infinity fail
        // float.IsFinite before the comparisons run.
        if (!float.IsFinite(weight) || weight < 0f || weight > 1f)
        {
            throw new ArgumentOutOfRangeException(label, "Constraint weights must be between 0 and 1.");
        }
    }
}

/// <summary>
/// What the worker returns: the remeshed surface, with each face a list of vertex indices (quads
/// for position symmetry 4, triangles for 6), the field it was traced from, and its diagnostics.
/// </summary>
public sealed record RemeshResult(
    IReadOnlyList<Vector3> Vertices,
    IReadOnlyList<IReadOnlyList<uint>> Faces,
    IReadOnlyList<FieldSample> FieldSamples,
    IReadOnlyList<OrientationSingularity> OrientationSingularities,
    IReadOnlyList<PositionSingularity> PositionSingularities,
    RemeshDiagnostics Diagnostics);

public sealed record FieldSample(Vector3 Point, Vector3 Normal, Vector3 Orientation, Vector3 Position);

public sealed record OrientationSingularity(uint Face, int Index, Vector3 Point);

public sealed record PositionSingularity(uint Face, int IndexU, int IndexV, Vector3 Point);

/// <summary>
/// TimingsMilliseconds maps a string key to an elapsed time in milliseconds, and Warnings is a list
/// of plain strings.
/// </summary>
public sealed record RemeshDiagnostics(
    float Scale,
    int AppliedOrientationConstraints,
    int AppliedPositionConstraints,
    int RejectedConstraints,
    IReadOnlyList<string> Warnings,
    IReadOnlyDictionary<string, double> TimingsMilliseconds);
