// Stand-in for the native remeshing engine InstantMeshPlus.Worker.exe, which these machines do not
// have. It speaks the worker protocol for real but does no remeshing: it returns the input surface
// with a field derived from its vertex normals, so the library's own code can run around it.
using System.Diagnostics;
using System.Numerics;
using System.Text.Json;
using InstantMeshPlus.Core;

var index = Array.IndexOf(args, "--request");
if (index < 0 || index + 1 >= args.Length)
{
    Console.Error.WriteLine("Usage: InstantMeshPlus.Worker --request <manifest>");
    return 1;
}

var manifestPath = args[index + 1];
var options = new JsonSerializerOptions { IncludeFields = true };
var timings = new Dictionary<string, double>();
var clock = Stopwatch.StartNew();
Console.WriteLine("Stand-in worker: reading " + manifestPath);
RemeshRequest request;
try
{
    request = JsonSerializer.Deserialize<RemeshRequest>(File.ReadAllText(manifestPath), options)
        ?? throw new JsonException("The manifest is empty.");
}
catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
{
    Console.Error.WriteLine($"Could not read the request manifest '{manifestPath}': {exception.Message}");
    return 1;
}
Step("read", 1f / 3);

// Each triangle adds its cross product to its three vertices: its normal, weighted by twice its
// area, which also sums to twice the surface area.
var mesh = request.Mesh;
var normals = new Vector3[mesh.Vertices.Count];
var faces = new List<IReadOnlyList<uint>>(mesh.TriangleCount);
var area = 0f;
for (var i = 0; i < mesh.TriangleIndices.Count; i += 3)
{
    uint a = mesh.TriangleIndices[i], b = mesh.TriangleIndices[i + 1], c = mesh.TriangleIndices[i + 2];
    var cross = Vector3.Cross(mesh.Vertices[(int)b] - mesh.Vertices[(int)a], mesh.Vertices[(int)c] - mesh.Vertices[(int)a]);
    normals[a] += cross;
    normals[b] += cross;
    normals[c] += cross;
    area += cross.Length() / 2;
    faces.Add([a, b, c]);
}

var samples = new List<FieldSample>(mesh.Vertices.Count);
for (var i = 0; i < mesh.Vertices.Count; i++)
{
    // A vertex that no triangle uses keeps a zero normal.
    var normal = normals[i] == Vector3.Zero ? Vector3.Zero : Vector3.Normalize(normals[i]);
    // The axis least aligned with the normal, with its normal part removed, is never zero.
    var axis = MathF.Abs(normal.X) < 0.9f ? Vector3.UnitX : Vector3.UnitY;
    var orientation = Vector3.Normalize(axis - Vector3.Dot(axis, normal) * normal);
    samples.Add(new FieldSample(mesh.Vertices[i], normal, orientation, mesh.Vertices[i]));
}
Step("field", 2f / 3);

var settings = request.Settings;
var targetCount = settings.TargetMode == TargetMode.ManualRelativeCount
    ? settings.TargetValue * mesh.Vertices.Count
    : settings.TargetValue;
var result = new RemeshResult(
    mesh.Vertices,
    faces,
    samples,
    [],
    [],
    new RemeshDiagnostics(
        MathF.Sqrt(area / targetCount),
        request.OrientationConstraints.Count,
        request.PositionConstraints.Count,
        0,
        ["The stand-in worker returned the input surface unchanged."],
        timings));
Step("write", 1f);
File.WriteAllText(
    Path.Combine(Path.GetDirectoryName(Path.GetFullPath(manifestPath))!, "result.json"),
    JsonSerializer.Serialize(result, options));
return 0;

void Step(string phase, float progress)
{
    timings[phase] = clock.Elapsed.TotalMilliseconds;
    clock.Restart();
    Console.WriteLine(JsonSerializer.Serialize(new { phase, progress }));
}
