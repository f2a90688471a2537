/*
 * Runs one remeshing job in a separate native process. The request is written into a fresh job
 * folder, and the worker is started with the manifest path after --request. Its result is read
 * back from that folder. Output lines that parse as phase and progress JSON become progress
 * reports, and standard error is kept for the failure message. The wait ends on exit, on the
 * caller's cancellation or on the timeout, and the last two kill the worker's process tree. Unless
 * KeepFiles is set, the job folder is then deleted.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace InstantMeshPlus.Core;

public sealed class WorkerRunner
{
    public async Task<RemeshResult> RunAsync(
        RemeshRequest request,
        WorkerOptions? options = null,
        IProgress<WorkerProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        options ??= new WorkerOptions();
        var executable = WorkerLocator.Resolve(options.ExecutablePath);
        var temporaryRoot = options.TemporaryRoot ?? Path.GetTempPath();
        // The N format gives 32 hex digits without hyphens, so each job gets its own folder and
        // concurrent runs don't share files.
        var directory = Path.Combine(temporaryRoot, $"InstantMeshPlus-{Guid.NewGuid():N}");
        WorkerFiles files;
        try
        {
            files = WorkerProtocol.WriteRequest(request, directory);
            var startInfo = new ProcessStartInfo
            {
                FileName = executable,
                WorkingDirectory = directory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            startInfo.ArgumentList.Add("--request");
            startInfo.ArgumentList.Add(files.ManifestPath);
            using var process = new Process { StartInfo = startInfo };
            var error = new StringBuilder();
            process.ErrorDataReceived += (_, args) =>
            {
                if (!string.IsNullOrWhiteSpace(args.Data))
                    error.AppendLine(args.Data);
            };
            process.OutputDataReceived += (_, args) =>
            {
                if (!string.IsNullOrWhiteSpace(args.Data) && TryReadProgress(args.Data, out var update))
                    progress?.Report(update);
            };
            if (!process.Start())
                throw new WorkerException("The native worker could not be started.");
            // Both redirected streams are read asynchronously, so a full pipe buffer can't stall
            // the worker while we wait.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // The timeout is counted from here, after the worker has started, not from the call.
            using var timeout = new CancellationTokenSource(options.Timeout);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken, timeout.Token);
            try
            {
                await process.WaitForExitAsync(linked.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                TryKill(process);
                // If both tokens fired, the caller's cancellation wins and the original
                // OperationCanceledException is rethrown.
                if (timeout.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
                {
                    throw new TimeoutException(
                        "The native worker exceeded its " +
                        options.Timeout.TotalSeconds.ToString(CultureInfo.InvariantCulture) +
                        " second timeout.");
                }

                throw;
            }

            // A nonzero exit still returns a result when the worker wrote a result manifest. Only
            // without one does the captured error text become the exception.
            if (process.ExitCode != 0)
            {
                if (File.Exists(files.ResultManifestPath))
                    return WorkerProtocol.ReadResult(files);
                throw new WorkerException(
                    $"The native worker exited with code {process.ExitCode}: {error.ToString().Trim()}");
            }
            return WorkerProtocol.ReadResult(files);
        }
        finally
        {
            // Delete failures are swallowed so they never replace the job's result or its
            // exception.
            if (!options.KeepFiles && Directory.Exists(directory))
            {
                try { Directory.Delete(directory, true); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>
    /// Accepts a line such as {"phase":"smooth","progress":0.5}. Non-JSON or a missing property
    /// returns false instead of throwing, and a null phase becomes an empty string.
    /// </summary>
    private static bool TryReadProgress(string line, out WorkerProgress update)
    {
        update = null!;
        try
        {
            using var json = JsonDocument.Parse(line);
            var root = json.RootElement;
            update = new WorkerProgress(
                root.GetProperty("phase").GetString() ?? string.Empty,
                root.GetProperty("progress").GetSingle());
            return true;
        }
        catch (JsonException) { return false; }
        catch (KeyNotFoundException) { return false; }
        // Valid JSON of another shape, such as 42, [1] or a number for phase, lands here.
        catch (InvalidOperationException) { return false; }
    }

    private static void TryKill(Process process)
    {
        // Checking HasExited avoids killing a finished process, and the catch covers one that
        // exits between the check and the kill.
        try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { }
    }
}

/// <summary>
/// How one job finds and runs the worker; every value has a default, so new() is a working set.
/// </summary>
public sealed record WorkerOptions
{
    // Null falls through to the other places WorkerLocator.Resolve looks.
    public string? ExecutablePath { get; init; }

    // Null uses the system temporary folder.
    public string? TemporaryRoot { get; init; }

    /// <summary>
    /// Measured from worker start, as above.
    /// </summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromMinutes(10);

    // Keeps the job folder after the run, for inspecting what was sent and received.
    public bool KeepFiles { get; init; }
}

public sealed record WorkerProgress(string Phase, float Progress);

public sealed class WorkerException(string message, Exception? innerException = null)
    : Exception(message, innerException);
