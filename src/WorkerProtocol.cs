using System.Text.Json;

namespace InstantMeshPlus.Core;

/// <summary>
/// Paths of one job's files, all inside the job's own folder.
/// </summary>
public sealed record WorkerFiles(string ManifestPath, string ResultManifestPath);

/// <summary>
/// The JSON files exchanged with the worker: the request manifest is a RemeshRequest, and the
/// worker writes a RemeshResult to result.json beside it.
/// </summary>
public static class WorkerProtocol
{
    // Vector3 keeps X, Y and Z in fields, which the serializer skips by default.
    private static readonly JsonSerializerOptions Options = new() { IncludeFields = true };

    public static WorkerFiles WriteRequest(RemeshRequest request, string directory)
    {
        // Validating first means a bad request leaves no folder behind and never reaches the worker.
        request.Validate();
        Directory.CreateDirectory(directory);
        var files = new WorkerFiles(
            Path.Combine(directory, "request.json"),
            Path.Combine(directory, "result.json"));
        File.WriteAllText(files.ManifestPath, JsonSerializer.Serialize(request, Options));
        return files;
    }

    public static RemeshResult ReadResult(WorkerFiles files)
    {
        try
        {
            return JsonSerializer.Deserialize<RemeshResult>(File.ReadAllText(files.ResultManifestPath), Options)
                ?? throw new JsonException("The result manifest is empty.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            throw new WorkerException(
                $"The worker's result manifest '{files.ResultManifestPath}' could not be read: {exception.Message}",
                exception);
        }
    }
}
