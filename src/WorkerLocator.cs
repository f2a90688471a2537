/*
 * Finds the worker executable by trying, in order, an explicit path, the INSTANT_MESH_PLUS_WORKER
 * environment variable, this assembly's folder and the application base folder, and returns the
 * first full path that exists as a file.
 */
namespace InstantMeshPlus.Core;

public static class WorkerLocator
{
    public const string ExecutableName = "InstantMeshPlus.Worker.exe";

    public static string Resolve(string? explicitPath = null)
    {
        var directory = Path.GetDirectoryName(typeof(WorkerLocator).Assembly.Location);
        foreach (var candidate in new[]
        {
            explicitPath,
            Environment.GetEnvironmentVariable("INSTANT_MESH_PLUS_WORKER"),
            string.IsNullOrWhiteSpace(directory) ? null : Path.Combine(directory, ExecutableName),
            Path.Combine(AppContext.BaseDirectory, ExecutableName),
        }.Where(c => !string.IsNullOrWhiteSpace(c)))
        {
            // Relative candidates resolve against the current working directory.
            var path = Path.GetFullPath(candidate!);
            if (File.Exists(path))
                return path;
        }
        // Blank candidates are skipped, not rejected.
        throw new FileNotFoundException(
            $"Could not locate {ExecutableName}. Place it beside the plugin, set " +
            "INSTANT_MESH_PLUS_WORKER, or provide WorkerOptions.ExecutablePath.");
    }
}
