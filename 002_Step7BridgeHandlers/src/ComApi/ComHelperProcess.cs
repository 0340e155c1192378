/*
 * Launches a helper process and talks to it over redirected stdin and stdout, one JSON line at a
 * time. Each Run method follows the same sequence: start the process, read one ready line, write
 * one or two request lines, read the reply, send a quit message and wait for exit. Stderr is
 * collected in the background into a StringBuilder. Whenever the ready line or a reply is missing,
 * or a stdin write throws, that text is folded into a JSON object with a single "error" string by
 * DescribeFailure. FindComHelperExe chooses the helper path, FindX86Dotnet supplies the host used
 * for a .dll path, and IsSimaticManagerRunning checks for a running process by name.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;

namespace Step7Bridge.Handlers.ComApi;

/// <summary>
/// Starts the 32-bit STEP 7 COM helper and exchanges JSON lines with it.
/// </summary>
[SupportedOSPlatform("windows")]
public static class ComHelperProcess
{
    /// <summary>
    /// Picks the launch form from the extension. An ".exe" path (any case) is started directly;
    /// anything else becomes a quoted argument to the host from FindX86Dotnet. For example,
    /// "C:\h\Step7ComHelper.dll" gives FileName = the dotnet host and Arguments =
    /// "\"C:\h\Step7ComHelper.dll\"". Redirecting all three streams requires UseShellExecute to be
    /// false, and the working directory is the helper's own folder, or "." when the path has none.
    /// </summary>
    private static ProcessStartInfo BuildStartInfo(string helperPath)
    {
        var isApphost = helperPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
        return new ProcessStartInfo
        {
            FileName         = isApphost ? helperPath : FindX86Dotnet(),
            Arguments        = isApphost ? string.Empty : $"\"{helperPath}\"",
            UseShellExecute  = false,
            RedirectStandardInput  = true,
            RedirectStandardOutput = true,
            RedirectStandardError  = true,
            CreateNoWindow   = true,
            WorkingDirectory = Path.GetDirectoryName(helperPath) ?? ".",
        };
    }

    /// <summary>
    /// Composes the error text. The exit code is included only once the process has exited,
    /// followed by the ready line or "no ready line", then the trimmed stderr if there is any. For
    /// example, a helper that exited with 1 and printed nothing gives "Step7ComHelper failed
    /// exitCode=1. no ready line."
    /// </summary>
    private static string DescribeFailure(Process process, StringBuilder stderr, string? readyLine)
    {
        var err = stderr.ToString().Trim();
        var exit = process.HasExited ? $" exitCode={process.ExitCode}" : "";
        var readyInfo = readyLine is null ? "no ready line" : $"ready='{readyLine}'";
        if (!string.IsNullOrEmpty(err))
        {
            return $"Step7ComHelper failed{exit}. {readyInfo}. stderr: {err}";
        }

        return $"Step7ComHelper failed{exit}. {readyInfo}.";
    }

    /// <summary>
    /// Runs a single request against a fresh helper process. Returns the helper's reply line
    /// unchanged, or a serialized object whose only property is "error".
    /// </summary>
    public static string RunComHelper(string helperPath, string jsonRequest)
    {
        var psi = BuildStartInfo(helperPath);
        using var process = new Process { StartInfo = psi };
        var stderr = new StringBuilder();
        // Stderr is drained on event callbacks while this thread blocks reading stdout.
        // BeginErrorReadLine is only valid after Start, which is why the calls come in that order
        // below.
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is not null)
            {
                stderr.AppendLine(e.Data);
            }
        };

        process.Start();
        process.BeginErrorReadLine();

        // The first stdout line only signals readiness; its content is never inspected, only
        // whether it is null. Null means stdout closed before any output, so the process gets up
        // to 2 seconds to exit and DescribeFailure can then report its exit code.
        var ready = process.StandardOutput.ReadLine();
        if (ready is null)
        {
            process.WaitForExit(2000);
            return JsonSerializer.Serialize(new { error = DescribeFailure(process, stderr, null) });
        }

        try
        {
            process.StandardInput.WriteLine(jsonRequest);
            process.StandardInput.Flush();
        }
        catch (Exception ex)
        {
            process.WaitForExit(2000);
            return JsonSerializer.Serialize(new { error = $"{DescribeFailure(process, stderr, ready)} stdin error: {ex.Message}" });
        }

        // Blocks with no timeout until the helper writes a line or closes stdout.
        var response = process.StandardOutput.ReadLine();
        try
        {
            // The quit message always uses id 99, whatever ids the caller's requests carry.
            process.StandardInput.WriteLine("{\"id\":99,\"method\":\"quit\"}");
            process.StandardInput.Flush();
        }
        catch
        {
            // Helper may already have exited after the command response.
        }
        // Waits at most 15 seconds, then carries on whether or not the helper has exited.
        process.WaitForExit(15000);

        // A null reply means stdout closed without answering, so stderr and the exit code become
        // the error instead.
        if (response is null)
        {
            return JsonSerializer.Serialize(new { error = DescribeFailure(process, stderr, ready) });
        }

        return response;
    }


    /// <summary>
    /// Sends two requests to the same helper process, ensureRequest then secondRequest, and returns
    /// the reply to the second one unless the first reply reports failure.
    /// </summary>
    public static string RunComHelperMulti(string helperPath, string ensureRequest, string secondRequest)
    {
        var psi = BuildStartInfo(helperPath);
        using var process = new Process { StartInfo = psi };
        var stderr = new StringBuilder();
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is not null)
            {
                stderr.AppendLine(e.Data);
            }
        };

        process.Start();
        process.BeginErrorReadLine();

        var ready = process.StandardOutput.ReadLine();
        if (ready is null)
        {
            process.WaitForExit(2000);
            return JsonSerializer.Serialize(new { error = DescribeFailure(process, stderr, null) });
        }

        // Send ensureOpen and wait for its response.
        try
        {
            process.StandardInput.WriteLine(ensureRequest);
            process.StandardInput.Flush();
        }
        catch (Exception ex)
        {
            process.WaitForExit(2000);
            return JsonSerializer.Serialize(new { error = $"{DescribeFailure(process, stderr, ready)} stdin error: {ex.Message}" });
        }

        var ensureResponse = process.StandardOutput.ReadLine();
        if (ensureResponse is not null)
        {
            try
            {
                using var doc = JsonDocument.Parse(ensureResponse);
                var root = doc.RootElement;
                // Stops early only when the reply has a "result" object whose "success" is false.
                // For example, {"result":{"success":false}} is returned as-is. A null ensure
                // reply, a missing result or success field, invalid JSON, or a non-boolean success
                // (where GetBoolean throws) all fall through to sending secondRequest.
                if (root.TryGetProperty("result", out var r) && r.TryGetProperty("success", out var s) && !s.GetBoolean())
                {
                    // ensureOpen failed — return the error without sending the second request.
                    try { process.StandardInput.WriteLine("{\"id\":99,\"method\":\"quit\"}"); process.StandardInput.Flush(); } catch { }
                    // On this early exit the helper gets 5 seconds instead of the 15 used after a
                    // normal run.
                    process.WaitForExit(5000);
                    return ensureResponse;
                }
            }
            catch { /* If we can't parse it, proceed with the second request anyway */ }
        }

        // ensureOpen succeeded — send the second request.
        try
        {
            process.StandardInput.WriteLine(secondRequest);
            process.StandardInput.Flush();
        }
        catch (Exception ex)
        {
            process.WaitForExit(2000);
            return JsonSerializer.Serialize(new { error = $"{DescribeFailure(process, stderr, ready)} stdin error: {ex.Message}" });
        }
        // Exactly one more line is read here, so the second reply must be the next thing the
        // helper writes.
        var response = process.StandardOutput.ReadLine();

        try
        {
            process.StandardInput.WriteLine("{\"id\":99,\"method\":\"quit\"}");
            process.StandardInput.Flush();
        }
        catch { }
        process.WaitForExit(15000);

        if (response is null)
        {
            return JsonSerializer.Serialize(new { error = DescribeFailure(process, stderr, ready) });
        }

        return response;
    }

    /// <summary>
    /// Like RunComHelperMulti but reads multiple lines from stdout and fires progressCallback
    /// for each progress message. Returns the final response line when one arrives.
    /// progressCallback is called on the calling thread while output is read.
    /// </summary>
    public static string RunComHelperMultiWithProgress(
        string helperPath,
        string ensureRequest,
        string secondRequest,
        System.Action<string, int>? progressCallback)
    {
        // Steps up to and including the second request match RunComHelperMulti; only the way the
        // final reply is read differs.
        var psi = BuildStartInfo(helperPath);
        using var process = new Process { StartInfo = psi };
        var stderr = new StringBuilder();
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is not null) stderr.AppendLine(e.Data);
        };

        process.Start();
        process.BeginErrorReadLine();

        var ready = process.StandardOutput.ReadLine();
        if (ready is null)
        {
            process.WaitForExit(2000);
            return JsonSerializer.Serialize(new { error = DescribeFailure(process, stderr, null) });
        }

        // Send ensureOpen.
        try
        {
            process.StandardInput.WriteLine(ensureRequest);
            process.StandardInput.Flush();
        }
        catch (Exception ex)
        {
            process.WaitForExit(2000);
            return JsonSerializer.Serialize(new { error = $"{DescribeFailure(process, stderr, ready)} stdin error: {ex.Message}" });
        }

        var ensureResponse = process.StandardOutput.ReadLine();
        if (ensureResponse is not null)
        {
            try
            {
                using var doc = JsonDocument.Parse(ensureResponse);
                var root = doc.RootElement;
                // Uses the same early-exit rule as RunComHelperMulti: only an explicit
                // result.success of false skips the second request.
                if (root.TryGetProperty("result", out var r) && r.TryGetProperty("success", out var s) && !s.GetBoolean())
                {
                    try { process.StandardInput.WriteLine("{\"id\":99,\"method\":\"quit\"}"); process.StandardInput.Flush(); } catch { }
                    process.WaitForExit(5000);
                    return ensureResponse;
                }
            }
            catch { /* proceed */ }
        }

        // ensureOpen succeeded — send the second request.
        try
        {
            process.StandardInput.WriteLine(secondRequest);
            process.StandardInput.Flush();
        }
        catch (Exception ex)
        {
            process.WaitForExit(2000);
            return JsonSerializer.Serialize(new { error = $"{DescribeFailure(process, stderr, ready)} stdin error: {ex.Message}" });
        }

        // Read response lines, draining progress lines via callback.
        string? response = null;
        // Each line is parsed in turn. Lines whose "method" is "progress" are reported and
        // skipped; the first other line becomes the response. For example,
        // {"method":"progress","params":{"message":"Compiling","percent":40}} calls
        // progressCallback("Compiling", 40), and a missing message or percent gives "" or 0. A
        // line that is not valid JSON, or that throws while its fields are read (such as a
        // non-integer percent), ends the loop as the response.
        while (true)
        {
            var line = process.StandardOutput.ReadLine();
            // End of stdout leaves response null, which produces the error JSON below.
            if (line is null) break;
            try
            {
                using var lineDoc = JsonDocument.Parse(line);
                var lineRoot = lineDoc.RootElement;
                if (lineRoot.TryGetProperty("method", out var method) && method.GetString() == "progress")
                {
                    // Progress lines are still consumed when there is no callback or no "params"
                    // object, so they never end up as the response.
                    if (progressCallback is not null && lineRoot.TryGetProperty("params", out var p))
                    {
                        var msg = p.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "";
                        var pct = p.TryGetProperty("percent", out var pp) ? pp.GetInt32() : 0;
                        progressCallback(msg, pct);
                    }
                    continue; // keep reading
                }
                response = line;
                break; // final response received
            }
            catch { response = line; break; }
        }

        try
        {
            process.StandardInput.WriteLine("{\"id\":99,\"method\":\"quit\"}");
            process.StandardInput.Flush();
        }
        catch { }
        process.WaitForExit(15000);

        if (response is null)
        {
            return JsonSerializer.Serialize(new { error = DescribeFailure(process, stderr, ready) });
        }

        return response;
    }

    /// <summary>
    /// Resolves each candidate to a full path and keeps those that exist. The newest .exe by UTC
    /// write time wins; failing that, the newest .dll. Otherwise it searches the helper's bin
    /// folder recursively, and as a last step returns a fixed path. The relative candidates climb
    /// four directory levels from the executing assembly's folder.
    /// </summary>
    public static string? FindComHelperExe()
    {
        var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? ".";
        var candidates = new[]
        {
            // Development layout: helper project output next to this project.
            Path.Combine(dir, "..", "..", "..", "..", "Step7ComHelper", "bin", "Release", "net10.0", "win-x86", "Step7ComHelper.exe"),
            Path.Combine(dir, "..", "..", "..", "..", "Step7ComHelper", "bin", "Debug", "net10.0", "win-x86", "Step7ComHelper.exe"),
            Path.Combine(dir, "..", "..", "..", "..", "Step7ComHelper", "bin", "Release", "net10.0", "win-x86", "Step7ComHelper.dll"),
            Path.Combine(dir, "..", "..", "..", "..", "Step7ComHelper", "bin", "Debug", "net10.0", "win-x86", "Step7ComHelper.dll"),
            Path.Combine(dir, "..", "..", "..", "..", "Step7ComHelper", "bin", "Release", "net8.0", "win-x86", "Step7ComHelper.exe"),
            Path.Combine(dir, "..", "..", "..", "..", "Step7ComHelper", "bin", "Debug", "net8.0", "win-x86", "Step7ComHelper.exe"),
            Path.Combine(dir, "..", "..", "..", "..", "Step7ComHelper", "bin", "Release", "net8.0", "win-x86", "Step7ComHelper.dll"),
            Path.Combine(dir, "..", "..", "..", "..", "Step7ComHelper", "bin", "Debug", "net8.0", "win-x86", "Step7ComHelper.dll"),
            // Same folder as the executing assembly.
            Path.Combine(dir, "Step7ComHelper.exe"),
            Path.Combine(dir, "Step7ComHelper.dll"),
            Path.Combine(dir, "..", "Step7ComHelper", "Step7ComHelper.exe"),
            Path.Combine(dir, "..", "Step7ComHelper", "Step7ComHelper.dll"),
        };
        // GetFullPath collapses the ".." segments so File.Exists and the results work on absolute
        // paths.
        var existing = candidates
            .Select(Path.GetFullPath)
            .Where(File.Exists)
            .ToList();

        // Prefer the apphost when both .exe and .dll are staged.
        var apphost = existing
            .Where(p => p.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .FirstOrDefault();
        if (apphost is not null)
        {
            return apphost;
        }

        var managed = existing
            .Where(p => p.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .FirstOrDefault();
        if (managed is not null)
        {
            return managed;
        }

        // Last resort: search under Step7ComHelper\bin (dev layout varies).
        try
        {
            // The recursive search only accepts paths containing "win-x86" and tries .exe before
            // .dll. Any exception from enumeration is swallowed, and control falls through to the
            // default.
            var bin = Path.GetFullPath(Path.Combine(dir, "..", "..", "..", "..", "Step7ComHelper", "bin"));
            if (Directory.Exists(bin))
            {
                var found = Directory.EnumerateFiles(bin, "Step7ComHelper.exe", SearchOption.AllDirectories)
                    .Where(p => p.IndexOf("win-x86", StringComparison.OrdinalIgnoreCase) >= 0)
                    .OrderByDescending(p => File.GetLastWriteTimeUtc(p))
                    .FirstOrDefault()
                    ?? Directory.EnumerateFiles(bin, "Step7ComHelper.dll", SearchOption.AllDirectories)
                        .Where(p => p.IndexOf("win-x86", StringComparison.OrdinalIgnoreCase) >= 0)
                        .OrderByDescending(p => File.GetLastWriteTimeUtc(p))
                        .FirstOrDefault();
                if (found is not null)
                {
                    return found;
                }
            }
        }
        catch
        {
            // ignored
        }

        // Returned without an existence check, so the method never actually returns null despite
        // its nullable return type.
        return Path.GetFullPath(Path.Combine(dir, "..", "..", "..", "..", "Step7ComHelper", "bin", "Debug", "net10.0", "win-x86", "Step7ComHelper.exe"));
    }

    /// <summary>
    /// Uses the dotnet.exe under the Program Files (x86) folder if it exists; otherwise returns
    /// bare "dotnet", which the OS then resolves through its search path when the process starts.
    /// </summary>
    public static string FindX86Dotnet()
    {
        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            "dotnet",
            "dotnet.exe");
        return File.Exists(path) ? path : "dotnet";
    }

    public static bool IsSimaticManagerRunning()
    {
        try
        {
            // Matches processes named "s7tgtopx"; each Process object is disposed at once because
            // only the count is used. Any exception is reported as false.
            var processes = Process.GetProcessesByName("s7tgtopx");
            foreach (var process in processes) process.Dispose();
            return processes.Length > 0;
        }
        catch
        {
            return false;
        }
    }
}
