// Does the plug-in's part: hands a small closed mesh to the worker and prints what comes back.
using System.Numerics;
using InstantMeshPlus.Core;

// A tetrahedron, its triangles wound outward.
var request = new RemeshRequest
{
    Mesh = new TriangleMesh(
        [new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1)],
        [0, 2, 1, 0, 1, 3, 0, 3, 2, 1, 2, 3]),
    Settings = new RemeshSettings { TargetValue = 100 },
};

// The stand-in worker is built beside this program by its project reference.
var options = new WorkerOptions
{
    ExecutablePath = Path.Combine(AppContext.BaseDirectory, "InstantMeshPlus.Worker"),
};
var progress = new Progress<WorkerProgress>(update => Console.WriteLine($"{update.Phase}: {update.Progress:P0}"));
var result = await new WorkerRunner().RunAsync(request, options, progress);

Console.WriteLine($"Vertices: {result.Vertices.Count}, faces: {result.Faces.Count}, scale: {result.Diagnostics.Scale:0.###}");
foreach (var warning in result.Diagnostics.Warnings)
    Console.WriteLine("Warning: " + warning);
