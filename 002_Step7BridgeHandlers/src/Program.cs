/*
 * Reads one JSON request per line from standard input, runs the handler its method names, and
 * writes the reply as one JSON line on standard output. The handlers share one ProjectHandler,
 * directly or through its GetStep7V5Project method, so later requests read whatever project
 * openProject loaded last. Replies echo the request's id, and generateBatchSources also writes
 * progress lines with no id before its reply.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Step7Bridge.Handlers;
using Step7Bridge.Handlers.ComApi;

class Program
{
    // Replies are camelCase, so the DTOs go out as { symbol, address, dataType, comment }.
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    static void Main(string[] args)
    {
        using var projectHandler = new ProjectHandler();
        var symbolTableHandler = new SymbolTableHandler(projectHandler);
        // Passing the method rather than its result means each hardware request reads the project
        // open at that moment, not the one open at start-up.
        var hardwareHandler = new HardwareHandler(projectHandler.GetStep7V5Project);

        string? line;
        // ReadLine returns null only at end of input, which ends the loop. A quit request ends the
        // process instead.
        while ((line = Console.ReadLine()) != null)
        {
            // Blank lines get no reply at all.
            if (string.IsNullOrWhiteSpace(line)) continue;

            try
            {
                var doc = JsonNode.Parse(line);
                // A line holding only the JSON literal null parses to null and is also dropped
                // without a reply.
                if (doc is null) continue;
                // A missing id becomes 0. An id that is not a number throws here, outside the
                // inner try, so it is answered as a parse error with no id.
                int id = doc["id"]?.GetValue<int>() ?? 0;
                string method = doc["method"]?.GetValue<string>() ?? "";
                var parameters = doc["params"];
                // Missing params or a missing name gives an empty string. A value of the wrong
                // JSON type throws inside the inner try, so it comes back as an error under the
                // request's id.
                string Text(string name) => parameters?[name]?.GetValue<string>() ?? "";
                int ProgramIndex() => parameters?["programIndex"]?.GetValue<int>() ?? 0;

                try
                {
                    // Only the matching arm runs. Tuple results are reshaped into anonymous
                    // objects because tuple element names do not reach the JSON. Unlike Text, the
                    // optional s7pPath and mnemonicLanguage come through as null when absent, and
                    // a missing blockNames array becomes an empty one. An unknown method is not an
                    // exception: its error sits inside result.
                    object? result = method switch
                    {
                        "openProject" => projectHandler.OpenProject(Text("path"),
                            parameters?["showDeleted"]?.GetValue<bool>() ?? false,
                            parameters?["mnemonicLanguage"]?.GetValue<string>()),
                        "closeProject" => projectHandler.CloseProject(),
                        "getProjectTree" => projectHandler.GetProjectTree(),
                        "getBlockList" => projectHandler.GetBlockList(ProgramIndex()),
                        "getSymbolTable" => symbolTableHandler.GetSymbolTable(ProgramIndex()),
                        "getVatTable" => symbolTableHandler.GetVatTable(ProgramIndex(), Text("blockName")),
                        "getHardwareConfig" => hardwareHandler.GetHardwareConfig(),
                        "detectStep7" => Step7ApiDetector.Detect(),
                        "scanStep7Com" => Step7ApiDetector.ScanSiemensComObjects(),
                        "listOpenProjects" => Step7ComQuery.ListOpenProjects(),
                        "openProjectInSimaticManager" => Step7ComQuery.OpenProjectInSimaticManager(Text("s7pPath")),
                        "ensureProjectOpen" => Step7ComImporter.EnsureProjectOpen(Text("projectName"), Text("s7pPath")) switch
                        {
                            var (success, errorMessage, wasOpened) => new { success, errorMessage, wasOpened }
                        },
                        "importSourceViaCom" => Step7ComImporter.ImportSourceViaCom(Text("projectName"), Text("programName"),
                            Text("sourcePath"), Text("s7pPath")),
                        "importSymbolTableViaCom" => Step7ComImporter.ImportSymbolTableViaCom(Text("projectName"), Text("programName"),
                            Text("symbolPath"), Text("s7pPath")),
                        "generateSource" => Step7ComExporter.TryGenerateSource(Text("projectName"), Text("programLogPath"),
                            Text("blockName"), parameters?["s7pPath"]?.GetValue<string>()) switch
                        {
                            var (source, error, strategy) => new { source, error, strategy }
                        },
                        "generateAllSources" => Step7ComExporter.TryGenerateAllSources(Text("projectName"), Text("programLogPath")) switch
                        {
                            var (content, error) => new { content, error }
                        },
                        "generateBatchSources" => Step7ComExporter.TryGenerateBatchSources(Text("projectName"), Text("programLogPath"),
                            parameters?["blockNames"]?.AsArray().Select(b => b!.GetValue<string>()).ToArray() ?? [],
                            parameters?["s7pPath"]?.GetValue<string>(),
                            (message, percent) => WriteResponse(new { method = "progress", @params = new { message, percent } })) switch
                        {
                            var (sources, error) => new { sources, error }
                        },
                        "quit" => QuitProgram(),
                        _ => new { error = $"Unknown method: {method}" }
                    };

                    // Progress lines written during generateBatchSources reach the output before
                    // this reply.
                    WriteResponse(new { id, result });
                }
                catch (Exception ex)
                {
                    WriteResponse(new { id, error = new { message = ex.Message, type = ex.GetType().Name, stack = ex.StackTrace } });
                }
            }
            catch (Exception ex)
            {
                // With no id, the caller cannot tie this reply to a request.
                WriteResponse(new { error = $"Parse error: {ex.Message}" });
            }
        }
    }

    static object QuitProgram()
    {
        // The process ends here, so quit gets no reply.
        Environment.Exit(0);
        // Environment.Exit does not return, so this line never runs. It only gives the method a
        // value that fits the switch arm.
        return new { };
    }

    static void WriteResponse(object obj)
    {
        // Unindented output, with line breaks inside strings escaped, keeps each reply on one
        // line, as a line-by-line reader needs.
        Console.WriteLine(JsonSerializer.Serialize(obj, JsonOptions));
        Console.Out.Flush();
    }
}
