using System.Collections.Concurrent;
using System.Runtime.Versioning;
using InstantMeshPlus.Core;

namespace InstantMeshPlus.Core.Tests;

// The scripted workers are shell scripts.
[UnsupportedOSPlatform("windows")]
public sealed class WorkerRunnerTests : IDisposable
{
    // Holds the job folders and the scripted workers; a test's jobs are the only folders in it.
    private readonly string _root = Directory.CreateTempSubdirectory("InstantMeshPlusTests-").FullName;
    /// <summary>
    /// xUnit builds a new instance for each test, so this recorder starts empty in every test.
    /// </summary>
    private readonly Recorder _progress = new();

    /// <summary>
    /// This also removes any job folders kept with KeepFiles.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task JobThroughTheStandInReturnsItsResultAndDeletesTheFolderUnlessKept()
    {
        var options = new WorkerOptions
        {
            ExecutablePath = Path.Combine(AppContext.BaseDirectory, "InstantMeshPlus.Worker"),
            TemporaryRoot = _root,
        };
        var result = await new WorkerRunner().RunAsync(RequestValidationTests.ValidRequest(), options, _progress);

        Assert.Equal(4, result.Vertices.Count);
        Assert.NotEmpty(_progress.Updates);
        // The job folder is the only directory that could appear in _root, so finding none means
        // it was deleted.
        Assert.Empty(Directory.GetDirectories(_root));

        await new WorkerRunner().RunAsync(RequestValidationTests.ValidRequest(), options with { KeepFiles = true });
        // With KeepFiles set, the job folder stays in _root.
        Assert.Single(Directory.GetDirectories(_root));
    }

    [Fact]
    public async Task InvalidRequestThrowsBeforeTheWorkerStartsAndLeavesNoFolder()
    {
        // The script creates this file if it ever runs.
        var marker = Path.Combine(_root, "started");
        var request = RequestValidationTests.ValidRequest() with { Settings = new RemeshSettings { ThreadCount = 0 } };

        // ThreadCount 0 fails validation, so the script must never start.
        await Assert.ThrowsAnyAsync<ArgumentException>(() => Run(request, $"touch '{marker}'"));
        Assert.False(File.Exists(marker));
        Assert.Empty(Directory.GetDirectories(_root));
    }

    [Fact]
    public async Task TimeoutKillsTheWorkerAndCallerCancellationIsRethrown()
    {
        var marker = Path.Combine(_root, "survived");
        // The script sleeps for 1 s against a 200 ms timeout, so the marker can appear only if the
        // worker outlives the timeout.
        await Assert.ThrowsAsync<TimeoutException>(
            () => Run(script: $"sleep 1; touch '{marker}'", timeout: TimeSpan.FromMilliseconds(200)));
        using var cancellation = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => Run(script: "sleep 1", cancellation: cancellation.Token));

        // This waits past the 1 s sleep, so a worker that survived would already have touched the
        // marker.
        await Task.Delay(TimeSpan.FromSeconds(1.5));
        Assert.False(File.Exists(marker));
        Assert.Empty(Directory.GetDirectories(_root));
    }

    [Fact]
    public async Task FailedWorkerReportsItsErrorOutputUnlessItWroteAResult()
    {
        // The message carries both the exit code and the text written to stderr.
        var error = await Assert.ThrowsAsync<WorkerException>(() => Run(script: "echo 'mesh is broken' >&2; exit 3"));
        Assert.Contains("code 3: mesh is broken", error.Message);

        // An exit code of 0 without a result.json still fails, and the message names the missing
        // file.
        error = await Assert.ThrowsAsync<WorkerException>(() => Run(script: "exit 0"));
        Assert.Contains("result.json", error.Message);

        // A result.json written before a nonzero exit is returned anyway.
        var result = await Run(script: WriteResult + "; exit 2");
        Assert.Equal(new System.Numerics.Vector3(1, 2, 3), Assert.Single(result.Vertices));
    }

    [Fact]
    public async Task StdoutLinesThatAreNotProgressObjectsAreIgnored()
    {
        // Only the last echoed line has a string phase and a numeric progress. The lines before it
        // are plain text, JSON that is not an object, a mistyped phase, a missing progress or a
        // mistyped progress.
        await Run(script: """
            echo 'plain log line'; echo 42; echo '[1]'; echo '{"phase":1,"progress":0}'
            echo '{"phase":"mesh"}'; echo '{"phase":"mesh","progress":"half"}'
            echo '{"phase":"done","progress":1}'
            """ + "\n" + WriteResult);

        Assert.Equal(new WorkerProgress("done", 1), Assert.Single(_progress.Updates));
    }

    /// <summary>
    /// The relative path lands in the script's working folder, which is the job folder.
    /// </summary>
    private const string WriteResult = """echo '{"Vertices":[{"X":1,"Y":2,"Z":3}]}' > result.json""";

    // Runs one job with a shell script as the worker; the job folder is the script's working folder.
    private Task<RemeshResult> Run(
        RemeshRequest? request = null,
        string script = "",
        TimeSpan? timeout = null,
        CancellationToken cancellation = default)
    {
        // Each call overwrites the same script path.
        var path = Path.Combine(_root, "worker.sh");
        File.WriteAllText(path, "#!/bin/sh\n" + script + "\n");
        // The execute bit lets the runner start the script directly, and the shebang picks
        // /bin/sh.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Tests that do not pass a timeout get 30 s.
        var options = new WorkerOptions { ExecutablePath = path, TemporaryRoot = _root, Timeout = timeout ?? TimeSpan.FromSeconds(30) };
        return new WorkerRunner().RunAsync(request ?? RequestValidationTests.ValidRequest(), options, _progress, cancellation);
    }

    // Records updates as they are reported; Progress<T> would post them later on another thread.
    private sealed class Recorder : IProgress<WorkerProgress>
    {
        /// <summary>
        /// A thread-safe queue keeps every update in the order reported, whichever thread calls
        /// Report.
        /// </summary>
        public ConcurrentQueue<WorkerProgress> Updates { get; } = new();

        public void Report(WorkerProgress value) => Updates.Enqueue(value);
    }
}
