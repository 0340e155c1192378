/*
 * Tests CompileLogParser on real files. xUnit gives each test a fresh instance, which creates its
 * own temporary folder and deletes it with all its contents in Dispose. Write places a file at a
 * relative path and creates any subfolders it needs. The tests cover block names taken from source
 * headers or file names, the filtering and capping of error lines in compile logs, and a
 * snapshot-based choice of which log files were added or changed.
 */
using Step7ComHelper.Helpers;

namespace Step7.Tests;

public class CompileLogParserTests : IDisposable
{
    /// <summary>
    /// The GUID keeps folders from parallel or earlier runs apart.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "s7logs_" + Guid.NewGuid().ToString("N"));

    public CompileLogParserTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string Write(string name, string content)
    {
        var path = Path.Combine(_dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    [Fact]
    public void BlockNames_ComeFromSourceHeaders_NormalizedAndOnce()
    {
        // The expected names skip the header inside a comment line and drop the quotes around
        // "DB300" and the ": VOID" after FC200. "fb 100" and "FB100" both normalize to FB100,
        // which is kept once, in first-seen order.
        var path = Write("Motor.scl", """
            // FUNCTION_BLOCK FB 1 in a comment
            FUNCTION_BLOCK fb 100
            DATA_BLOCK "DB300"
            FUNCTION FC200 : VOID
            FUNCTION_BLOCK FB100
            """);

        Assert.Equal(new[] { "FB100", "DB300", "FC200" }, CompileLogParser.ParseBlockNamesFromSource(path));
    }

    [Fact]
    public void BlockNames_FallBackToTheFileName_OnlyWhenItIsABlockId()
    {
        // "fb 12" normalizes to FB12 and is used as the name. "Motor" is not a block id, so that
        // file yields nothing.
        Assert.Equal(new[] { "FB12" }, CompileLogParser.ParseBlockNamesFromSource(Write("fb 12.awl", "no header here")));
        Assert.Empty(CompileLogParser.ParseBlockNamesFromSource(Write("Motor.awl", "no header here")));
        // A file that cannot be read still gets the file-name fallback.
        Assert.Equal(new[] { "DB7" }, CompileLogParser.ParseBlockNamesFromSource(Path.Combine(_dir, "DB7.awl")));
    }

    [Fact]
    public void CompileLogErrors_KeepErrorLines_AndDropZeroErrorSummaries()
    {
        // Both \r\n and \n end lines. E and W lines are kept, and so is "10 Error(s)", which must
        // not be read as a zero count. Summaries with zero errors are dropped, the line starting
        // Fehler is kept, and "all good" is dropped.
        var log = "E Ln 12,Col 3: unknown identifier\r\nW Ln 4,Col 1: unused\r\n"
            + "Compiler result: 0 Error(s), 1 Warning(s)\nCompiler result: 10 Error(s)\n"
            + "0 errors and 0 warnings\nFehler beim Laden\nall good\n";

        Assert.Equal(new[]
        {
            "E Ln 12,Col 3: unknown identifier",
            "W Ln 4,Col 1: unused",
            "Compiler result: 10 Error(s)",
            "Fehler beim Laden",
        }, CompileLogParser.ParseCompileLogErrors(log));
    }

    [Fact]
    public void CompileLogErrors_AreCappedAtTwenty()
    {
        // 25 error lines give the first 20 plus one summary line for the remaining 5, which makes
        // 21 entries.
        var log = string.Join("\n", Enumerable.Range(1, 25).Select(i => $"E Ln {i},Col 1: bad"));

        var errors = CompileLogParser.ParseCompileLogErrors(log);

        Assert.Equal(21, errors.Count);
        Assert.Equal("... and 5 more errors", errors[^1]);
    }

    [Fact]
    public void CompileLog_ReadsOnlyNewAndChangedLogFiles()
    {
        // A project folder whose name holds "temp" is still walked into its subfolders.
        var project = Path.Combine(_dir, "Temperature");
        // The old timestamp, ten minutes back, means that moving changed.log to the current time
        // later counts as a change.
        var before = DateTime.UtcNow.AddMinutes(-10);
        File.SetLastWriteTimeUtc(Write(Path.Combine("Temperature", "old.log"), "old content"), before);
        var changed = Write(Path.Combine("Temperature", "changed.log"), "changed content");
        File.SetLastWriteTimeUtc(changed, before);
        Write(Path.Combine("Temperature", "notes.txt"), "not a log");
        var dirs = CompileLogParser.GetCompileLogDirs(project);
        Assert.Contains(project, dirs);

        // The snapshot is taken before changed.log is touched and new.err is created in a
        // subfolder. ReadCompileLog then returns only those two, leaving out the unchanged old.log
        // and notes.txt, which has no log extension.
        var snapshot = CompileLogParser.SnapshotLogFiles(new List<string> { project });
        File.SetLastWriteTimeUtc(changed, DateTime.UtcNow);
        Write(Path.Combine("Temperature", "sub", "new.err"), "new error");

        var log = CompileLogParser.ReadCompileLog(new List<string> { project }, snapshot);

        Assert.Contains("changed content", log);
        Assert.Contains("new error", log);
        Assert.DoesNotContain("old content", log);
        Assert.DoesNotContain("not a log", log);
    }
}
