/*
 * Lists the STEP 7 projects open in SIMATIC Manager and opens a given .s7p project there,
 * returning anonymous objects with a success flag and diagnostic fields instead of throwing.
 * Listing and attaching to a running instance go through Step7ComHelper.exe, which gets one JSON
 * request and answers with JSON holding either "error" or "result". Opening a project checks the
 * running instance's window titles first, then asks the helper to attach and open, and as a last
 * resort closes SIMATIC Manager and restarts it with the project path on the command line. After a
 * start it polls the process list and then the window titles until fixed timeouts pass. No static
 * state is kept; the steps share only the s7tgtopx process list and its window titles.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

namespace Step7Bridge.Handlers.ComApi;

/// <summary>
/// Queries and opens STEP 7 projects in SIMATIC Manager.
/// </summary>
[SupportedOSPlatform("windows")]
public static class Step7ComQuery
{
    /// <summary>
    /// Lists projects currently open in SIMATIC Manager by delegating the
    /// COM interop to Step7ComHelper.exe.
    /// </summary>
    public static object ListOpenProjects()
    {
        // This is the only path that reports success false; every later failure keeps success true
        // and adds an error text next to an empty project list.
        if (!ComHelperProcess.IsSimaticManagerRunning())
            return new { success = false, projects = Array.Empty<object>() };

        // The helper path is checked before anything is spawned, and the path that was tried goes
        // into the error text.
        var helperExe = ComHelperProcess.FindComHelperExe();
        if (!File.Exists(helperExe))
            return new { success = true, projects = Array.Empty<object>(), error = "Step7ComHelper not found at: " + helperExe };

        try
        {
            // The request serializes as {"id":1,"method":"projects"}.
            var request = JsonSerializer.Serialize(new { id = 1, method = "projects" });
            var output  = ComHelperProcess.RunComHelper(helperExe, request);

            if (output is null)
                return new { success = true, projects = Array.Empty<object>(), error = "No output from Step7ComHelper" };

            // If the helper prints something that is not JSON, Parse throws, and the catch below
            // turns that into an error message with an empty list.
            using var doc = JsonDocument.Parse(output);
            var root = doc.RootElement;

            // A top-level "error" wins over any "result"; ToString gives its raw value, which may
            // be a string or a JSON object.
            if (root.TryGetProperty("error", out var errEl))
                return new { success = true, projects = Array.Empty<object>(), error = errEl.ToString() };

            if (!root.TryGetProperty("result", out var result))
                return new { success = true, projects = Array.Empty<object>(), error = "Unexpected response: " + output };

            var projects = new List<object>();
            // If "projects" is missing or is not an array, the method returns success true with an
            // empty list and no error field.
            if (result.TryGetProperty("projects", out var projsEl) && projsEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var proj in projsEl.EnumerateArray())
                {
                    // Entries that carry their own "error" are dropped, so three reported entries
                    // with one failing give a list of two.
                    if (proj.TryGetProperty("error", out _)) continue;
                    // A missing or null name becomes an empty string, and the helper's "logPath"
                    // is returned under the key path.
                    var name = proj.TryGetProperty("name", out var nEl) ? nEl.GetString() ?? "" : "";
                    var path = proj.TryGetProperty("logPath", out var pEl) ? pEl.GetString() ?? "" : "";
                    projects.Add(new { name, path });
                }
            }

            return new { success = true, projects };
        }
        catch (Exception ex)
        {
            return new { success = true, projects = Array.Empty<object>(), error = ex.Message };
        }
    }

    /// <summary>
    /// Opens an existing .s7p project in SIMATIC Manager. If SIMATIC Manager is
    /// not running, it is started with the project path on the command line. If it
    /// is already running, Step7ComHelper attaches to the running application and
    /// opens the project there.
    /// </summary>
    public static object OpenProjectInSimaticManager(string s7pPath)
    {
        if (!OperatingSystem.IsWindows())
        {
            return new
            {
                success = false,
                launched = false,
                error = "SIMATIC Manager can only be started on Windows."
            };
        }

        // Each precondition below returns launched false, so the caller can tell that nothing was
        // started.
        if (string.IsNullOrWhiteSpace(s7pPath))
        {
            return new
            {
                success = false,
                launched = false,
                error = "Project path is required."
            };
        }

        // File.Exists is false for a directory, so only an existing project file gets past this
        // check.
        if (!File.Exists(s7pPath))
        {
            return new
            {
                success = false,
                launched = false,
                error = "Step7 project file not found: " + s7pPath
            };
        }

        // A null install path means no STEP 7 V5.x installation was detected, and nothing is
        // started.
        var installPath = Step7ApiDetector.FindStep7InstallPath();
        if (installPath is null)
        {
            return new
            {
                success = false,
                launched = false,
                simaticManagerFound = false,
                error = "SIMATIC STEP7 V5.x installation was not found."
            };
        }

        // The resolver returns a default path even when no candidate exists, which is why
        // existence is checked again here.
        var simaticExe = ResolveSimaticManagerExe(installPath);
        if (!File.Exists(simaticExe))
        {
            return new
            {
                success = false,
                launched = false,
                simaticManagerFound = false,
                installPath,
                simaticExe,
                error = "SIMATIC Manager executable not found: " + simaticExe
            };
        }

        // This is captured before any action, so after a close and restart it still reads true and
        // the result is reported as a restart.
        var wasRunning = ComHelperProcess.IsSimaticManagerRunning();
        bool launched;

        // When the project already shows in a SIMATIC Manager window title,
        // no further action is needed.
        if (wasRunning)
        {
            // A whole-word match of the file name in any s7tgtopx window title counts as already
            // open, without calling the helper.
            if (IsProjectVisibleInSimaticManager(s7pPath))
            {
                return new
                {
                    success = true,
                    launched = true,
                    simaticManagerFound = true,
                    openedWithoutRestart = false,
                    wasRunning = true,
                    projectFileFound = true,
                    alreadyOpen = true,
                    projectName = Path.GetFileNameWithoutExtension(s7pPath),
                    method = "WindowTitle",
                    installPath,
                    simaticExe
                };
            }

            // Only a helper result that reports both success and attachedToRunning is returned as
            // is; any other outcome, including a helper error, falls through to closing the
            // instance.
            var comResult = TryOpenProjectViaComHelper(s7pPath, installPath, simaticExe, wasRunning);
            if (IsAttachedComOpen(comResult))
                return comResult;

            // The running instance could not open the project: close it and
            // start a new one with the project path.
            if (!TryCloseSimaticManager(TimeSpan.FromSeconds(20)))
            {
                return new
                {
                    success = false,
                    launched = true,
                    simaticManagerFound = true,
                    openedWithoutRestart = false,
                    wasRunning = true,
                    projectFileFound = true,
                    installPath,
                    simaticExe,
                    error = "SIMATIC Manager is already running, but its active COM object is not available. Close SIMATIC Manager and try again so the selected project can be opened at startup."
                };
            }

            // The old instance is gone. wasRunning stays true, so the launch below is reported as
            // a restart.
        }

        try
        {
            // The project path is quoted so that paths with spaces reach SIMATIC Manager as one
            // argument. The returned Process is disposed at once because only the process list and
            // window titles are watched afterwards.
            Process.Start(new ProcessStartInfo
            {
                FileName = simaticExe,
                Arguments = "\"" + s7pPath + "\"",
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(simaticExe) ?? installPath
            })?.Dispose();

            // True after a fresh start and false after a restart, reported as
            // openedWithoutRestart; for example, not running before gives true, and closed then
            // restarted gives false.
            launched = !wasRunning;
        }
        catch (Exception ex)
        {
            return new
            {
                success = false,
                launched = true,
                simaticManagerFound = true,
                installPath,
                simaticExe,
                error = "Failed to start SIMATIC Manager: " + ex.Message
            };
        }

        // Waits until an s7tgtopx process exists and then for the title, so a successful open can
        // take up to 30 plus 45 seconds.
        if (!WaitForSimaticManager(TimeSpan.FromSeconds(30)))
        {
            return new
            {
                success = false,
                launched = true,
                simaticManagerFound = true,
                openedWithoutRestart = launched,
                attachedToRunning = false,
                installPath,
                simaticExe,
                error = "SIMATIC Manager was started with the project path, but it did not become ready within 30 seconds."
            };
        }

        if (!WaitForProjectVisibleInSimaticManager(s7pPath, TimeSpan.FromSeconds(45)))
        {
            return new
            {
                success = false,
                launched = true,
                simaticManagerFound = true,
                openedWithoutRestart = launched,
                wasRunning,
                projectFileFound = true,
                installPath,
                simaticExe,
                error = $"SIMATIC Manager is running, but project '{Path.GetFileNameWithoutExtension(s7pPath)}' did not appear in the main window title."
            };
        }

        return new
        {
            success = true,
            launched = true,
            simaticManagerFound = true,
            openedWithoutRestart = launched,
            wasRunning,
            projectFileFound = true,
            alreadyOpen = false,
            projectName = Path.GetFileNameWithoutExtension(s7pPath),
            method = "Process.Start",
            installPath,
            simaticExe
        };
    }

    /// <summary>
    /// Sends {"id":1,"method":"openProject","params":{"path":...}} (the @ only escapes the C#
    /// keyword) and maps the reply to the same result shape as the caller's. Every outcome,
    /// including exceptions, comes back as an object, never as a throw.
    /// </summary>
    private static object TryOpenProjectViaComHelper(string s7pPath, string installPath, string simaticExe, bool wasRunning)
    {
        var helperExe = ComHelperProcess.FindComHelperExe();
        if (!File.Exists(helperExe))
        {
            return new
            {
                success = false,
                launched = true,
                simaticManagerFound = true,
                openedWithoutRestart = false,
                wasRunning,
                projectFileFound = true,
                installPath,
                simaticExe,
                error = "Step7ComHelper not found at: " + helperExe
            };
        }

        try
        {
            var request = JsonSerializer.Serialize(new
            {
                id = 1,
                method = "openProject",
                @params = new { path = s7pPath }
            });

            var output = ComHelperProcess.RunComHelper(helperExe, request);
            if (output is null)
            {
                return new
                {
                    success = false,
                    launched = true,
                    simaticManagerFound = true,
                    wasRunning,
                    projectFileFound = true,
                    installPath,
                    simaticExe,
                    error = "No output from Step7ComHelper"
                };
            }

            using var doc = JsonDocument.Parse(output);
            var root = doc.RootElement;

            if (root.TryGetProperty("error", out var errEl))
            {
                return new
                {
                    success = false,
                    launched = true,
                    simaticManagerFound = true,
                    wasRunning,
                    projectFileFound = true,
                    installPath,
                    simaticExe,
                    error = errEl.ToString()
                };
            }

            if (!root.TryGetProperty("result", out var result))
            {
                return new
                {
                    success = false,
                    launched = true,
                    simaticManagerFound = true,
                    wasRunning,
                    projectFileFound = true,
                    installPath,
                    simaticExe,
                    error = "Unexpected Step7ComHelper response: " + output
                };
            }

            // GetBoolean throws if "opened" is not a JSON true or false, and the catch below turns
            // that into a failure object.
            var success = result.TryGetProperty("opened", out var openedEl) && openedEl.GetBoolean();
            // Missing or null values fall back to the file name without extension, and to
            // "Step7ComHelper" for the method.
            var projectName = result.TryGetProperty("name", out var nameEl)
                ? nameEl.GetString() ?? Path.GetFileNameWithoutExtension(s7pPath)
                : Path.GetFileNameWithoutExtension(s7pPath);
            var method = result.TryGetProperty("method", out var methodEl)
                ? methodEl.GetString() ?? "Step7ComHelper"
                : "Step7ComHelper";
            var alreadyOpen = result.TryGetProperty("alreadyOpen", out var alreadyEl) && alreadyEl.GetBoolean();
            var attachedToRunning = result.TryGetProperty("attachedToRunning", out var attachedEl) && attachedEl.GetBoolean();
            // The helper's "note" is passed on as warning; absent notes and errors become empty
            // strings, not nulls.
            var warning = result.TryGetProperty("note", out var warningEl) ? warningEl.GetString() ?? "" : "";
            var error = result.TryGetProperty("error", out var resultErrEl) ? resultErrEl.GetString() ?? "" : "";

            return new
            {
                success,
                launched = true,
                simaticManagerFound = true,
                openedWithoutRestart = false,
                wasRunning,
                projectFileFound = true,
                alreadyOpen,
                attachedToRunning,
                projectName,
                method,
                warning,
                error,
                installPath,
                simaticExe
            };
        }
        catch (Exception ex)
        {
            return new
            {
                success = false,
                launched = true,
                simaticManagerFound = true,
                openedWithoutRestart = false,
                wasRunning,
                projectFileFound = true,
                installPath,
                simaticExe,
                error = "Step7ComHelper openProject failed: " + ex.Message
            };
        }
    }

    /// <summary>
    /// The helper result is an anonymous object, so its flags are read by reflection. A missing
    /// property or a non-bool value counts as false, so the early failure objects without
    /// attachedToRunning never pass.
    /// </summary>
    private static bool IsAttachedComOpen(object result)
    {
        var type = result.GetType();
        var success = (type.GetProperty("success")?.GetValue(result) as bool?) ?? false;
        var attached = (type.GetProperty("attachedToRunning")?.GetValue(result) as bool?) ?? false;
        return success && attached;
    }

    /// <summary>
    /// Returns true as soon as no s7tgtopx process is left, checking once more after the timeout.
    /// </summary>
    private static bool TryCloseSimaticManager(TimeSpan timeout)
    {
        foreach (var process in Process.GetProcessesByName("s7tgtopx"))
        {
            // A failure on one process is ignored so that the remaining processes still get a
            // close request.
            try { process.CloseMainWindow(); }
            catch { }
            process.Dispose();
        }

        // The loop runs while the elapsed time is below the timeout, polling every 500 ms, so 20
        // seconds gives about 40 checks.
        var start = DateTime.UtcNow;
        while (DateTime.UtcNow - start < timeout)
        {
            if (!ComHelperProcess.IsSimaticManagerRunning())
                return true;

            Thread.Sleep(500);
        }

        return !ComHelperProcess.IsSimaticManagerRunning();
    }

    /// <summary>
    /// Reading MainWindowTitle can throw for a process that has just exited; that process then
    /// counts as not matching instead of failing the check.
    /// </summary>
    private static bool IsProjectVisibleInSimaticManager(string s7pPath)
    {
        var projectName = Path.GetFileNameWithoutExtension(s7pPath);

        try
        {
            var processes = Process.GetProcessesByName("s7tgtopx");
            try
            {
                return processes.Any(process =>
                {
                    try
                    {
                        // The match is a case-insensitive test on the file name without its
                        // extension as a whole name. A project "Line1" does not match a title
                        // that contains "Line10".
                        return Regex.IsMatch(process.MainWindowTitle, $@"(?<!\w){Regex.Escape(projectName)}(?!\w)", RegexOptions.IgnoreCase);
                    }
                    catch
                    {
                        return false;
                    }
                });
            }
            finally
            {
                // The processes are disposed even when Any stops at the first match and leaves the
                // rest unchecked.
                foreach (var process in processes) process.Dispose();
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Polls the title every 500 ms and checks once more after the timeout, so a title that appears
    /// during the last sleep still counts.
    /// </summary>
    private static bool WaitForProjectVisibleInSimaticManager(string s7pPath, TimeSpan timeout)
    {
        var start = DateTime.UtcNow;
        while (DateTime.UtcNow - start < timeout)
        {
            if (IsProjectVisibleInSimaticManager(s7pPath))
                return true;

            Thread.Sleep(500);
        }

        return IsProjectVisibleInSimaticManager(s7pPath);
    }

    /// <summary>
    /// Tries S7BIN, then s7bin, then the install root, and takes the first one that exists. If none
    /// exist it returns the S7BIN path, so error messages show the expected location.
    /// </summary>
    private static string ResolveSimaticManagerExe(string installPath)
    {
        var candidates = new[]
        {
            Path.Combine(installPath, "S7BIN", "s7tgtopx.exe"),
            Path.Combine(installPath, "s7bin", "s7tgtopx.exe"),
            Path.Combine(installPath, "s7tgtopx.exe")
        };

        return candidates.FirstOrDefault(File.Exists) ?? candidates[0];
    }

    /// <summary>
    /// Unlike the other waits, this one makes no final check after the timeout, and it only tests
    /// whether a process exists, not whether its window is ready.
    /// </summary>
    private static bool WaitForSimaticManager(TimeSpan timeout)
    {
        var start = DateTime.UtcNow;
        while (DateTime.UtcNow - start < timeout)
        {
            if (ComHelperProcess.IsSimaticManagerRunning())
                return true;

            Thread.Sleep(500);
        }

        return false;
    }
}
