/*
 * Runs the bridge's COM launcher and COM wrappers against the built helper and checks that each
 * failure arrives as a JSON reply rather than an exception. The tests copy /bin/sleep and set Unix
 * file modes, so they need a Unix host. The third test makes SIMATIC Manager look as if it is
 * running by starting a process under its name.
 */
using System.Diagnostics;
using System.Text.Json;
using Step7Bridge.Handlers.ComApi;

namespace Step7.Tests;

/// <summary>
/// The bridge's COM jobs through its own ComApi and ComHelperProcess against the built helper.
/// They depend on whether a process named s7tgtopx (SIMATIC Manager) runs, so they share one
/// collection and never run beside each other.
/// </summary>
[Collection("SIMATIC Manager process")]
public class BridgeComJoinTests
{
    /// <summary>A throwaway process under SIMATIC Manager's process name, ended by its id.</summary>
    private static Process StartFakeSimaticManager(string folder)
    {
        // The file name gives the process its name, which is what the running check looks for.
        var exe = Path.Combine(folder, "s7tgtopx");
        // sleep only waits. With 60 it outlives the test and still ends by itself if it is never
        // killed.
        File.Copy("/bin/sleep", exe);
        File.SetUnixFileMode(exe, File.GetUnixFileMode(exe) | UnixFileMode.UserExecute);
        return Process.Start(exe, "60");
    }

    [Fact]
    public void FailedEnsureProject_StopsTheSequence_AndComesBackAsTheReply()
    {
        // The failure below depends on no process named s7tgtopx running.
        Assert.False(ComHelperProcess.IsSimaticManagerRunning());

        // Two requests go to one helper run. The reply that comes back is the first one's failure,
        // with id 1, not the generate result.
        var reply = ComHelperProcess.RunComHelperMulti(ComHelperProcess.FindComHelperExe()!,
            """{"id":1,"method":"ensureProject","params":{"projectName":"Sample","s7pPath":""}}""",
            """{"id":2,"method":"generate","params":{"project":"Sample","program":"S7 Program(1)","block":""}}""");

        var root = JsonDocument.Parse(reply).RootElement;
        Assert.Equal(1, root.GetProperty("id").GetInt32());
        Assert.False(root.GetProperty("result").GetProperty("success").GetBoolean());
        Assert.StartsWith("SIMATIC Manager is not running", root.GetProperty("result").GetProperty("error").GetString());
    }

    [Fact]
    public void HelperGoneAfterTheFirstRequest_ComesBackAsAnErrorReply()
    {
        var helper = ComHelperProcess.FindComHelperExe()!;
        const string quit = """{"id":1,"method":"quit"}""";
        const string generate = """{"id":2,"method":"generateBatch","params":{"project":"Sample","program":"S7 Program(1)","blocks":[]}}""";

        // Both launch variants, with and without a progress callback, must turn the missing second
        // answer into an error.
        foreach (var reply in new[]
        {
            ComHelperProcess.RunComHelperMulti(helper, quit, generate),
            ComHelperProcess.RunComHelperMultiWithProgress(helper, quit, generate, null),
        })
        {
            // After quit the helper exits, so the second request gets no answer and the launcher's
            // own error is returned.
            Assert.StartsWith("Step7ComHelper failed", JsonDocument.Parse(reply).RootElement.GetProperty("error").GetString());
        }
    }

    [Fact]
    public void ExporterAndImporterRequests_ReachTheHelpersHandlers()
    {
        var folder = Directory.CreateTempSubdirectory("s7join_").FullName;
        using var manager = StartFakeSimaticManager(folder);
        try
        {
            Assert.True(ComHelperProcess.IsSimaticManagerRunning());

            // An empty block name is refused before any COM call, with no source and no strategy.
            var (source, error, strategy) = Step7ComExporter.TryGenerateSource("Sample", "S7 Program(1)", "");
            Assert.Null(source);
            Assert.Null(strategy);
            Assert.Equal("blockName is required", error);

            var (sources, batchError) = Step7ComExporter.TryGenerateBatchSources("Sample", "S7 Program(1)", []);
            Assert.Null(batchError);
            Assert.Empty(sources!);

            // The source path arrives, so the helper's handler gets past its file checks to COM.
            var sourcePath = Path.Combine(folder, "FB10.scl");
            File.WriteAllText(sourcePath, "FUNCTION_BLOCK FB10\nEND_FUNCTION_BLOCK\n");
            var imported = JsonSerializer.SerializeToElement(Step7ComImporter.ImportSourceViaCom("Sample", "S7 Program(1)", sourcePath, ""));
            Assert.False(imported.GetProperty("success").GetBoolean());
            // The COM failure is wrapped into the reply's error text rather than thrown.
            Assert.Contains("PlatformNotSupportedException", imported.GetProperty("error").GetString());
        }
        finally
        {
            // This runs in finally so that a failed assertion still ends the fake process.
            // Otherwise the next test in the collection would see SIMATIC Manager running.
            Process.GetProcessById(manager.Id).Kill();
            manager.WaitForExit();
            Directory.Delete(folder, recursive: true);
        }
    }
}
