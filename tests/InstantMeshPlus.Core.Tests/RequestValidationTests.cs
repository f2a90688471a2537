using System.Numerics;
using InstantMeshPlus.Core;

namespace InstantMeshPlus.Core.Tests;

public sealed class RequestValidationTests
{
    /// <summary>
    /// These are the corners of a unit tetrahedron, so there are four vertices, indexed 0 to 3.
    /// </summary>
    private static readonly Vector3[] Corners = [new(0, 0, 0), new(1, 0, 0), new(0, 1, 0), new(0, 0, 1)];
    /// <summary>
    /// There are four triangles here, twelve indices in all, each triangle naming three different
    /// corners.
    /// </summary>
    private static readonly uint[] Triangles = [0, 2, 1, 0, 1, 3, 0, 3, 2, 1, 2, 3];
    /// <summary>
    /// Only X is NaN, and that is enough to fail any rule that requires finite values.
    /// </summary>
    private static readonly Vector3 NaN = new(float.NaN, 0, 0);

    // Uses the edge values that pass: crease -1, symmetry 6, weights 0 and 1.
    internal static RemeshRequest ValidRequest() => new()
    {
        Mesh = new TriangleMesh(Corners, Triangles),
        Settings = new RemeshSettings { CreaseAngleDegrees = -1, OrientationSymmetry = 6, PositionSymmetry = 6 },
        OrientationConstraints = [new(Vector3.Zero, Vector3.UnitX, 0)],
        PositionConstraints = [new(Vector3.Zero, Vector3.UnitY, 1)],
        Guides = [new([Vector3.Zero, Vector3.UnitX], GuideMode.Both)],
        SingularityPaths = [new([Vector3.Zero, Vector3.UnitZ], FieldKind.Position)],
    };

    [Fact]
    public void ValidRequestPassesAndTheMeshIsCheckedBeforeSettingsBeforeHints()
    {
        // This must not throw, because each bad case below changes one part of this passing
        // request, and so its failure can come only from that part.
        ValidRequest().Validate();
        // Only two vertices are kept while the triangles still reach index 3, so the vertex rules
        // fail.
        var badMesh = new TriangleMesh(Corners[..2], Triangles);
        // A target value of 0 is rejected, and the exception's ParamName is then TargetValue.
        var badSettings = new RemeshSettings { TargetValue = 0 };
        // A single point is one fewer than a guide needs.
        CurveGuide[] badGuides = [new([Vector3.Zero])];

        // All three parts are bad here, so ParamName shows which check runs first.
        var error = Assert.ThrowsAny<ArgumentException>(
            () => (ValidRequest() with { Mesh = badMesh, Settings = badSettings, Guides = badGuides }).Validate());
        Assert.Equal("Vertices", error.ParamName);
        // With the mesh restored, the settings error is reported ahead of the guide error.
        error = Assert.ThrowsAny<ArgumentException>(
            () => (ValidRequest() with { Settings = badSettings, Guides = badGuides }).Validate());
        Assert.Equal("TargetValue", error.ParamName);
    }

    /// <summary>
    /// The string in each case is a fragment that the message must contain. For example, [..
    /// Triangles, 0] gives 13 indices, which is not a multiple of three, and [0, 1, 4] points past
    /// the fourth vertex.
    /// </summary>
    public static TheoryData<RemeshRequest, string> BadRequests => new()
    {
        // The mesh.
        { ValidRequest() with { Mesh = new TriangleMesh(Corners[..2], [0, 1, 0]) }, "at least three vertices" },
        { ValidRequest() with { Mesh = new TriangleMesh(Corners, [.. Triangles, 0]) }, "complete triangles" },
        { ValidRequest() with { Mesh = new TriangleMesh(Corners, [0, 1, 4]) }, "outside the vertex array" },
        { ValidRequest() with { Mesh = new TriangleMesh(Corners, [0, 1, 1]) }, "repeated vertex indices" },
        { ValidRequest() with { Mesh = new TriangleMesh([.. Corners, NaN], Triangles) }, "must be finite" },
        // The settings, one rule each.
        { ValidRequest() with { Settings = new RemeshSettings { TargetValue = float.NaN } }, "Target value" },
        { ValidRequest() with { Settings = new RemeshSettings { OrientationSymmetry = 3 } }, "Orientation symmetry" },
        { ValidRequest() with { Settings = new RemeshSettings { PositionSymmetry = 2 } }, "Position symmetry" },
        { ValidRequest() with { Settings = new RemeshSettings { CreaseAngleDegrees = 181 } }, "Crease angle" },
        { ValidRequest() with { Settings = new RemeshSettings { SmoothIterations = 101 } }, "Smoothing iterations" },
        { ValidRequest() with { Settings = new RemeshSettings { ThreadCount = 0 } }, "Thread count" },
        { ValidRequest() with { Settings = new RemeshSettings { ProjectionTolerance = -1 } }, "Projection tolerance" },
        // The hint lists.
        { ValidRequest() with { OrientationConstraints = [new(Vector3.Zero, NaN)] }, "Orientation constraint direction" },
        { ValidRequest() with { OrientationConstraints = [new(Vector3.Zero, Vector3.UnitX, 1.5f)] }, "Orientation constraint weight" },
        { ValidRequest() with { PositionConstraints = [new(NaN, Vector3.Zero)] }, "Position constraint point" },
        { ValidRequest() with { PositionConstraints = [new(Vector3.Zero, Vector3.Zero, -0.1f)] }, "Position constraint weight" },
        { ValidRequest() with { Guides = [new([Vector3.Zero])] }, "Curve guides require at least two" },
        { ValidRequest() with { Guides = [new([Vector3.Zero, NaN])] }, "Curve guide points must be finite" },
        { ValidRequest() with { Guides = [new([Vector3.Zero, Vector3.UnitX], Weight: 2)] }, "Curve guide weight" },
        { ValidRequest() with { SingularityPaths = [new([Vector3.Zero])] }, "Singularity paths require at least two" },
        { ValidRequest() with { SingularityPaths = [new([NaN, Vector3.Zero])] }, "Singularity path points must be finite" },
    };

    [Theory]
    [MemberData(nameof(BadRequests))]
    public void EachBadInputThrowsNamingItsRule(RemeshRequest request, string rule)
    {
        // ThrowsAny also accepts subclasses such as ArgumentOutOfRangeException, so only the
        // message text separates the rules.
        var error = Assert.ThrowsAny<ArgumentException>(request.Validate);
        Assert.Contains(rule, error.Message);
    }
}
