/*
 * Runs a line-based JSON request loop over standard input and output on one STA thread, passing a
 * fixed COM class id to the handler classes. A "ready" line is written first. After that, each
 * input line is parsed for id, method and params, and the method name picks a handler call. Each
 * reply is one compact JSON line: a result or error object tagged with the request id, or an
 * untagged parse error.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Step7ComHelper.Handlers;

class Program
{
    static void Main(string[] args)
    {
        // The same class id is handed unchanged to every handler in the dispatch below.
        var simaticClsid = new Guid("9a853acf-ba8e-11d1-bad8-0060086a411d");

        // Run on STA thread for COM
        var staThread = new Thread(() =>
        {
            ProcessCommands(simaticClsid);
        });
        // The apartment state has to be set before Start, because a thread's apartment can only be
        // chosen before it runs.
        staThread.TrySetApartmentState(ApartmentState.STA);
        staThread.Start();
        // Join keeps Main alive until the loop ends, either at end of input or through the quit
        // method.
        staThread.Join();
    }

    internal static void ProcessCommands(Guid simaticClsid)
    {
        // This is written once, before any input is read, so a client can wait for it; it carries
        // no id.
        WriteResponse(new { type = "ready", dotnet = new { bitness = "x86", pid = Environment.ProcessId } });

        string? line;
        // ReadLine returns null when input closes, which ends the loop and the thread.
        while ((line = Console.ReadLine()) != null)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;

            try
            {
                var doc = JsonNode.Parse(line);
                if (doc is null) continue;
                // A missing id becomes 0 and a missing method becomes "", which falls to the
                // unknown-method branch. An id that is not an integer throws here, outside the
                // inner try, so the outer catch reports it without an id.
                int id = doc["id"]?.GetValue<int>() ?? 0;
                string method = doc["method"]?.GetValue<string>() ?? "";
                var parameters = doc["params"];

                try
                {
                    // Any absent string parameter reaches its handler as "", and generateBatch
                    // gets an empty array when blocks is absent. An unknown method is sent back
                    // under result, not as a top-level error.
                    object result = method switch
                    {
                        "check" => ProjectHandler.DoCheck(simaticClsid),
                        "projects" => ProjectHandler.DoListProjects(simaticClsid),
                        "openProject" => ProjectHandler.DoOpenProject(simaticClsid, parameters?["path"]?.GetValue<string>() ?? ""),
                        "ensureProject" => ProjectHandler.DoEnsureProject(simaticClsid,
                            parameters?["projectName"]?.GetValue<string>() ?? "",
                            parameters?["s7pPath"]?.GetValue<string>() ?? ""),
                        "explore" => ExploreHandler.DoExplore(simaticClsid,
                            parameters?["project"]?.GetValue<string>() ?? "",
                            parameters?["program"]?.GetValue<string>() ?? ""),
                        "exploreBlocks" => BlockExportHandler.DoExploreBlocks(simaticClsid,
                            parameters?["project"]?.GetValue<string>() ?? "",
                            parameters?["program"]?.GetValue<string>() ?? ""),
                        "generate" => BlockExportHandler.DoGenerate(simaticClsid,
                            parameters?["project"]?.GetValue<string>() ?? "",
                            parameters?["program"]?.GetValue<string>() ?? "",
                            parameters?["block"]?.GetValue<string>() ?? ""),
                        "generateAll" => BlockExportHandler.DoGenerateAll(simaticClsid,
                            parameters?["project"]?.GetValue<string>() ?? "",
                            parameters?["program"]?.GetValue<string>() ?? ""),
                        "generateBatch" => BlockExportHandler.DoGenerateBatch(simaticClsid,
                            parameters?["project"]?.GetValue<string>() ?? "",
                            parameters?["program"]?.GetValue<string>() ?? "",
                            parameters?["blocks"]?.AsArray().Select(b => b!.GetValue<string>()).ToArray() ?? []),
                        "importSource" => BlockImportHandler.DoImportSource(simaticClsid,
                            parameters?["project"]?.GetValue<string>() ?? "",
                            parameters?["program"]?.GetValue<string>() ?? "",
                            parameters?["sourcePath"]?.GetValue<string>() ?? "",
                            parameters?["s7pPath"]?.GetValue<string>() ?? ""),
                        "importSymbolTable" => SymbolTableImportHandler.DoImportSymbolTable(simaticClsid,
                            parameters?["project"]?.GetValue<string>() ?? "",
                            parameters?["program"]?.GetValue<string>() ?? "",
                            parameters?["symbolPath"]?.GetValue<string>() ?? ""),
                        "exploreSources" => ExploreHandler.DoExploreSources(simaticClsid,
                            parameters?["project"]?.GetValue<string>() ?? "",
                            parameters?["program"]?.GetValue<string>() ?? ""),
                        "quit" => QuitProgram(),
                        _ => new { error = $"Unknown method: {method}" }
                    };

                    WriteResponse(new { id, result });
                }
                catch (Exception ex)
                {
                    // Exceptions from handlers or from reading params land here and keep the
                    // request id, together with the exception's type name and stack trace.
                    WriteResponse(new { id, error = new { message = ex.Message, type = ex.GetType().Name, stack = ex.StackTrace } });
                }
            }
            catch (Exception ex)
            {
                WriteResponse(new { error = $"Parse error: {ex.Message}" });
            }
        }
    }

    /// <summary>
    /// Environment.Exit ends the process at once, so quit never gets a reply; the object return
    /// type only lets it sit in the switch.
    /// </summary>
    internal static object QuitProgram()
    {
        Environment.Exit(0);
        return new { };
    }

    internal static void WriteResponse(object obj)
    {
        // Non-indented output keeps each reply on a single line, which the line-based protocol
        // needs, and Flush lets the client read it right away.
        Console.WriteLine(JsonSerializer.Serialize(obj, new JsonSerializerOptions { WriteIndented = false }));
        Console.Out.Flush();
    }
}
