/*
 * Tests the order in which WorkerLocator.Resolve picks a worker. An existing explicit path wins,
 * then the INSTANT_MESH_PLUS_WORKER variable, then ExecutableName beside the library's assembly.
 * When none of these exists, Resolve throws FileNotFoundException.
 */
using InstantMeshPlus.Core;

namespace InstantMeshPlus.Core.Tests;

public sealed class WorkerLocatorTests
{
    [Fact]
    public void ResolveTakesTheExplicitPathThenTheVariableThenTheLibraryFolder()
    {
        var folder = Directory.CreateTempSubdirectory("InstantMeshPlusTests-").FullName;
        var explicitPath = Path.Combine(folder, "explicit");
        var variablePath = Path.Combine(folder, "variable");
        // This file goes into the folder the library is loaded from, which is outside the
        // temporary folder, so finally has to delete it separately.
        var besideLibrary = Path.Combine(
            Path.GetDirectoryName(typeof(WorkerLocator).Assembly.Location)!, WorkerLocator.ExecutableName);
        // Empty files are enough for Resolve to accept these paths.
        File.WriteAllText(explicitPath, "");
        File.WriteAllText(variablePath, "");
        File.WriteAllText(besideLibrary, "");
        try
        {
            Environment.SetEnvironmentVariable("INSTANT_MESH_PLUS_WORKER", variablePath);
            Assert.Equal(explicitPath, WorkerLocator.Resolve(explicitPath));
            // A blank or missing explicit path falls through to the next candidate.
            Assert.Equal(variablePath, WorkerLocator.Resolve(" "));
            Assert.Equal(variablePath, WorkerLocator.Resolve(Path.Combine(folder, "missing")));
            // Clearing the variable leaves the file beside the library as the only candidate.
            Environment.SetEnvironmentVariable("INSTANT_MESH_PLUS_WORKER", null);
            Assert.Equal(besideLibrary, WorkerLocator.Resolve());
            File.Delete(besideLibrary);
            // The explicit path is missing, the variable is unset and the library file is deleted,
            // so Resolve throws.
            Assert.Throws<FileNotFoundException>(() => WorkerLocator.Resolve(Path.Combine(folder, "missing")));
        }
        finally
        {
            // The variable is process-wide, so it is cleared even when an assertion fails.
            Environment.SetEnvironmentVariable("INSTANT_MESH_PLUS_WORKER", null);
            File.Delete(besideLibrary);
            Directory.Delete(folder, true);
        }
    }
}
