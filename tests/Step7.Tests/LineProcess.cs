/*
 * Runs a built DLL of the solution through dotnet with standard input and output redirected, and
 * trades one JSON line at a time with it. A sent line is flushed at once. A read waits a bounded
 * time and parses the line into a JsonElement. Disposing kills the process if it is still running.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Step7.Tests;

/// <summary>
/// Starts a built program of this solution with dotnet, as its users do, and exchanges JSON
/// lines with it.
/// </summary>
public sealed class LineProcess : IDisposable
{
    private readonly Process _process;

    public LineProcess(string dllName)
    {
        // The path is resolved against the test output folder and quoted, so the DLL must be
        // copied there, and spaces in the path do not split the argument.
        _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, dllName)}\"")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        })!;
    }

    public void Send(string line)
    {
        _process.StandardInput.WriteLine(line);
        // Without the flush, the line could sit in the pipe buffer, and the child would never
        // answer.
        _process.StandardInput.Flush();
    }

    public JsonElement Read()
    {
        var read = _process.StandardOutput.ReadLineAsync();
        // The timeout turns a hung child into a test failure instead of a hung run. A null result
        // means the child closed its output.
        Assert.True(read.Wait(TimeSpan.FromSeconds(30)), "no reply line within 30 s");
        Assert.NotNull(read.Result);
        // Clone detaches the element from its JsonDocument, so it can be used after Read returns.
        return JsonDocument.Parse(read.Result!).RootElement.Clone();
    }

    /// <summary>
    /// Returns false if the process has not exited within 10 seconds.
    /// </summary>
    public bool WaitForExit() => _process.WaitForExit(10_000);

    public void Dispose()
    {
        // Killing the process first stops a child left running by a failed test from outliving the
        // test run.
        if (!_process.HasExited) _process.Kill();
        _process.Dispose();
    }
}
