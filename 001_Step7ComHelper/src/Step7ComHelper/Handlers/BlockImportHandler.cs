using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Step7ComHelper.Helpers;

namespace Step7ComHelper.Handlers;

/// <summary>
/// imports an ASCII (.awl/.scl) source file into a program's source container via the
/// SimaticManager COM API, compiles it and reports the compile result. preserves the
/// native COM exception text on failure.
/// </summary>
public static class BlockImportHandler
{
    /// <summary>
    /// core import routine. returns an anonymous
    /// { success = true, blockName = "...", compiled = bool, compileError = "...", compileLog = "..." }.
    /// </summary>
    /// <remarks>
    /// <para>The source is added to the container with its block name (file name without
    /// extension) and the full source file path.</para>
    /// <para>If a source of the same name already exists in the container, we remove it first
    /// and then re-add, so re-runs can actually replace / fix files instead of silently
    /// leaving the old broken version in place.</para>
    /// </remarks>
    public static object DoImportSource(Guid simaticClsid, string? projectPath, string programName, string sourcePath, string? s7pPath)
    {
        if (string.IsNullOrEmpty(sourcePath))
            return new { success = false, error = "sourcePath is required" };
        if (!File.Exists(sourcePath))
            return new { success = false, error = "Source file not found: " + sourcePath };

        // The true flag makes an unknown CLSID throw here, before the try, so the finally block
        // never runs and there is no COM object to release.
        dynamic simatic = Activator.CreateInstance(Type.GetTypeFromCLSID(simaticClsid, true))!;

        // temp log file so we can fish the compiler output out of it
        string logPath = Path.Combine(Path.GetTempPath(), $"s7_compile_{Guid.NewGuid():N}.log");

        try
        {
            // enable verb logging BEFORE any compile. guarded so a missing property
            // does not abort an otherwise working import.
            try { simatic.VerbLogFile = logPath; } catch { logPath = ""; }

            dynamic project = ComNavigation.FindProject(simatic, projectPath);
            // The cast to object makes this a plain reference null check instead of a dynamically
            // bound comparison on the COM object.
            if ((object?)project == null)
                return new { success = false, error = "Project not found: " + projectPath };

            dynamic program = ComNavigation.FindProgram(project, programName);
            if ((object?)program == null)
                return new { success = false, error = "Program not found: " + programName };

            (dynamic sourcesContainer, string sourcesDiag) = ((dynamic, string))ComNavigation.FindSourcesContainerWithDiag(program);
            if ((object?)sourcesContainer == null)
                return new { success = false, error = "Sources container not found in program. Diagnostics: " + sourcesDiag };

            // block name as shown in the S7 Manager source container (without extension)
            string blockName = Path.GetFileNameWithoutExtension(sourcePath);

            // make the import idempotent: remove any pre-existing source of the same
            // name first so re-runs actually replace / fix files.
            ComNavigation.RemoveSourceByName(sourcesContainer, blockName);

            try
            {
                sourcesContainer.Add(blockName, 65, sourcePath);
            }
            catch (Exception retryEx) when (retryEx.Message.Contains("already exists", StringComparison.OrdinalIgnoreCase))
            {
                // Add does NOT overwrite — it errors "<name> already exists".
                // Because we cannot rely on removing by name alone (the container may hold the
                // source under the file's full name, extension included), remove the sources named
                // either way and add again. Other sources in the container are kept.
                try
                {
                    // Counting down from Count to 1 keeps the remaining indexes valid while items
                    // are removed. A failed Remove is swallowed so the rest are still tried, and
                    // the retried Add reports any leftover clash.
                    for (int i2 = (int)sourcesContainer.Count; i2 >= 1; i2--)
                    {
                        try
                        {
                            string existingName = ((string)sourcesContainer.Item(i2).Name).Trim();
                            if (existingName.Equals(blockName, StringComparison.OrdinalIgnoreCase) || existingName.Equals(Path.GetFileName(sourcePath), StringComparison.OrdinalIgnoreCase))
                                sourcesContainer.Remove(i2);
                        }
                        catch { }
                    }
                    sourcesContainer.Add(blockName, 65, sourcePath);
                }
                catch (Exception retryEx2)
                {
                    return new { success = false, error = "ImportSource failed (after retry): " + retryEx2.Message, exceptionType = "Add", containerPath = blockName, sourcePath };
                }
            }
            catch (Exception importEx)
            {
                return new { success = false, error = "ImportSource failed: " + importEx.Message, exceptionType = "Add", containerPath = blockName, sourcePath };
            }

            // blocks called from this source are removed from the Blocks container before
            // the compile, so the compile rebuilds them from the sources.
            var calledBlocks = CompileLogParser.ParseBlockNamesFromSource(sourcePath);
            try
            {
                // An empty list skips the Blocks container lookup entirely.
                if (calledBlocks.Count > 0)
                {
                    dynamic blocksList = ComNavigation.FindBlocksContainer(program);
                    if (blocksList != null)
                    {
                        ComNavigation.RemoveBlocksFromContainer(blocksList, calledBlocks);
                    }
                }
            }
            catch { /* sibling prep is best-effort; the import continues regardless */ }

            // snapshot the log folder listing BEFORE compile so we can fish
            // any NEW log files produced by the compile below
            var compileLogDirs = CompileLogParser.GetCompileLogDirs(string.IsNullOrEmpty(s7pPath) ? "" : (Path.GetDirectoryName(s7pPath) ?? ""));
            // Taken before the compile so ReadCompileLog can tell new log files from existing
            // ones.
            var logSnapshot = CompileLogParser.SnapshotLogFiles(compileLogDirs);

            // Looked up after the called blocks were removed. It may be null, and then the
            // block-presence check is skipped.
            dynamic blocksContainer = ComNavigation.FindBlocksContainer(program);

            // start with an empty verb log so only this compile's output is read back
            if (!string.IsNullOrEmpty(logPath))
            {
                // The verb log is already active, so lookups made before this point may have
                // written to it. Deleting it leaves only the compile's output.
                try { if (File.Exists(logPath)) File.Delete(logPath); } catch { }
            }

            // compile the freshly added source: find it in the source container by name
            string? compileError = null;
            try
            {
                // Searches from the last item and compiles the first source whose name equals or
                // contains blockName, then stops. An exception on one item is recorded and the
                // search moves on, so a later successful compile still leaves that earlier message
                // in compileError.
                for (int i = (int)sourcesContainer.Count; i >= 1; i--)
                {
                    try
                    {
                        dynamic source = sourcesContainer.Item(i);
                        string sourceName = source.Name;
                        if (sourceName.Equals(blockName, StringComparison.OrdinalIgnoreCase) || sourceName.Contains(blockName, StringComparison.OrdinalIgnoreCase))
                        {
                            source.Compile();
                            break;
                        }
                    }
                    catch (Exception compileEx)
                    {
                        compileError = compileEx.Message;
                    }
                }
            }
            catch (Exception blockEx)
            {
                compileError = blockEx.Message;
            }

            // read the verb log written by SimaticManager during the compile; fall back
            // to the new files in the project's compile log folders.
            string compileLog = "";
            if (!string.IsNullOrEmpty(logPath) && File.Exists(logPath))
            {
                try { compileLog = File.ReadAllText(logPath); } catch { }
            }
            if (string.IsNullOrEmpty(compileLog))
                compileLog = CompileLogParser.ReadCompileLog(compileLogDirs, logSnapshot);

            var logErrors = !string.IsNullOrEmpty(compileLog) ? CompileLogParser.ParseCompileLogErrors(compileLog) : new List<string>();

            // Did the log explicitly confirm a clean compile? SimaticManager writes
            // "Compiler result: 0 Error(s), N Warning(s)" on success — treat that as
            // authoritative success even when no error structures were parsed above.
            bool logClean = !string.IsNullOrEmpty(compileLog)
                && Regex.IsMatch(compileLog, @"Compiler result:\s*0\s+Error", RegexOptions.IgnoreCase);

            // Order of verdicts: parsed log errors always win; a clean compiler summary clears any
            // COM exception message; the block-presence check runs only when neither gave a
            // verdict and no exception was recorded.
            if (logErrors.Count > 0)
                compileError = string.Join("; ", logErrors);
            else if (logClean)
                compileError = null; // explicit "Compiler result: 0 Errors" → pass
            else if (compileError == null && blocksContainer != null && calledBlocks.Count > 0)
            {
                // no log verdict: the compile failed if blocks of this source are still missing
                try
                {
                    var missingBlocks = new List<string>();
                    foreach (string calledBlock in calledBlocks)
                    {
                        if (!ComNavigation.BlockExistsInContainer(blocksContainer, calledBlock))
                            missingBlocks.Add(calledBlock);
                    }
                    // A block parsed from the source but absent after the compile counts as a
                    // failed compile. For SCL sources a hint is appended because COM gives no
                    // error text.
                    if (missingBlocks.Count > 0)
                    {
                        bool isScl = sourcePath.EndsWith(".scl", StringComparison.OrdinalIgnoreCase);
                        compileError = "Compile failed for: " + string.Join(", ", missingBlocks) + (isScl ? ". SCL compile errors are not available via COM — check the S7-SCL editor in SIMATIC Manager for details." : "");
                    }
                }
                catch { }
            }

            // success only means the import ran; the compile outcome is carried by compiled and
            // compileError.
            return new { success = true, blockName = Path.GetFileNameWithoutExtension(sourcePath), compiled = compileError == null, compileError = compileError ?? "", compileLog };
        }
        finally
        {
            // stop compiler logging and clean up (guards as above)
            try { simatic.VerbLogFile = ""; } catch { }
            // An empty logPath means VerbLogFile could not be set, so there is no file to delete.
            try { if (!string.IsNullOrEmpty(logPath) && File.Exists(logPath)) File.Delete(logPath); } catch { }
            // Released last, after VerbLogFile is reset on the same object.
            Marshal.ReleaseComObject(simatic);
        }
    }
}
