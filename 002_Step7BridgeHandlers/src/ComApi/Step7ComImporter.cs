/*
 * Pushes changes into STEP7 through the same external helper used for source generation: opening a
 * project, importing a source file, and importing a symbol table. Each method checks that SIMATIC
 * Manager is running and that the helper executable exists, serializes JSON commands, and reads
 * the one response line returned by ComHelperProcess. The two import methods send ensureProject
 * (id 1) and their import command (id 2) in a single helper run. EnsureProjectOpen returns a
 * tuple, and the imports return anonymous objects with a success flag; exceptions are caught and
 * turned into error text.
 */
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;

namespace Step7Bridge.Handlers.ComApi;

/// <summary>
/// Imports AWL/STL/SCL sources into STEP7 V5 via the Step7 COM API (Step7ComHelper.exe process).
/// This runs in an external process.
/// </summary>
[SupportedOSPlatform("windows")]
public static class Step7ComImporter
{
    /// <summary>
    /// Ensures a STEP7 project is open in SIMATIC Manager.
    /// </summary>
    public static (bool success, string? errorMessage, bool wasOpened) EnsureProjectOpen(string projectName, string s7pPath)
    {
        if (!ComHelperProcess.IsSimaticManagerRunning())
        {
            return (false,
                "SIMATIC Manager is not running. Please start SIMATIC Manager to use " +
                "high-quality AWL source generation via Step7 COM API. " +
                "Falling back to built-in decompiler.",
                false);
        }

        var comHelperExe = ComHelperProcess.FindComHelperExe();
        if (!System.IO.File.Exists(comHelperExe))
        {
            return (false, "Step7ComHelper not found at: " + comHelperExe, false);
        }

        try
        {
            var command = JsonSerializer.Serialize(new
            {
                id = 1,
                method = "ensureProject",
                @params = new { projectName, s7pPath = s7pPath ?? "" }
            });

            // A single ensureProject command, sent on its own helper run through RunComHelper
            // rather than the multi-command runner.
            var responseLine = ComHelperProcess.RunComHelper(comHelperExe, command);
            if (responseLine == null)
                return (false, "Step7ComHelper returned no output", false);

            // Parse response
            using var doc = JsonDocument.Parse(responseLine);
            var root = doc.RootElement;

            // ToString gives plain text for a JSON string and raw JSON for an object, so both
            // shapes of top-level error are passed on as text.
            if (root.TryGetProperty("error", out var errEl))
            {
                return (false, errEl.ToString(), false);
            }

            if (!root.TryGetProperty("result", out var resultEl))
            {
                return (false, "Unexpected response: " + responseLine, false);
            }

            // Unlike the import methods, success is tested before result.error, so an error field
            // next to a true success is ignored.
            if (resultEl.TryGetProperty("success", out var success) && success.GetBoolean())
            {
                // wasOpened defaults to false when the field is absent.
                var wasOpened = resultEl.TryGetProperty("wasOpened", out var wo) && wo.GetBoolean();
                return (true, null, wasOpened);
            }

            // A failed result without an error field is reported as Unknown error.
            var error = resultEl.TryGetProperty("error", out var errResult)
                ? errResult.GetString()
                : "Unknown error";
            return (false, error, false);
        }
        catch (Exception ex)
        {
            return (false, "EnsureProject error: " + ex.Message, false);
        }
    }

    /// <summary>
    /// Imports an AWL/STL/SCL source file into a STEP7 V5 program via the Step7 COM API.
    /// </summary>
    public static object ImportSourceViaCom(
        string projectName, string programName,
        string sourcePath, string s7pPath)
    {
        if (!ComHelperProcess.IsSimaticManagerRunning())
        {
            return new { success = false, error = "SIMATIC Manager is not running. Start SIMATIC Manager and open the project." };
        }

        // The source file is checked locally before the helper is looked up, so the path must be
        // visible to this process; it is then passed unchanged in the command.
        if (!System.IO.File.Exists(sourcePath))
        {
            return new { success = false, error = "Source file not found: " + sourcePath };
        }

        var comHelperExe = ComHelperProcess.FindComHelperExe();
        if (!System.IO.File.Exists(comHelperExe))
        {
            return new { success = false, error = "Step7ComHelper not found at: " + comHelperExe };
        }

        try
        {
            var ensureCmd = JsonSerializer.Serialize(new
            {
                id = 1,
                method = "ensureProject",
                @params = new { projectName, s7pPath = s7pPath ?? "" }
            });

            // importSource carries s7pPath again, in addition to the ensureProject command sent
            // before it.
            var importCmd = JsonSerializer.Serialize(new
            {
                id = 2,
                method = "importSource",
                @params = new { project = projectName, program = programName, sourcePath, s7pPath = s7pPath ?? "" }
            });

            var responseLine = ComHelperProcess.RunComHelperMulti(comHelperExe, ensureCmd, importCmd);
            if (responseLine == null)
                return new { success = false, error = "Step7ComHelper returned no output" };

            using var doc = JsonDocument.Parse(responseLine);
            var root = doc.RootElement;

            if (root.TryGetProperty("error", out var errEl))
                return new { success = false, error = errEl.ToString() };

            if (!root.TryGetProperty("result", out var resultEl))
                return new { success = false, error = "Unexpected response: " + responseLine };

            // A result.error that is JSON null yields null from GetString, which is replaced by
            // Unknown COM error.
            if (resultEl.TryGetProperty("error", out var resultErr))
                return new { success = false, error = resultErr.GetString() ?? "Unknown COM error" };

            // A true success flag does not mean the compile succeeded: compiled is reported
            // separately and defaults to false, and compileError and compileLog are passed
            // through.
            if (resultEl.TryGetProperty("success", out var success) && success.GetBoolean())
            {
                // Missing optional fields become empty strings, or false for compiled, so the
                // success object always has the same fields.
                var blockName = resultEl.TryGetProperty("blockName", out var bn) ? bn.GetString() : "";
                var compiled = resultEl.TryGetProperty("compiled", out var comp) && comp.GetBoolean();
                var compileError = resultEl.TryGetProperty("compileError", out var ce) ? ce.GetString() : "";
                var compileLog = resultEl.TryGetProperty("compileLog", out var cl) ? cl.GetString() : "";
                return new
                {
                    success = true,
                    blockName,
                    compiled,
                    compileError = compileError ?? "",
                    compileLog = compileLog ?? ""
                };
            }

            return new { success = false, error = "ImportSource failed: " + responseLine };
        }
        catch (Exception ex)
        {
            return new { success = false, error = "Step7ComHelper error: " + ex.Message };
        }
    }

    /// <summary>
    /// Imports a STEP7 V5 symbol table file (.sdf/.asc) via the Step7 COM API.
    /// </summary>
    public static object ImportSymbolTableViaCom(
        string projectName, string programName,
        string symbolPath, string s7pPath)
    {
        if (!ComHelperProcess.IsSimaticManagerRunning())
        {
            return new { success = false, error = "SIMATIC Manager is not running. Start SIMATIC Manager and open the project." };
        }

        // As with source import, the file must exist from this process's point of view before the
        // helper is involved.
        if (!System.IO.File.Exists(symbolPath))
        {
            return new { success = false, error = "Symbol table file not found: " + symbolPath };
        }

        var comHelperExe = ComHelperProcess.FindComHelperExe();
        if (!System.IO.File.Exists(comHelperExe))
        {
            return new { success = false, error = "Step7ComHelper not found at: " + comHelperExe };
        }

        try
        {
            var ensureCmd = JsonSerializer.Serialize(new
            {
                id = 1,
                method = "ensureProject",
                @params = new { projectName, s7pPath = s7pPath ?? "" }
            });

            var importCmd = JsonSerializer.Serialize(new
            {
                id = 2,
                method = "importSymbolTable",
                @params = new { project = projectName, program = programName, symbolPath, s7pPath = s7pPath ?? "" }
            });

            var responseLine = ComHelperProcess.RunComHelperMulti(comHelperExe, ensureCmd, importCmd);
            if (responseLine == null)
                return new { success = false, error = "Step7ComHelper returned no output" };

            using var doc = JsonDocument.Parse(responseLine);
            var root = doc.RootElement;

            if (root.TryGetProperty("error", out var errEl))
                return new { success = false, error = errEl.ToString() };

            if (!root.TryGetProperty("result", out var resultEl))
                return new { success = false, error = "Unexpected response: " + responseLine };

            if (resultEl.TryGetProperty("error", out var resultErr))
                return new { success = false, error = resultErr.GetString() ?? "Unknown COM error" };

            if (resultEl.TryGetProperty("success", out var success) && success.GetBoolean())
            {
                // imported defaults to 0 when absent; a non-numeric value makes GetInt32 throw,
                // which the catch turns into an error object.
                var imported = resultEl.TryGetProperty("imported", out var imp) ? imp.GetInt32() : 0;
                return new { success = true, imported };
            }

            return new { success = false, error = "ImportSymbolTable failed: " + responseLine };
        }
        catch (Exception ex)
        {
            return new { success = false, error = "Step7ComHelper error: " + ex.Message };
        }
    }
}
