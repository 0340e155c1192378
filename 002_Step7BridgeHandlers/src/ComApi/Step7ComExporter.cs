/*
 * Asks an external helper process to produce STEP7 block sources, so no Step7 COM server is loaded
 * into this process. Each method serializes JSON commands, hands them to ComHelperProcess and
 * parses the single response line that comes back. TryGenerateSource and TryGenerateBatchSources
 * first require SIMATIC Manager to be running, then send ensureProject with id 1 before the real
 * command with id 2. TryGenerateAllSources skips both steps and returns the raw response. Precheck
 * failures and caught exceptions come back as an error string, not as an exception.
 */
using System.Runtime.Versioning;
using System.Text.Json;

namespace Step7Bridge.Handlers.ComApi;

/// <summary>
/// Exports STEP7 V5 program blocks as AWL source via the external Step7ComHelper.exe process.
/// No COM DLL needs to be loaded into this process.
/// </summary>
[SupportedOSPlatform("windows")]
public static class Step7ComExporter
{
    /// <summary>
    /// Attempts to generate AWL/STL/SCL source for a single block via the Step7 COM API.
    /// Uses an external Step7ComHelper.exe process.
    /// </summary>
    public static (string? source, string? error, string? strategy) TryGenerateSource(
        string projectName, string programLogPath, string blockName, string? s7pPath = null)
    {
        // Check if SIMATIC Manager is running
        if (!ComHelperProcess.IsSimaticManagerRunning())
        {
            return (null,
                "SIMATIC Manager is not running. Start SIMATIC Manager and open the project " +
                "to enable high-quality AWL source generation via Step7 COM API.",
                null);
        }

        // The helper's location comes from ComHelperProcess; the existence check turns a missing
        // helper into an error result instead of a failure when starting the process.
        var comHelperExe = ComHelperProcess.FindComHelperExe();
        if (!System.IO.File.Exists(comHelperExe))
        {
            return (null, "Step7ComHelper not found at: " + comHelperExe, null);
        }

        try
        {
            // ensureProject is sent before generate in the same helper run; s7pPath is sent as an
            // empty string when it is not given.
            var ensureCmd = JsonSerializer.Serialize(new
            {
                id = 1,
                method = "ensureProject",
                @params = new { projectName, s7pPath = s7pPath ?? "" }
            });

            var generateCmd = JsonSerializer.Serialize(new
            {
                id = 2,
                method = "generate",
                @params = new { project = projectName, program = programLogPath, block = blockName }
            });

            // Both commands go into one run, and the code parses the single returned line for the
            // generate outcome; null means the helper wrote nothing.
            var responseLine = ComHelperProcess.RunComHelperMulti(comHelperExe, ensureCmd, generateCmd);
            if (responseLine == null)
                return (null, "Step7ComHelper returned no output", null);

            using var doc = JsonDocument.Parse(responseLine);
            var root = doc.RootElement;

            // Errors are checked at two levels. A top-level error goes through ToString, which
            // gives plain text for a JSON string and raw JSON for an object, while an error inside
            // result is read with GetString.
            if (root.TryGetProperty("error", out var errEl))
                return (null, errEl.ToString(), null);

            if (!root.TryGetProperty("result", out var resultEl))
                return (null, "Unexpected response: " + responseLine, null);

            if (resultEl.TryGetProperty("error", out var resultErr))
                return (null, resultErr.GetString(), null);

            // A success flag that is absent or false falls through to the generic failure message
            // with the whole response; a non-boolean value makes GetBoolean throw, which the catch
            // turns into an error message.
            if (resultEl.TryGetProperty("success", out var success) && success.GetBoolean())
            {
                // source is required here; if it is missing, GetProperty throws and the catch
                // reports it.
                var source = resultEl.GetProperty("source").GetString();
                // "Step7COM" is used when the helper reports no method.
                var strategy = resultEl.TryGetProperty("method", out var strat) ? strat.GetString() : "Step7COM";
                return (source, null, strategy);
            }

            return (null, "GenerateSource failed: " + responseLine, null);
        }
        catch (Exception ex)
        {
            return (null, "Step7ComHelper error: " + ex.Message, null);
        }
    }

    /// <summary>
    /// Attempts to generate sources for ALL blocks in a program via the Step7 COM API.
    /// </summary>
    public static (string? content, string? error) TryGenerateAllSources(string projectName, string programLogPath)
    {
        // Unlike the other methods, this one runs no SIMATIC Manager check and sends no
        // ensureProject before generateAll.
        var comHelperExe = ComHelperProcess.FindComHelperExe();
        if (!System.IO.File.Exists(comHelperExe))
        {
            return (null, "Step7ComHelper not found at: " + comHelperExe);
        }

        try
        {
            var command = JsonSerializer.Serialize(new
            {
                id = 1,
                method = "generateAll",
                @params = new { project = projectName, program = programLogPath }
            });

            var responseLine = ComHelperProcess.RunComHelper(comHelperExe, command);
            if (responseLine == null)
                return (null, "Step7ComHelper returned no output");

            // The response is returned unparsed, so an error reported by the helper arrives as
            // content, not in the error element of the tuple.
            return (responseLine, null);
        }
        catch (Exception ex)
        {
            return (null, "Step7ComHelper error: " + ex.Message);
        }
    }

    /// <summary>
    /// Batched source generation via Step7ComHelper.exe.
    /// Sends ensureProject + generateBatch commands to a single process.
    /// Calls progressCallback per block.
    /// </summary>
    public static (Dictionary<string, string>? sources, string? error) TryGenerateBatchSources(
        string projectName, string programLogPath, string[] blockNames,
        string? s7pPath = null, Action<string, int>? progressCallback = null)
    {
        if (!ComHelperProcess.IsSimaticManagerRunning())
        {
            return (null,
                "SIMATIC Manager is not running. Start SIMATIC Manager and open the project " +
                "to enable high-quality AWL source generation via Step7 COM API.");
        }

        var comHelperExe = ComHelperProcess.FindComHelperExe();
        if (!System.IO.File.Exists(comHelperExe))
        {
            return (null, "Step7ComHelper not found at: " + comHelperExe);
        }

        try
        {
            var ensureCmd = JsonSerializer.Serialize(new
            {
                id = 1,
                method = "ensureProject",
                @params = new { projectName, s7pPath = s7pPath ?? "" }
            });

            var batchCmd = JsonSerializer.Serialize(new
            {
                id = 2,
                method = "generateBatch",
                @params = new { project = projectName, program = programLogPath, blocks = blockNames }
            });

            // The progress callback is handed to the helper runner, which decides when it is
            // invoked.
            var responseLine = ComHelperProcess.RunComHelperMultiWithProgress(
                comHelperExe, ensureCmd, batchCmd, progressCallback);

            if (responseLine == null)
                return (null, "Step7ComHelper returned no output");

            using var doc = JsonDocument.Parse(responseLine);
            var root = doc.RootElement;

            if (root.TryGetProperty("error", out var errEl))
                return (null, errEl.ToString());

            if (!root.TryGetProperty("result", out var resultEl))
                return (null, "Unexpected response: " + responseLine);

            if (resultEl.TryGetProperty("error", out var resultErr))
                return (null, resultErr.GetString());

            // Both a true success flag and a blocks property are required; success without blocks
            // falls through to the GenerateBatch failed message.
            if (resultEl.TryGetProperty("success", out var success) && success.GetBoolean() &&
                resultEl.TryGetProperty("blocks", out var blocksEl))
            {
                // Keys are case-insensitive, so a caller asking for fb1 finds a source returned as
                // FB1.
                var sources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var blockEl in blocksEl.EnumerateArray())
                {
                    var blockName = blockEl.TryGetProperty("name", out var bn) ? bn.GetString() : null;
                    var blockSuccess = blockEl.TryGetProperty("success", out var bs) && bs.GetBoolean();
                    var blockSource = blockEl.TryGetProperty("source", out var src) ? src.GetString() : null;
                    // Blocks with no name, with success false or missing, or with no source are
                    // left out, so a missing key is how a caller sees a per-block failure.
                    // Example: request FB1 and FC2, the helper reports FC2 with success false, and
                    // the dictionary holds only FB1.
                    if (blockName != null && blockSuccess && blockSource != null)
                    {
                        sources[blockName] = blockSource;
                    }
                }
                return (sources, null);
            }

            return (null, "GenerateBatch failed: " + responseLine);
        }
        catch (Exception ex)
        {
            return (null, "Step7ComHelper error: " + ex.Message);
        }
    }
}
