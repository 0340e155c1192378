/*
 * Exports the source text of STEP 7 blocks through a SIMATIC Manager COM server, and can also dump
 * diagnostic metadata about a blocks container. Each public entry point creates the COM object
 * from the given CLSID and walks ComNavigation from project to program to blocks container, and to
 * a single block where needed. It then has GenerateSource write into a new temporary directory,
 * reads the produced files back as strings and deletes that directory. The COM instance is
 * released in a finally block. Lookup failures come back as anonymous objects carrying an error
 * field instead of exceptions, and the batch path also writes JSON progress lines to standard
 * output.
 */
using System.Text.Json;
using Step7ComHelper.Helpers;

namespace Step7ComHelper.Handlers;

/// <summary>
/// COM handler producing individual .awl source from SIMATIC Manager.
/// Navigation chain:
///   Project → FindProgram(name) → FindBlocksContainer() → FindBlock(blockName) → GenerateSource(targetFile)
/// </summary>
public static class BlockExportHandler
{
    /// <summary>
    /// Exports one block by delegating to GenerateBlockSource. The block name is checked before the
    /// COM object is created, so an invalid request never starts a COM session.
    /// </summary>
    public static object DoGenerate(Guid simaticClsid, string projectPath, string programName, string blockName)
    {
        // Only blockName is validated here; projectPath and programName go unchecked to
        // ComNavigation, whose null results produce the error objects.
        if (string.IsNullOrEmpty(blockName))
            return new { error = "blockName is required" };

        // GetTypeFromCLSID with throwOnError true throws for an unregistered CLSID, so that
        // failure escapes as an exception rather than an error object. Typing the result as
        // dynamic makes every later member call on it bind at run time.
        dynamic sim = Activator.CreateInstance(Type.GetTypeFromCLSID(simaticClsid, throwOnError: true)!)!;
        try
        {
            return GenerateBlockSource(sim, projectPath, programName, blockName);
        }
        finally
        {
            // Runs even when navigation or export throws, so the wrapper's reference to the server
            // is dropped on every path past creation.
            System.Runtime.InteropServices.Marshal.ReleaseComObject(sim);
        }
    }

    /// <summary>
    /// Generate source for ALL blocks in the program's blocks container.
    /// Creates one temp folder and lets SIMATIC export all .awl files at once.
    /// </summary>
    public static object DoGenerateAll(Guid simaticClsid, string projectPath, string programName)
    {
        dynamic sim = Activator.CreateInstance(Type.GetTypeFromCLSID(simaticClsid, throwOnError: true)!)!;
        try
        {
            // Returns one entry per file the container export produces, or an error object if
            // navigation fails.
            return GenerateAllBlockSources(sim, projectPath, programName);
        }
        finally
        {
            System.Runtime.InteropServices.Marshal.ReleaseComObject(sim);
        }
    }

    /// <summary>
    /// COM-based batch export: generate any number of blocks in ONE COM session.
    /// Reuses the same SIMATIC connection, navigation path, and exportDir for all blocks.
    /// </summary>
    public static object DoGenerateBatch(Guid simaticClsid, string projectPath, string programName, string[] blockNames)
    {
        // An empty list returns success without touching COM. It also keeps total from being zero
        // in the percent calculation below, which would otherwise divide by zero.
        if (blockNames.Length == 0)
            return new { success = true, blocks = Array.Empty<object>() };

        dynamic sim = Activator.CreateInstance(Type.GetTypeFromCLSID(simaticClsid, throwOnError: true)!)!;
        try
        {
            // Navigation happens once for the whole batch. Each lookup failure returns before the
            // temp directory exists, so there is nothing to clean up yet.
            var proj = ComNavigation.FindProject(sim, projectPath);
            if (proj == null) return new { success = false, error = "Project not found: " + projectPath };

            var prog = ComNavigation.FindProgram(proj, programName);
            if (prog == null) return new { success = false, error = "Program not found: " + programName };

            var container = ComNavigation.FindBlocksContainer(prog);
            if (container == null) return new { success = false, error = "Blocks container not found in program" };

            // Temp folder for awl files
            var exportDir = Path.Combine(Path.GetTempPath(), $"s7batch_{Guid.NewGuid():N}");
            Directory.CreateDirectory(exportDir);

            try
            {
                var results = new List<object>();
                var i = 0;
                var total = blockNames.Length;
                // Every iteration adds exactly one entry to results: not found, exported, no
                // output, or caught exception. The result list therefore lines up one-to-one with
                // blockNames in order.
                foreach (var name in blockNames)
                {
                    i++;
                    // The @params escape makes the serialized property name "params". Integer
                    // division truncates the percentage, so three blocks report 33, 66 and 100.
                    // Flushing lets a process reading stdout see each line at once.
                    Console.WriteLine(JsonSerializer.Serialize(new { method = "progress", @params = new { message = $"COM: {name} ({i}/{total})", percent = i * 100 / total } }));
                    Console.Out.Flush();
                    try
                    {
                        var block = ComNavigation.FindBlock(container, name);
                        if (block == null)
                        {
                            results.Add(new { name, success = false, error = $"Block '{name}' not found" });
                            continue;
                        }

                        // A separate subfolder per block means the fallback scan below can only
                        // pick up files produced for this block. The name is used directly as a
                        // path component.
                        var blockExportDir = Path.Combine(exportDir, name);
                        Directory.CreateDirectory(blockExportDir);
                        var expectedFile = Path.Combine(blockExportDir, name + ".awl");

                        block.GenerateSource(expectedFile, 1);

                        // The expected path is tried first. If it is missing, the code takes the
                        // first .awl file in the subfolder, then the first file of any kind.
                        // GetFiles does not guarantee an order, so the pick is arbitrary when
                        // several files exist.
                        if (File.Exists(expectedFile))
                        {
                            // Found at expected path
                            results.Add(new { name, success = true, source = File.ReadAllText(expectedFile) });
                        }
                        else
                        {
                            // Try any .awl or file
                            var files = Directory.GetFiles(blockExportDir, "*.awl");
                            if (files.Length == 0)
                            {
                                files = Directory.GetFiles(blockExportDir);
                            }
                            if (files.Length > 0)
                            {
                                results.Add(new { name, success = true, source = File.ReadAllText(files[0]) });
                            }
                            else
                            {
                                results.Add(new { name, success = false, error = "GenerateSource produced no output" });
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any COM or file error is confined to this block, and the loop moves on
                        // to the next name.
                        results.Add(new { name, success = false, error = ex.Message });
                    }
                }
                // The top-level success is true even if every block failed. Per-block outcomes are
                // carried only by each entry's own success flag.
                return new { success = true, blocks = results };
            }
            finally
            {
                // Cleanup errors are swallowed so a failed delete cannot replace the returned
                // result or an exception already in flight.
                try { Directory.Delete(exportDir, recursive: true); } catch { }
            }
        }
        finally
        {
            System.Runtime.InteropServices.Marshal.ReleaseComObject(sim);
        }
    }

    /// <summary>
    /// Walk all blocks in the program container and gather COM metadata.
    /// </summary>
    public static object DoExploreBlocks(Guid simaticClsid, string projectPath, string programName)
    {
        dynamic sim = Activator.CreateInstance(Type.GetTypeFromCLSID(simaticClsid, throwOnError: true)!)!;
        try
        {
            var proj = ComNavigation.FindProject(sim, projectPath);
            if (proj == null) return new { error = "Project not found: " + projectPath };

            var prog = ComNavigation.FindProgram(proj, programName);
            if (prog == null) return new { error = "Program not found: " + programName };

            var container = ComNavigation.FindBlocksContainer(prog);
            if (container == null) return new { error = "Blocks container not found" };

            // Explore container
            var explore = new Dictionary<string, object?>();
            // Each COM property read has its own try. A failing member is recorded under a key
            // with the "_err" suffix instead of aborting the whole exploration.
            try { explore["Name"] = (string)container.Name; } catch (Exception ex) { explore["Name_err"] = ex.Message; }
            try { explore["LogPath"] = (string)container.LogPath; } catch (Exception ex) { explore["LogPath_err"] = ex.Message; }
            try { explore["Count"] = (int)container.Count; } catch (Exception ex) { explore["Count_err"] = ex.Message; }

            // Explore indexed items
            var items = new List<object?>();
            try
            {
                var cnt = (int)container.Count;
                // Indexing starts at 1 and is capped at 30 items; a Count of 45 yields items 1
                // through 30.
                for (int i = 1; i <= Math.Min(cnt, 30); i++)
                {
                    try
                    {
                        var blk = container.Item(i);
                        var info = new Dictionary<string, object?>();
                        try { info["Name"] = (string)blk.Name; } catch (Exception ex) { info["Name_err"] = ex.Message; }
                        // These reads fail silently, so a failing property simply leaves its key
                        // out of the dictionary.
                        try { info["LogPath"] = (string)blk.LogPath; } catch { }
                        try { info["BlockType"] = (int)blk.BlockType; } catch { }
                        try { info["BlockNumber"] = (int)blk.BlockNumber; } catch { }
                        items.Add(info);
                    }
                    catch (Exception ex)
                    {
                        items.Add(new { index = i, error = ex.Message });
                    }
                }
            }
            catch (Exception ex)
            {
                explore["Item_iterate_err"] = ex.Message;
            }
            explore["Items"] = items;

            // Next
            var nextItems = new List<object?>();
            try
            {
                var cursor = container.Next;
                var cnt = 0;
                // The post-increment lets cnt values 0 through 29 pass, capping the Next chain at
                // 30 cursors. A null Next ends it earlier.
                while (cursor != null && cnt++ < 30)
                {
                    var cursorInfo = new Dictionary<string, object?>();
                    try { cursorInfo["Name"] = (string)cursor.Name; } catch (Exception ex) { cursorInfo["Name_err"] = ex.Message; }
                    try { cursorInfo["LogPath"] = (string)cursor.LogPath; } catch { }
                    try { cursorInfo["Count"] = (int)cursor.Count; } catch (Exception ex) { cursorInfo["Count_err"] = ex.Message; }
                    nextItems.Add(cursorInfo);

                    // SubItems
                    try
                    {
                        var subCount = (int)cursor.Count;
                        var subItems = new List<object?>();
                        // Sub-items are capped at 20 per cursor, and an item that throws is
                        // skipped without any entry.
                        for (int i = 1; i <= Math.Min(subCount, 20); i++)
                        {
                            try
                            {
                                var subBlk = cursor.Item(i);
                                var subInfo = new Dictionary<string, object?>();
                                try { subInfo["Name"] = (string)subBlk.Name; } catch (Exception ex) { subInfo["Name_err"] = ex.Message; }
                                try { subInfo["LogPath"] = (string)subBlk.LogPath; } catch { }
                                try { subInfo["BlockType"] = (int)subBlk.BlockType; } catch { }
                                try { subInfo["BlockNumber"] = (int)subBlk.BlockNumber; } catch { }
                                subItems.Add(subInfo);
                            }
                            catch { }
                        }
                        cursorInfo["SubItems"] = subItems;
                    }
                    catch { }

                    // GenerateSource on this item — capture output
                    try
                    {
                        var itemDir = Path.Combine(Path.GetTempPath(), $"s7x_{Guid.NewGuid():N}");
                        Directory.CreateDirectory(itemDir);
                        try
                        {
                            // Here GenerateSource receives a directory, whereas the block export
                            // paths pass a full file path. The directory listing records whatever
                            // file names result.
                            cursor.GenerateSource(itemDir, 1);
                            var itemFiles = Directory.GetFiles(itemDir);
                            cursorInfo["GenSrc_files"] = itemFiles.Select(f => Path.GetFileName(f)).ToArray();
                            if (itemFiles.Length > 0)
                            {
                                var itemContent = File.ReadAllText(itemFiles[0]);
                                // The [..1000] range keeps the first 1000 characters and marks the
                                // cut with "...". Shorter content is stored unchanged.
                                cursorInfo["GenSrc_sample"] = itemContent.Length > 1000 ? itemContent[..1000] + "..." : itemContent;
                            }
                        }
                        finally
                        {
                            try { Directory.Delete(itemDir, recursive: true); } catch { }
                        }
                    }
                    catch (Exception ex)
                    {
                        cursorInfo["GenSrc_err"] = ex.Message;
                    }

                    // If reading Next throws, the walk stops and keeps the cursors gathered so
                    // far.
                    try { cursor = cursor.Next; } catch { break; }
                }
            }
            catch (Exception ex)
            {
                explore["Next_err"] = ex.Message;
            }

            explore["NextItems"] = nextItems;

            // Try GenerateSource on the container — capture output
            try
            {
                var tempDir = Path.Combine(Path.GetTempPath(), $"s7explore_{Guid.NewGuid():N}");
                Directory.CreateDirectory(tempDir);
                try
                {
                    // Container-level export goes into its own temporary folder. Only the first
                    // file's name and a 500-character sample are kept, plus the count of all
                    // files.
                    container.GenerateSource(tempDir, 1);
                    var files = Directory.GetFiles(tempDir);
                    explore["GenerateSource_files"] = files.Select(f => Path.GetFileName(f)).ToArray();
                    explore["GenerateSource_count"] = files.Length;
                    if (files.Length > 0)
                    {
                        var content = File.ReadAllText(files[0]);
                        explore["GenerateSource_sample"] = content.Length > 500 ? content[..500] + "..." : content;
                        explore["GenerateSource_sample_file"] = Path.GetFileName(files[0]);
                    }
                }
                finally
                {
                    try { Directory.Delete(tempDir, recursive: true); } catch { }
                }
            }
            catch (Exception ex)
            {
                explore["GenerateSource_err"] = ex.Message;
            }

            // Unlike the export methods, this result has no success field; errors appear only as
            // the "_err" keys.
            return explore;
        }
        finally
        {
            System.Runtime.InteropServices.Marshal.ReleaseComObject(sim);
        }
    }

    /// <summary>
    /// Shared by DoGenerate. Lookup failures return objects with only an error field, so callers
    /// cannot rely on a success flag being present.
    /// </summary>
    private static object GenerateBlockSource(dynamic sim, string projectPath, string programName, string blockName)
    {
        var proj = ComNavigation.FindProject(sim, projectPath);
        if (proj == null) return new { error = "Project not found: " + projectPath };
        var prog = ComNavigation.FindProgram(proj, programName);
        if (prog == null) return new { error = "Program not found: " + programName };
        var container = ComNavigation.FindBlocksContainer(prog);
        if (container == null) return new { error = "Blocks container not found in program" };
        var block = ComNavigation.FindBlock(container, blockName);
        if (block == null) return new { error = "Block '" + blockName + "' not found" };
        var tempSrcDir = Path.Combine(Path.GetTempPath(), $"s7src_{Guid.NewGuid():N}");
        Directory.CreateDirectory(tempSrcDir);
        try
        {
            // The file name is formed as blockName plus ".awl" inside the fresh temp folder.
            var expectedFile = Path.Combine(tempSrcDir, blockName + ".awl");
            block.GenerateSource(expectedFile, 1);
            if (File.Exists(expectedFile))
            {
                var result = File.ReadAllText(expectedFile);
                return new { success = true, name = blockName, source = result, method = "Step7COM:GenerateSource" };
            }
            var files = Directory.GetFiles(tempSrcDir, "*.awl");
            // If no .awl file appears, any file at all is accepted, and the first one listed is
            // read.
            if (files.Length == 0) files = Directory.GetFiles(tempSrcDir);
            if (files.Length > 0)
            {
                var result = File.ReadAllText(files[0]);
                // actualFile is set only on this fallback path, so the caller can tell that the
                // output name differed from the expected one.
                return new { success = true, name = blockName, source = result, method = "Step7COM:GenerateSource", actualFile = Path.GetFileName(files[0]) };
            }
            // Reached when GenerateSource returned without throwing but left the folder empty.
            return new { success = false, error = "GenerateSource completed but no output file found" };
        }
        finally
        {
            try { Directory.Delete(tempSrcDir, recursive: true); } catch { }
        }
    }

    private static object GenerateAllBlockSources(dynamic sim, string projectPath, string programName)
    {
        var proj = ComNavigation.FindProject(sim, projectPath);
        if (proj == null) return new { error = "Project not found: " + projectPath };
        var prog = ComNavigation.FindProgram(proj, programName);
        if (prog == null) return new { error = "Program not found: " + programName };
        var container = ComNavigation.FindBlocksContainer(prog);
        if (container == null) return new { error = "Blocks container not found in program" };

        var tempSrcDir = Path.Combine(Path.GetTempPath(), $"s7src_{Guid.NewGuid():N}");
        Directory.CreateDirectory(tempSrcDir);
        try
        {
            // The whole container is exported into one directory, and every file found afterwards
            // is read back.
            container.GenerateSource(tempSrcDir, 1);
            var results = new List<object>();
            foreach (var file in Directory.GetFiles(tempSrcDir))
            {
                var source = File.ReadAllText(file);
                // The name is the file name without its extension; for example, OB1.awl gives name
                // OB1.
                results.Add(new { fileName = Path.GetFileName(file), name = Path.GetFileNameWithoutExtension(file), source });
            }
            // Zero produced files still return success with count 0 and an empty blocks list.
            return new { success = true, count = results.Count, blocks = results, method = "Step7COM:ContainerGenerateSource" };
        }
        finally
        {
            try { Directory.Delete(tempSrcDir, recursive: true); } catch { }
        }
    }
}
